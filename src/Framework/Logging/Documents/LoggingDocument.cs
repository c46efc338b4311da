using System;
using System.Globalization;

namespace Selmevex.Core.Framework.Logging.Documents
{
    /// <summary>
    /// The program's log: each entry is written with its level and category to standard error.
    /// </summary>
    public sealed class LoggingDocument
    {
        private LoggingDocument()
        {
        }

        public static LoggingDocument Instance { get; } = new LoggingDocument();

        public void Log(LoggingLevel inLevel, string inCategory, string inMessage)
        {
            Console.Error.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0}] {1}: {2}", inLevel, inCategory, inMessage));
        }
    }
}
