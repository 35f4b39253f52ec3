using System;
using RALNOZA.QTMDotNetKernelInterface;
using RALNOZA.QTMToolKit.Tools;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace RALNOZA.QTMToolKit.Tools.Databasetools
{
    /// <summary>
    /// Name     :    	GetParamValueFromDB.cs     
    /// Type      :    	Test Class
    /// 
    /// Procedure:          
    /// Gets the specified Parameter Value from QSPR database using server name, SQL server
    /// connection string and the Parameter value that user needs. Test class uses SQL commands
    /// to search for the tester id and paramater name and fetches the parameter value for the
    /// latest record.
    /// 
    /// </summary>
    [QTMTestClass]
    public class GetParamValueFromDB
    {
        private string testerID;
        private string paramName;
        private string dbname ;
        private string servername ;
        private string testName = "" ;
        private string serialID = "";
        private string paramValue;
        private string unitString;               
                   

        public GetParamValueFromDB()
        {            
                     
        }

        /// <summary>
        /// Gets or Sets TesterID Value
        /// </summary>
        [QTMParameter(ParameterIOType.Input, TestList = "GetParamValue")]
      
         public string TesterID
        {
            get
            {
                return testerID;
            }
            set
            {
                testerID = value;
            }
        }

        /// <summary>
        /// Gets or sets the Parameter Name
        /// </summary>
        [QTMParameter(ParameterIOType.Input, TestList = "GetParamValue")]
     
         public string ParamName
        {
            get
            {
                return paramName;
            }
            set
            {
                paramName = value;
            }
        }

        /// <summary>
        /// Gets or Sets Database Name
        /// </summary>
        [QTMParameter(ParameterIOType.Input, TestList = "GetParamValue")]
      
         public string Database
        {
            get
            {
                return dbname;
            }
            set
            {
                dbname = value;
            }
        }

        /// <summary>
        /// Gets or sets the servername
        /// </summary>
        [QTMParameter(ParameterIOType.Input, TestList = "GetParamValue")]
     
         public string Server
        {
            get
            {
                return servername;
            }
            set
            {
                servername = value;
            }
        }
        /// <summary>
        /// Gets or Sets TestName  value..this field is optional..
        /// </summary>
        [QTMParameter(ParameterIOType.Input, TestList = "GetParamValue")]
  
        public string TestName
        {
            get
            {
                return testName;
            }
            set
            {
                testName = value;
            }
        }
        /// <summary>
        /// Gets or Sets SerialID value..this field is optional
        /// </summary>
        public string SerialID
        {
            get
            {
                return serialID;
            }
            set
            {
                serialID = value;
            }
        }
        /// <summary>
        /// Gets or Sets the Parameter Value
        /// </summary>
         [QTMParameter(ParameterIOType.Output, TestList="GetParamValue")] 
       
         public string ParamValue
        {
            get
            {
                return paramValue;
            }
            set
            {
                paramValue = value;
            }
        }

       
        /// <summary>
        /// Connects with the QSPR database using Server Name and SQL connection string.
        /// Gets the required Parameter value and returns the value to Qualgui.
        ///
        // Required Parameters:
        /// 1. DB Name       - example QSPR 
        /// 2.  Servername   - SQL server instance name
        /// 3. testerID      - Unique TesterID from Soc_SDRAudit table in QSPR database.
        /// 4.  ParamName    - Name of the Parameter Value needs to be fetched from QSPR database. 

        // Optional Parameters:   You need to do this TestName in your test plan..Else dont drag and drop th 'GetParamvalue' testclass..
        /// 5. TestName      - Name of the Test performed for that test node. Provide this input only if you need to get the 
        ///                     Parameter value for specific Test Node else dont drag and drop this test class GetParamValue class in test plan.
        //  6. SerialID      - SerialID or Packaged Serial Number for that particular DUT.. but if no input is provided here, testclass will take public serial ID   
        /// 
        /// </summary>
        /// <returns></returns>
        /// 
        [QTMTest(CanAddToTestPlan = true)]
        public bool GetParamValue()
        {
            bool retVal = true;
            string connectionString;
           
            try
            {
                // The connection string is built by plain concatenation, so Server and Database
                // must not contain ';' or they change other settings.
                connectionString = "workstation id=" + Server + ";packet size=4096;user id=QDMAppUser;data source=" + Server + ";persist security info=True;initial catalog=" + Database + ";password=<password>";

                //Start: Check for input input packaged serial ID and get from debugm message otherwise
                if (string.IsNullOrEmpty(serialID))
                {
                    // The current unit's serial number is looked up; the step fails only when
                    // the host has none.
                    if (SerialNumber.GetCurrentSerialNumber(out unitString) == false)
                    {
                        return false;
                    }

                } //End 
                else
                {
                    // The explicit SerialID replaces the unit's serial number for the query.
                    unitString = SerialID;
                }
                using (SqlConnection myConnection = new SqlConnection(connectionString))
                {
                    myConnection.Open();

                    // Everything from the first "-DW" onward is dropped before the query, so
                    // "AB12-DW3" is looked up as "AB12".
                    if (unitString.Contains("-DW") == true)
                    {
                        string[] stringSeparator = new string[] { "-DW" };
                        // RemoveEmptyEntries matters when the string starts with "-DW": then
                        // result[0] is the text after the marker, and a bare "-DW" leaves no
                        // entries and indexing throws into the catch below.
                        string[] result = unitString.Split(stringSeparator, StringSplitOptions.RemoveEmptyEntries);
                        unitString = result[0]; // replacing the original value..
                    }


                    // LastVisit = 1 restricts the lookup to the latest visit's row, so older
                    // retests of the same unit are ignored.
                    string SQL = "Select NumResult from viewParameterResult where LastVisit = 1 and ";

                    SQL = SQL + "TesterID = @TesterID and ParamName = @ParamName ";

                    SQL = SQL + " and SerialID = @SerialID";


                    // The NodeName filter and its parameter are added under the same condition;
                    // the two checks must stay in step or the command fails on a missing or unused
                    // parameter.
                    if (TestName.Length > 0)
                    {
                        SQL = SQL + " and NodeName = @NodeName";
                    }

                    SqlCommand myCommand = new SqlCommand(SQL, myConnection);
                    // Values go in as SQL parameters rather than into the query text; a null input
                    // becomes an empty string, which matches no real row.
                    myCommand.Parameters.AddWithValue("@TesterID", testerID ?? "");
                    myCommand.Parameters.AddWithValue("@ParamName", ParamName ?? "");
                    myCommand.Parameters.AddWithValue("@SerialID", unitString ?? "");
                    if (TestName.Length > 0)
                    {
                        myCommand.Parameters.AddWithValue("@NodeName", TestName);
                    }
                    SqlDataReader myReader = myCommand.ExecuteReader();

                    // Only the first row returned is read; with no ORDER BY, several matching rows
                    // give no defined pick.
                    if (myReader.Read() == true)
                    {
                        ParamValue = myReader["NumResult"].ToString();

                    }
                    else
                    {

                         // No matching row yields the marker value "-9999" and a failed step, so
                         // the caller can tell a missing result from a stored value.
                         ParamValue = "-9999";
                         retVal = false;

                    }
                   
                }
                
                return retVal;
            }
            catch(Exception ex)
            {
                // Any failure, including a connection or query error, is shown in a blocking
                // dialog and reported as a failed step.
                MessageBox.Show(ex.Message);
                return false;

            }
            
        }

    }//End 
}//End 
