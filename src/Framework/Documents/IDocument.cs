namespace Selmevex.Core.Framework.Documents
{
    /// <summary>
    /// A document that a format can save and retrieve.
    /// </summary>
    public interface IDocument
    {
    }
}
