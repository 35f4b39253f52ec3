using System.Collections.Generic;

namespace RALNOZA.QTMToolKit.ToolHelpers.Collections
{
    /// <summary>
    /// Process-wide keyed store of parametric helper values, such as the global bin of a run.
    /// </summary>
    public static class Paramertic
    {
        private static readonly Dictionary<string, object> store = new Dictionary<string, object>();

        public static bool GlobalBinKeyExist(string key)
        {
            lock (store)
                return store.ContainsKey(key);
        }

        public static object GetValue(string key)
        {
            lock (store)
                return store[key];
        }
    }
}
