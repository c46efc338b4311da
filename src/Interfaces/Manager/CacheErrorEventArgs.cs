using System;

namespace Selmevex.Core.Component.Caching.Interfaces.Manager
{
    /// <summary>
    /// Event argument for general errors from a cache manager
    /// </summary>
    [Serializable]
    public class CacheErrorEventArgs : EventArgs
    {
        /// <summary>
        /// The message is stored as given, with no null or empty check, so handlers should expect
        /// either.
        /// </summary>
        private readonly string m__errorMessage;

        /// <summary>
        /// Create a new CacheErrorEventArgs with the specified error message
        /// </summary>
        /// <param name="errorMessage">Error message</param>
        public CacheErrorEventArgs(string errorMessage)
        {
            m__errorMessage = errorMessage;
        }

        /// <summary>
        /// Error message
        /// </summary>
        public string ErrorMessage
        {
            get { return m__errorMessage; }
        }
    }
}
