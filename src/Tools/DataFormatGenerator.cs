/*
 * Turns a SUITE/QSPR XML log into a CSV report, and renames such logs to a formatted name. Both
 * public steps find the log through GetQsprLogFilePath, which picks the most recently written XML
 * file whose name contains the serial number. GenerateSUITEDataInCSVFormat feeds that file through
 * a configured QsprConvertor and reshapes the resulting table with the toolkit's format functions.
 * It then drops bookkeeping columns and writes the header and rows through the CSV quoting
 * helpers. RenameSUITELogFileToFormattedName asks the convertor for a descriptive file name and
 * moves or copies the log there. Both report failure through their boolean result and the
 * ErrorMessage out parameter instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;

using RALNOZA.QTMDotNetKernelInterface;
using QTMDataFormat = RALNOZA.QTMToolKit.Data.Communication.QTMDataFormat;
using RALNOZA.CorpTest.Libraries.QsprSchemaLibrary;
using QTMCollections = RALNOZA.QTMToolKit.ToolHelpers.Collections;

namespace RALNOZA.QTMToolKit.Tools
{
    [QTMTestClass]
    public class DataFormatGenerator
    {
        /// <summary>
        /// Highest code seen by GetTestCodeMapping; it starts at 0, only grows, and is kept across
        /// calls on the same instance.
        /// </summary>
        private int maxTestCode;

        /// <summary>
        /// Field separator of the test-code mapping file; the CSV report below writes literal
        /// commas instead.
        /// </summary>
        private char csvSeperator = ',';

        /// <summary>
        /// Generates the report file name
        /// </summary>
        /// <param name="TestFlag"></param>
        /// <param name="serialNumber"></param>
        /// <param name="testBench"></param>
        /// <param name="startDateTime"></param>
        /// <param name="SlotNumber"></param>
        /// <param name="ScenarioVersion"></param>
        /// <returns></returns>
        private string GenerateReportFileName(string TestFlag, string serialNumber, string testBench,
            DateTime startDateTime, string SlotNumber, string ScenarioVersion)
        {
            // Six fields are joined by '#' and end in .rpt, with the start time written as digits
            // in the pattern yyyyMMdd(HHmmss).
            return string.Format("{0}#{1}#{2}#{3}#{4}#{5}.rpt", TestFlag, serialNumber, testBench,
                startDateTime.ToString("yyyyMMdd(HHmmss)"), SlotNumber, ScenarioVersion
                );
        }

        /// <summary>
        /// Gets the test code mapping from Test-code mapping file
        /// </summary>
        /// <param name="TestMappingFilePath"></param>
        /// <returns></returns>
        private Dictionary<string, int> GetTestCodeMapping(string TestMappingFilePath)
        {
            string[] data;
            int code;
            // Reads lines of the form name,hexcode: the line Boot,00A1 adds Boot with the value
            // 161. A missing file yields an empty dictionary.
            Dictionary<string, int> testCodeMapping = new Dictionary<string, int>();
            if (File.Exists(TestMappingFilePath))
            {
                using (StreamReader sr = new StreamReader(TestMappingFilePath))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        // RemoveEmptyEntries drops empty fields, so Boot,,00A1 still splits into
                        // two fields; a line with any other field count, or with a code that is
                        // not hexadecimal, is skipped.
                        data = line.Split(new char[] { csvSeperator }, StringSplitOptions.RemoveEmptyEntries);
                        if (data.Length == 2 && int.TryParse(data[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                        {
                            // Tracks the largest code read; codes 0x0A and 0x1F leave maxTestCode
                            // at 31, unless it already held more.
                            if (maxTestCode < code)
                            {
                                maxTestCode = code;
                            }
                            // Dictionary.Add throws when a name occurs twice in the file, and that
                            // exception leaves this method.
                            testCodeMapping.Add(data[0], code);
                        }
                    }
                }
            }
            return testCodeMapping;
        }
        /// <summary>
        /// Writes the Test-Code Mapping in the file
        /// </summary>
        /// <param name="testCodeMapping"></param>
        /// <param name="TestMappingFilePath"></param>
        private void WriteTestCodeMapping(Dictionary<string, int> testCodeMapping, string TestMappingFilePath)
        {
            try
            {
                // The false argument overwrites the whole file, so the dictionary becomes its
                // complete content.
                using (StreamWriter writer = new StreamWriter(TestMappingFilePath, false))
                {
                    foreach (KeyValuePair<string, int> keyValue in testCodeMapping)
                    {
                        // X4 writes the same hexadecimal form GetTestCodeMapping parses: 161
                        // becomes 00A1, and values above 0xFFFF simply take more digits.
                        writer.WriteLine(keyValue.Key + csvSeperator + keyValue.Value.ToString("X4"));
                    }
                }
            }
            catch (Exception)
            {
                // On any exception the method waits five seconds and calls itself again with the
                // same data, so it returns only after a write succeeds.
                System.Threading.Thread.Sleep(5000);
                WriteTestCodeMapping(testCodeMapping, TestMappingFilePath);
            }
        }

        private string GetQsprLogFilePath(string SerialNumber, string QSPRLogFolderPath)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(QSPRLogFolderPath);
            // The pattern matches any .xml file whose name contains the serial number; GetFiles
            // throws when the folder does not exist, and both callers catch that.
            FileInfo[] qsprFiles = dirInfo.GetFiles("*" + SerialNumber + "*.xml");
            string qsprFilePath = null;
            // With no match the result stays null, which RenameSUITELogFileToFormattedName checks
            // for.
            if (qsprFiles.Length > 0)
            {
                // Get the latest file modified
                Array.Sort(qsprFiles, new FileLastWriteTimeComparer());

                // The comparer orders files oldest first, so the last entry is the most recently
                // written match.
                qsprFilePath = qsprFiles[qsprFiles.Length - 1].FullName;
            }
            return qsprFilePath;
        }

        private string GetQSPRLoopConditions(string QSPRFilePath)
        {
            // The whole file is returned as one string for the convertor's LoopConditions; a
            // missing path, including null, gives an empty string.
            string qsprLoopConditions = "";

            if (File.Exists(QSPRFilePath))
            {
                using (StreamReader reader = new StreamReader(QSPRFilePath))
                {
                    qsprLoopConditions = reader.ReadToEnd();
                }
            }
            return qsprLoopConditions;
        }

        /// <summary>
        /// Gets the Unit result from QSPR data
        /// </summary>
        /// <param name="qsprData"></param>
        /// <returns></returns>
        private string GetUnitResult(System.Data.DataTable qsprData)
        {
            // Only the first row's GlobalResult decides: Passed in any letter case gives PASS and
            // any other text gives FAIL. A null or empty table gives UNKNOWN.
            string unitResult = "UNKNOWN";
            if (qsprData != null && qsprData.Rows.Count > 0)
            {
                string qsprResult = qsprData.Rows[0]["GlobalResult"].ToString();
                if (qsprResult.ToLower() == "passed")
                {
                    unitResult = "PASS";
                }
                else
                {
                    unitResult = "FAIL";
                }
            }
            return unitResult;
        }

        private void ConfigureQSPRConvertor(
            QsprConvertor qsprConvertor,
            string qsprLoopConditions)
        {
            // Fills the convertor with fixed placeholder values and this machine's name.
            // ExtendedData is set to 0 here, and the caller overrides it afterwards.
            qsprConvertor.Database = "NO DB";
            qsprConvertor.ExtendedData = 0;
            qsprConvertor.LoopConditions = qsprLoopConditions;
            qsprConvertor.MCN = "NA";
            qsprConvertor.RegisteredMachine = Environment.MachineName;
            qsprConvertor.Server = "No Server";
            qsprConvertor.TesterID = "QSPR";
            qsprConvertor.TreeID = "-1";
            qsprConvertor.TreeType = "DVT";
            qsprConvertor.Workstation = Environment.MachineName;
        }

        /// <summary>
        /// Gets the data of a session
        /// </summary>
        /// <param name="qsprData"></param>
        /// <param name="startDateTime"></param>
        /// <param name="stopDateTime"></param>
        private static void GetStartStopDateTime(System.Data.DataTable qsprData,
            out DateTime startDateTime,
            out DateTime stopDateTime)
        {
            // Both outputs start at DateTime.MinValue, and a failed TryParse also writes MinValue,
            // so an unparsable StartTime or StopTime reads as MinValue.
            startDateTime = DateTime.MinValue;
            stopDateTime = DateTime.MinValue;
            if (qsprData != null && qsprData.Rows.Count > 0)
            {
                // Only the first row is read; a table without these columns throws here.
                DateTime.TryParse(qsprData.Rows[0]["StartTime"].ToString(), out startDateTime);
                DateTime.TryParse(qsprData.Rows[0]["StopTime"].ToString(), out stopDateTime);
            }
        }

        /// <summary>
        /// Generates the file and stores the file in the specified location
        /// </summary>
        /// <param name="SUITELogFolderPath"></param>
        /// <param name="CSVFileFolderPath"></param>
        /// <param name="SUITELoopConditonsFilePath"></param>
        /// <param name="SerialNumber"></param>
        /// <param name="appendPassFailInfo"></param>
        /// <param name="ErrorMessage"></param>
        /// <returns></returns>
        [QTMTest(Description = "Converts the SUITE test data in to CSV file format. " +
            "Place the test after the FinalizeDataLogging test where SubSys DLL are used",
        CanAddToTestPlan = true)]
        [QTMParameter(IOType = ParameterIOType.PreExec, ArgumentName = "CSVFileFolderPath", Description = "Folder location to keep the CSV file. "
            + "CSV File name is same as the XML data file name")]
        [QTMParameter(IOType = ParameterIOType.PreExec, ArgumentName = "SerialNumber", Description = "Serial number")]
        [QTMParameter(IOType = ParameterIOType.PreExec, ArgumentName = "SUITELoopConditonsFilePath", Description = "CSV file containing SUITE loop conditions. "
            + "If left blank, all the input conditions will be treated as LoopConditions.", DisplayHint = DisplayHints.File)]
        [QTMParameter(IOType = ParameterIOType.PreExec, ArgumentName = "SUITELogFolderPath", Description = "The absolute folder path to the SUITE log file generated by the Test tree")]
        [QTMParameter(IOType = ParameterIOType.PreExec, ArgumentName = "appendPassFailInfo", Description = "Appends P or F at the end of file name")]
        [QTMParameter(IOType = ParameterIOType.PreExec, ArgumentName = "ErrorMessage", Description = "Information on any error during CSV file creation")]
        public bool GenerateSUITEDataInCSVFormat(
            string SUITELogFolderPath,
            string CSVFileFolderPath,
            string SUITELoopConditonsFilePath,
            string SerialNumber,
            bool appendPassFailInfo,
            out string ErrorMessage)
        {
            // The status turns false only in the catch block. Messages written into ErrorMessage
            // by the format calls still come back with true.
            bool rtnStatus = true;
            ErrorMessage = string.Empty;
            bool queryTruncatedFlag = false;
            DateTime startDateTime, stopDateTime;
            string qsprLoopConditions;
            QsprConvertor qsprConvertor;
            QTM3QuarkGlobalBin globalBin = null;
            try
            {
                // The global bin is optional; when the key is absent, null is passed on to
                // GetDataInLongView.
                if (QTMCollections.Paramertic.GlobalBinKeyExist("QTM3GlobalBin"))
                {
                    globalBin = (QTM3QuarkGlobalBin)QTMCollections.Paramertic.GetValue("QTM3GlobalBin");
                }
                qsprLoopConditions = GetQSPRLoopConditions(SUITELoopConditonsFilePath);

                // Pick the latest file from the directory matching the serialNumber
                qsprConvertor = new QsprConvertor();
                ConfigureQSPRConvertor(qsprConvertor, qsprLoopConditions);

                // The most recently written XML for this serial number, or null when none exists;
                // it is passed to the convertor as it is.
                string fileName = GetQsprLogFilePath(SerialNumber, SUITELogFolderPath);
                // This runs after ConfigureQSPRConvertor, which wrote 0, so the conversion uses 1;
                // moving it before that call would reset it.
                qsprConvertor.ExtendedData = 1;
                qsprConvertor.FileFilter = "";
                System.Data.DataTable qsprData = qsprConvertor.GenerateQDMFormattedData(fileName,
                    false, null, null);

                // Create a copy of the data
                System.Data.DataTable qsprDataCopy = qsprData.Copy();

                List<string> loopNames;
                // The returned table replaces qsprData. ErrorMessage is written again by
                // GetDataInLongView, so only the later message survives.
                qsprData = QTMDataFormat.FormatFunctions.ParseLoopConditions(qsprData, false, out loopNames, out ErrorMessage);

                QTMDataFormat.FormatArgs formatArgs = new QTMDataFormat.FormatArgs();
                formatArgs.DataSource = qsprData;
                // LongView together with the ref argument lets GetDataInLongView reshape the table
                // held in formatArgs.
                formatArgs.SelectedFormatOption = QTMDataFormat.FormatFunctions.FormatOptions.LongView;

                // This call modifies original datatable to long view
                QTMDataFormat.FormatFunctions.GetDataInLongView(ref formatArgs, out ErrorMessage, out queryTruncatedFlag, globalBin);

                // Reads from the copy because qsprData has been reshaped, and the copy keeps the
                // first row exactly as the convertor produced it.
                GetStartStopDateTime(qsprDataCopy, out startDateTime, out stopDateTime);

                // The CSV keeps the log's base name: for the log SN1_run.xml and a failing unit
                // with appendPassFailInfo set, the file is SN1_run_F.csv.
                string reportFileNamewithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                string CSVFileName;
                if (appendPassFailInfo)
                {
                    // Anything other than PASS is marked F, including UNKNOWN from an empty copy.
                    string unitResult = GetUnitResult(qsprDataCopy) == "PASS" ? "P" : "F";
                    CSVFileName = reportFileNamewithoutExtension + "_" + unitResult + ".csv";
                }
                else
                {
                    CSVFileName = reportFileNamewithoutExtension + ".csv";
                }
                string csvFilePath = Path.Combine(CSVFileFolderPath, CSVFileName);

                // An existing CSV with this name is overwritten. Columns are removed only when the
                // table has rows, so an empty table still lists every column in its header.
                using (StreamWriter writer = new StreamWriter(csvFilePath, false))
                {
                    // Remove the extra CSV columns
                    RemoveExtraCsvColumns(qsprData);

                    // Write the column names
                    for (int columnIndex = 0; columnIndex < qsprData.Columns.Count; columnIndex++)
                    {
                        // Separated and quoted like the data cells, so the header has as many fields
                        // as each data row.
                        writer.Write((columnIndex > 0 ? "," : "") + GetCsvFormattedString(qsprData.Columns[columnIndex].ColumnName));
                    }

                    // Ends the header line. A cell containing Environment.NewLine stays inside
                    // quotes, so one record may span several physical lines.
                    writer.WriteLine();
                    // Write the row contents
                    for (int rowIndex = 0; rowIndex < qsprData.Rows.Count; rowIndex++)
                    {
                        // Data cells are quoted as needed, like the column names.
                        writer.WriteLine(JoinDataWithDelimiter(qsprData.Rows[rowIndex].ItemArray, ","));
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, is returned; a CSV file opened
                // before the failure may remain on disk partly written.
                ErrorMessage = ex.ToString();
                rtnStatus = false;
            }
            return rtnStatus;
        }

        /// <summary>
        /// Renames the SUITE log file with formatted name
        /// </summary>
        /// <param name="SerialNumber">Serial number.</param>
        /// <param name="SUITELogFolderPath">The report root directory path where the QSPR reports are placed.</param>
        /// <param name="DestinationDirectory">Optional: The directory where the log file should be moved.</param>
        /// <param name="ErrorMessage"></param>
        /// <returns>Returns true if file renamed succussfully. Returns false if error occured while renaming.</returns>
        [QTMParameter(IOType = ParameterIOType.PreExec, ArgumentName = "SUITELogFolderPath", Description = "The absolute folder path to the QSPR log file generated by the Test tree")]
        [QTMParameter(IOType = ParameterIOType.PreExec, ArgumentName = "SerialNumber", Description = "Serial number")]
        [QTMParameter(IOType = ParameterIOType.PreExec, ArgumentName = "DestinationDirectory", Description = "Optional: The directory where the log file should be moved")]
        [QTMParameter(IOType = ParameterIOType.PreExec, ArgumentName = "DeleteOriginal", Description = "Whether or not to delete the original log file", DefaultValue = "False")]
        [QTMTest(Description = "Rename the QSPR log file to a descriptive file name including the temperature and voltage. Move the test if requested.", CanAddToTestPlan = true)]
        public bool RenameSUITELogFileToFormattedName(string SUITELogFolderPath, string SerialNumber, string DestinationDirectory, bool DeleteOriginal, out string ErrorMessage)
        {
            ErrorMessage = string.Empty;

            try
            {
                string logFilePath = GetQsprLogFilePath(SerialNumber, SUITELogFolderPath);
                // Without a matching log the step fails early with a message instead of an
                // exception.
                if (logFilePath == null)
                {
                    ErrorMessage = "No log file found for serial number \"" + SerialNumber + "\"";
                    DebugMessage.Write("Temp", ErrorMessage);
                    return false;
                }

                // Determine the destinationDirectory path
                if (DestinationDirectory == null || DestinationDirectory.Length == 0)
                {
                    // A null or empty destination means the log's own folder, so the formatted
                    // file lands beside the original.
                    DestinationDirectory = Path.GetDirectoryName(logFilePath);
                }
                if (!Directory.Exists(DestinationDirectory))
                {
                    // CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(DestinationDirectory);
                }

                // Determine the new file name with descriptive name
                QsprConvertor convertor = new QsprConvertor();
                // Only the file name comes from GetFormattedXmlName; the folder is always
                // DestinationDirectory.
                string formattedFilePath = Path.Combine(DestinationDirectory, convertor.GetFormattedXmlName(logFilePath));
                // An existing target is never replaced: the step returns false and leaves both
                // files as they are.
                if (File.Exists(formattedFilePath))
                {
                    ErrorMessage = "Target file \"" + formattedFilePath + "\" already exists";
                    DebugMessage.Write("Temp", ErrorMessage);
                    return false;
                }
                // Rename the file
                if (DeleteOriginal)
                {
                    // Moving removes the log from its old path; the copy branch keeps it there.
                    File.Move(logFilePath, formattedFilePath);
                }
                else
                {
                    File.Copy(logFilePath, formattedFilePath);
                }
                DebugMessage.Write("Temp", "Success: \"" + formattedFilePath + "\"");
                return true;
            }
            catch (Exception exc)
            {
                // Exceptions are both logged and returned, so callers see the same text as the
                // debug log.
                DebugMessage.Write("Temp", exc.ToString());
                ErrorMessage = exc.ToString();
                return false;
            }
        }

        /// <summary>
        /// Remove certain columns that are un-needed in the CSV file
        /// </summary>
        private void RemoveExtraCsvColumns(System.Data.DataTable dt)
        {
            // Names absent from a given table are skipped below, so this list may name columns a
            // table lacks.
            string[] extraCsvColumnsToRemove = new[] { ParamtericDataTableColumns.ExtHyperLink,
                ParamtericDataTableColumns.ArrayUpperLimit, 
                ParamtericDataTableColumns.ArrayResult, 
                ParamtericDataTableColumns.ArrayParamIndex,
                ParamtericDataTableColumns.ArrayParamCharResult, 
                ParamtericDataTableColumns.ArrayLowerLimit, 
                ParamtericDataTableColumns.SessionDataRID,
                ParamtericDataTableColumns.MCN,
                ParamtericDataTableColumns.TreeID, 
                ParamtericDataTableColumns.TesterID,
                ParamtericDataTableColumns.LastVisit,
                ParamtericDataTableColumns.RunTitle,
                ParamtericDataTableColumns.PassFail,
                ParamtericDataTableColumns.ScnValue,
                ParamtericDataTableColumns.VisitNum,
                ParamtericDataTableColumns.WorkStation,
                ParamtericDataTableColumns.GlobalResult,
                ParamtericDataTableColumns.DvtFlag};

            // A null or empty table is left as it is.
            if (dt != null && dt.Rows.Count > 0)
            {
                foreach (string csvColumn in extraCsvColumnsToRemove)
                {
                    if (dt.Columns.Contains(csvColumn))
                    {
                        dt.Columns.Remove(csvColumn);
                    }
                }
            }
        }

        /// <summary>
        /// Joins the data objects with specified Delimier
        /// </summary>
        /// <param name="objectValues"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        private string JoinDataWithDelimiter(object[] objectValues, string delimiter)
        {
            string[] strValues = new string[objectValues.Length];
            for (int index = 0; index < objectValues.Length; index++)
            {
                // Each cell goes through ToString and CSV quoting: the values a,b and 5 join to
                // "a,b",5.
                strValues[index] = GetCsvFormattedString(objectValues[index].ToString());
            }
            return string.Join(delimiter, strValues);
        }

        /// <summary>
        /// Converts the data into CSV formatted string
        /// </summary>
        /// <param name="inputString"></param>
        /// <returns></returns>
        private string GetCsvFormattedString(string inputString)
        {
            // Quotes are doubled first; because doubled quotes remain, the check below wraps any
            // text that held a quote. For example, say "hi", x becomes "say ""hi"", x".
            if (inputString.Contains("\""))
            {
                inputString = inputString.Replace("\"", "\"\"");
            }
            if (inputString.Contains(",") || inputString.Contains(Environment.NewLine) || inputString.Contains("\""))
            {
                inputString = "\"" + inputString + "\"";
            }
            return inputString;
        }

        /// <summary>
        /// Orders files by LastWriteTime ascending, oldest first; GetQsprLogFilePath relies on this
        /// to take the last element as the newest.
        /// </summary>
        private class FileLastWriteTimeComparer : IComparer<FileInfo>
        {
            #region IComparer<FileInfo> Members

            public int Compare(FileInfo x, FileInfo y)
            {
                return x.LastWriteTime.CompareTo(y.LastWriteTime);
            }

            #endregion
        }

        /// <summary>
        /// Column names of the parametric table, used to pick the columns RemoveExtraCsvColumns
        /// drops; ExtHyperLink names the column Link.
        /// </summary>
        public static class ParamtericDataTableColumns
        {
            public const string SessionDataRID = "SessionDataRID";
            public const string UUT_SN = "UUT_SN";
            public const string MCN = "MCN";
            public const string TreeID = "TreeID";
            public const string TesterID = "TesterID";
            public const string TestName = "TestName";
            public const string ParameterName = "ParameterName";
            public const string LowerLimit = "LowerLimit";
            public const string NumValue = "NumValue";
            public const string UpperLimit = "UpperLimit";
            public const string CharValue = "CharValue";
            public const string ExtHyperLink = "Link";
            public const string UOM = "UOM";
            public const string TestResult = "TestResult";
            public const string StartTime = "StartTime";
            public const string StopTime = "StopTime";
            public const string VisitNum = "VisitNum";
            public const string GlobalResult = "GlobalResult";
            public const string DvtFlag = "DvtFlag";
            public const string ScnValue = "ScnValue";
            public const string ArrayParamIndex = "ArrayParamIndex";
            public const string ArrayLowerLimit = "ArrayLowerLimit";
            public const string ArrayResult = "ArrayResult";
            public const string ArrayUpperLimit = "ArrayUpperLimit";
            public const string ArrayParamCharResult = "ArrayParamCharResult";
            public const string RunTitle = "RunTitle";
            public const string PassFail = "PassFail";
            public const string LastVisit = "LastVisit";
            public const string WorkStation = "WorkStation";
        }

    }
}
