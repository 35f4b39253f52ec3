using System;
using System.Threading;
using RALNOZA.QTMDotNetKernelInterface;
using RALNOZA.QTMToolKit.Tools;
using System.IO;

namespace RALNOZA.QTMToolKit.Tools
{
    /// <summary>
    /// set and Get Global variables.
    /// </summary>
    [QTMTestClass]
    public class QTMTools
    {

        #region Private Data members

        private string globalVariableName = "";
        private string globalVariableValue = "";
        private string globalVariableGetValue = "";
        private int duration;
        private int stopAbortCheckInterval;
        private string configFilePath;

        #endregion

        #region Properties

        /// <summary>
        /// 
        /// The name of the Global Variable.
        /// 
        /// </summary>
        [QTMParameter(ParameterIOType.Input, TestList = "SetGlobalVariable,GetGlobalVariable",  Description = "Name of the Global Variable.")]
        public string Name
        {
            get { return globalVariableName; }
            set { globalVariableName = value; }
        }

        /// <summary>
        /// 
        /// The value for the Global Variable to be set.
        /// 
        /// </summary>
        [QTMParameter(ParameterIOType.Input, TestList ="SetGlobalVariable", Description = "Value of the Global Variable.")]
        public string Value
        {
            get { return globalVariableValue; }
            set { globalVariableValue = value; }
        }
        /// <summary>
        /// 
        /// Set a global variable
        /// 
        /// </summary>
        /// <returns>Boolean representing success of set variable</returns>
        [QTMTest(Description = "Set a global variable", CanAddToTestPlan = true)]
        public bool SetGlobalVariable()
        {
            // Success or failure comes straight from the kernel's global variable store.
            return GlobalVariable.SetGlobalVariable(globalVariableName, globalVariableValue);

        }

        /// <summary>
        /// 
        /// The value for the Global Variable to be set.
        /// 
        /// </summary>
        [QTMParameter(ParameterIOType.Output, TestList = "GetGlobalVariable", Description = "Value of the Global Variable.")]
        public string CurrentValue
        {
            get { return globalVariableGetValue; }
            set { globalVariableGetValue = value; }
        }

        /// <summary>
        /// 
        /// get a global variable
        /// 
        /// </summary>
        /// <returns>Boolean representing success of Global set variable</returns>
        [QTMTest(Description = "Get a global variable", CanAddToTestPlan = true)]
        public bool GetGlobalVariable()
        {
            // The read value lands directly in the field behind CurrentValue, which is the output
            // parameter of this step.
            return GlobalVariable.GetGlobalVariable(globalVariableName, out globalVariableGetValue);
        }

        /// <summary>
        /// 
        /// The number of milliseconds for which thead is blocked.
        /// 
        /// </summary>
        [QTMParameter(ParameterIOType.Input, UnitOfMeasure = "msec"
            , DefaultValue = "0", TestList = "Sleep",
            Description = "The number of milliSeconds for which thead is blocked.")]
        public int Duration
        {
            get { return duration; }
            set { duration = value; }
        }

        /// <summary>
        /// 
        /// Interval for which Sleep method should check for Stop / Abort message status.
        /// 
        /// </summary>
        [QTMParameter(ParameterIOType.Input, UnitOfMeasure = "msec",
            DefaultValue = "1000", TestList = "Sleep",
            Description = "Interval in milliSeconds for checking STOP or ABORT message.")]
        public int StopAbortCheckInterval
        {
            get { return stopAbortCheckInterval; }
            set { stopAbortCheckInterval = value; }
        }

        /// <summary>
        /// 
        /// Blocks the current thread
        /// 
        /// </summary>
        /// <returns>Boolean representing success</returns>
        [QTMTest(Description = "Sleeps for the length od Duration parameter. Checks for Stop/Abort message at every stopAbortCheckInterval parameter value", CanAddToTestPlan = true)]
        public bool Sleep()
        {
            // Duration is split into whole check intervals plus a remainder, e.g. 2500 ms with a
            // 1000 ms interval gives two 1000 ms waits and then 500 ms.
            int intervalCount = Duration / StopAbortCheckInterval;
            int rem = Duration % StopAbortCheckInterval;
            
            for (int i = 0; i < intervalCount; i++)
            {
                System.Threading.Thread.Sleep(StopAbortCheckInterval);
                // The stop/abort flag is polled only between intervals, so a request can take up
                // to one interval to be noticed.
                if (QTMInfo.CheckForAnyStopAbortMsg) // testplan exec has reported a stop/abort message
                    break;
            }

            // The remainder is skipped once a stop or abort has been reported, so the step returns
            // early; it still reports success either way.
            if (!QTMInfo.CheckForAnyStopAbortMsg)
                System.Threading.Thread.Sleep(rem);

            return true;

        }

