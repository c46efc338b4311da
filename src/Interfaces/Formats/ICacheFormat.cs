/*
 * Declares a cache format that loads a document from, or saves it to, a data connector, with a key
 * name passed to both operations.
 */
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;

namespace Selmevex.Core.Component.Caching.Interfaces.Formats
{
    public interface ICacheFormat : IFormat
    {
        // retrieve the document
        void RetrieveDocument(IDocument inDocument, IDataConnector inDataConnector, string inKeyName);

        // save document
        void SaveDocument(IDocument inDocument, IDataConnector inDataConnector, string inKeyName);
    }
}
