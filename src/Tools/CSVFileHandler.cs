using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using RALNOZA.QTMDotNetKernelInterface;

namespace RALNOZA.QTMToolKit.Tools
{
    [QTMTestClass]
    public class CSVFileHandler
    {
        /// <summary>
        /// Set only by OpenCSVFile and read only by GetNextRowData; the lookup methods declare
        /// local arrays of the same name that hide this field.
        /// </summary>
        private string[] csvAllRows;
        /// <summary>
        /// Index in csvAllRows of the row GetNextRowData returns next.
        /// </summary>
        private int currRow;
        private string csvFileName;
        private string errorMsg;

        public CSVFileHandler()
        { }

        [QTMParameter(ParameterIOType.UserInput, 
            TestList="OpenCSVFile,GetRowColIndex,GetCellValueUsingColumnName,GetCellValue,GetCellValueFromKey",
            DisplayHint = DisplayHints.TestName,
            Description = "Name of the CSV file.")]
        public string CSVFileName
        {
            get { return csvFileName; }
            set { csvFileName = value; }
        }

        [QTMParameter(ParameterIOType.Output,
        	TestList="OpenCSVFile,GetNextRowData,GetRowColIndex,GetCellValueUsingColumnName,GetCellValue,GetCellValueFromKey")]
        public string ErrorMsg
        {
            get { return errorMsg; }
            set { errorMsg = value; }
        }

        [QTMTest(Description= "Opens a CSVFile and keeps the contents available for furhter reading from other tests", 
        		 CanAddToTestPlan = true)]
        public bool OpenCSVFile(bool skipHeader)
        {
        	errorMsg = "";
        	try
        	{
        		// Opening again replaces the held lines and resets the cursor, so reading starts
        		// over even for the same file.
        		csvAllRows = File.ReadAllLines(csvFileName);
        		currRow = 0;
        		
        		if(skipHeader)
        		{
        			//skip the first row
        			currRow = 1;
        		}        		
        		
        		return true;
        	}
        	catch(Exception ex)
        	{
        		errorMsg = ex.Message;
        		return false;
        	}
        }
        
        [QTMTest(Description= "Reads the data from Start to EndCol as a string." +
        		" Call OpenCSVFile test first. Also returns a bool that indicates if there is more data or" +
        		" not. Col and Row index starts with 0", 
        		 CanAddToTestPlan = true)]
        public bool GetNextRowData(int startCol, int endCol, bool gotoNextRow, out string data, out bool nextRowAvilable)
        {
        	data = "";
        	errorMsg = "";
        	nextRowAvilable = false;
        	string[] rowFields;
        	
        	try
        	{
        		if(csvAllRows == null)
        		{
        			errorMsg = "Make sure there is a CSV file open using OpenCSVFile test";
        			return false;
        		}
        		
        		// Past the last row the call still returns true with empty data and ErrorMsg set,
        		// so callers must stop on nextRowAvilable or ErrorMsg rather than on the return
        		// value.
        		if(csvAllRows.GetLength(0) > currRow)
        		{
        		    rowFields = SplitCSVWithQuotes(csvAllRows[currRow]);

        			// With gotoNextRow false the cursor stays put, so the next call returns the
        			// same row again.
        			if(gotoNextRow)
        				currRow++;
        			
        			// Fields startCol through endCol inclusive are joined with commas, stopping
        			// early at the row's last field; for row "a,b,c,d" with startCol 1 and endCol
        			// 2 the result is "b,c". Because the end check follows the append, endCol
        			// below startCol still yields the startCol field alone.
        			int colNum = startCol;
        			while(true)
        			{
        				
        				if(rowFields.Length > colNum)
        					data = data + rowFields[colNum++] + ",";
	    				else
	    					break;
        					

        				if(colNum > endCol)
        					break;
        			}        			
        			
        			if(data.EndsWith(","))
        				data = data.Remove(data.LastIndexOf(','));
        			
        			
        			// With gotoNextRow false this is always true, because the cursor still points
        			// at the row just read.
        			if(csvAllRows.GetLength(0) > currRow)
        			{
        				nextRowAvilable = true;
        			}
        		}
        		else
        		{
        			errorMsg = "Data not available for the given row.";
        		}
        		
        		return true;
        	}
        	catch(Exception ex)
        	{
        		errorMsg = ex.Message;
        		return false;
        	}
        }
        