        /// <summary>
        /// 
        /// Set error code.
        /// Calling this test would set the error code and description to defined ErrorCode and Description parameter defined for this test in the global TBD definition.
        /// 
        /// </summary>
        /// <returns>Boolean representing success of Set error code.</returns>
        [QTMTest("Sets an output parameter 'Error Code' with value from the input Parameter 'erroCode'", CanAddToTestPlan = true)]
        public bool SetErrorCode(string ErrorCodeValue, string Description, out string ErrorCode, out string ErrorDescription)
        {
            ErrorCode = ErrorCodeValue;
            ErrorDescription = Description;
            return true;
        }

        /// <summary>
        /// 
        /// Configuration file path. User can override the path set in the 'Root Folder' Edit box.
        /// 
        /// </summary>
        [QTMParameter(ParameterIOType.Input, DefaultValue = "c:\\QSPR\\Configs", TestList = "SetConfigFilePath" , Description = " Overrides the Config file path set in the Root Folder", UnitOfMeasure = " ", Constraints = " ", DisplayHint = DisplayHints.Folder, NumberOfElements = 1)]
        public string ConfigFilePath
        {
            get { return configFilePath; }
            set { configFilePath = value; }
        }

        /// <summary>
        /// 
        /// Sets the global variable 'ConfigFilePath' to the value of the ConfigFilePath parameter.
        /// 
        /// </summary>
        /// <returns>Boolean representing success of config file path set.</returns>
        [QTMTest(CanAddToTestPlan = true)]
        public bool SetConfigFilePath()
        {
            // Stores the path under the fixed global name "ConfigFilePath", which later steps read
            // back by that name.
            return GlobalVariable.SetGlobalVariable("ConfigFilePath", ConfigFilePath);
        }

