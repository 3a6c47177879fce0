/*
 * P/Invoke bindings to the native "xlog" library, plus a two-step callback bridge: each public
 * setter stores a managed Action<string>, then registers a static MonoPInvokeCallback method whose
 * delegate is kept in a field and passed to native code as a function pointer. When native code
 * calls back with a UTF-8 string pointer, that static method converts it and forwards it to the
 * stored Action.
 */
using System;
using System.Runtime.InteropServices;
using AOT;

namespace IxvaRia.XLog
{
    internal delegate void UnityCallbackHandler(IntPtr msg);

    public class XLogDll
    {
        /// <summary>
        /// The managed target that the static OnUnityDebug hands native messages to.
        /// </summary>
        private static Action<string> _unityDebugCallback;
        /// <summary>
        /// Managed target for OnCreateXlog, set by the public XLog_SetCreateXlogCallback.
        /// </summary>
        private static Action<string> _createXlogCallback;

        // The native side holds function pointers into these delegates, so they are kept here;
        // a collected one would leave it calling freed code.
        private static UnityCallbackHandler _unityDebugHandler;
        private static UnityCallbackHandler _createXlogHandler;


        [DllImport("xlog")]
        public static extern void XLog_appender_flush_sync();

        [DllImport("xlog")]
        public static extern void XLog_initialization(string dir, string namePrefix, bool isCompress,
            bool isCrypt);

        [DllImport("xlog")]
        public static extern void XLog_initialization_sync(string dir, string namePrefix, bool isCompress,
            bool isCrypt);

        [DllImport("xlog")]
        public static extern void XLog_release();

        [DllImport("xlog")]
        public static extern void XLog_Write(int level, string content);

        [DllImport("xlog")]
        public static extern void XLog_SetLevel(int level);

        [DllImport("xlog")]
        private static extern void RegisterDebugCallback(IntPtr callback);

        [DllImport("xlog")]
        private static extern void RegisterCreateXlogCallback(IntPtr callback);

        public static void XLog_SetUnityDebugCallback(Action<string> callback)
        {
            _unityDebugCallback = callback;
            // OnUnityDebug takes an IntPtr, so the method group converts to UnityCallbackHandler
            // and this call resolves to the private overload instead of recursing.
            XLog_SetUnityDebugCallback(OnUnityDebug);
        }

        private static void XLog_SetUnityDebugCallback(UnityCallbackHandler handler)
        {
            _unityDebugHandler = handler;
            RegisterDebugCallback(Marshal.GetFunctionPointerForDelegate(handler));
        }

        /// <summary>
        /// The attribute lets AOT builds such as IL2CPP expose this static method to native code as
        /// a callback.
        /// </summary>
        [MonoPInvokeCallback(typeof(UnityCallbackHandler))]
        private static void OnUnityDebug(IntPtr msg)
        {
            // PtrToStringUTF8 returns null for a null pointer, and that null is passed on
            // unchanged.
            _unityDebugCallback?.Invoke(Marshal.PtrToStringUTF8(msg));
        }

        public static void XLog_SetCreateXlogCallback(Action<string> callback)
        {
            _createXlogCallback = callback;
            XLog_SetCreateXlogCallback(OnCreateXlog);
        }

        private static void XLog_SetCreateXlogCallback(UnityCallbackHandler handler)
        {
            _createXlogHandler = handler;
            RegisterCreateXlogCallback(Marshal.GetFunctionPointerForDelegate(handler));
        }

        [MonoPInvokeCallback(typeof(UnityCallbackHandler))]
        private static void OnCreateXlog(IntPtr msg)
        {
            _createXlogCallback?.Invoke(Marshal.PtrToStringUTF8(msg));
        }
    }
}
