using System;

namespace Selmevex.Core.Component.Caching.Interfaces.Manager
{
    /// <summary>
    /// Event argument for cache manager operation errors
    /// </summary>
    [Serializable]
    public class CacheOperationErrorEventArgs : EventArgs
    {
        /// <summary>
        /// Both fields are mutable, unlike the other cache event arguments, so a handler can
        /// replace the document or exception before later handlers see them.
        /// </summary>
        private Documents.ICacheDocument m__cacheDocument;
        private Exception m__operationException;

        /// <summary>
        /// Create a new CacheOperationErrorEventArgs with the specified cache document and operation exception
        /// </summary>
        /// <param name="cacheDocument">Cache event trigger</param>
        /// <param name="operationException">Exception thrown</param>
        public CacheOperationErrorEventArgs(Documents.ICacheDocument cacheDocument, Exception operationException)
        {
            // Neither argument is checked, so a null document or exception reaches handlers
            // unchanged.
            m__cacheDocument = cacheDocument;
            m__operationException = operationException;
        }

        /// <summary>
        /// Cache document
        /// </summary>
        public Documents.ICacheDocument CacheDocument
        {
            get
            {
                return m__cacheDocument;
            }
            // Setting this changes the value every later handler on the same event instance reads.
            set
            {
                m__cacheDocument = value;
            }
        }

        /// <summary>
        /// Exception thrown
        /// </summary>
        public Exception OperationException
        {
            get
            {
                return m__operationException;
            }
            set
            {
                m__operationException = value;
            }
        }
    }
}
