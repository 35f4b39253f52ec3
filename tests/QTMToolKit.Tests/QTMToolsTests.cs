/*
 * Checks QTMTools one behaviour at a time: global variables, a sleep that stop/abort can cut
 * short, error codes, folder paths, debug windows and their log files, and named mutex locks.
 * xUnit builds a new instance for each test, so each test gets fresh tools and its own temporary
 * folder. Dispose clears the process-wide stop/abort flag and removes the folder. Mutex locks are
 * checked from other threads to show whether the lock is really held.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RALNOZA.QTMDotNetKernelInterface;
using RALNOZA.QTMToolKit.Tools;
using Xunit;

public class QTMToolsTests : IDisposable
{
    /// <summary>
    /// Zero duration and a long check interval are defaults; the tests that sleep set their own.
    /// </summary>
    private readonly QTMTools tools = new QTMTools { Duration = 0, StopAbortCheckInterval = 1000 };
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

    public void Dispose()
    {
        // Process-wide; if left set it would cut short the sleeps and locks of later tests.
        QTMInfo.CheckForAnyStopAbortMsg = false;
        Directory.Delete(folder, true);
    }

    [Fact]
    public void GlobalVariables()
    {
        tools.Name = "Station";
        tools.Value = "Bench 4";
        Assert.True(tools.SetGlobalVariable());
        // A separate instance reads the value, showing that global variables are shared rather
        // than held per instance.
        QTMTools reader = new QTMTools { Name = "Station" };
        Assert.True(reader.GetGlobalVariable());
        Assert.Equal("Bench 4", reader.CurrentValue);

        tools.ConfigFilePath = folder;
        Assert.True(tools.SetConfigFilePath());
        // SetConfigFilePath stores the path as the ConfigFilePath global variable.
        GlobalVariable.GetGlobalVariable("ConfigFilePath", out string path);
        Assert.Equal(folder, path);

        reader.Name = "NeverSet";
        Assert.False(reader.GetGlobalVariable());
        // A missing variable returns false and leaves CurrentValue empty, not null.
        Assert.Equal("", reader.CurrentValue);
    }

    [Fact]
    public void SleepWaitsForDurationAndEndsEarlyOnStopAbort()
    {
        tools.Duration = 250;
        tools.StopAbortCheckInterval = 100;
        Stopwatch watch = Stopwatch.StartNew();
        Assert.True(tools.Sleep());
        // The lower bound is 240 rather than 250 to allow for timer resolution.
        Assert.InRange(watch.ElapsedMilliseconds, 240, 2000);

        QTMInfo.CheckForAnyStopAbortMsg = true;
        tools.Duration = 5000;
        watch.Restart();
        // With stop/abort flagged, a 5000 ms sleep returns early yet still reports true.
        Assert.True(tools.Sleep());
        Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
    }

    [Fact]
    public void SetErrorCodeCopiesToOutputs()
    {
        Assert.True(tools.SetErrorCode("E42", "Too hot", out string code, out string description));
        Assert.Equal("E42", code);
        Assert.Equal("Too hot", description);
    }

    [Fact]
    public void FolderOfAFile()
    {
        string file = Path.Combine(folder, "a.txt");
        File.WriteAllText(file, "x");
        // The last argument adds a trailing directory separator.
        Assert.True(tools.GetFolderPath(file, out string path, true));
        Assert.Equal(folder + Path.DirectorySeparatorChar, path);
        Assert.True(tools.GetFolderPath(file, out path, false));
        Assert.Equal(folder, path);
        // A file that does not exist gives false and an empty path.
        Assert.False(tools.GetFolderPath(Path.Combine(folder, "missing.txt"), out path, true));
        Assert.Equal("", path);
        Assert.False(tools.GetFolderPath("", out path, true));
    }

    [Fact]
    public void DebugWindowsLoggingAndTplFile()
    {
        DebugMessage.Folder = folder;
        DebugMessage.ClearAll();
        // Written before StartLogging, so it must not reach QTMLog.txt.
        DebugMessage.Write("Before", "not logged");
        Assert.True(tools.StartLogging());
        DebugMessage.Write("TPL", "step one");
        Assert.True(tools.EndLogging());
        DebugMessage.Write("TPL", "step two");

        string log = File.ReadAllText(Path.Combine(folder, "QTMLog.txt"));
        Assert.Contains("step one", log);
        // Only messages written between StartLogging and EndLogging are logged.
        Assert.DoesNotContain("step two", log);

        Assert.True(tools.SaveTPLToFile("tpl", Path.Combine(folder, "tpl"), "TPL", false));
        Assert.Contains("step two", File.ReadAllText(Path.Combine(folder, "tpl", "tpl")));
        // With the time flag the second save gets a different name, so the folder holds two files
        // starting with "tpl".
        Assert.True(tools.SaveTPLToFile("tpl", Path.Combine(folder, "tpl"), "TPL", true));
        Assert.Equal(2, Directory.GetFiles(Path.Combine(folder, "tpl"), "tpl*").Length);

        // The list is comma-separated, and each window is saved to <name>.txt in
        // DebugMessage.Folder.
        Assert.True(tools.SaveDebugMessages("TPL,Before", false, true));
        Assert.Contains("step one", File.ReadAllText(Path.Combine(folder, "TPL.txt")));
        Assert.Contains("not logged", File.ReadAllText(Path.Combine(folder, "Before.txt")));
        Assert.True(tools.SaveDebugMessages("TPL", false, false));
        // The earlier save left the TPL window empty, so this save writes an empty file.
        Assert.Equal("", File.ReadAllText(Path.Combine(folder, "TPL.txt")));

        // With the second flag set these saves fail, both before and after ClearDebugMessages is
        // given an empty list.
        Assert.False(tools.SaveDebugMessages("TPL, Before", true, false));
        Assert.True(tools.ClearDebugMessages(""));
        Assert.False(tools.SaveDebugMessages("Before", true, false));
    }

    [Fact]
    public void MutexTimesOutWhileHeldElsewhereAndLocksOnceFree()
    {
        string name = "QTMTest_" + Guid.NewGuid().ToString("N");
        ManualResetEvent held = new ManualResetEvent(false), release = new ManualResetEvent(false);
        Thread holder = new Thread(() =>
        {
            using (Mutex mutex = new Mutex(false, name))
            {
                mutex.WaitOne();
                held.Set();
                release.WaitOne();
                mutex.ReleaseMutex();
            }
        });
        holder.Start();
        held.WaitOne();
        // Times out after 300 ms because the holder thread owns the mutex.
        Assert.False(tools.LockMutex(name, 300, -1, false));
        release.Set();
        holder.Join();

        Assert.True(tools.LockMutex(name, 2000, -1, false));
        // The test thread already holds the mutex, so even a zero wait succeeds.
        Assert.True(tools.LockMutex(name, 0, -1, false));
        bool freeWhileLocked = true;
        // Another thread cannot take the mutex within 200 ms, which shows the lock is really held.
        Thread other = new Thread(() => freeWhileLocked = Mutex.OpenExisting(name).WaitOne(200));
        other.Start();
        other.Join();
        Assert.False(freeWhileLocked);

        Assert.True(tools.UnlockMutex(name));
        Thread.Sleep(300);
        Assert.True(tools.LockMutex(name, 1000, -1, false));
        tools.UnlockMutex(name);

        // A lock held for no time, a blank name and a stop/abort each come back, and leave no entry behind.
        string brief = name + "_brief";
        Assert.True(LocksWithin(brief, 0));
        Assert.True(LocksWithin(brief, 0));
        Assert.False(LocksWithin("", 0));
        QTMInfo.CheckForAnyStopAbortMsg = true;
        Assert.False(LocksWithin(brief, -1));
        Thread.Sleep(300);
        QTMInfo.CheckForAnyStopAbortMsg = false;
        Assert.True(LocksWithin(brief, 200));
    }

    private bool LocksWithin(string name, int lockTimeOut)
    {
        // Runs on its own long-running thread so that a call which never returns fails the 5 s
        // wait instead of hanging the test.
        Task<bool> locking = Task.Factory.StartNew(() => tools.LockMutex(name, 1000, lockTimeOut, false), TaskCreationOptions.LongRunning);
        Assert.True(locking.Wait(5000), "LockMutex did not come back");
        return locking.Result;
    }
}
