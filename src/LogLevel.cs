namespace IxvaRia.XLog
{
    /// <summary>
    /// The int values are what Logger hands to the native XLog_Write and XLog_SetLevel.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        UnityDebug,
        UnityWarning,
        UnityError
    }
}
