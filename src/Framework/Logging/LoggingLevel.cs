namespace Selmevex.Core.Framework.Logging
{
    /// <summary>
    /// Level of a log entry. The spellings of one level name the same value.
    /// </summary>
    public enum LoggingLevel
    {
        LogLevelDebug = 0,
        LogLevelInfo = 1,
        WARNING = 2,
        LogLevelError = 3,
        ERROR = LogLevelError,
        Error = LogLevelError
    }
}
