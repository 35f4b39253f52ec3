/*
 * Asks the user for input through an InputForm and stores what the user typed in output
 * properties. Each of the three tests builds a new form, copies Message and Caption onto it, shows
 * it modally and then disposes it. InputDialog also passes the regular expression and its options
 * to the form, and it returns false unless the form closes with OK. GetIntData and GetDoubleData
 * set the form's data type and read the typed number from the form however it was closed. Both of
 * them always return true.
 */
using System;
using System.Windows.Forms;
using System.Text.RegularExpressions;

using RALNOZA.QTMDotNetKernelInterface;

namespace RALNOZA.QTMToolKit
{
    [QTMTestClass]
    public class QTMDialogs
    {
        string message = "";
        string caption = "";
        string userInput = "";
        int intData;
        double doubleData;

        string regularExpression = "";
        RegexOptions regExOption;

        [QTMParameter(ParameterIOType.Input, DefaultValue = "QSPR Message", Description = "Message displayed on the Input Dialog")]
        public string Message
        {
            set { message = value; }
            get { return message; }
        }

        [QTMParameter(ParameterIOType.Input, DefaultValue = "QSPR", Description = "Caption the Input Dialog")]
        public string Caption
        {
            set { caption = value; }
            get { return caption; }
        }

        [QTMParameter(ParameterIOType.Output, TestList = "InputDialog", DefaultValue = "", Description = "User Input String")]
        public string UserInput
        {
            set { userInput = value; }
            get { return userInput; }
        }

        [QTMParameter(ParameterIOType.Output, TestList = "GetIntData", DefaultValue = "", Description = "User Input")]
        public int IntData
        {
            set { intData = value; }
            get { return intData; }
        }

        [QTMParameter(ParameterIOType.Output, TestList = "GetDoubleData", DefaultValue = "", Description = "User Input")]
        public double DoubleData
        {
            set { doubleData = value; }
            get { return doubleData; }
        }

        [QTMParameter(ParameterIOType.Input, TestList = "InputDialog", DefaultValue = "", Description = "Regular Expression used to test the User Input")]
        public string RegularExpression
        {
            set { regularExpression = value; }
            get { return regularExpression; }
        }

        [QTMParameter(ParameterIOType.Input, TestList = "InputDialog", DefaultValue = "", Description = "Regular Expression Option for the regular expression")]
        public System.Text.RegularExpressions.RegexOptions RegexOption
        {
            set { regExOption = value; }
            get { return regExOption; }
        }

        [QTMTest(CanAddToTestPlan = true)]
        public bool InputDialog()
        {
            // A new form is made on every call and disposed on both the OK and non-OK paths.
            InputForm inputForm = new InputForm();

            inputForm.lblMessage.Text = message;
            inputForm.Text = caption;
            inputForm.RegularExpression = regularExpression;
            inputForm.RegexOption = regExOption;
            // Only an OK result copies the typed text; any other result leaves UserInput at its
            // previous value and the test fails.
            if (DialogResult.OK == inputForm.ShowDialog())
            {
                userInput = inputForm.txtInput.Text;
                inputForm.Dispose();
                return true;
            }
            else
            {
                inputForm.Dispose();
                return false;
            }
        }

        [QTMTest(CanAddToTestPlan = true)]
        public bool GetIntData()
        {
            InputForm inputForm = new InputForm();
            inputForm.lblMessage.Text = message;
            inputForm.Text = caption;
            inputForm.DataType = InputForm.InputDataTypes.IntType;
            
            // The dialog's result is ignored, so IntData takes whatever the form holds after it
            // closes, even if the user cancelled.
            inputForm.ShowDialog();
            intData = inputForm.IntData;
            inputForm.Dispose();
            return true;
        }

        [QTMTest(CanAddToTestPlan = true)]
        public bool GetDoubleData()
        {
            InputForm inputForm = new InputForm();
            inputForm.lblMessage.Text = message;
            inputForm.Text = caption;
            inputForm.DataType = InputForm.InputDataTypes.DoubleType;
            
            inputForm.ShowDialog();
            // Assigning through the property writes the same doubleData field that the setter
            // wraps.
            DoubleData = inputForm.DoubleData;
            inputForm.Dispose();
            return true;
        }
   }
}