        [QTMTest(Description="Creates a CSVfile based on the input Data Table", 
        		 CanAddToTestPlan = true)]
        public bool CreateACSVFile(DataTable dataTable, string csvFileName, bool includeColNames)
        {
        	int k;
        	// A null table returns false without any log entry.
        	if (dataTable == null)
        		return false;
        	
        	StreamWriter writer = null;
        	try
        	{
        		DebugMessage.Write("CreateCSVFile", " Column count " + dataTable.Columns.Count);

	        	// The csvFileName parameter hides the field, so this test ignores CSVFileName;
	        	// File.CreateText overwrites any existing file.
	        	writer = File.CreateText(csvFileName);
	        	
                // Names and values are written as the first count minus one columns, each followed
                // by a comma, then the last column with CRLF; a table with no columns makes index
                // -1 throw, which ends up in the catch as a false return.
                int lastColNum = dataTable.Columns.Count;
                if(includeColNames)
                {
                    for(k=0; k < lastColNum - 1; k++)
                    {
                        writer.Write(dataTable.Columns[k].ColumnName +
                                                    ",");
                    }
                    writer.Write(dataTable.Columns[lastColNum-1].ColumnName + "\r\n");
                }
                
                string str;
	            foreach(DataRow row in dataTable.Rows)
	            {
                    for(k=0; k < lastColNum - 1; k++)
                    {
                        str = row[k].ToString();
                        // Values containing a comma or a quote are wrapped in quotes, with each
                        // embedded quote doubled.
                        if(str.Contains(",") || str.Contains("\""))
                        {
                            str = @"""" + str.Replace("\"", "\"\"") + @"""";
                        }
                        writer.Write(str + ",");
                    }
                    str = row[lastColNum-1].ToString();
                    if(str.Contains(",") || str.Contains("\""))
                    {
                        str = @"""" + str.Replace("\"", "\"\"") + @"""";
                    }
                    writer.Write(str + "\r\n");
	            }
	            
	            writer.Flush();
	            writer.Close();
        	}
        	catch(Exception ex)
        	{
        		// Closing here releases the file handle when a write fails part way.
        		if (writer != null)
        			writer.Close();
        		DebugMessage.Write("CreateCSVFile", ex.Message);
        		return false;
        	}
        	
        	return true;
        }

