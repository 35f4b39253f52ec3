/*
 * Shows a message box whose message and caption may embed global variable values written as
 * <Name>, and can loop a sound until the box is answered. The host sets the input properties and
 * calls QMessageBoxWithStringBuilder, which picks an icon from the button set, expands both texts
 * through BuildMessageFromGV and, if set, starts the sound. It then either shows the box or, when
 * the RunByApp global variable is non-empty, hands the message to another party through global
 * variables and polls for its answer. The answer is stored in Result, and the test itself always
 * returns true.
 */
using System;
using System.Windows.Forms;


using RALNOZA.QTMDotNetKernelInterface;

namespace RALNOZA.QTMToolKit
{
    [QTMTestClass]
    class MessageBoxWithStringBuilderInput
    {
        #region Message And Caption

        string message = "";
        string caption = "";
        MessageBoxButtons buttons;
        /// <summary>
        /// Holds the pressed button's DialogResult as an int, or the number parsed from the AppMSG
        /// global variable when another application answers.
        /// </summary>
        int result;
        string wavfilename;
        bool enableSound;

        [QTMParameter(ParameterIOType.Input, TestList = "QMessageBoxWithStringBuilder", DefaultValue = "String Builder Message",
                      Description = "Message displayed on the Message Box.  Use <GV> format to embed GV values in your message")]
        public string Message
        {
            set { message = value; }
            get { return message; }
        }

        [QTMParameter(ParameterIOType.Input, TestList = "QMessageBoxWithStringBuilder", DefaultValue = "QSPR", 
                        Description = "Caption the Message Box.Use <GV> format to embed GV values in your message")]
        public string Caption
        {
            set { caption = value; }
            get { return caption; }
        }

        [QTMParameter(ParameterIOType.Input, TestList = "QMessageBoxWithStringBuilder", DefaultValue = "OK",
                     Description = "Message Box Buttons")]
        public MessageBoxButtons Buttons
        {
            set { buttons = value; }
            get { return buttons; }
        }

        [QTMParameter(ParameterIOType.Output, TestList = "QMessageBoxWithStringBuilder", DefaultValue = "0", UpperLimit = "7", LowerLimit = "0",
                     Description = "OK=1,Cancel=2,Abort=3,Retry=4,Ignore=5,Yes=6,No=7")]
        public int Result
        {
            set { result = value; }
            get { return result; }
        }

        [QTMParameter(ParameterIOType.Input, TestList = "QMessageBoxWithStringBuilder", DefaultValue = @"c:\windows\media\chimes.wav", 
            DisplayHint = DisplayHints.FileLocation)]
        public string WavFileName
        {
            set { wavfilename = value; }
            get { return wavfilename; }
        }

        [QTMParameter(ParameterIOType.Input, TestList = "QMessageBoxWithStringBuilder", DefaultValue="True")]
        public bool EnableSound
        {
            set { enableSound = value; }
            get { return enableSound; }
        }

        #endregion
        #region Test

        [QTMTest(CanAddToTestPlan = true, Description = "Creates a messagebox where caption and message can be built using values of global vbles. Also, plays sound till a button is pressed in the message box.")]
        public bool QMessageBoxWithStringBuilder()
        {
            string FinalMessage = "";
            string FinalCaption;
            MessageBoxIcon boxIcon = MessageBoxIcon.None;

            // AbortRetryIgnore and RetryCancel get the Stop icon, OK gets Information, and the
            // three question-style sets get Question; any other button value keeps
            // MessageBoxIcon.None.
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

            // Turns the two-character sequence backslash-n typed into the parameter into a real
            // line break; the converted text is written back into the field, so the Message
            // property returns it afterwards.
            message = message.Replace(@"\n", "\n");
            BuildMessageFromGV(message, out FinalMessage);

            // The caption gets the same <Name> substitution but no backslash-n conversion.
            BuildMessageFromGV(caption, out FinalCaption);

            System.Media.SoundPlayer player = new System.Media.SoundPlayer();
            // Sound plays only when enabled and the file name is not blank; Load runs before
            // PlayLooping, so a bad file throws inside the try.
            if (enableSound&&(wavfilename.Trim() != ""))
            {
                try
                {
                    player.SoundLocation = wavfilename;
                    // Loaded here so that a missing or unreadable file is caught below rather than
                    // on the thread that plays the loop.
                    player.Load();
                    player.PlayLooping();
                }
                catch
                {
                    // Clearing the player here leaves no sound playing and makes the stop step at
                    // the end skip it.
                    player = null;
                }
            }
            string runByApp = "";
            // A non-empty RunByApp global variable switches from a local message box to the global
            // variable handshake below.
            GlobalVariable.GetGlobalVariable("RunByApp", out runByApp);
            if (string.IsNullOrEmpty(runByApp))
            {
                DialogResult dialogResult = MessageBox.Show(FinalMessage, FinalCaption, buttons, boxIcon);
                result = (int)dialogResult;
            }
            else
            {
                // WaitingForApp is set to "1" and the final message is placed in AppMSG; the loop
                // then rereads WaitingForApp every 200 ms. It exits only once another party
                // changes the flag to anything other than "1", and that party is expected to have
                // left the answer as text in AppMSG.
                GlobalVariable.SetGlobalVariable("WaitingForApp", "1");
                GlobalVariable.SetGlobalVariable("AppMSG", FinalMessage);
                string waitingForApp="1";
                while (waitingForApp.Equals("1"))
                {
                    System.Threading.Thread.Sleep(200);
                    GlobalVariable.GetGlobalVariable("WaitingForApp", out waitingForApp);
                }
                string resultText = "";
                GlobalVariable.GetGlobalVariable("AppMSG", out resultText);
                // int.Parse throws FormatException if the text left in AppMSG is not an integer,
                // so the sound is not stopped on that path.
                result = int.Parse(resultText);
            }

            // The looping sound runs until this point, that is, until the box is answered or the
            // handshake completes.
            if (player != null)
            {
                player.Stop();
                player.Dispose();
            }
            return true;
        }

        /// <summary>
        /// Rebuilds the text by splitting on '&lt;' and looking up each name that ends at '&gt;'.
        /// For "Temp &lt;T1&gt; C", the split gives "Temp " and "T1&gt; C". The first has no '&gt;'
        /// and is copied as is. The second splits into "T1" and " C", giving the value of T1
        /// followed by " C". A segment without '&gt;' is copied unchanged, so "a&lt;b" becomes
        /// "ab". The method always returns true.
        /// </summary>
        [QTMTest(CanAddToTestPlan = true)]
        public bool BuildMessageFromGV(string message, out string FinalMessage)
        {
            FinalMessage = "";
            String[] msgs;
            if (message.Contains("<"))
            {
                msgs = message.Split('<');
                string GVValue = "";

                foreach (string msg in msgs)
                {
                    if (msg.Contains(">"))
                    {
                        string[] GVMsg = msg.Split('>');
                        GlobalVariable.GetGlobalVariable(GVMsg[0], out GVValue);
                        FinalMessage += GVValue;
                        if (GVMsg.GetLength(0) > 1)
                        {
                            // Only the text between the first and second '>' is kept, so in
                            // "<X>a>b" the "b" is dropped.
                            FinalMessage += GVMsg[1];
                        }
                    }
                    else
                    {
                        FinalMessage += msg;
                    }
                }

            }
            else
            {
                // Text with no '<' is returned as is, including any '>' characters.
                FinalMessage = message;
            }

            return true;
        }

        #endregion
    }
}
