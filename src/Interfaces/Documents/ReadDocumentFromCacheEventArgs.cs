using System;
using Selmevex.Core.Component.Caching.Interfaces.Documents;

namespace Selmevex.Core.Component.Caching.Interfaces.Documents
{
    /// <summary>
    /// Event argument for cache trigger events 
    /// </summary>
    [Serializable]
    public class ReadDocumentFromCacheEventArgs : EventArgs
    {
        /// <summary>
        /// Both fields are readonly, so the document and key stay fixed for every handler of one
        /// event.
        /// </summary>
        private readonly ICacheDocument m__cacheDocument;
        private readonly string m__processKey;

        /// <summary>
        /// Create a new ReadDocumentFromCacheEventArgs with the specified cache document and process key
        /// </summary>
        /// <param name="cacheDocument">Cache read document</param>
        /// <param name="processKey">Process key</param>
        public ReadDocumentFromCacheEventArgs(ICacheDocument cacheDocument, string processKey)
        {
            // Neither argument is checked; a null document or process key is passed on as is.
            m__cacheDocument = cacheDocument;
            m__processKey = processKey;
        }

        /// <summary>
        /// Cache document
        /// </summary>
        public ICacheDocument CacheDocument
        {
            get { return m__cacheDocument; }
        }

        /// <summary>
        /// Process key
        /// </summary>
        public string ProcessKey
        {
            get { return m__processKey; }
        }
    }
}
