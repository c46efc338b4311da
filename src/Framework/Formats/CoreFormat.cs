using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Base class of formats: each one names itself and does its own saving and retrieving.
    /// </summary>
    public abstract class CoreFormat : IFormat
    {
        public abstract FormatId Id { get; }

        public abstract string GetPopularName();

        public abstract uint GetFormatGroupType();

        public abstract bool SaveDocument(object inObject, IDataConnector inDataConnector, ProgressTracker progressTracker);

        public abstract void RetrieveDocument(IDocument inDocument, IDataConnector inDataConnector);

        public abstract int ReadBit { get; }

        public abstract int WriteBit { get; }
    }
}
