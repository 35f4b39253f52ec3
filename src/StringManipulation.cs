/*
 * Gives the test plan simple string tests, each reporting through out parameters. CompareStrings,
 * EndWithString, StartWithString and ContainString set intResult and an ErrorMessage. If the
 * operation throws, for example on a null string, they return false with intResult -1 and the
 * exception text in ErrorMessage; otherwise they return true. For the match tests, intResult 0
 * means a match and -1 means no match. CombineStrings returns the joined text, or the exception
 * text on failure. AddDateToString returns its result directly. The methods share no state.
 */
using System;
using System.Linq;

using RALNOZA.QTMDotNetKernelInterface;

namespace RALNOZA.QTMToolKit
{
    [QTMTestClass]
    class StringManipulation
    {
        [QTMTest(Description = "Compares two strings and returns 0 if it's the same, -1 if less than and 1 if it's greater than.",
            CanAddToTestPlan = true)]
        [QTMParameter(ArgumentName = "String1", DefaultValue = "string1", Description = "Enter first string value.",
            NumberOfElements = 1)]
        [QTMParameter(ArgumentName = "String2", DefaultValue = "string2", Description = "Enter second string value.",
            NumberOfElements = 1)]
        [QTMParameter(ArgumentName = "IgnoreCase", DefaultValue = "Yes", Description = "Yes to indicate a case-insenstive comparision.",
            NumberOfElements = 1, DisplayHint = DisplayHints.YesNo)]
        [QTMParameter(ArgumentName = "intResult", DefaultValue = "0", Description = "returns 0 if it's the same, -1 if less than and 1 if it's greater than.",
            NumberOfElements = 1)]
        public bool CompareStrings(string String1, string String2, bool IgnoreCase, out string ErrorMessage, out int intResult)
        {
            ErrorMessage = "";
            try
            {
                // Both strings are trimmed before comparing, so " abc" and "ABC " give 0 when
                // IgnoreCase is true. Otherwise the value is String.Compare's: negative when
                // String1 sorts first, positive when it sorts after.
                intResult = String.Compare(String1.Trim(), String2.Trim(), IgnoreCase);
            }
            catch (Exception e)
            {
                // A null String1 or String2 throws here when Trim is called, which ends up in this
                // branch.
                ErrorMessage = e.Message;
                intResult = -1;
                return false;
            }
            return true;
        }


        [QTMTest(Description = "Combines two strings and returns the concatenation of string1, separator, and string2.",
            CanAddToTestPlan = true)]
        [QTMParameter(ArgumentName = "String1", DefaultValue = "string1", Description = "Enter first string value.",
            NumberOfElements = 1)]
        [QTMParameter(ArgumentName = "String2", DefaultValue = "string2", Description = "Enter second string value.",
            NumberOfElements = 1)]
        [QTMParameter(ArgumentName = "StringSeparator", DefaultValue = "_", Description = "Enter a separator to separate two strings.",
            NumberOfElements = 1)]
        public bool CombineStrings(string String1, string String2, string StringSeparator, out string ResultString)
        {
            ResultString = "";
            try
            {
                // In C#, concatenating a null string treats it as empty. So "a", null and "_" give
                // "a_", and "a", "b" and "_" give "a_b".
                ResultString = String1 + StringSeparator + String2;
            }
            catch (Exception e)
            {
                ResultString = e.Message;
                return false;
            }
            return true;
        }


        [QTMTest(Description = "Returns 0 if string1 ends with string2, returns -1 otherwise.",
            CanAddToTestPlan = true)]
        [QTMParameter(ArgumentName = "String1", DefaultValue = "string1", Description = "Enter first string value.",
            NumberOfElements = 1)]
        [QTMParameter(ArgumentName = "String2", DefaultValue = "string2", Description = "Enter second string value.",
            NumberOfElements = 1)]
        [QTMParameter(ArgumentName = "IgnoreCase", DefaultValue = "Yes", Description = "Yes to indicate a case-insenstive comparision.",
            NumberOfElements = 1, DisplayHint = DisplayHints.YesNo)]
        [QTMParameter(ArgumentName = "intResult", DefaultValue = "0", Description = "returns 0 if string1 ends with string2, returns -1 otherwise.",
            NumberOfElements = 1)]
        public bool EndWithString(string String1, string String2, bool IgnoreCase, string StringSeparator, out string ErrorMessage, out int intResult)
        {
            ErrorMessage = "";
            try
            {
                // Passing a null culture makes EndsWith compare under the current culture. No
                // trimming is done here, unlike CompareStrings and ContainString. So "test.log"
                // ends with "LOG" when IgnoreCase is true, but not with "log ".
                if(String1.EndsWith(String2, IgnoreCase, null))
                {
                    intResult = 0;
                }                
                    
                else
                {
                    intResult = -1;
                }
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                intResult = -1;
                return false;
            }
            return true;
        }


