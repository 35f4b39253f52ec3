/*
 * Loads and unloads a DLL on a named target by sending a message through TargetHelper. LoadDLL
 * packs the trimmed target name, the trimmed DLL name and the DLL type into a
 * TargetMessageEventsArg. UnloadDLL packs only the two names. Both hand the packed message to
 * TargetHelper.OnTargetMessage, which reports success as a boolean. The three properties carry
 * PreExec QTMParameter attributes and are read when a method runs, so TargetName and DLLName must
 * be non-null before either method is called, because both are trimmed. On failure each method
 * writes the text held in args.Result to the debug log under the Temp label and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;

using RALNOZA.QTMDotNetKernelInterface;
using RALNOZA.QTMTargetHelper;

namespace RALNOZA.QTMToolKit.DLLTools
{
    /// <summary>
    /// Provides operations on a target machine
    /// </summary>
    internal class DLLOperations
    {
        #region Enum QTMTestTypes

        /// <summary>
        /// Kinds of test a step can belong to; Empty is value 0, which is also the default of an
        /// unset field of this type.
        /// </summary>
        public enum QTMTestTypes
        {
            Empty,
            CTSTest,
            HiveTest,
            ScriptTest,
            LabVIEWTest,
            DotNetTest,
            DotNetTestEx
        }
        #endregion

        #region Data members

        // Name of the target and the path of the DLL
        private string targetName, dllName, dllType;

        #endregion

        #region Properties

        /// <summary>
        /// TestList is a comma-separated list of the steps this value is offered to, and it reaches
        /// beyond LoadDLL and UnloadDLL; the default target is This PC.
        /// </summary>
        [QTMParameter(ParameterIOType.PreExec, DefaultValue = "This PC", TestList = "DisconnectTarget,ConnectTarget,AddTarget,LoadDLL,UnloadDLL,SetConnectionTimeout,SetTestResultsTimeout,DownloadFile", Description = "Name of the target", UnitOfMeasure = " ", Constraints = " ", DisplayHint = DisplayHints.Text, NumberOfElements = 1)]
        public string TargetName
        {
            get
            {
                return targetName;
            }

            set
            {
                targetName = value;
            }
        }

        /// <summary>
        /// DisplayHint File presents this value as a file choice; it is trimmed before being sent.
        /// </summary>
        [QTMParameter(ParameterIOType.PreExec, DefaultValue = " ", TestList = "LoadDLL,UnloadDLL", Description = "Name of the DLL", UnitOfMeasure = " ", Constraints = " ", DisplayHint = DisplayHints.File, NumberOfElements = 1)]
        public string DLLName
        {
            get
            {
                return dllName;
            }

            set
            {
                dllName = value;
            }
        }

        /// <summary>
        /// Constraints gives the allowed choices separated by semicolons; unlike the two names, the
        /// chosen type is sent without trimming.
        /// </summary>
        [QTMParameter(ParameterIOType.PreExec, DefaultValue = " ", TestList = "LoadDLL,UnloadDLL", Description = "Type of the DLL (CTS,.NET etc)", DisplayHint = DisplayHints.ComboBox,Constraints="CTS; DotNET; DotNETEx; QSPR; LabView; Script")]
        public string DLLType
        {
            get
            {
                return dllType;
            }

            set
            {
                dllType = value;
            }
        }
        #endregion

        #region Main Methods
        /// <summary>
        /// Loads the specified DLL
        /// </summary>
        /// <returns> true or false depending on success or failure</returns>
        [QTMTest(CanAddToTestPlan = true)]
        public bool LoadDLL()
        {
            // The list order is target, DLL, type; UnloadDLL builds the same list without the
            // type.
            List<string> sendArgs = new List<string>();
            sendArgs.Add(TargetName.Trim());
            sendArgs.Add(DLLName.Trim());
            sendArgs.Add(DLLType);
            TargetMessageEventsArg args = new TargetMessageEventsArg(TargetMessages.LoadDLL, sendArgs);
            bool result = TargetHelper.OnTargetMessage(this, args);
            // The error text is read from args.Result after the call returns; a successful load
            // logs nothing.
            if (result == false)
                DebugMessage.Write("Temp", "Unable to Load" + DLLName + ". ERROR: " + args.Result.ToString());
            return result;
        }

        /// <summary>
        /// Unloads the specified DLL
        /// </summary>
        /// <returns> true or false depending on success or failure</returns>
        [QTMTest(CanAddToTestPlan = true)]
        public bool UnloadDLL()
        {
            List<string> sendArgs = new List<string>();
            // Trimmed like in LoadDLL, so the target finds the names it loaded; no type is sent.
            sendArgs.Add(TargetName.Trim());
            sendArgs.Add(DLLName.Trim());
            TargetMessageEventsArg args = new TargetMessageEventsArg(TargetMessages.UnloadDLL, sendArgs);
            bool result = TargetHelper.OnTargetMessage(this, args);
            if (result == false)
                DebugMessage.Write("Temp", "Unable to Unload" + DLLName + ". ERROR: " + args.Result.ToString());
            return result;
        }

        #endregion

    }
}
