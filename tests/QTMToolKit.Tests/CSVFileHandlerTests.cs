/*
 * Checks CSVFileHandler against a three-line CSV written to a temp file with a unique Guid name.
 * The tests cover reading row by row after OpenCSVFile, looking up cells by index, header name or
 * key, the texts left in ErrorMsg on misses, and writing or appending files. xUnit builds a new
 * instance for each test, so each test starts from the same file, and Dispose deletes it.
 */
using System;
using System.Data;
using System.IO;
using RALNOZA.QTMToolKit.Tools;
using Xunit;

public class CSVFileHandlerTests : IDisposable
{
    private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
    private readonly CSVFileHandler csv = new CSVFileHandler();

    public CSVFileHandlerTests()
    {
        // A header, then two data rows: the quoted "x,y" keeps a comma inside one cell, and row B
        // leaves Value empty, which the asserts below depend on.
        File.WriteAllText(file, "Name,Value,Note\nA,1,\"x,y\"\nB,,plain\n");
        csv.CSVFileName = file;
    }

    public void Dispose()
    {
        File.Delete(file);
    }

    [Fact]
    public void ReadRowByRow()
    {
        // Reading before OpenCSVFile is expected to fail with a message that names that call.
        Assert.False(csv.GetNextRowData(0, 1, true, out string data, out bool more));
        Assert.Contains("OpenCSVFile", csv.ErrorMsg);

        Assert.True(csv.OpenCSVFile(true));
        // Per these asserts, the third argument advances to the next row after reading: the false
        // call reads columns 1 to 2 of row A and stays there, so the next call reads A again. The
        // out flag then says whether a row follows. Columns 1 to 5 of row B succeed, joining the
        // empty Value and Note.
        Assert.True(csv.GetNextRowData(1, 2, false, out data, out more));
        Assert.Equal("1,x,y", data);
        Assert.True(csv.GetNextRowData(0, 0, true, out data, out more));
        Assert.Equal("A", data);
        Assert.True(more);
        Assert.True(csv.GetNextRowData(1, 5, true, out data, out more));
        Assert.Equal(",plain", data);
        Assert.False(more);

        // Past the last row the call still returns true, but with empty data and a message.
        Assert.True(csv.GetNextRowData(0, 1, true, out data, out more));
        Assert.Equal("", data);
        Assert.Equal("Data not available for the given row.", csv.ErrorMsg);

        csv.CSVFileName = file + ".missing";
        Assert.False(csv.OpenCSVFile(false));
        Assert.NotEmpty(csv.ErrorMsg);
    }

    [Fact]
    public void LookUpCells()
    {
        // The padded header name still matches, and rows count from the header as row 0, so B is
        // row 2.
        Assert.True(csv.GetRowColIndex(" Name ", "B", out int row, out int col));
        Assert.Equal(2, row);
        Assert.Equal(0, col);
        Assert.True(csv.GetCellValueUsingColumnName("Note", 1, out string cell));
        Assert.Equal("x,y", cell);
        // The argument order is column, then row: column 1 of row 2 is B's empty Value.
        Assert.True(csv.GetCellValue(1, 2, out cell));
        Assert.Equal("", cell);
        Assert.True(csv.GetCellValueFromKey("Name", "B", "Note", out cell));
        Assert.Equal("plain", cell);
        // Both double and single quotes are expected to be stripped, and an empty field stays as
        // "".
        Assert.Equal(new[] { "a", "b,c", "d", "", "e" }, csv.SplitCSVWithQuotes("a,\"b,c\",'d',,e"));
    }

    [Fact]
    public void LookUpsOfMissingColumnsAndRows()
    {
        Assert.False(csv.GetRowColIndex("Missing", "B", out int row, out int col));
        // A miss leaves -9999 as the row index.
        Assert.Equal(-9999, row);
        Assert.Equal("Column header Missing not found", csv.ErrorMsg);
        Assert.False(csv.GetRowColIndex("Name", "Z", out row, out col));
        Assert.Equal("Z not found at column 0", csv.ErrorMsg);
        Assert.False(csv.GetCellValueUsingColumnName("Note", 9, out string cell));
        Assert.Equal("Row 9 not found ", csv.ErrorMsg);
        Assert.False(csv.GetCellValue(7, 1, out cell));
        Assert.Equal("Column 7 not found ", csv.ErrorMsg);
        Assert.False(csv.GetCellValueFromKey("Name", "Z", "Note", out cell));
    }

    [Fact]
    public void WriteFiles()
    {
        DataTable table = new DataTable();
        table.Columns.Add("Name");
        table.Columns.Add("Value");
        table.Rows.Add("A", "1,5");
        table.Rows.Add("B", "2");
        table.Rows.Add("C", "say \"hi\"");
        Assert.True(csv.CreateACSVFile(table, file, true));
        // Expected output uses CRLF line ends, quotes fields that hold a comma or a quote, and
        // doubles inner quotes; the header row is written only when the last argument is true.
        Assert.Equal("Name,Value\r\nA,\"1,5\"\r\nB,2\r\nC,\"say \"\"hi\"\"\"\r\n", File.ReadAllText(file));
        Assert.True(csv.GetCellValue(1, 3, out string cell));
        Assert.Equal("say \"hi\"", cell);
        Assert.True(csv.CreateACSVFile(table, file, false));
        Assert.Equal("A,\"1,5\"\r\nB,2\r\nC,\"say \"\"hi\"\"\"\r\n", File.ReadAllText(file));
        Assert.False(csv.CreateACSVFile(null, file, true));

        File.WriteAllText(file, "A,1");
        Assert.True(csv.AppendCsvRow("B,2", file));
        Assert.True(csv.AppendCsvRow("C,3", file));
        // The file starts without a trailing newline, so each append is expected to start a new
        // line and end its own row with one.
        Assert.Equal("A,1" + Environment.NewLine + "B,2" + Environment.NewLine + "C,3" + Environment.NewLine, File.ReadAllText(file));
        Assert.False(csv.AppendCsvRow("D,4", file + ".missing"));
        // A table without columns fails.
        Assert.False(csv.CreateACSVFile(new DataTable(), file + ".empty", true));
    }
}
