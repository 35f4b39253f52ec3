/*
 * Checks StringManipulation and GetEnvironmentInfo through their out results. Matches give 0 and
 * misses give -1. Null input returns false with an error text. Date text uses month, day and year
 * without zero padding, joined by underscores.
 */
using System;
using RALNOZA.QTMToolKit;
using Xunit;

public class StringAndEnvironmentTests
{
    private readonly StringManipulation strings = new StringManipulation();
    private readonly GetEnvironmentInfo environment = new GetEnvironmentInfo();

    [Fact]
    public void CompareAndMatchStrings()
    {
        // With the flag true, surrounding spaces and case are ignored, so " abc " equals "ABC".
        Assert.True(strings.CompareStrings(" abc ", "ABC", true, out string error, out int result));
        Assert.Equal(0, result);
        strings.CompareStrings("abc", "ABC", false, out error, out result);
        Assert.NotEqual(0, result);
        strings.StartWithString("Hello world", "hello", true, out error, out result);
        Assert.Equal(0, result);
        // With the flag false, case counts, so "Hello world" does not end with "World".
        strings.EndWithString("Hello world", "World", false, "", out error, out result);
        Assert.Equal(-1, result);
        strings.ContainString(" a=b, c ", "B, C", true, out error, out result);
        Assert.Equal(0, result);
        strings.ContainString("a=b, c", "B, C", false, out error, out result);
        Assert.Equal(-1, result);
    }

    [Fact]
    public void MissingStringFailsWithMessage()
    {
        Assert.False(strings.CompareStrings(null, "a", true, out string error, out int result));
        Assert.Equal(-1, result);
        Assert.NotEmpty(error);
        Assert.False(strings.StartWithString(null, "a", true, out error, out result));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void BuildStrings()
    {
        Assert.True(strings.CombineStrings("left", "right", "-", out string combined));
        Assert.Equal("left-right", combined);
        DateTime now = DateTime.Now;
        // The numbers are plain ints and not zero-padded.
        Assert.Equal("run_" + now.Month + "_" + now.Day + "_" + now.Year, strings.AddDateToString("run"));
    }

    [Fact]
    public void ReadEnvironmentVariable()
    {
        Environment.SetEnvironmentVariable("QTM_TEST_VARIABLE", "bench 7");
        Assert.True(environment.GetEnvironmentVariable("QTM_TEST_VARIABLE", out string value));
        Assert.Equal("bench 7", value);
        Assert.False(environment.GetEnvironmentVariable("QTM_TEST_MISSING", out value));
        Assert.Equal("", value);
        // A missing variable gives false, an empty value, and an ErrorString naming the variable.
        Assert.Equal("QTM_TEST_MISSING is not found.", environment.ErrorString);
    }

    [Fact]
    public void DateAndTimeAsText()
    {
        DateTime now = DateTime.Now;
        // Each field has one or two digits, with a space before the first colon.
        Assert.Matches(@"^\d{1,2} :\d{1,2}:\d{1,2}$", environment.GetSystemTime());
        Assert.Equal(now.Month + "_" + now.Day + "_" + now.Year, environment.GetSystemDate());
        Assert.True(environment.GetFormattedDateTime("yyyy-MM", out string text));
        Assert.Equal(now.ToString("yyyy-MM"), text);
        // A lone "%" is not a valid .NET date format, so the call fails and returns the error text
        // in place of a date.
        Assert.False(environment.GetFormattedDateTime("%", out text));
        Assert.Equal("Invalid format string", text);
    }
}
