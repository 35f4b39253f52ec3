using System;
using RALNOZA.QTMDotNetKernelInterface;
using RALNOZA.QTMToolKit.Tools;

namespace RALNOZA.QTMToolKit
{
    /// <summary>
    /// Name     :    	MessageBoxWithInput.cs     
    /// Type      :    	Test Class
    /// 
    /// Procedure:          
    /// Displays a dialog with a text area for input and an image to the right for instructions
    /// 
    /// </summary>
    internal class MessageBoxWithInput
    {
        #region Private Data members

        // Message to be displayed
        private string msgLabel;
        // Text for OK button
        private string okBtnLabel;
        // Text for Cancel button
        private string cancelBtnLabel;
        // ';' separated values for the Drop Down Box
        private string comboValues;
        /// <summary>
        /// Holds the operator's drop-down selection after the dialog closes.
        /// </summary>
        private string comments;
        // for the ok/cancel
        private string result;
        // Image to be be displayed on the right of the text box
        private string imageFile;
        // initial width of the dialog
        private int width;
        // initial height of the dialog
        private int height;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the Message text to be displayed
        /// </summary>
        [QTMParameter(ParameterIOType.Input, DefaultValue = "Message ",
                TestList = "MessageBoxWithInputAndImage ",
                Description = "Message text to display in the dialog. \"\\n\" and \"\\r\" are treated as new line characters.")]
        public string Message
        {
            get
            {
                return msgLabel;
            }
            set
            {
                msgLabel = value;
            }
        }

        /// <summary>
        /// Gets or sets the text shown for OK Button
        /// </summary>
        [QTMParameter(ParameterIOType.Input, DefaultValue = "Ok ",
                TestList = "MessageBoxWithInputAndImage ",
                Description = "Text for the OK Button ")]
        public string OKBtnLabel
        {
            get
            {
                return okBtnLabel;
            }
            set
            {
                okBtnLabel = value;
            }
        }

        /// <summary>
        /// Sets the cancel Button Text
        /// </summary>
        [QTMParameter(ParameterIOType.Input, DefaultValue = "Cancel ",
                TestList = "MessageBoxWithInputAndImage ",
                Description = "Text for Cancel Button ")]
        public string CancelBtnLabel
        {
            set
            {
                cancelBtnLabel = value;
            }
        }

        /// <summary>
        /// Gets or Sets the value for the Drop Down Box
        /// </summary>
        [QTMParameter(ParameterIOType.Input, DefaultValue = "1;2;3 ",
                TestList = "MessageBoxWithInputAndImage ",
                Description = "; separated values for the drop down box ")]
        public string ComboValues
        {
            set
            {
                comboValues = value;
            }
        }

        /// <summary>
        /// Returns the comment input from the ComboBox
        /// </summary>
        [QTMParameter(ParameterIOType.Output,
               TestList = " MessageBoxWithInputAndImage",
               Description = " Selection from the drop down box")]
        public string Comments
        {
            get
            {
                return comments;
            }
            set
            {
                comments = value;
            }
        }

        /// <summary>
        /// Text of the ok/cancel button
        /// </summary>
        [QTMParameter(ParameterIOType.Output,
               TestList = " MessageBoxWithInputAndImage",
               Description = "Text of the ok/cancel button")]
        public string Result
        {
            get
            {
                return result;
            }
        }

        /// <summary>
        /// Gets or sets the filename for the image to be displayed
        /// </summary>
        [QTMParameter(ParameterIOType.Input, DefaultValue = " ",
                TestList = " MessageBoxWithInputAndImage",
                Description = "File name for the image to be displayed ", DisplayHint = DisplayHints.File, NumberOfElements = 1)]
        public string ImageFile
        {
            get
            {
                return imageFile;
            }
            set
            {
                imageFile = value;
            }
        }

        /// <summary>
        /// Gets or sets the initial width of the dialog
        /// </summary>
        [QTMParameter(ParameterIOType.Input, DefaultValue = "760",
                TestList = "MessageBoxWithInputAndImage ",
                Description = "The initial width of the dialog ")]
        public int Width
        {
            get
            {
                return width;
            }
            set
            {
                width = value;
            }
        }

        /// <summary>
        /// Gets or sets the initial height of the dialog
        /// </summary>
        [QTMParameter(ParameterIOType.Input, DefaultValue = "350",
                TestList = "MessageBoxWithInputAndImage ",
                Description = "The initial height of the dialog ")]
        public int Height
        {
            get
            {
                return height;
            }
            set
            {
                height = value;
            }
        }

        #endregion

        #region QTMTests

        /// <summary>
        /// Displays a dialog with a text input box and an image on the right side
        /// </summary>
        /// <returns>
        /// Returns true when okBtn clicked or cancelBtn clicked
        /// Returns false otherwise
        /// </returns>
        [QTMTest(Description = "Displays a MessageBox with text box for input and an image on the side",
             CanAddToTestPlan = true)]
        public bool MessageBoxWithInputAndImage()
        {
            // The dialog is modal; the test plan waits here until the operator closes it.
            MessageBoxWithInputAndOutputFrm objMsgBox = new MessageBoxWithInputAndOutputFrm();
            // add unit index to the caption
            int currentUnitIndex = -1;
            // If the index lookup fails, the caption still shows the initial value -1 only when
            // the call leaves it untouched.
            SerialNumber.GetCurrentUnitIndex(out currentUnitIndex);
            objMsgBox.Caption = "Display At " + currentUnitIndex.ToString();
            objMsgBox.Message = Message;
            // Button labels and combo values have setters only, so they are passed from the fields
            // directly.
            objMsgBox.CancelBtnLabel = cancelBtnLabel;
            objMsgBox.OKBtnLabel = okBtnLabel;
            objMsgBox.ImageFile = ImageFile;
            objMsgBox.ComboValues = comboValues;
            // Zero or negative sizes keep the form's own default size instead of making an empty
            // dialog.
            if (width > 0)
                objMsgBox.Width = width;
            if (height > 0)
                objMsgBox.Height = height;

            objMsgBox.ShowDialog();
            // Comments and result are copied back only after the dialog closes, so they reflect
            // the operator's final choice.
            Comments = objMsgBox.Comments;
            result = objMsgBox.result;
            objMsgBox.Dispose();
            // The step always returns true whichever button was pressed; callers must inspect
            // Result to tell OK from Cancel.
            return true;
        }

        #endregion
    }	// class
}	//namespace
