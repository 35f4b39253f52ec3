/*
 * Shows a plain message box from the Message, Caption and Buttons inputs and returns the pressed
 * button in Result. The icon is chosen from the button set, a typed backslash-n becomes a line
 * break, and the test always returns true. Unlike the string-builder variant, it does no global
 * variable substitution and plays no sound.
 */
using System;
using System.Windows.Forms;

using RALNOZA.QTMDotNetKernelInterface;

namespace RALNOZA.QTMToolKit
{
    [QTMTestClass]
    public class QTMMessageBox
    {
        string message = "";
        string caption = "";
        MessageBoxButtons buttons;
        int result;

        [QTMParameter(ParameterIOType.Input, DefaultValue = "QSPR Message", Description = "Message displayed on the Message Box")]
        public string Message
        {
            set { message = value; }
            get { return message; }
        }

        [QTMParameter(ParameterIOType.Input, DefaultValue = "QSPR", Description = "Caption the Message Box")]
        public string Caption
        {
            set { caption = value; }
            get { return caption; }
        }

        [QTMParameter(ParameterIOType.Input, DefaultValue = "OK", Description = "Message Box Buttons")]
        public MessageBoxButtons Buttons
        {
            set { buttons = value; }
            get { return buttons; }
        }

        [QTMParameter(ParameterIOType.Output, DefaultValue = "0", UpperLimit = "7", LowerLimit = "0",
                      Description = "OK=1,Cancel=2,Abort=3,Retry=4,Ignore=5,Yes=6,No=7")]
        public int Result
        {
            set { result = value; }
            get { return result; }
        }

        [QTMTest(CanAddToTestPlan = true)]
        public bool QMessageBox()
        {
            MessageBoxIcon boxIcon = MessageBoxIcon.None;

            // Stop goes with the retry-style sets, Information with OK alone and Question with the
            // remaining sets; other values show no icon.
            switch (buttons)
            {
                case MessageBoxButtons.AbortRetryIgnore:
                case MessageBoxButtons.RetryCancel:
                    boxIcon = MessageBoxIcon.Stop;
                    break;
                case MessageBoxButtons.OK:
                    boxIcon = MessageBoxIcon.Information;
                    break;
                case MessageBoxButtons.OKCancel:
                case MessageBoxButtons.YesNo:
                case MessageBoxButtons.YesNoCancel:
                    boxIcon = MessageBoxIcon.Question;
                    break;
            }

            // The field itself is overwritten with the converted text, so the Message property
            // reflects it afterwards.
            message = message.Replace(@"\n", "\n");

            DialogResult dialogResult = MessageBox.Show(message, caption, buttons, boxIcon);
            // The cast stores the DialogResult enum's integer value, for example 6 when Yes is
            // pressed.
            result = (int)dialogResult;

            return true;
        }        
    }
}
