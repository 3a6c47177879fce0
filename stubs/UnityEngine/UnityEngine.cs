// Stand-in for the Unity engine, not the engine itself: only the members that src/ and the
// example call, plus Engine, a small player loop that drives the live components.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave
    }

    public enum LogType
    {
        Error,
        Warning,
        Log
    }

    public class Object
    {
        // Nothing is unloaded here, so every object already survives scene loads.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class MonoBehaviour : Object
    {
    }

    public class GameObject : Object
    {
        public GameObject(string name)
        {
        }

        public HideFlags hideFlags { get; set; }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            Engine.Live.Add(component);
            return component;
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static string persistentDataPath => Environment.CurrentDirectory;

        public static void Quit()
        {
            Engine.SendMessage("OnApplicationQuit");
            Engine.SendMessage("OnDestroy");
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Write(message, LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Write(message, LogType.Warning);
        }

        public static void LogError(object message)
        {
            Write(message, LogType.Error);
        }

        private static void Write(object message, LogType type)
        {
            Console.WriteLine($"{type}: {message}");
            // Skips Write and the Log method, so the trace starts at the caller.
            Application.RaiseLog($"{message}", new StackTrace(2, true).ToString(), type);
        }
    }

    /// <summary>
    /// The engine's player loop, which Unity runs itself and has no public call for.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        public static void RunFrame()
        {
            SendMessage("Update");
        }

        /// <summary>
        /// Calls the named method, private ones included, on every live component that has it.
        /// </summary>
        public static void SendMessage(string name, params object[] args)
        {
            foreach (var component in Live.ToArray())
            {
                component.GetType()
                    .GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(component, args);
            }
        }
    }
}
