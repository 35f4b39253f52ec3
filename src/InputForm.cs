/*
 * A modal prompt that takes one line of text and accepts it only if it passes the check chosen by
 * DataType. Pressing OK or Enter runs btnOK_Click. That handler either stores the parsed number in
 * IntData or DoubleData and closes with OK, or calls Refuse, which shows a reason in the red label
 * and keeps the form open. Cancel or Escape closes with Cancel and no check at all. FitLabels lays
 * the controls out again on load and after each refusal, so long text is not cut off.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace RALNOZA.QTMToolKit
{
    /// <summary>
    /// Asks the operator for one entry and checks it on OK: text against RegularExpression, or a
    /// number of DataType. A failed check is shown on the form, which stays open.
    /// </summary>
    public class InputForm : Form
    {
        public enum InputDataTypes
        {
            StringType,
            IntType,
            DoubleType
        }

        public Label lblMessage;
        public TextBox txtInput;
        private Label lblError;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// This is used only when DataType is StringType. A null or empty pattern accepts any
        /// entry.
        /// </summary>
        public string RegularExpression { get; set; }
        public RegexOptions RegexOption { get; set; }
        public InputDataTypes DataType { get; set; }
        /// <summary>
        /// IntData and DoubleData change only when OK is pressed with a valid entry of their type.
        /// </summary>
        public int IntData { get; set; }
        public double DoubleData { get; set; }

        public InputForm()
        {
            lblMessage = new Label { Location = new Point(12, 12), Size = new Size(360, 40) };
            txtInput = new TextBox { Location = new Point(12, 58), Size = new Size(360, 20) };
            lblError = new Label { Location = new Point(12, 84), Size = new Size(360, 20), ForeColor = Color.Red };
            btnOK = new Button { Text = "OK", Location = new Point(216, 110) };
            // Cancel closes the form through its DialogResult. OK has none, so the form closes
            // only when btnOK_Click sets one.
            btnCancel = new Button { Text = "Cancel", Location = new Point(297, 110), DialogResult = DialogResult.Cancel };
            btnOK.Click += btnOK_Click;

            ClientSize = new Size(384, 145);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { lblMessage, txtInput, lblError, btnOK, btnCancel });
        }

        protected override void OnLoad(EventArgs e)
        {
            // Layout runs before base.OnLoad, so handlers of the Load event already see the fitted
            // sizes.
            FitLabels();
            base.OnLoad(e);
        }

        /// <summary>
        /// Grows the labels to their whole text and moves the controls below them down.
        /// </summary>
        private void FitLabels()
        {
            // Math.Max ensures the label grows for long text but never shrinks below its designed
            // height.
            lblMessage.Height = Math.Max(lblMessage.Height, lblMessage.GetPreferredSize(new Size(lblMessage.Width, 0)).Height);
            txtInput.Top = lblMessage.Bottom + 6;
            lblError.Top = txtInput.Bottom + 6;
            lblError.Height = Math.Max(lblError.Height, lblError.GetPreferredSize(new Size(lblError.Width, 0)).Height);
            btnOK.Top = btnCancel.Top = lblError.Bottom + 6;
            // The form's height follows the buttons, so it grows along with the labels.
            ClientSize = new Size(ClientSize.Width, btnOK.Bottom + 12);
        }

        /// <summary>
        /// Shows why the entry was refused and hands the entry box back to the operator.
        /// </summary>
        private void Refuse(string reason)
        {
            lblError.Text = reason;
            FitLabels();
            // Selecting the whole entry lets the operator's next typing replace the refused text.
            txtInput.Focus();
            txtInput.SelectAll();
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            string text = txtInput.Text;
            int intValue;
            double doubleValue;
            switch (DataType)
            {
                case InputDataTypes.IntType:
                    // TryParse uses the current culture and rejects values outside the int range,
                    // for example "3000000000".
                    if (!int.TryParse(text, out intValue))
                    {
                        Refuse("Enter a whole number.");
                        return;
                    }
                    IntData = intValue;
                    break;
                case InputDataTypes.DoubleType:
                    // This is also culture-dependent: "1,5" may parse as 1.5 or be refused,
                    // depending on the machine.
                    if (!double.TryParse(text, out doubleValue))
                    {
                        Refuse("Enter a number.");
                        return;
                    }
                    DoubleData = doubleValue;
                    break;
                default:
                    // IsMatch succeeds on a match anywhere in the text unless the pattern is
                    // anchored. For example, the pattern \d+ accepts "ab1".
                    if (!string.IsNullOrEmpty(RegularExpression) && !Regex.IsMatch(text, RegularExpression, RegexOption))
                    {
                        Refuse("The entry does not match " + RegularExpression);
                        return;
                    }
                    break;
            }
            // Setting DialogResult on a modal form closes it and returns OK to the caller.
            DialogResult = DialogResult.OK;
        }
    }
}
