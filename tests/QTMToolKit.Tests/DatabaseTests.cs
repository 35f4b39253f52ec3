using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using RALNOZA.QTMDotNetKernelInterface;
using RALNOZA.QTMToolKit.Tools.Databasetools;
using Xunit;

/// <summary>Starts the SQL Server stand-in on a free loopback port with the results schema and a few rows.</summary>
public class ResultsDatabase : IDisposable
{
    private readonly Process standIn;
    public readonly string Server;

    public ResultsDatabase()
    {
        DirectoryInfo root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "QTMToolKit.sln")))
            root = root.Parent;
        string standInDll = Directory.GetFiles(Path.Combine(root.FullName, "stubs", "SqlServerStandIn", "bin"), "SqlServerStandIn.dll", SearchOption.AllDirectories).First();
        string schema = Path.Combine(root.FullName, "src", "Tools", "Databasetools", "ResultsDatabase.sql");
        standIn = Process.Start(new ProcessStartInfo("dotnet", "\"" + standInDll + "\" 0 \"" + schema + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        string listening = standIn.StandardOutput.ReadLine();
        Server = "127.0.0.1," + listening.Substring(listening.LastIndexOf(':') + 1);

        // The INSERT gives no column list, so values go in by position and must follow the column
        // order of ResultsDatabase.sql.
        Insert("viewParameterResult", "T1", "SN100", "Power", "Idd", 5.5, 1);
        Insert("viewParameterResult", "T1", "SN100", "Cold", "Idd", 4.25, 1);
        Insert("viewParameterResult", "T1", "SN100", "Power", "Idd", 9.0, 0);
        Insert("viewParameterResult", "T1", "SN200", "Power", "Idd", 7.0, 1);
        Insert("viewSessionUnitInfov2", "SN100", "T1", "Failed", 0);
        Insert("viewSessionUnitInfov2", "SN100", "T1", "Passed", 1);
        Insert("viewSessionUnitInfov2", "SN200", "T1", "Passed", 0);
        Insert("viewSessionUnitInfov2", "SN200", "T1", "Failed", 1);
    }

    private void Insert(string table, params object[] values)
    {
        using (SqlConnection connection = new SqlConnection("data source=" + Server + ";initial catalog=QTMDB;user id=test;password=test"))
        {
            connection.Open();
            string[] names = values.Select((v, i) => "@p" + i).ToArray();
            SqlCommand insert = new SqlCommand("INSERT INTO " + table + " VALUES (" + string.Join(",", names) + ")", connection);
            for (int i = 0; i < values.Length; i++)
                insert.Parameters.AddWithValue(names[i], values[i]);
            insert.ExecuteNonQuery();
        }
    }

    public void Dispose()
    {
        standIn.Kill();
    }
}

public class DatabaseTests : IClassFixture<ResultsDatabase>
{
    private readonly ResultsDatabase database;

    public DatabaseTests(ResultsDatabase database)
    {
        this.database = database;
    }

    private GetParamValueFromDB Query(string serialId, string testName)
    {
        GetParamValueFromDB query = new GetParamValueFromDB { Server = database.Server, Database = "QTMDB", TesterID = "T1", ParamName = "Idd", TestName = testName };
        query.SerialID = serialId;
        return query;
    }

    [Fact]
    public void ParameterValueOfTheLastVisit()
    {
        // The "-DW3" suffix is still expected to match SN200, whose single row gives 7.0, read
        // back as "7".
        GetParamValueFromDB query = Query("SN200-DW3", "");
        Assert.True(query.GetParamValue());
        Assert.Equal("7", query.ParamValue);

        // Of SN100's rows, only one is for test Cold, so the test name narrows the search to 4.25.
        query = Query("SN100", "Cold");
        Assert.True(query.GetParamValue());
        Assert.Equal("4.25", query.ParamValue);

        // An unknown serial returns false and leaves "-9999" as the value.
        query = Query("SN300", "");
        Assert.False(query.GetParamValue());
        Assert.Equal("-9999", query.ParamValue);
    }

    [Fact]
    public void ParameterValueOfTheCurrentUnit()
    {
        // With no SerialID set, the query is expected to fail until SerialNumber.SetCurrentUnit
        // names a unit. For SN100 and Power it then returns 5.5, the row seeded with 1, not 9.0.
        GetParamValueFromDB query = Query(null, "Power");
        Assert.False(query.GetParamValue());
        SerialNumber.SetCurrentUnit("SN100", 0);
        try
        {
            Assert.True(query.GetParamValue());
            Assert.Equal("5.5", query.ParamValue);
        }
        finally
        {
            // Clears the current unit, since that state is process-wide and shared with the other
            // tests.
            SerialNumber.SetCurrentUnit(null, -1);
        }
    }

    [Fact]
    public void UnitStatus()
    {
        GetUnitStatusFromDB status = new GetUnitStatusFromDB();
        // SN100 has Failed on its row ending 0 and Passed on its row ending 1, and Passed is
        // expected.
        Assert.True(status.GetUnitStatus(database.Server, "QTMDB", "SN100", "T1", false, out int unitStatus));
        Assert.Equal((int)UnitStatusOutputType.Passed, unitStatus);
        Assert.True(status.GetUnitStatus(database.Server, "QTMDB", "SN200", "T1", false, out unitStatus));
        Assert.Equal((int)UnitStatusOutputType.Passed, unitStatus);
        // SN200 has the opposite rows, and the flag set to true switches the expected status from
        // Passed to Failed.
        Assert.True(status.GetUnitStatus(database.Server, "QTMDB", "SN200", "T1", true, out unitStatus));
        Assert.Equal((int)UnitStatusOutputType.Failed, unitStatus);
        Assert.True(status.GetUnitStatus(database.Server, "QTMDB", "SN300", "T1", false, out unitStatus));
        Assert.Equal((int)UnitStatusOutputType.SerialNumberNotFound, unitStatus);
        // An empty tester ID is expected to fail with BadInput, while an unknown serial still
        // succeeds, reporting SerialNumberNotFound.
        Assert.False(status.GetUnitStatus(database.Server, "QTMDB", "SN100", "", false, out unitStatus));
        Assert.Equal((int)UnitStatusOutputType.BadInput, unitStatus);
    }
}
