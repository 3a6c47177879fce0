/*
 * Routes managed log calls, and optionally Unity's own console messages, to the native xlog
 * library after a one-time Initialize that creates the Mono helper, registers its native callbacks
 * and starts native logging in async or sync mode. Every Log* entry point and UnityDebugHandler go
 * through LogFormat, which drops messages until Initialize has run, then through LogInternal,
 * which writes natively before raising logMessageReceived. SetLevel and Flush call the native
 * library directly.
 */
using System;
using UnityEngine;

namespace IxvaRia.XLog
{
    public class Logger
    {
        public delegate void LogCallback(LogLevel level, string stackTrace, string log);

        private static Logger _instance;
        private static bool _listenUnityDebug;

        public static event LogCallback logMessageReceived;

        public static void Initialize(bool isCrypt = true, string namePrefix = "log", string savePath = null,
            bool asyncMode = true, Action<string> onCreateXlog = null)
        {
            // Later calls return here, so only the first call's arguments take effect.
            if (_instance != null) return;
            Mono.Initialize();
            Mono.RegisterCreateXlogCallback(onCreateXlog);
            Mono.SetUnityDebugLogToNativeHandler(Debug.Log);
            if (savePath == null)
            {
                savePath = Application.persistentDataPath + "/XlogFile";
            }

            // LogFormat checks this field, and it is set before the native initialization call.
            _instance = new Logger();

            if (asyncMode)
            {
                XLogDll.XLog_initialization(savePath, namePrefix, true, isCrypt);
            }
            else
            {
                XLogDll.XLog_initialization_sync(savePath, namePrefix, true, isCrypt);
            }
        }

        public static void ListenUnityDebug(bool listen)
        {
            // The flag stops a second subscription when listen is true twice; removing a handler
            // that was never added does nothing.
            if (listen && !_listenUnityDebug)
            {
                Application.logMessageReceived += UnityDebugHandler;
                _listenUnityDebug = true;
            }
            else if (!listen)
            {
                Application.logMessageReceived -= UnityDebugHandler;
                _listenUnityDebug = false;
            }
        }

        private static void UnityDebugHandler(string condition, string stackTrace, LogType type)
        {
            if (!_listenUnityDebug) return;
            // Only Warning and Log get their own levels; Error, Assert and Exception all map to
            // UnityError.
            if (type == LogType.Warning)
            {
                LogFormat(LogLevel.UnityWarning, stackTrace, condition);
            }
            else if (type == LogType.Log)
            {
                LogFormat(LogLevel.UnityDebug, stackTrace, condition);
            }
            else
            {
                LogFormat(LogLevel.UnityError, stackTrace, condition);
            }
        }

        private static void LogFormat(LogLevel level, string stackTrace, string log)
        {
            if (_instance == null) return;
            LogInternal(level, stackTrace, log);
        }

        private static void LogInternal(LogLevel level, string stackTrace, string log)
        {
            try
            {
                // The native write runs before the event, so a throwing subscriber still leaves
                // the line in the file; any exception is reported through Debug.LogError instead
                // of propagating to the caller.
                XLogDll.XLog_Write((int)level, log);
                logMessageReceived?.Invoke(level, stackTrace, log);
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                Debug.LogError(e.Message);
                Debug.LogError(e.StackTrace);
            }
        }

        public static void Log(LogLevel level, object log)
        {
            // Interpolation turns a null object into an empty string, so Log(level, null) writes
            // "".
            LogFormat(level, null, $"{log}");
        }

        public static void LogD(object log)
        {
            LogFormat(LogLevel.Debug, null, $"{log}");
        }

        public static void LogI(object log)
        {
            LogFormat(LogLevel.Info, null, $"{log}");
        }

        public static void LogW(object log)
        {
            LogFormat(LogLevel.Warning, null, $"{log}");
        }

        public static void LogE(object log)
        {
            LogFormat(LogLevel.Error, null, $"{log}");
        }

        public static void SetLevel(LogLevel logType)
        {
            XLogDll.XLog_SetLevel((int)logType);
        }

        public static void Flush()
        {
            XLogDll.XLog_appender_flush_sync();
        }
    }
}
