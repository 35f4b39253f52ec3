/*
 * Exercises the SUITE log tools on two XML logs for serial SN100 in a temp folder: an older failed
 * log, and a newer passed log with three conditions, a text parameter and a two-element array
 * parameter. The tests expect the newest log by write time to be chosen. They check its CSV report
 * and its renamed copy, whose name is built from conditions and start time. They also check the
 * loop-condition and long-view conversions of the table QsprConvertor builds from that log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using RALNOZA.CorpTest.Libraries.QsprSchemaLibrary;
using RALNOZA.QTMToolKit.Data.Communication.QTMDataFormat;
using RALNOZA.QTMToolKit.Tools;
using Xunit;

public class DataFormatGeneratorTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
    private readonly DataFormatGenerator generator = new DataFormatGenerator();

    public DataFormatGeneratorTests()
    {
        WriteLog("SN100_old.xml", "2026-12-13T08:00:00", "Failed", "<Condition Name='Temperature' Value='25' />"
            + "<Parameter Name='Idd' LowerLimit='1' UpperLimit='10' Value='12' Unit='mA' Result='Failed' />");
        // Backdates the old log by an hour, so by last write time SN100_new.xml is the newer file,
        // which the tests expect to be used.
        File.SetLastWriteTime(Path.Combine(folder, "SN100_old.xml"), DateTime.Now.AddHours(-1));
        WriteLog("SN100_new.xml", "2026-12-14T09:30:00", "Passed", "<Condition Name='Temperature' Value='85' />"
            + "<Condition Name='Voltage' Value='3.3' /><Condition Name='Lot' Value='L7' />"
            + "<Parameter Name='Idd' LowerLimit='1' UpperLimit='10' Value='5.5' Unit='mA' Result='Passed' />"
            + "<Parameter Name='Mode' Value='Fast, quiet' Result='Passed' />"
            + "<ArrayParameter Name='Ripple' Unit='mV'><Element LowerLimit='0' UpperLimit='5' Value='1.5' Result='Passed' />"
            + "<Element LowerLimit='0' UpperLimit='5' Value='2.5' Result='Passed' /></ArrayParameter>");
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    private void WriteLog(string name, string start, string result, string content)
    {
        File.WriteAllText(Path.Combine(folder, name), "<SuiteLog><Session SerialNumber='SN100' StartTime='" + start
            + "' StopTime='" + start + "' Result='" + result + "'><Test Name='Power'>" + content + "</Test></Session></SuiteLog>");
    }

    [Fact]
    public void SuiteLogToCsvReport()
    {
        string loops = Path.Combine(folder, "loops.csv");
        // Only Temperature and Voltage are listed, so they become the trailing CSV columns and Lot
        // is left out.
        File.WriteAllText(loops, "Temperature\r\nVoltage\r\n");
        string csvFolder = Directory.CreateDirectory(Path.Combine(folder, "csv")).FullName;

        Assert.True(generator.GenerateSUITEDataInCSVFormat(folder, csvFolder, loops, "SN100", true, out string error), error);
        // The report is named after the log with _P for a passed session; _F follows a failed one
        // below.
        string[] lines = File.ReadAllLines(Path.Combine(csvFolder, "SN100_new_P.csv"));
        Assert.Equal("UUT_SN,TestName,ParameterName,LowerLimit,NumValue,UpperLimit,CharValue,UOM,TestResult,StartTime,StopTime,Temperature,Voltage", lines[0]);
        Assert.Equal("SN100,Power,Idd,1,5.5,10,,mA,Passed,2026-12-14T09:30:00,2026-12-14T09:30:00,85,3.3", lines[1]);
        // A text value goes to CharValue with the limit and number columns empty, and it is quoted
        // because it holds a comma.
        Assert.Equal("SN100,Power,Mode,,,,\"Fast, quiet\",,Passed,2026-12-14T09:30:00,2026-12-14T09:30:00,85,3.3", lines[2]);
        // lines[3] is Ripple[0], so index 4 holds the second array element with its own limits.
        Assert.Equal("SN100,Power,Ripple[1],0,2.5,5,,mV,Passed,2026-12-14T09:30:00,2026-12-14T09:30:00,85,3.3", lines[4]);

        // With the newer log deleted, the failed log is the only one left, so its report ends in
        // _F.
        File.Delete(Path.Combine(folder, "SN100_new.xml"));
        Assert.True(generator.GenerateSUITEDataInCSVFormat(folder, csvFolder, "", "SN100", true, out error), error);
        Assert.StartsWith("UUT_SN,", File.ReadAllLines(Path.Combine(csvFolder, "SN100_old_F.csv"))[0]);

        Assert.False(generator.GenerateSUITEDataInCSVFormat(folder, csvFolder, "", "SN999", false, out error));
        Assert.NotEmpty(error);
    }

    [Fact]
    public void CopyOrMoveUnderFormattedName()
    {
        string destination = Path.Combine(folder, "renamed", "sub");
        Assert.True(generator.RenameSUITELogFileToFormattedName(folder, "SN100", destination, false, out string error), error);
        // Expected name: serial, Temperature 85 with C, Voltage 3.3 with V, then the start time
        // 2026-12-14T09:30:00 as 20261214_093000; Lot does not appear.
        string renamed = Path.Combine(destination, "SN100_85C_3.3V_20261214_093000.xml");
        Assert.Equal(File.ReadAllText(Path.Combine(folder, "SN100_new.xml")), File.ReadAllText(renamed));

        Assert.False(generator.RenameSUITELogFileToFormattedName(folder, "SN100", destination, false, out error));
        Assert.Contains("already exists", error);

        // An empty destination with the move flag set renames the file in place, and the original
        // name disappears.
        Assert.True(generator.RenameSUITELogFileToFormattedName(folder, "SN100", "", true, out error), error);
        Assert.True(File.Exists(Path.Combine(folder, "SN100_85C_3.3V_20261214_093000.xml")));
        Assert.False(File.Exists(Path.Combine(folder, "SN100_new.xml")));

        Assert.False(generator.RenameSUITELogFileToFormattedName(folder, "SN999", "", false, out error));
        Assert.Equal("No log file found for serial number \"SN999\"", error);
    }

    private DataTable ReadNewLog(string loopConditions)
    {
        QsprConvertor convertor = new QsprConvertor { LoopConditions = loopConditions };
        return convertor.GenerateQDMFormattedData(Path.Combine(folder, "SN100_new.xml"), false, null, null);
    }

    [Fact]
    public void ParseLoopConditionsNamedOrAll()
    {
        // Naming a condition gives only that column and drops ScnValue.
        DataTable table = FormatFunctions.ParseLoopConditions(ReadNewLog("Voltage"), true, out List<string> names, out string error);
        Assert.Equal("", error);
        Assert.Equal(new[] { "Voltage" }, names);
        Assert.Equal("3.3", table.Rows[0]["Voltage"]);
        Assert.False(table.Columns.Contains("ScnValue"));

        // A blank condition list gives every condition in log order and keeps ScnValue.
        table = FormatFunctions.ParseLoopConditions(ReadNewLog(" "), false, out names, out error);
        Assert.Equal(new[] { "Temperature", "Voltage", "Lot" }, names);
        Assert.Equal("L7", table.Rows[3]["Lot"]);
        Assert.True(table.Columns.Contains("ScnValue"));
    }

    [Fact]
    public void LongViewMakesArrayElementsOrdinaryRows()
    {
        FormatArgs args = new FormatArgs { DataSource = ReadNewLog(""), SelectedFormatOption = FormatFunctions.FormatOptions.LongView };
        DataTable table = args.DataSource;
        // The table is expected to change in place, with Ripple split into Ripple[0] and
        // Ripple[1]: 4 rows are Idd, Mode and the two elements.
        FormatFunctions.GetDataInLongView(ref args, out string error, out bool truncated, null);
        Assert.Same(table, args.DataSource);
        Assert.Equal("", error);
        Assert.False(truncated);
        Assert.Equal(4, table.Rows.Count);
        Assert.Equal("Idd", table.Rows[0]["ParameterName"]);
        DataRow element = table.Rows[2];
        Assert.Equal(new object[] { "Ripple[0]", "0", "1.5", "5", "" },
            new[] { element["ParameterName"], element["LowerLimit"], element["NumValue"], element["UpperLimit"], element["CharValue"] });
    }
}
