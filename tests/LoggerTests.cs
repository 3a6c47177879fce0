/*
 * Tests the logger through one process-wide initialization in the static constructor, which also
 * records every created log path and every logged entry in shared static lists that the tests
 * inspect afterwards. Each test checks the log file by substring after decompressing the whole
 * gzip file. Tests run one at a time because they all share the logger's state, its file and these
 * lists. Tests that change the level, engine listening or native log path put the default back in
 * a finally block, so later tests still write to FilePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using IxvaRia.XLog;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxvaRia.XLog.Tests
{
    // Logger initializes once per process, so every test shares the one Initialize below.
    public class LoggerTests
    {
        private static readonly string Dir = Path.Combine(Path.GetTempPath(), "xlog-" + Guid.NewGuid());
        /// <summary>
        /// Matches the name the logger is expected to create from the "test" prefix and the current
        /// date in yyyyMMdd form.
        /// </summary>
        private static readonly string FilePath = Path.Combine(Dir, $"test_{DateTime.Now:yyyyMMdd}.xlog");
        private static readonly List<string> Created = new();
        private static readonly List<(LogLevel Level, string StackTrace, string Log)> Received = new();
        /// <summary>
        /// Taken before the first frame runs, and asserted to be 0, so the creation callback only
        /// reaches Created once a frame has run.
        /// </summary>
        private static readonly int CreatedBeforeFrame;

        static LoggerTests()
        {
            // Logged before Initialize, and the first test asserts this text never appears in the
            // file.
            Logger.LogI("before initialize");
            Logger.Initialize(namePrefix: "test", savePath: Dir, onCreateXlog: Created.Add);
            CreatedBeforeFrame = Created.Count;
            Engine.RunFrame();
            // Subscribed after the frame, so Received only holds entries that the tests log
            // themselves.
            Logger.logMessageReceived += (level, stackTrace, log) => Received.Add((level, stackTrace, log));
        }

        private static string ReadLog()
        {
            // Reads the file from the start on each call, so it sees everything flushed up to that
            // point.
            using var reader = new StreamReader(new GZipStream(File.OpenRead(FilePath), CompressionMode.Decompress));
            return reader.ReadToEnd();
        }

        [Fact]
        public void LoggedEntriesReachTheFileAndTheEvent()
        {
            Assert.Equal(0, CreatedBeforeFrame);
            Assert.Equal(new[] { FilePath }, Created);

            // A null message should come out on the event as an empty string with a null stack
            // trace.
            Logger.Log(LogLevel.Info, null);
            Assert.Equal((LogLevel.Info, null, ""), Received[^1]);
            Logger.LogD("job-d");
            Logger.LogI("job-i");
            Logger.LogW("job-w");
            Logger.LogE("job-e");
            Assert.Equal((LogLevel.Error, null, "job-e"), Received[^1]);
            Logger.Flush();

            var log = ReadLog();
            foreach (var line in new[] { "[Debug] job-d", "[Info] job-i", "[Warning] job-w", "[Error] job-e" })
            {
                Assert.Contains(line, log);
            }
            Assert.DoesNotContain("before initialize", log);
        }

        [Fact]
        public void SecondInitializeChangesNothing()
        {
            var otherDir = Dir + "-other";
            // A second call with a different prefix and path must be ignored: writing goes on in
            // the first file and otherDir is never created.
            Logger.Initialize(namePrefix: "other", savePath: otherDir);
            Logger.LogI("after second initialize");
            Logger.Flush();
            Assert.Contains("[Info] after second initialize", ReadLog());
            Assert.False(Directory.Exists(otherDir));
        }

        [Fact]
        public void SetLevelKeepsLowerLevelsOut()
        {
            Logger.SetLevel(LogLevel.Warning);
            try
            {
                Logger.LogI("below level");
                Logger.LogW("at level");
                Logger.Flush();
            }
            finally
            {
                Logger.SetLevel(LogLevel.Debug);
            }
            var log = ReadLog();
            Assert.DoesNotContain("below level", log);
            Assert.Contains("[Warning] at level", log);
        }

        [Fact]
        public void ListenUnityDebugCapturesEngineOutputOnce()
        {
            Logger.ListenUnityDebug(true);
            // Enabling twice must still capture each engine message only once, giving three
            // entries and not six.
            Logger.ListenUnityDebug(true);
            try
            {
                Debug.Log("engine-log");
                Debug.LogWarning("engine-warning");
                Debug.LogError("engine-error");
            }
            finally
            {
                Logger.ListenUnityDebug(false);
            }
            // Sent after listening stops; if it were captured, the "engine-" filter below would
            // pick it up and the level sequence would no longer match.
            Debug.Log("engine-after");

            var captured = Received.FindAll(r => r.Log.StartsWith("engine-"));
            Assert.Equal(new[] { LogLevel.UnityDebug, LogLevel.UnityWarning, LogLevel.UnityError },
                captured.ConvertAll(r => r.Level));
            // The trace names this test because Debug.Write skips its own two frames.
            Assert.All(captured, r => Assert.Contains(nameof(ListenUnityDebugCapturesEngineOutputOnce), r.StackTrace));
            Logger.Flush();
            Assert.Contains("[UnityWarning] engine-warning", ReadLog());
        }

        [Fact]
        public void LifecycleFlushesOnPauseFocusLossAndQuit()
        {
            // Each pair passes a call that must leave the entry unflushed and then one that must
            // flush it, e.g. pause(false) keeps it, pause(true) writes it.
            AssertHeldUntil(() => Engine.SendMessage("OnApplicationPause", false),
                () => Engine.SendMessage("OnApplicationPause", true));
            AssertHeldUntil(() => Engine.SendMessage("OnApplicationFocus", true),
                () => Engine.SendMessage("OnApplicationFocus", false));
            AssertHeldUntil(Engine.RunFrame, Application.Quit);
        }

        [Fact]
        public void NativeDebugMessageReachesTheConsoleOnTheNextFrame()
        {
            // A path below the log file itself, which cannot be a directory, so native
            // initialization has to report it. The report should reach the console on the next
            // frame as LogType.Log.
            var blocked = Path.Combine(FilePath, "sub");
            var messages = new List<(string, LogType)>();
            Application.LogCallback handler = (condition, stackTrace, type) => messages.Add((condition, type));
            Application.logMessageReceived += handler;
            // Collecting first means the native callbacks still have to work after a full garbage
            // collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            try
            {
                XLogDll.XLog_initialization(blocked, "test", true, false);
                Assert.Empty(messages);
                Engine.RunFrame();
                Assert.Contains(messages, m => m.Item1.Contains(blocked) && m.Item2 == LogType.Log);
            }
            finally
            {
                Application.logMessageReceived -= handler;
                XLogDll.XLog_initialization(Dir, "test", true, false);
            }
        }

        [Fact]
        public void CreateCallbackSurvivesGarbageCollection()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            var newDir = Dir + "-gc";
            try
            {
                XLogDll.XLog_initialization(newDir, "test", true, false);
                Engine.RunFrame();
                // The new file keeps the same name but sits under newDir, and it reaches Created
                // only once a frame has run.
                Assert.Contains(Path.Combine(newDir, Path.GetFileName(FilePath)), Created);
            }
            finally
            {
                XLogDll.XLog_initialization(Dir, "test", true, false);
            }
        }

        private static void AssertHeldUntil(Action keeping, Action flushing)
        {
            // A fresh Guid keeps this entry from matching text that other tests already wrote to
            // the shared file.
            var entry = "held-" + Guid.NewGuid();
            Logger.LogI(entry);
            keeping();
            Assert.DoesNotContain(entry, ReadLog());
            flushing();
            Assert.Contains(entry, ReadLog());
        }
    }
}
