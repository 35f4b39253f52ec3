// Stand-in for the test executive's kernel interface (RALNOZA.QTMDotNetKernelInterface).
// The executive is a host program that can't be had; this plain stand-in keeps its state in-process:
// global variables in one table, debug windows in memory (echoed to the console, all but the test
// plan log "TPL" that the host writes and prints itself), the current unit set by the host (the
// plan runner) and the host's stop/abort flag.
// Debug files go to DebugMessage.Folder, by default the folder "DebugMessages" under the current
// directory: Save writes "<window>.txt" there, and Write goes to "QTMLog.txt" there between
// StartLogging and EndLogging.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RALNOZA.QTMDotNetKernelInterface
{
    public enum ParameterIOType { Input, Output, PreExec, UserInput }

    public enum DisplayHints { Text, File, ComboBox, FileLocation, TestName, YesNo, Folder }

    [AttributeUsage(AttributeTargets.Class)]
    public class QTMTestClassAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class QTMTestAttribute : Attribute
    {
        public QTMTestAttribute() { }
        public QTMTestAttribute(string description) { Description = description; }
        public string Description { get; set; }
        public bool CanAddToTestPlan { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method, AllowMultiple = true)]
    public class QTMParameterAttribute : Attribute
    {
        public QTMParameterAttribute() { }
        public QTMParameterAttribute(ParameterIOType ioType) { IOType = ioType; }
        public ParameterIOType IOType { get; set; }
        public string ArgumentName { get; set; }
        public string DefaultValue { get; set; }
        public string TestList { get; set; }
        public string Description { get; set; }
        public string UnitOfMeasure { get; set; }
        public string Constraints { get; set; }
        public DisplayHints DisplayHint { get; set; }
        public int NumberOfElements { get; set; }
        public string UpperLimit { get; set; }
        public string LowerLimit { get; set; }
    }

    public static class GlobalVariable
    {
        private static readonly ConcurrentDictionary<string, string> table = new ConcurrentDictionary<string, string>();

        public static bool SetGlobalVariable(string name, string value)
        {
            if (name == null)
                return false;
            table[name] = value ?? "";
            return true;
        }

        public static bool GetGlobalVariable(string name, out string value)
        {
            if (name != null && table.TryGetValue(name, out value))
                return true;
            value = "";
            return false;
        }
    }

    public static class DebugMessage
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, string> windows = new Dictionary<string, string>();
        private static string logFile;

        public static string Folder { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "DebugMessages");

        public static void Write(string window, string text)
        {
            lock (sync)
            {
                string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + text + Environment.NewLine;
                windows.TryGetValue(window, out string old);
                windows[window] = old + line;
                // The host prints the test plan log, "TPL", itself.
                if (window != "TPL")
                    Console.Write("[" + window + "] " + line);
                if (logFile != null)
                    File.AppendAllText(logFile, "[" + window + "] " + line);
            }
        }

        public static void Save(string window, bool append)
        {
            lock (sync)
            {
                if (!windows.ContainsKey(window))
                    throw new ArgumentException("No debug window named \"" + window + "\"");
                Directory.CreateDirectory(Folder);
                string path = Path.Combine(Folder, window + ".txt");
                if (append)
                    File.AppendAllText(path, windows[window]);
                else
                    File.WriteAllText(path, windows[window]);
            }
        }

        public static void SaveAll(bool append)
        {
            lock (sync)
                foreach (string window in windows.Keys.ToList())
                    Save(window, append);
        }

        public static void Clear(string window)
        {
            lock (sync)
                if (windows.ContainsKey(window))
                    windows[window] = "";
        }

        public static void ClearAll()
        {
            lock (sync)
                windows.Clear();
        }

        public static void StartLogging()
        {
            lock (sync)
            {
                Directory.CreateDirectory(Folder);
                logFile = Path.Combine(Folder, "QTMLog.txt");
            }
        }

        public static void EndLogging()
        {
            lock (sync)
                logFile = null;
        }

        public static bool TPLSaveToFile(string window, string path)
        {
            lock (sync)
            {
                if (!windows.TryGetValue(window, out string text))
                    return false;
                File.WriteAllText(path, text);
                return true;
            }
        }
    }

    public static class SerialNumber
    {
        private static string currentSerialNumber;
        private static int currentUnitIndex = -1;

        /// <summary>Called by the host when it starts testing a unit.</summary>
        public static void SetCurrentUnit(string serialNumber, int unitIndex)
        {
            currentSerialNumber = serialNumber;
            currentUnitIndex = unitIndex;
        }

        public static bool GetCurrentSerialNumber(out string serialNumber)
        {
            serialNumber = currentSerialNumber ?? "";
            return currentSerialNumber != null;
        }

        public static bool GetCurrentUnitIndex(out int unitIndex)
        {
            unitIndex = currentUnitIndex;
            return currentUnitIndex >= 0;
        }
    }

    public static class QTMInfo
    {
        /// <summary>True once the host has been told to stop or abort.</summary>
        public static volatile bool CheckForAnyStopAbortMsg;
    }
}
