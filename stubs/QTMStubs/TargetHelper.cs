// Stand-in for RALNOZA.QTMTargetHelper, the link to the server that commands target machines.
// That server can't be had; this plain stand-in keeps, in-process, which DLLs each target has loaded.
using System.Collections.Generic;
using System.IO;

namespace RALNOZA.QTMTargetHelper
{
    public enum TargetMessages { LoadDLL, UnloadDLL }

    public class TargetMessageEventsArg
    {
        public TargetMessageEventsArg(TargetMessages message, List<string> args)
        {
            Message = message;
            Args = args;
        }

        public TargetMessages Message { get; }
        public List<string> Args { get; }
        /// <summary>The reason of a refusal; empty on success.</summary>
        public string Result { get; set; } = "";
    }

    public static class TargetHelper
    {
        private static readonly Dictionary<string, HashSet<string>> loadedDlls = new Dictionary<string, HashSet<string>>();

        /// <summary>LoadDLL [target, dll, type]; UnloadDLL [target, dll].</summary>
        public static bool OnTargetMessage(object sender, TargetMessageEventsArg args)
        {
            lock (loadedDlls)
            {
                string target = args.Args[0], dll = args.Args[1];
                if (!loadedDlls.TryGetValue(target, out HashSet<string> dlls))
                    loadedDlls[target] = dlls = new HashSet<string>();
                if (args.Message == TargetMessages.LoadDLL)
                {
                    if (!File.Exists(dll))
                    {
                        args.Result = "DLL file \"" + dll + "\" not found";
                        return false;
                    }
                    dlls.Add(dll);
                    return true;
                }
                if (!dlls.Remove(dll))
                {
                    args.Result = "\"" + dll + "\" is not loaded on target \"" + target + "\"";
                    return false;
                }
                return true;
            }
        }
    }
}
