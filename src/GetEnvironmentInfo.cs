/*
 * Exposes environment and clock lookups as kernel tests. GetEnvironmentVariable reports a missing
 * value through a false return plus the ErrorString output. The date and time methods read
 * DateTime.Now once per call and format it either with fixed separators or with a caller-supplied
 * .NET format string.
 */
using System;
using RALNOZA.QTMDotNetKernelInterface;

namespace RALNOZA.QTMToolKit
{
	[QTMTestClass]
	public class GetEnvironmentInfo
	{
		/// <summary>
		/// Backs ErrorString; within this class only GetEnvironmentVariable writes it, clearing it
		/// first so a message from an earlier call never survives a later success.
		/// </summary>
		private string errMsg;

		[QTMParameter(ParameterIOType.Output,
		              TestList="GetEnvironmentVariable")]
		public string ErrorString
		{
			get { return errMsg; }
			set { errMsg = value; }
		}

		[QTMParameter(ArgumentName="ResultStr",DefaultValue="",
			Description="The value of the environment variable specified by variable, or empty if the environment" +
			" variable is not found.")]
		[QTMParameter(ArgumentName="EnvironmentVariable",DefaultValue="COMPUTERNAME",
			Description="Name of the environment variable such as COMPUTERNAME, WINDIR, etc")]
		[QTMTest(Description="Retrieves the value of an environment variable from the current process.",
		         CanAddToTestPlan = true)]
		public bool GetEnvironmentVariable(string EnvironmentVariable, out string ResultStr)
		{
			ResultStr = "";
			ErrorString = "";
			try
			{
				ResultStr = Environment.GetEnvironmentVariable(EnvironmentVariable);
				// Environment.GetEnvironmentVariable returns null for an unset name, so an unset
				// variable and an empty one both fail here, and ResultStr is reset so the out
				// value is never null.
				if (string.IsNullOrEmpty(ResultStr))
				{
					ErrorString =  EnvironmentVariable + " is not found.";
					ResultStr = "";
					return false;
				}
				return true;
			}
			catch(Exception e)
			{
				ErrorString = e.Message;
				return false;
			}
		}
		
		[QTMTest(Description="Retrieves the system time.",
		         CanAddToTestPlan = true)]
		public string GetSystemTime()
		{
			DateTime now = DateTime.Now;
			// Parts are not zero-padded and a space precedes the first colon, so 9:05:07 comes out
			// as "9 :5:7".
			return now.Hour.ToString() + " :" + now.Minute.ToString() + ":" + now.Second.ToString();
		}
		
		[QTMTest(Description="Retrieves the system date.",
		         CanAddToTestPlan = true)]
		public string GetSystemDate()
		{
			DateTime now = DateTime.Now;
			// Also unpadded and month first: month 3, day 4 gives "3_4_" followed by the year.
			return now.Month.ToString() + "_" + now.Day + "_" + now.Year;
		}

		[QTMParameter(ArgumentName="DateTimeString",
			Description="The formatted string representing the current date and time.")]
		[QTMParameter(ArgumentName="FormatString",DefaultValue="MM_dd_yyyy_HH_mm_ss_fff",
			Description="The format to display the DateTime. See http://msdn.microsoft.com/en-us/library/8kb3ddd4(v=vs.100).aspx for more info.")]
		[QTMTest(Description="Retrieves the current DateTime in a formatted string.",
				 CanAddToTestPlan = true)]
		public bool GetFormattedDateTime(string FormatString, out string DateTimeString)
		{
			var now = DateTime.Now;
			try
			{
				DateTimeString = now.ToString(FormatString);
			}
			catch(FormatException)
			{
				DateTimeString = "Invalid format string";
				return false;
			}
			return true;
		}
	}
}
