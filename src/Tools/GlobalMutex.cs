using System;
using System.Collections;
using System.Threading;
using RALNOZA.QTMDotNetKernelInterface;

namespace RALNOZA.QTMToolKit.Tools
{
    /// <summary>
    /// Named lock shared across processes, held by a thread-pool worker so the caller's thread
    /// never owns the OS mutex; callers ask for release through UnlockMutex rather than releasing
    /// it themselves.
    /// </summary>
    public static class GlobalMutex
    {
        #region Variables

        /// <summary>
        /// Table of active mutexes
        /// </summary>
        private static volatile Hashtable activeMutexList = Hashtable.Synchronized(new Hashtable());

        /// <summary>
        /// Returns true once the worker reports the mutex acquired, false on wait timeout or
        /// stop/abort. waitTime and lockTimeout are in milliseconds; Timeout.Infinite (-1) waits or
        /// holds without limit, and zero ends the loop at once.
        /// </summary>
        public  static bool LockMutex(string mutexName, int waitTime, int lockTimeout, bool releaseOnStop)
        {
            // Packed in this order because the worker unpacks by index 0..3; changing one side
            // means changing the other.
            ArrayList paramArray = new ArrayList();
            paramArray.Add(mutexName);
            paramArray.Add(waitTime);
            paramArray.Add(lockTimeout);
            paramArray.Add(releaseOnStop);

            // Check if this mutex has already been acquired and has not been released
            if (activeMutexList.ContainsKey(mutexName) &&
                ((GlobalMutexInfo)activeMutexList[mutexName]).mutexAcquired)
            {
                // A second lock call on a name already held by this process succeeds at once
                // without queuing another worker.
                return true;
            }

            // Registered here, before the worker is queued, so the caller holds the entry even when
            // the worker acquires, releases and removes it between two polls, and an error in
            // opening the mutex reaches the caller.
            GlobalMutexInfo mutexInfo;
            CreateNamedMutex(mutexName, out mutexInfo);

            // Queue the taks of acquiring the mutex
            ThreadPool.QueueUserWorkItem(new WaitCallback(LockMutex), paramArray);

            // Wait for up to waitTime for a successful acquisition
            return WaitForLock(mutexName, mutexInfo);
        }

        /// <summary>
        /// Only sets a flag; the worker notices it within about 100 ms and does the actual release.
        /// Unknown names are ignored.
        /// </summary>
        public static void UnlockMutex(string mutexName)
        {
            // Check it it is a active name
            if (activeMutexList.ContainsKey(mutexName))
            {
                ((GlobalMutexInfo)activeMutexList[mutexName]).releaseMutex = true;
            }
        }