        [QTMTest(Description = "Appends a comma separated string as a new row in the specified CSV filename.",
                CanAddToTestPlan = true)]
        [QTMParameter(ArgumentName="CommaSepString", Description="The comma separate string to append as a new row")]
        [QTMParameter(ArgumentName="CsvFileName", Description="The name of the CSV file to append the row to")]
        public bool AppendCsvRow(string CommaSepString, string CsvFileName)
        {
            try
            {
                if (File.Exists(CsvFileName))
                {
                    // The whole file is read only to check its ending; if the last line lacks a
                    // newline, one is put in front so the new row starts its own line, e.g. "a,b"
                    // then "x,y" gives two lines. An empty file also gets that leading newline, so
                    // its first line stays blank.
                    string dataInFile = File.ReadAllText(CsvFileName);
                    string stringToAppend = CommaSepString + Environment.NewLine;
                    if (!dataInFile.EndsWith(Environment.NewLine))
                    {
                        stringToAppend = Environment.NewLine + stringToAppend;
                    }

                    File.AppendAllText(CsvFileName, stringToAppend);
                }
                else
                {
                    DebugMessage.Write("Error", "Failed to append Csv row, the file does not exist: " + CsvFileName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                DebugMessage.Write("AppendCsvRow", ex.Message);
                return false;
            }

            return true;
        }
        
        [QTMTest(Description = "Returns Row and column index (0 based index) from a CSV file based on Column Name and Row value", 
        		 CanAddToTestPlan = true)]
        public bool GetRowColIndex(string csvColumnName, string csvRowValue, out int csvRowNo, out int csvColNo)
        {
        	// Both outputs start at -9999; if the column is found but no row matches, csvColNo is
        	// set and csvRowNo stays -9999.
        	csvRowNo = csvColNo = -9999;
        	errorMsg = "";
        	
        	try
        	{
        		// Only the inputs are trimmed, and comparison is exact and case-sensitive, so a
        		// header with surrounding spaces never matches.
        		csvColumnName = csvColumnName.Trim();
        		csvRowValue = csvRowValue.Trim();
        		
	        	string[] csvAllRows = File.ReadAllLines(csvFileName);
	    		// An empty file makes index 0 throw, which the catch turns into ErrorMsg.
	    		string[] csvHeaders = SplitCSVWithQuotes(csvAllRows[0]);
	    		int i = 0;
	    		for(i = 0; i < csvHeaders.Length; i++)
	    		{
	    			if(csvHeaders[i] == csvColumnName)
	    				break;
	    		}
	    		if(i >=csvHeaders.Length)
	    		{
	    			errorMsg = "Column header " + csvColumnName + " not found";
	    			return false;
	    		}
	    		else
	    		{
	    			csvColNo = i;
	    		}
	    		
	    		int j = 0;
	    		// Data rows start at index 1 and the first match wins; rows too short to have the
	    		// column are skipped. The returned index counts the header as row 0, so it can be
	    		// passed straight to GetCellValue.
	    		for(j = 1; j < csvAllRows.Length; j++)
	    		{
	    			string currRowStr = csvAllRows[j];
	    			string[] rowFields = SplitCSVWithQuotes(currRowStr);
	    			if(rowFields.Length > csvColNo)
	    			{
    					if(rowFields[csvColNo] == csvRowValue)
    						break;
	    			}
	    		}
	    		
	    		if(j >= csvAllRows.Length)
	    		{
	    			errorMsg = csvRowValue + " not found at column " + csvColNo;
	    			return false;
	    		}
	    		else
	    		{
	    			csvRowNo = j;
	    		}
	    		
	    		return true;
        	}
        	catch(Exception ex)
        	{
        		errorMsg = ex.Message;
        		return false;
        	}
        }

        [QTMTest(Description = "Returns cell value from a CSV file based on Column name and row number (0 based index)", 
        		 CanAddToTestPlan = true)]
        public bool GetCellValueUsingColumnName(string csvColumnName, int csvRowNo, out string csvCellValue)
        {
        	csvCellValue = "";
        	errorMsg = "";
        	
        	try
        	{
        		csvColumnName = csvColumnName.Trim();
	        	string[] csvAllRows = File.ReadAllLines(csvFileName);
	    		string[] csvHeaders = SplitCSVWithQuotes(csvAllRows[0]);
	    		int i = 0;
	    		for(i = 0; i < csvHeaders.Length; i++)
	    		{
	    			if(csvHeaders[i] == csvColumnName)
	    				break;
	    		}
	    		if(i >=csvHeaders.Length)
	    		{
	    			errorMsg = "Column header " + csvColumnName + " not found";
	    			return false;
	    		}
	    		
	    		// The row number counts the header as row 0, so asking for row 0 returns the
	    		// header name itself.
	    		return GetCellValueFromStringArray(csvAllRows, i, csvRowNo, out csvCellValue);
	    		
        	}
        	catch(Exception ex)
        	{
        		DebugMessage.Write("GetCellValueFromHeaderFromCSVFile", ex.Message);
        		errorMsg = ex.Message;
        		return false;
        	}
        }

        [QTMTest(Description = "Returns the cell value from a CSV file based on the Column and Row index" +
        						" (0 based index)", 
        		 CanAddToTestPlan = true)]
        public bool GetCellValue(int csvColNo, int csvRowNo, out string csvCellValue)
        {
        	csvCellValue = "";
        	errorMsg = "";
        	
        	try
        	{
        		// The file is read afresh, so this works without OpenCSVFile and sees edits made
        		// since.
        		string[] csvAllRows = File.ReadAllLines(csvFileName);
        		return GetCellValueFromStringArray(csvAllRows, csvColNo, csvRowNo, out csvCellValue);
        	}
        	catch(Exception ex)
        	{
        		errorMsg = ex.Message;
        		return false;
        	}
        }
        
        private bool GetCellValueFromStringArray(string[] rows, int colNo, int rowNo, out string cellValue)
        {
        	cellValue = "";
        	errorMsg = "";
        	try
        	{
    			// Only the upper bound is checked; a negative row or column index throws and is
    			// caught below, leaving its message in errorMsg.
    			if(rows.Length <= rowNo)
    			{
    				errorMsg = "Row " + rowNo + " not found ";
    				return false;
    			}
        		string currRowStr= rows[rowNo];
				string[] rowFields = SplitCSVWithQuotes(currRowStr);
				if(rowFields.Length > colNo)
				{
					cellValue = rowFields[colNo];
				}
				else
				{
					errorMsg = "Column " + colNo + " not found ";
    				return false;
				}
        	}
        	catch(Exception ex)
        	{
        		errorMsg = ex.Message;
        		return false;
        	}
        	return true;
        }
        
        [QTMTest(CanAddToTestPlan = true,
                Description="For the given Column name, the function finds the row in which the key value is present."+
                " For the same row, finds the column in which the ValueColumnName is found and gets"+
                " the cell value.")]
        public bool GetCellValueFromKey(string csvKeyColumnName, string csvKeyValue, string csvValueColumnName, out string cellValue)
        {
            int colIndex, rowIndex;
            cellValue = "";
            errorMsg = "";
            // The row found in the key column is looked up again by name in the value column,
            // reading the file twice; each step resets errorMsg, so on failure it holds the
            // message of the step that failed.
            if (GetRowColIndex(csvKeyColumnName, csvKeyValue, out rowIndex, out colIndex))
            {
                if (GetCellValueUsingColumnName(csvValueColumnName, rowIndex, out cellValue))
                    return true;
            }
            return false;
        }
        
        /// <summary>
        /// Splits CSV string to an array, called by GetCellValue functions
        /// </summary>
        [QTMTest(CanAddToTestPlan=true)]
        public string[] SplitCSVWithQuotes(string rowData)
        {
            // Each field starts the line or follows a comma and is either a double-quoted run, in
            // which a doubled quote stands for one, a single-quoted run, or text up to the next
            // comma; quotes may not span lines.
            Regex CSVParser =
        		new Regex ("(?<=^|,)(\"(?<quoted>([^\"\\r\\n]|\"\")*)\"|'[^'\\r\\n]*'|[^,\\r\\n]*)");
		    // For example a,"x,""y""",'z' yields a, then x,"y" (doubled quotes collapsed, comma
		    // kept), then z; an empty row yields one empty field, and a trailing comma adds an
		    // empty last field.
		    Match m = CSVParser.Match(rowData);
		    ArrayList list = new ArrayList();
		    // For unquoted and single-quoted fields every leading and trailing single or double
		    // quote character is stripped, so 'z' becomes z.
		    string charsToTrim = "'\"";
		    while (m.Success) 
		    {
		    	// An empty field like the middle of "a,,b" stays, so later columns keep their index.
		    	if (m.Groups["quoted"].Success)
		    		list.Add( m.Groups["quoted"].Value.Replace("\"\"", "\"") );
		    	else
		        	list.Add( m.Value.Trim(charsToTrim.ToCharArray()) );
		        m = m.NextMatch();	
		    }

			string []data = new string[list.Count];
			for(int i=0; i <list.Count; i++)
			{
				data[i] = list[i].ToString();
			}
		    
		    return data;
		}        
    }
}
