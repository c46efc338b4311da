using System.IO;

namespace Selmevex.Core.Framework.Connectors
{
    /// <summary>
    /// Kind of store a data connector reads from and writes to.
    /// </summary>
    public enum DataConnectorType
    {
        FILE
    }

    /// <summary>
    /// A connector hands a format the stream of one item of its store: FilePath names the item,
    /// OpenWriteStream or ReadStream opens DataStream on it and CloseStream releases it.
    /// </summary>
    public interface IDataConnector
    {
        Stream DataStream { get; set; }

        string FilePath { get; set; }

        bool OpenWriteStream();

        bool ReadStream();

        void CloseStream();
    }
}
