using System.Data;

namespace RALNOZA.QTMToolKit.Data.Communication.QTMDataFormat
{
    /// <summary>
    /// The parametric data to format and the format asked for.
    /// </summary>
    public class FormatArgs
    {
        public DataTable DataSource { get; set; }

        public FormatFunctions.FormatOptions SelectedFormatOption { get; set; }
    }
}