        /// <summary>
        /// Gets a folder path given a filename.
        /// If the filename given doesn't exist, or an exception is thrown, the test returns failure 
        /// and <paramref name="FolderPath"/> is left empty.
        /// </summary>
        /// <param name="FileName"> The name of the filename whose path should be returned.
        /// </param>
        /// <param name="FolderPath"> 
        /// An output ( out ) parameter that will contain the path
        /// that matching the FileName parameter.
        /// </param>
        /// <param name="IncludeTrailingBackslash"> [default: true] If true, folderPath will include a trailing path separator.
        /// </param>
        /// <returns>  Boolean representing success of GetFolderPath operation. </returns>
        [QTMTest(Description = "Gets a folder path given a filename. If the filename given doesn't exist, or an exception is thrown, the test returns failure and folderPath is left empty.")]
        [QTMParameter(ArgumentName="FileName", Description="The name of the filename whose path should be returned.")]
        [QTMParameter(ArgumentName="FolderPath", Description = "The folder path returned.")]
        [QTMParameter(ArgumentName="IncludeTrailingBackslash", DefaultValue="True", Description = "If true, folderPath will include a trailing path separator.")]
        public bool GetFolderPath(string FileName, out string FolderPath, bool IncludeTrailingBackslash)
        {
            // FolderPath is cleared first so every failure path leaves it empty.
            FolderPath = "";

            try
            {
                // A malformed or empty FileName makes the FileInfo constructor throw, which the
                // catch turns into failure.
                System.IO.FileInfo fi = new System.IO.FileInfo(FileName);

                if (fi.Exists)
                {
                    FolderPath = fi.DirectoryName;

                    if (IncludeTrailingBackslash)
                        FolderPath += System.IO.Path.DirectorySeparatorChar;
                }
                else
                    return false;
            }
            catch
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Saves debug messages
        /// </summary>
        /// <param name="debugWindowNames">Debug Window Names separated by comma. Show blank to save all debug messages.</param>
        /// <param name="appendText">Append text to the file. Setting the parameter to false will trim all content from the file</param>
        /// <param name="clearAfterSave">Clears the Debug Message for the specified debug window names</param>
        /// <returns>Boolean representing success of Save debug messages operation</returns>
        [QTMParameter(ArgumentName="debugWindowNames", Description = " Debug Window Names separated by comma.  Leave blank to save all debug messages.")]
        [QTMParameter(ArgumentName="appendText", DefaultValue="True", Description="Append text to an existing file, if the file does not existed, it is created. ")]
        [QTMParameter(ArgumentName="clearAfterSave", Description="Clears the Debug messages from the window after saving")]
        [QTMTest(Description = "Saves debug messages for specified Debug window names or save all debug messages if debugWindowNames is blank.", CanAddToTestPlan = true)]
        public bool SaveDebugMessages(string debugWindowNames, bool appendText, bool clearAfterSave)
        {
            try
            {
                // A null or empty name list saves every window, not none.
                if (string.IsNullOrEmpty(debugWindowNames))
                {
                    DebugMessage.SaveAll(appendText);
                    if (clearAfterSave)
                        DebugMessage.ClearAll();
                }
                else
                {
                    // Names are split on ',' without trimming, so "A, B" asks for a window named "
                    // B".
                    string[] debugWindowNamesArray = debugWindowNames.Split(new char[] { ',' });
                    foreach (string winName in debugWindowNamesArray)
                    { 
                        DebugMessage.Save(winName, appendText);
                        // Each window is cleared right after its own save; if a later save throws,
                        // earlier windows are already cleared.
                        if (clearAfterSave)
                            DebugMessage.Clear(winName);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Failures are written to a debug window rather than thrown, so the step just
                // reports false.
                DebugMessage.Write("SaveDebugMessages", string.Format(" Save Debug messages failed for {0} {1}.", debugWindowNames, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Clear debug messages
        /// </summary>
        /// <param name="debugWindowNames">Debug Window Names separated by comma. Show blank to clear all debug messages.</param>
        /// <returns>Boolean representing success of Clear debug messages operation</returns>
        [QTMParameter(ArgumentName = "debugWindowNames", Description = " Debug Window Names separated by comma.  Leave blank to clear all debug messages.")]
        [QTMTest(Description = "Clear debug messages for specified Debug window names or clear all debug messages if debug Window Names are blank.", CanAddToTestPlan = true)]
        public bool ClearDebugMessages(string debugWindowNames)
        {
            try
            {
                if (string.IsNullOrEmpty(debugWindowNames))
                {
                    DebugMessage.ClearAll();
                }
                else
                {
                    string[] debugWindowNamesArray = debugWindowNames.Split(new char[] { ',' });
                    foreach (string winName in debugWindowNamesArray)
                    {
                        DebugMessage.Clear(winName);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                DebugMessage.Write("ClearDebugMessages", string.Format(" Clear Debug messages failed for {0} {1}.", debugWindowNames, ex.Message));
                return false;
            }
        }

        /// <summary>
        /// Start logging
        /// </summary>
        /// <returns>Boolean representing success of Start logging operation</returns>
        [QTMTest(Description = "Starts Logging", CanAddToTestPlan = true)]
        public bool StartLogging()
        {
            try
            {
                DebugMessage.StartLogging();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// End logging
        /// </summary>
        /// <returns>Boolean representing success of End logging operation</returns>
        [QTMTest(Description = "Ends Logging", CanAddToTestPlan = true)]
        public bool EndLogging()
        {
            try
            {
                DebugMessage.EndLogging();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Saves TPL window to file.
        /// </summary>
        /// <param name="fileName">File Name</param>
        /// <param name="filePath">File Path</param>
        /// <param name="tplWindowName">TPL debug window Name</param>
        /// <param name="addCurrTimeToFileName">Adds the current timestamp in MM_dd_yyyy_hh_mm_ss_fff format to the filename</param>
        /// <returns>Boolean representing success of the Save TPL operation</returns>
        [QTMParameter(ArgumentName="fileName", DefaultValue="TPL")]
        [QTMParameter(ArgumentName="filePath", DefaultValue="C:\\TALVAVAN\\QSPR\\TestLog\\TPL")]
        [QTMParameter(ArgumentName="tplWindowName", DefaultValue="TPL")]
        [QTMParameter(ArgumentName="addCurrTimeToFileName", DefaultValue="Yes", DisplayHint=DisplayHints.YesNo)]
        [QTMTest(CanAddToTestPlan=true)]
        public bool SaveTPLToFile(string fileName, string filePath, string tplWindowName, bool addCurrTimeToFileName) 
        {
            // The target folder is created if missing; CreateDirectory also builds any missing
            // parent folders.
            if (!Directory.Exists(filePath))
            {
                Directory.CreateDirectory(filePath);
            }

            // The timestamp uses a 12-hour clock ("hh") with no AM/PM, so saves twelve hours apart
            // can get the same name.
            fileName = addCurrTimeToFileName ? fileName + "_" + DateTime.Now.ToString("MM_dd_yyyy_hh_mm_ss_fff") : fileName;
            string tplFilePath = Path.Combine(filePath, fileName);
            // The result of the save is not checked; the step returns true whenever no exception
            // escapes.
            DebugMessage.TPLSaveToFile(tplWindowName, tplFilePath);
            return true;
        }
        #region Mutex Functions
        /// <summary>
        /// Locks a system level mutex with a given name.
        /// Note: The mutex will remain locked until UnlockMutex is called, the timeout expires, or until the process died.
        /// </summary>
        /// <param name="MutexName"> The name of the system-level mutex to create/lock. </param>
        /// <param name="WaitTimeOut">  How long to wait to acquire the mutex lock. 
        ///                                    A value of -1 means wait indefinitely.
        ///                                    If the mutex is not acquired before the timeout, the test returns failure.
        ///                                        
        /// </param>
        /// <param name="LockTimeOut"> The max time to hold the mutex lock. 
        ///                                   A value of -1 means the lock will be held indefinitely until UnlockMutex is called or 
        ///                                   the process dies.</param>
        /// <param name="ReleaseOnStopAbort"> If ReleaseOnStopAbort is true, the mutex lock will be released 
        ///                                       if QSPR is stopped/aborted.
        /// </param>
        /// <returns> Boolean representing success of Lock Mutex operation</returns>
        [QTMParameter(ArgumentName="MutexName", DefaultValue = "QSPR_Mutex", Description = "The name of the system level mutex to create/lock.")]
        [QTMParameter(ArgumentName="WaitTimeOut", DefaultValue="-1", Description="How long to wait to acquire the mutex lock. A value of -1 means wait indefinitely. If the mutex is not acquired before the timeout, the test returns failure.", UnitOfMeasure="ms")]
        [QTMParameter(ArgumentName="LockTimeOut", DefaultValue="-1",Description="The max time to hold the mutex lock. A value of -1 means the lock will be held indefinitely until UnlockMutex is called or the process dies.", UnitOfMeasure="ms")]
        [QTMParameter(ArgumentName="ReleaseOnStopAbort", DefaultValue="False", Description="If true, the mutex lock will be released if QSPR is stopped/aborted.")]
        [QTMTest(Description = "Tries to lock the system level mutex with the specified name. The mutex will remain locked until UnlockMutex is called, the LockTimeOut expires, or the process dies.", CanAddToTestPlan = true)]
        public bool LockMutex(string MutexName, int WaitTimeOut, int LockTimeOut, bool ReleaseOnStopAbort)
        {
            try
            {
                // Any exception while locking counts as a failed lock rather than stopping the
                // plan.
                return GlobalMutex.LockMutex(MutexName, WaitTimeOut, LockTimeOut, ReleaseOnStopAbort);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlocks a system level mutex with the specified name.
        /// Note: There are no errors if you call UnlockMutex() if the current thread did not lock the mutex, or
        ///       if the specified mutex was never locked.
        /// </summary>
        /// <param name="MutexName">The name of the mutex to create/lock</param>
        /// <returns> Boolean representing success of Unlock Mutex operation </returns>
        [QTMParameter(ArgumentName="MutexName", DefaultValue="QSPR_Mutex", Description="The name of the system level mutex to unlock.")]
        [QTMTest(Description = "Unlock the system level mutex with the specified name.", CanAddToTestPlan = true)]
        public bool UnlockMutex(string MutexName)
        {
            
            // Exceptions here are not caught, unlike LockMutex, so one from UnlockMutex propagates
            // to the caller.
            GlobalMutex.UnlockMutex(MutexName);
            return true;
        }
        #endregion
        #endregion
    }
}
