using System;

namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// Base class of documents. Dispose releases the document through Dispose(bool), which
    /// derived documents override.
    /// </summary>
    public abstract class CoreDocument : IDocument, IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
