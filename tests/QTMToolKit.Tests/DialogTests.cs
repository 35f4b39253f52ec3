/*
 * Exercises the toolkit's dialogs by showing each one modally and answering it from a Windows
 * Forms timer that is armed just before the blocking call. Answer waits for the newest visible
 * form and hands it to a test lambda, which reads or sets controls and presses a button. Flags
 * captured there are asserted only after the dialog method returns. One test instead plays an
 * outside application over global variables, so no form appears. Tests share process-wide state
 * such as global variables and the current unit, and reset what would change later tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RALNOZA.QTMDotNetKernelInterface;
using RALNOZA.QTMToolKit;
using Xunit;

/// <summary>Dialogs open for real (under Xvfb); a timer on the test's thread answers them.</summary>
public class DialogTests
{
    /// <summary>
    /// Must be called before the dialog method, since that call blocks. The timer's ticks are then
    /// handled by the modal dialog's own message loop on this thread, every 100 ms until a form is
    /// visible.
    /// </summary>
    private static void Answer(Action<Form> answer)
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (sender, e) =>
        {
            // LastOrDefault takes the most recently opened visible form, so the dialog just shown
            // is the one answered. Null means the dialog is not up yet, and the next tick tries
            // again.
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
            if (form == null)
                return;
            // Stopped before answering so the lambda runs only once, even if it takes longer than
            // a tick.
            timer.Stop();
            answer(form);
        };
        timer.Start();
    }

    private static void Click(Form form, string text)
    {
        // Strips the ampersand mnemonic markers so "&No" matches "No". First throws if no button
        // matches.
        form.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();
    }

    [Fact]
    public void MessageBoxReturnsButtonPressed()
    {
        // Verbatim string: the \n here is a backslash and an n, not a newline. Only the caption
        // and the result are checked.
        QTMMessageBox box = new QTMMessageBox { Message = @"Line one\nLine two", Caption = "Check", Buttons = MessageBoxButtons.YesNo };
        string caption = null;
        // The caption is copied out inside the answer because the form is gone once the button
        // closes it.
        Answer(form => { caption = form.Text; Click(form, "No"); });
        Assert.True(box.QMessageBox());
        // Result holds the pressed DialogResult as an int.
        Assert.Equal((int)DialogResult.No, box.Result);
        Assert.Equal("Check", caption);
    }

    [Fact]
    public void MessageFromGlobalVariablesWithSound()
    {
        GlobalVariable.SetGlobalVariable("Unit", "SN100");
        GlobalVariable.SetGlobalVariable("Slot", "4");
        MessageBoxWithStringBuilderInput box = new MessageBoxWithStringBuilderInput
        {
            Message = "Unit <Unit> in slot <Slot> done", Caption = "Station", Buttons = MessageBoxButtons.OKCancel,
            EnableSound = true, WavFileName = @"c:\windows\media\chimes.wav"
        };
        Answer(form => Click(form, "Cancel"));
        Assert.True(box.QMessageBoxWithStringBuilder());
        Assert.Equal((int)DialogResult.Cancel, box.Result);

        // Each <Name> takes that global variable's value, and a name never set, like <Never>,
        // becomes empty: "<Unit>/<Slot>:<Never> end" gives "SN100/4: end".
        Assert.True(box.BuildMessageFromGV("<Unit>/<Slot>:<Never> end", out string message));
        Assert.Equal("SN100/4: end", message);
    }

    [Fact]
    public void OutsideAppAnswersThroughGlobalVariables()
    {
        GlobalVariable.SetGlobalVariable("Unit", "SN100");
        // With RunByApp set to "1" the box shows no form and waits for an outside application
        // instead. The thread below plays that application.
        GlobalVariable.SetGlobalVariable("RunByApp", "1");
        string asked = null;
        Thread app = new Thread(() =>
        {
            string waiting;
            // Polls until the box signals it is waiting. It then reads the expanded message from
            // AppMSG, writes the answer 6 (the value of DialogResult.Yes) and clears WaitingForApp
            // so the box can return.
            while (!GlobalVariable.GetGlobalVariable("WaitingForApp", out waiting) || waiting != "1")
                Thread.Sleep(50);
            GlobalVariable.GetGlobalVariable("AppMSG", out asked);
            GlobalVariable.SetGlobalVariable("AppMSG", "6");
            GlobalVariable.SetGlobalVariable("WaitingForApp", "0");
        });
        app.Start();
        try
        {
            MessageBoxWithStringBuilderInput box = new MessageBoxWithStringBuilderInput { Message = "Test <Unit>?", Caption = "", Buttons = MessageBoxButtons.YesNo };
            Assert.True(box.QMessageBoxWithStringBuilder());
            Assert.Equal(6, box.Result);
            Assert.Equal("Test SN100?", asked);
        }
        finally
        {
            // Cleared so later tests show real dialogs again.
            GlobalVariable.SetGlobalVariable("RunByApp", "");
            app.Join();
        }
    }

    [Fact]
    public void InputDialogChecksTheRegularExpression()
    {
        // Long enough to wrap, so the layout check below sees multi-line labels.
        string message = "Enter the lot number printed on the label of the tray: an L followed by its digits, as the traveller shows it";
        // IgnoreCase lets "L42" match the lower-case l in the pattern, while "bad" fails it.
        QTMDialogs dialogs = new QTMDialogs { Message = message, Caption = "Lot", RegularExpression = "^l[0-9]+$", RegexOption = System.Text.RegularExpressions.RegexOptions.IgnoreCase };
        bool refused = false, fitted = false, refocused = false;
        Answer(form =>
        {
            InputForm input = (InputForm)form;
            Button ok = (Button)input.AcceptButton;
            Assert.Equal(message, input.lblMessage.Text);
            input.txtInput.Text = "bad";
            // Focus moves to OK first, as a user's click would, so the refocus check shows that
            // the dialog moved it back.
            ok.Focus();
            ok.PerformClick();
            // A refused value keeps the form open with DialogResult still None.
            refused = input.Visible && input.DialogResult == DialogResult.None;
            // Every label must be at least as tall as its wrapped text needs and must end above
            // OK. The text box must sit below the message.
            fitted = input.Controls.OfType<Label>().All(l => l.Height >= l.GetPreferredSize(new Size(l.Width, 0)).Height && l.Bottom < ok.Top)
                && input.txtInput.Top > input.lblMessage.Bottom;
            refocused = input.ActiveControl == input.txtInput && input.txtInput.SelectedText == "bad";
            input.txtInput.Text = "L42";
            input.AcceptButton.PerformClick();
        });
        Assert.True(dialogs.InputDialog());
        Assert.True(refused);
        Assert.True(fitted);
        Assert.True(refocused);
        Assert.Equal("L42", dialogs.UserInput);

        // Cancelling returns false and leaves UserInput at the last accepted value, not the typed
        // "L7".
        Answer(form => { ((InputForm)form).txtInput.Text = "L7"; ((InputForm)form).CancelButton.PerformClick(); });
        Assert.False(dialogs.InputDialog());
        Assert.Equal("L42", dialogs.UserInput);
    }

    [Fact]
    public void IntegerAndDoubleDialogs()
    {
        QTMDialogs dialogs = new QTMDialogs { Message = "Count", Caption = "Int" };
        bool refused = false;
        Answer(form =>
        {
            InputForm input = (InputForm)form;
            input.txtInput.Text = "12x";
            input.AcceptButton.PerformClick();
            // Text that does not parse as an integer is refused in the same way.
            refused = input.DialogResult == DialogResult.None;
            input.txtInput.Text = "12";
            input.AcceptButton.PerformClick();
        });
        Assert.True(dialogs.GetIntData());
        Assert.True(refused);
        Assert.Equal(12, dialogs.IntData);

        // ToString uses the current culture, so the typed text carries that culture's decimal
        // separator.
        Answer(form => { ((InputForm)form).txtInput.Text = (2.5).ToString(); ((InputForm)form).AcceptButton.PerformClick(); });
        Assert.True(dialogs.GetDoubleData());
        Assert.Equal(2.5, dialogs.DoubleData);
    }

    [Fact]
    public void DialogWithDropDownAndImage()
    {
        // GetTempFileName supplies a unique name, and the PNG is written to that name plus ".png".
        string image = Path.GetTempFileName() + ".png";
        using (Bitmap bitmap = new Bitmap(20, 10))
            bitmap.Save(image);
        // The literal \r in Message, the semicolon-separated ComboValues and the long OK label are
        // each checked from inside the form below.
        MessageBoxWithInput box = new MessageBoxWithInput
        {
            Message = @"Pick a bin\rthen press Go", OKBtnLabel = "Go on with the next bin", CancelBtnLabel = "Stop", ComboValues = "Bin1;Bin2", ImageFile = image
        };
        string[] items = null;
        string message = null, caption = null;
        bool pictureShown = false, cancelBesideOK = false;
        // Sets unit SN1 at position 3, which the caption below reflects as "Display At 3". It is
        // reset in the finally block.
        SerialNumber.SetCurrentUnit("SN1", 3);
        Answer(form =>
        {
            caption = form.Text;
            message = form.Controls.OfType<Label>().Single().Text;
            pictureShown = form.Controls.OfType<PictureBox>().Single(p => p.Visible).Image != null;
            ComboBox combo = form.Controls.OfType<ComboBox>().Single();
            items = combo.Items.Cast<string>().ToArray();
            // Free text typed into the combo, not one of its items, comes back as Comments.
            combo.Text = "Bin2 scratched";
            Button[] buttons = form.Controls.OfType<Button>().ToArray();
            // Buttons are taken in Controls order, and the second must start to the right of the
            // first even with the long OK label.
            cancelBesideOK = buttons[1].Left > buttons[0].Right;
            Click(form, "Go on with the next bin");
        });
        try
        {
            Assert.True(box.MessageBoxWithInputAndImage());
        }
        finally
        {
            SerialNumber.SetCurrentUnit(null, -1);
            File.Delete(image);
        }
        // Result is the label of the button pressed.
        Assert.Equal("Go on with the next bin", box.Result);
        Assert.Equal("Bin2 scratched", box.Comments);
        Assert.Equal("Display At 3", caption);
        Assert.Equal("Pick a bin\nthen press Go", message);
        Assert.Equal(new[] { "Bin1", "Bin2" }, items);
        Assert.True(pictureShown);
        Assert.True(cancelBesideOK);
    }
}