        /// <summary>
        /// Worker body: acquire with polling, then hold until release is asked, the hold time runs
        /// out, or stop/abort arrives when releaseOnStop is set. Every exception is swallowed so a
        /// pool thread cannot bring the process down.
        /// </summary>
        private static void LockMutex(object mutexParams)
        {
            try
            {

                ArrayList paramArray = (ArrayList)mutexParams;
                string mutexName = (string)paramArray[0];
                int waitTime = (int)paramArray[1];
                int lockTimeout = (int)paramArray[2];
                bool releaseOnStop = (bool)paramArray[3];

                bool lockAcquired = false;
                bool readStopAbortMsg = false;

                // Look if there already is a mutex with this name
                GlobalMutexInfo mutexInfo;
                // The caller has registered the entry already, so this gives null unless it is gone.
                CreateNamedMutex(mutexName, out mutexInfo);

                DateTime startTime = DateTime.Now;
                try
                {
                    DebugMessage.Write("Debug", string.Format("Waiting to acquire a lock on Mutex, name={0}, threadID={1}", mutexName, Thread.CurrentThread.ManagedThreadId));

                    // Wait for up to waitTime (until it is successfully acquired)
                    int remaining = waitTime;
                    // Polls in 100 ms slices instead of one long wait so stop/abort messages are
                    // seen promptly. For example waitTime 250 gives about three slices: 250 to
                    // 150, 150 to 50, then 50 to 0.
                    while (remaining != 0 && !lockAcquired)
                    {
                        if (QTMInfo.CheckForAnyStopAbortMsg)
                        {
                            DebugMessage.Write("Debug", string.Format("Stop/Abort message received, name={0}, threadID={1}", mutexName, Thread.CurrentThread.ManagedThreadId));
                            readStopAbortMsg = true;
                            break;
                        }

                        if (remaining != Timeout.Infinite)
                        {
                            if (remaining > 100)
                                remaining -= 100;
                            else
                                remaining = 0; // Zero means stop waiting for the mutex
                        }
                        // Reads the mutex from the table, not the local, because CreateNamedMutex
                        // yields null when the name is already registered.
                        lockAcquired = ((GlobalMutexInfo)activeMutexList[mutexName]).mutex.WaitOne(100);
                    }
                }
                catch (AbandonedMutexException)
                {
                    // Implies the mutex is free and has been aquired
                    lockAcquired = true;
                }

                if (lockAcquired)
                {
                    DebugMessage.Write("Debug", string.Format("Mutex lock has been acquired, waitTime={2}, name={0}, threadID={1}", mutexName, Thread.CurrentThread.ManagedThreadId, (DateTime.Now - startTime).ToString()));
                    ((GlobalMutexInfo)activeMutexList[mutexName]).mutexAcquired = true;

                    // Now hold a lock for upto lockTimeOut (after which we force a release)
                    DateTime lockStartTime = DateTime.Now;
                    // Hold loop; the mutex is released by this same thread afterwards, since a
                    // Mutex can only be released by the thread that owns it.
                    while (lockTimeout != 0 && !((GlobalMutexInfo)activeMutexList[mutexName]).releaseMutex)
                    {
                        if (releaseOnStop && QTMInfo.CheckForAnyStopAbortMsg)
                        {
                            DebugMessage.Write("Debug", string.Format("Stop/Abort message received, name={0}, threadID={1}", mutexName, Thread.CurrentThread.ManagedThreadId));
                            ((GlobalMutexInfo)activeMutexList[mutexName]).releaseMutex = true;
                            break;
                        }
                        Thread.Sleep(100);
                        if (lockTimeout != Timeout.Infinite)
                        {
                            if (lockTimeout > 100)
                                lockTimeout -= 100;
                            else
                                lockTimeout = 0; // Zero means stop waiting for the mutex
                        }
                    }

                    // Reset so a later waiter on the same entry does not see a stale release
                    // request.
                    if (((GlobalMutexInfo)activeMutexList[mutexName]).releaseMutex)
                    {
                        ((GlobalMutexInfo)activeMutexList[mutexName]).releaseMutex = false;
                        DebugMessage.Write("Debug", string.Format("Mutex has been released (lock held for {2}), name={0}, threadID={1}", mutexName, Thread.CurrentThread.ManagedThreadId, (DateTime.Now - lockStartTime).ToString()));
                    }
                    else if (lockTimeout <= 0)
                    {
                        DebugMessage.Write("Debug", string.Format("Mutex lock has expired, LockTimeOut={2}ms, name={0}, threadID={1}", mutexName, Thread.CurrentThread.ManagedThreadId, (int)paramArray[2]));
                    }
                    // Release failures are ignored so the entry is still removed below.
                    try
                    {
                        ((GlobalMutexInfo)activeMutexList[mutexName]).mutex.ReleaseMutex();
                    }
                    catch (Exception)
                    {
                    }
                    ((GlobalMutexInfo)activeMutexList[mutexName]).mutex.Close();
                    // Removing the entry lets a later LockMutex call start a fresh acquisition.
                    activeMutexList.Remove(mutexName);
                }
                else
                {
                    if (readStopAbortMsg)
                        DebugMessage.Write("Debug", string.Format("Failed to acquire Mutex, Stop or Abort message was received, name={0}, threadID={1}", mutexName, Thread.CurrentThread.ManagedThreadId));
                    else
                        DebugMessage.Write("Debug", string.Format("Failed to acquire Mutex, WaitTimeOut of {2}ms was exceeded, name={0}, threadID={1}", mutexName, Thread.CurrentThread.ManagedThreadId, waitTime));
                    ((GlobalMutexInfo)activeMutexList[mutexName]).timedOut = true;
                }
            }
            catch
            {
                // So that a crash cannot happen
            }
        }

        /// <summary>
        /// Adds a table entry with an opened or new named mutex; gives null and changes nothing
        /// when the name is already listed.
        /// </summary>
        private static void CreateNamedMutex(string name, out GlobalMutexInfo mutexInfo)
        {
            bool createdNew = false;
            bool needToCreate = false;

            if (!activeMutexList.ContainsKey(name))
            {
                mutexInfo = new GlobalMutexInfo();
                mutexInfo.mutexName = name;
                try
                {
                    // Opening an existing mutex lets several processes share one lock by name.
                    mutexInfo.mutex = Mutex.OpenExisting(name);

                    createdNew = true;
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    needToCreate = true;
                }

                if (needToCreate)
                    mutexInfo.mutex = new Mutex(false, name, out createdNew);

                activeMutexList.Add(name, mutexInfo);
            }
            else
                mutexInfo = null;
        }

        /// <summary>
        /// Blocks the caller until the worker either acquires the entry or flags a timeout; a
        /// timed-out entry is removed here, since the worker leaves it behind. Without an entry of
        /// its own the caller waits on the one listed under the name.
        /// </summary>
        private static bool WaitForLock(string mutexName, GlobalMutexInfo mutexInfo)
        {
            while (mutexInfo == null && (mutexInfo = (GlobalMutexInfo)activeMutexList[mutexName]) == null)
            {
                // Only this first wait checks stop/abort; once the entry exists, the outcome
                // depends on the worker.
                if (QTMInfo.CheckForAnyStopAbortMsg)
                    return false;
                Thread.Sleep(100);
            }


            // Polls the entry itself, which the worker may already have taken out of the table.
            while (!mutexInfo.mutexAcquired)
            {
                if (mutexInfo.timedOut)
                {
                    activeMutexList.Remove(mutexName);
                    mutexInfo.mutex.Close();
                    return false;
                }
                Thread.Sleep(100);
            }

            return true;
        }

        #endregion

        #region GlobalMutexInfo

        /// <summary>
        /// State shared between the caller and the worker thread; volatile so each side's polling
        /// sees the other's writes.
        /// </summary>
        private class GlobalMutexInfo
        {
            public volatile Mutex mutex;
            public volatile string mutexName;
            public volatile bool mutexAcquired;
            public volatile bool releaseMutex;
            public volatile bool timedOut;
        }

        #endregion
    }
}
