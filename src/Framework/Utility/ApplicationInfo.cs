using System.IO;

namespace Selmevex.Core.Framework.Utility
{
    /// <summary>
    /// Facts about the running program and where it keeps its files.
    /// </summary>
    public static class ApplicationInfo
    {
        /// <summary>
        /// The program's folder under the system temp path, ending with a separator so that a
        /// name can be appended to it directly.
        /// </summary>
        public static string GetSelmevexCoreTempDirectoryPath()
        {
            return Path.Combine(Path.GetTempPath(), "SelmevexCore") + Path.DirectorySeparatorChar;
        }
    }
}
