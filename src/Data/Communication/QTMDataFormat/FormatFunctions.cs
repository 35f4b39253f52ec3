using System;
using System.Collections.Generic;
using System.Data;
using RALNOZA.CorpTest.Libraries.QsprSchemaLibrary;

namespace RALNOZA.QTMToolKit.Data.Communication.QTMDataFormat
{
    /// <summary>
    /// Reshapes the parametric data table read from a SUITE log.
    /// </summary>
    public static class FormatFunctions
    {
        public enum FormatOptions
        {
            LongView
        }

        /// <summary>
        /// Splits each row's ScnValue ("Name=Value;Name=Value") into one column per loop-condition
        /// name, in first-seen order, and returns those names. The ScnValue column is removed when
        /// removeScnValueColumn is true.
        /// </summary>
        public static DataTable ParseLoopConditions(DataTable dataTable, bool removeScnValueColumn, out List<string> loopNames, out string errorMessage)
        {
            loopNames = new List<string>();
            errorMessage = string.Empty;
            try
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    foreach (string pair in row["ScnValue"].ToString().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] nameValue = pair.Split(new char[] { '=' }, 2);
                        string name = nameValue[0].Trim();
                        if (!loopNames.Contains(name))
                        {
                            loopNames.Add(name);
                            dataTable.Columns.Add(name, typeof(string));
                        }
                        row[name] = nameValue.Length > 1 ? nameValue[1].Trim() : "";
                    }
                }
                if (removeScnValueColumn)
                {
                    dataTable.Columns.Remove("ScnValue");
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
            return dataTable;
        }

        /// <summary>
        /// Turns every array element row into an ordinary row in place: ParameterName gets the
        /// element's index, e.g. "Ripple[2]", and the limits and values come from the Array* columns.
        /// No row is dropped, so queryTruncated is always false.
        /// </summary>
        public static void GetDataInLongView(ref FormatArgs formatArgs, out string errorMessage, out bool queryTruncated, QTM3QuarkGlobalBin globalBin)
        {
            errorMessage = string.Empty;
            queryTruncated = false;
            try
            {
                foreach (DataRow row in formatArgs.DataSource.Rows)
                {
                    string index = row["ArrayParamIndex"].ToString();
                    if (index.Length > 0)
                    {
                        row["ParameterName"] = row["ParameterName"] + "[" + index + "]";
                        row["LowerLimit"] = row["ArrayLowerLimit"];
                        row["NumValue"] = row["ArrayResult"];
                        row["UpperLimit"] = row["ArrayUpperLimit"];
                        row["CharValue"] = row["ArrayParamCharResult"];
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }
        }
    }
}
