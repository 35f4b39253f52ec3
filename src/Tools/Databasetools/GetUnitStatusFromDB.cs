using System;
using System.Windows.Forms;
using RALNOZA.QTMDotNetKernelInterface;


namespace RALNOZA.QTMToolKit.Tools.Databasetools
{
	[QTMTestClass]		
	public class GetUnitStatusFromDB
	{
		[QTMTest(Description="Gets the unit status for the given serial number,testerid and visitnumber combination",CanAddToTestPlan=true)]
	    [QTMParameter(ArgumentName="Server",DefaultValue="sqlserver.example\\SQL2K8", Description="Name of the Server")]
		[QTMParameter(ArgumentName="Database",DefaultValue="QTMDB_SITE", Description="Name of QSPR Database")]
		[QTMParameter(ArgumentName="SerialNumber", Description="Serial number of the unit")]
		[QTMParameter(ArgumentName="TesterID", Description="TesterID of the unit")]
		[QTMParameter(ArgumentName="LastVisitOnly", Description="Only Looks at the LastVisit of the Unit", DefaultValue="False")]
		[QTMParameter(ArgumentName="UnitStatus", Description="Unit status \n -3:Unknown exception \n -2: Input parameter not in correct format \n 0: Serial Number not found in Database \n 1: Failed \n 2:Passed")]
		public bool GetUnitStatus(string Server, string Database,string SerialNumber, string TesterID, bool LastVisitOnly, out int UnitStatus)
		{
            // Unknown is the starting status and is kept only if the method leaves before the
            // input checks finish.
            UnitStatusOutputType unitStatus = UnitStatusOutputType.Unknown;
		    UnitStatus = (int) unitStatus;
		    try
			{
                // Any of the four strings null or empty yields BadInput and false without opening
                // a connection.
                if (string.IsNullOrEmpty(SerialNumber) || string.IsNullOrEmpty(TesterID) || string.IsNullOrEmpty(Server) || string.IsNullOrEmpty(Database))
				{
					unitStatus = UnitStatusOutputType.BadInput;
					return false;
				}
				else
                {                    
                    var columnName = "GlobalResult";
                    // Server supplies both the workstation id and the data source in the
                    // connection string.
                    var connectionString = "workstation id=" + Server + ";packet size=4096;user id=DB_USER;data source="
                        + Server + ";persist security info=True;initial catalog=" + Database + ";password=DB_PASSWORD";
                    using (var databaseConnection = new System.Data.SqlClient.SqlConnection(connectionString))
                    {
                        databaseConnection.Open();
                        string sqlQuery;
                        if (LastVisitOnly)
                        {
                            // Only the fixed column name is formatted into the SQL text; the
                            // serial number and tester ID go in as parameters.
                            sqlQuery = string.Format(@"select {0} from viewSessionUnitInfov2 where UUT_SN = @serialNumber and TesterID = @testerID and LastVisit = 1", columnName);
                        }
                        else
                        {
                            sqlQuery = string.Format(@"select {0} from viewSessionUnitInfov2 where UUT_SN = @serialNumber and TesterID = @testerID", columnName);
                        }
                        var sqlCommand = new System.Data.SqlClient.SqlCommand(sqlQuery, databaseConnection);
                        sqlCommand.Parameters.AddWithValue("@serialNumber", SerialNumber);
                        sqlCommand.Parameters.AddWithValue("@testerID", TesterID);
                        var reader = sqlCommand.ExecuteReader();
                        bool passed = false;
                        // No rows means SerialNumberNotFound, which also covers a serial number
                        // recorded only under a different tester ID.
                        if (reader.HasRows)
                        {
                            // One row reading "passed" in any letter case is enough: visits
                            // Failed, Passed, Failed give Passed. A NULL result converts to an
                            // empty string and counts as not passed.
                            while (reader.Read())
                            {
                                string overAllTestResult = reader[columnName].ToString();
                                if (overAllTestResult.ToLower() == "passed")
                                    passed = true;
                            }
                            if (passed)
                                unitStatus = UnitStatusOutputType.Passed;
                            else
                                unitStatus = UnitStatusOutputType.Failed;
                        }
                        else
                        {
                            unitStatus = UnitStatusOutputType.SerialNumberNotFound;
                        }                        
                    }
                }
				// True means the query ran, so failed and not-found units also return true and are
				// told apart only by UnitStatus.
				return true;
			}
			catch(Exception ex)
			{
                unitStatus = UnitStatusOutputType.Unknown;
                // MessageBox.Show is modal, so the test stays blocked until the dialog is
                // dismissed.
                MessageBox.Show(ex.Message);
				return false;
			}
            finally
            {
                // Copying in finally publishes the final status on every exit, including the
                // bad-input return and the catch.
                UnitStatus = (int)unitStatus;
            }
		}

	}
}