        [QTMTest(Description = "Returns 0 if string1 starts with string2, returns -1 otherwise.",
            CanAddToTestPlan = true)]
        [QTMParameter(ArgumentName = "String1", DefaultValue = "string1", Description = "Enter first string value.",
            NumberOfElements = 1)]
        [QTMParameter(ArgumentName = "String2", DefaultValue = "string2", Description = "Enter second string value.",
            NumberOfElements = 1)]
        [QTMParameter(ArgumentName = "IgnoreCase", DefaultValue = "Yes", Description = "Yes to indicate a case-insenstive comparision.",
            NumberOfElements = 1, DisplayHint = DisplayHints.YesNo)]
        [QTMParameter(ArgumentName = "intResult", DefaultValue = "0", Description = "0 if string1 starts with string2, returns -1 otherwise.",
            NumberOfElements = 1)]
        public bool StartWithString(string String1, string String2, bool IgnoreCase, out string ErrorMessage, out int intResult)
        {
            ErrorMessage = "";
            try
            {
                // This uses the same current-culture, untrimmed test as EndWithString, applied to
                // the start of String1.
                if (String1.StartsWith(String2, IgnoreCase, null))
                {
                    intResult = 0;
                }
                else
                {
                    intResult = -1;
                }
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                intResult = -1;
                return false;
            }
            return true;
        }


        [QTMTest(Description = "Returns 0 if string1 contains string2, returns -1 otherwise.",
            CanAddToTestPlan = true)]
        [QTMParameter(ArgumentName = "String1", DefaultValue = "string1", Description = "Enter first string value.",
            NumberOfElements = 1)]
        [QTMParameter(ArgumentName = "String2", DefaultValue = "string2", Description = "Enter second string value.",
            NumberOfElements = 1)]
        [QTMParameter(ArgumentName = "IgnoreCase", DefaultValue = "Yes", Description = "Yes to indicate a case-insenstive comparision.",
            NumberOfElements = 1, DisplayHint = DisplayHints.YesNo)]
        [QTMParameter(ArgumentName = "intResult", DefaultValue = "0", Description = "returns 0 if string1 contains string2, returns -1 otherwise.",
            NumberOfElements = 1)]
        public bool ContainString(string String1, string String2, bool IgnoreCase, out string ErrorMessage, out int intResult)
        {
            ErrorMessage = "";
            try
            {
                if (IgnoreCase)
                {
                    // Case is ignored by upper-casing both strings before trimming, so "Hello
                    // World " contains " WORLD". A String2 that is empty or all spaces trims to
                    // "", which every string contains, so the result is 0.
                    if (String1.ToUpper().Trim().Contains(String2.ToUpper().Trim()))
                    {
                        intResult = 0;
                    }
                    else
                    {
                        intResult = -1;
                    }
                }
                else
                {
                    // The case-sensitive path still trims both strings, so only the inner text of
                    // String2 has to match.
                    if (String1.Trim().Contains(String2.Trim()))
                    {
                        intResult = 0;
                    }
                    else
                    {
                        intResult = -1;
                    }
                }
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
                intResult = -1;
                return false;
            }
            return true;
        }


        [QTMTest(Description = "Add Date to string.",
        CanAddToTestPlan = true)]
        [QTMParameter(ArgumentName = "String1", DefaultValue = "string1", Description = "Enter string value.",
            NumberOfElements = 1)]
        public string AddDateToString(string String1)
        {
            // Month, day and year are appended with underscores and no zero padding, so a
            // single-digit month or day takes one digit.
            return String1 + "_" + System.DateTime.Now.Month.ToString() + "_" + System.DateTime.Now.Day.ToString() + "_" + System.DateTime.Now.Year.ToString();
        }

    }
}
