namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// The renderer's handle to the mesh data it shares with a document. The cache only stores it
    /// and hands it back.
    /// </summary>
    public interface ICadSharableMeshData
    {
    }
}
