// Small working replacement for the outside schema library RALNOZA.CorpTest.Libraries.QsprSchemaLibrary,
// which no registry serves: only the members that DataFormatGenerator calls. It reads the plain SUITE
// log XML described in the README:
//   <SuiteLog><Session SerialNumber StartTime StopTime Result>
//     <Test Name Result> <Condition Name Value/>... <Parameter Name LowerLimit UpperLimit Value Unit Result/>...
//       <ArrayParameter Name Unit><Element LowerLimit UpperLimit Value Result/>...</ArrayParameter>
//   </Test>...</Session></SuiteLog>
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace RALNOZA.CorpTest.Libraries.QsprSchemaLibrary
{
    /// <summary>Global bin information of a run; nothing in this project supplies one.</summary>
    public class QTM3QuarkGlobalBin { }

    public class QsprConvertor
    {
        private static readonly string[] columns = { "UUT_SN", "MCN", "TreeID", "TesterID", "WorkStation", "TestName",
            "ParameterName", "LowerLimit", "NumValue", "UpperLimit", "CharValue", "UOM", "TestResult", "StartTime",
            "StopTime", "GlobalResult", "ScnValue", "ArrayParamIndex", "ArrayLowerLimit", "ArrayResult",
            "ArrayUpperLimit", "ArrayParamCharResult" };

        public string Database { get; set; }
        public int ExtendedData { get; set; }
        /// <summary>Text of the loop-conditions file: the names of the input conditions that are loop conditions.</summary>
        public string LoopConditions { get; set; }
        public string MCN { get; set; }
        public string RegisteredMachine { get; set; }
        public string Server { get; set; }
        public string TesterID { get; set; }
        public string TreeID { get; set; }
        public string TreeType { get; set; }
        public string Workstation { get; set; }
        public string FileFilter { get; set; }

        /// <summary>
        /// One row per measured parameter and one per array element, stamped with this convertor's
        /// settings. The last three arguments are taken for the caller's signature and not used.
        /// </summary>
        public DataTable GenerateQDMFormattedData(string filePath, bool summaryOnly, object testFilter, object parameterFilter)
        {
            XElement session = Load(filePath);
            DataTable table = new DataTable("ParametricData");
            foreach (string column in columns)
                table.Columns.Add(column, typeof(string));

            string[] loopNames = (LoopConditions ?? "").Split(new[] { ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => name.Trim()).Where(name => name.Length > 0).ToArray();
            foreach (XElement test in session.Elements("Test"))
            {
                string scnValue = string.Join(";", test.Elements("Condition")
                    .Where(c => loopNames.Length == 0 || loopNames.Contains(Attr(c, "Name")))
                    .Select(c => Attr(c, "Name") + "=" + Attr(c, "Value")));
                foreach (XElement parameter in test.Elements())
                {
                    if (parameter.Name == "Parameter")
                    {
                        DataRow row = NewRow(table, session, test, parameter, scnValue);
                        row["LowerLimit"] = Attr(parameter, "LowerLimit");
                        row["UpperLimit"] = Attr(parameter, "UpperLimit");
                        row[IsNumber(Attr(parameter, "Value")) ? "NumValue" : "CharValue"] = Attr(parameter, "Value");
                        table.Rows.Add(row);
                    }
                    else if (parameter.Name == "ArrayParameter")
                    {
                        int index = 0;
                        foreach (XElement element in parameter.Elements("Element"))
                        {
                            DataRow row = NewRow(table, session, test, parameter, scnValue);
                            row["TestResult"] = Attr(element, "Result");
                            row["ArrayParamIndex"] = (index++).ToString(CultureInfo.InvariantCulture);
                            row["ArrayLowerLimit"] = Attr(element, "LowerLimit");
                            row["ArrayUpperLimit"] = Attr(element, "UpperLimit");
                            row[IsNumber(Attr(element, "Value")) ? "ArrayResult" : "ArrayParamCharResult"] = Attr(element, "Value");
                            table.Rows.Add(row);
                        }
                    }
                }
            }
            return table;
        }

        /// <summary>Serial number, temperature, voltage and start time of the log, e.g. SN1_25C_3.3V_20261214_080000.xml.</summary>
        public string GetFormattedXmlName(string filePath)
        {
            XElement session = Load(filePath);
            List<string> parts = new List<string> { Attr(session, "SerialNumber") };
            XElement[] conditions = session.Descendants("Condition").ToArray();
            XElement temperature = conditions.FirstOrDefault(c => Attr(c, "Name").IndexOf("temp", StringComparison.OrdinalIgnoreCase) >= 0);
            XElement voltage = conditions.FirstOrDefault(c => Attr(c, "Name").IndexOf("volt", StringComparison.OrdinalIgnoreCase) >= 0);
            if (temperature != null)
                parts.Add(Attr(temperature, "Value") + "C");
            if (voltage != null)
                parts.Add(Attr(voltage, "Value") + "V");
            parts.Add(DateTime.Parse(Attr(session, "StartTime"), CultureInfo.InvariantCulture).ToString("yyyyMMdd_HHmmss"));
            return string.Join("_", parts) + ".xml";
        }

        private static XElement Load(string filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException(nameof(filePath), "No SUITE log file given");
            if (!File.Exists(filePath))
                throw new FileNotFoundException("SUITE log file not found", filePath);
            return XDocument.Load(filePath).Root.Element("Session");
        }

        private DataRow NewRow(DataTable table, XElement session, XElement test, XElement parameter, string scnValue)
        {
            DataRow row = table.NewRow();
            foreach (string column in columns)
                row[column] = "";
            row["UUT_SN"] = Attr(session, "SerialNumber");
            row["MCN"] = MCN;
            row["TreeID"] = TreeID;
            row["TesterID"] = TesterID;
            row["WorkStation"] = Workstation;
            row["TestName"] = Attr(test, "Name");
            row["ParameterName"] = Attr(parameter, "Name");
            row["UOM"] = Attr(parameter, "Unit");
            row["TestResult"] = Attr(parameter, "Result");
            row["StartTime"] = Attr(session, "StartTime");
            row["StopTime"] = Attr(session, "StopTime");
            row["GlobalResult"] = Attr(session, "Result");
            row["ScnValue"] = scnValue;
            return row;
        }

        private static string Attr(XElement element, string name)
        {
            return (string)element.Attribute(name) ?? "";
        }

        private static bool IsNumber(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double _);
        }
    }
}
