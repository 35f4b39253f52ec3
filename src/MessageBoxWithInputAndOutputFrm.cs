using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RALNOZA.QTMToolKit
{
    /// <summary>
    /// Message with an editable drop-down and an optional picture on the right; result holds the
    /// text of the button pressed and Comments the drop-down's text.
    /// </summary>
    public class MessageBoxWithInputAndOutputFrm : Form
    {
        private Label lblMessage;
        private ComboBox cmbComments;
        private PictureBox picImage;
        private Button btnOK;
        private Button btnCancel;

        /// <summary>
        /// Text of the button that closed the dialog.
        /// </summary>
        public string result;

        public MessageBoxWithInputAndOutputFrm()
        {
            lblMessage = new Label { Location = new Point(12, 12), Size = new Size(360, 200), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom };
            cmbComments = new ComboBox { Location = new Point(12, 220), Size = new Size(360, 21), DropDownStyle = ComboBoxStyle.DropDown, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
            picImage = new PictureBox { Location = new Point(384, 12), Size = new Size(350, 240), SizeMode = PictureBoxSizeMode.Zoom, Visible = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom | AnchorStyles.Right };
            btnOK = new Button { Location = new Point(12, 262), AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
            btnCancel = new Button { Location = new Point(120, 262), AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
            btnOK.Click += button_Click;
            btnCancel.Click += button_Click;
            btnOK.SizeChanged += btnOK_SizeChanged;

            ClientSize = new Size(744, 300);
            StartPosition = FormStartPosition.CenterScreen;
            AcceptButton = btnOK;
            Controls.AddRange(new Control[] { lblMessage, cmbComments, picImage, btnOK, btnCancel });
        }

        public string Caption
        {
            get { return Text; }
            set { Text = value; }
        }

        /// <summary>
        /// The two-character sequences \n and \r become line breaks.
        /// </summary>
        public string Message
        {
            get { return lblMessage.Text; }
            set { lblMessage.Text = (value ?? "").Replace(@"\r", "\n").Replace(@"\n", "\n"); }
        }

        public string OKBtnLabel
        {
            get { return btnOK.Text; }
            set { btnOK.Text = value; }
        }

        public string CancelBtnLabel
        {
            get { return btnCancel.Text; }
            set { btnCancel.Text = value; }
        }

        /// <summary>
        /// ';' separated items of the drop-down.
        /// </summary>
        public string ComboValues
        {
            set
            {
                cmbComments.Items.Clear();
                cmbComments.Items.AddRange((value ?? "").Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        /// <summary>
        /// Picture shown right of the text when the file exists.
        /// </summary>
        public string ImageFile
        {
            set
            {
                bool exists = File.Exists(value);
                picImage.Visible = exists;
                picImage.Image = exists ? Image.FromFile(value) : null;
            }
        }

        /// <summary>
        /// The drop-down's text.
        /// </summary>
        public string Comments
        {
            get { return cmbComments.Text; }
        }

        /// <summary>
        /// Keeps Cancel beside OK whatever the length of OK's label.
        /// </summary>
        private void btnOK_SizeChanged(object sender, EventArgs e)
        {
            btnCancel.Left = btnOK.Right + 8;
        }

        private void button_Click(object sender, EventArgs e)
        {
            result = ((Button)sender).Text;
            Close();
        }
    }
}
