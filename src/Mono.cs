/*
 * Hidden, scene-persistent MonoBehaviour that moves native callbacks onto Unity's main loop: the
 * lambdas handed to XLogDll only enqueue strings, and Update drains both queues each frame into
 * the stored managed callbacks. It also flushes the native log when destroyed, on quit, on pause
 * and on losing focus.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace IxvaRia.XLog
{
    internal class Mono : MonoBehaviour
    {
        private const string GameObjectName = "PublicXLog";

        /// <summary>
        /// These are concurrent queues because the enqueueing lambdas run on whatever thread the
        /// native side calls from, while Update reads them on the main thread.
        /// </summary>
        private static readonly ConcurrentQueue<string> _unityDebugLogQueue = new ConcurrentQueue<string>();
        private static readonly ConcurrentQueue<string> _onCreateXlogQueue = new ConcurrentQueue<string>();
        private static Action<string> _unityDebugLogCallback = null;
        private static Action<string> _createXlogCallback = null;

        public static void Initialize()
        {
            var go = new GameObject(GameObjectName) { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<Mono>();
        }

        public static void SetUnityDebugLogToNativeHandler(Action<string> handler)
        {
            // A later call replaces the stored handler; with a null handler, queued messages are
            // still dequeued and discarded.
            _unityDebugLogCallback = handler;
            XLogDll.XLog_SetUnityDebugCallback(msg => _unityDebugLogQueue.Enqueue(msg));
        }

        public static void RegisterCreateXlogCallback(Action<string> callback)
        {
            _createXlogCallback = callback;
            XLogDll.XLog_SetCreateXlogCallback(path => _onCreateXlogQueue.Enqueue(path));
        }

        private void Update()
        {
            while (_unityDebugLogQueue.TryDequeue(out var msg))
            {
                _unityDebugLogCallback?.Invoke(msg);
            }

            while (_onCreateXlogQueue.TryDequeue(out var path))
            {
                _createXlogCallback?.Invoke(path);
            }
        }

        private void OnDestroy()
        {
            Logger.Flush();
        }

        private void OnApplicationQuit()
        {
            Logger.Flush();
        }

        private void OnApplicationPause(bool isPause)
        {
            if (isPause) Logger.Flush();
        }

        private void OnApplicationFocus(bool isFocus)
        {
            if (!isFocus) Logger.Flush();
        }
    }
}
