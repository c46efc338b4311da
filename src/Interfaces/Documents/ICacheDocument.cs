/*
 * Defines access modes and lifecycle states for a cache document and the document contract itself:
 * identifier, state, access mode, an active flag, loading byte data under a key, writing to a
 * stream and a hook before writing.
 */
using System;
using System.IO;

namespace Selmevex.Core.Component.Caching.Interfaces.Documents
{
    public enum ECacheDocumentAccessMode
    {
        None = 0,
        Read = 1,
        Write = 2,
        /// <summary>
        /// ReadWrite equals Read combined with Write numerically (1 | 2 = 3), although the enum
        /// carries no Flags attribute.
        /// </summary>
        ReadWrite = 3
    }

    public enum ECacheDocumentState
    {
        None = 0,
        Initial = 1,
        QueuedForRead = 2,
        QueuedForWrite = 3,
        Reading = 4,
        PopulatedPartial = 5,
        PopulatedFull = 6,
        Writing = 7,
        Written = 8,
        Error = 9,
        Abort = 10
    }

    public interface ICacheDocument : Selmevex.Core.Framework.Documents.IDocument, IDisposable
    {
        string Id { get; set; }

        ECacheDocumentState DocumentState { get; set; }

        ECacheDocumentAccessMode DocumentAccessMode { get; set; }

        bool IsActive { get; set; }

        // populate data into Cache document
        bool PopulateData(byte[] inBlobData, string inKeyName);

        // write into stream
        void WriteDataToStream(Stream inStream);

        // Before document data write.
        void OnBeforeCacheDocumentWrite();            
    }
}
