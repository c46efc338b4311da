using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// A format saves a document to, and retrieves it from, the stream of a data connector.
    /// </summary>
    public interface IFormat
    {
        bool SaveDocument(object inObject, IDataConnector inDataConnector, ProgressTracker progressTracker);

        void RetrieveDocument(IDocument inDocument, IDataConnector inDataConnector);
    }
}
