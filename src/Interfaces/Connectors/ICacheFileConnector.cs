/*
 * Declares the file cache connector contract: existence checks, plus creating and deleting files
 * and directories by name, on top of the general data connector.
 */
namespace Selmevex.Core.Component.Caching.Interfaces.Connectors
{
    public interface ICacheFileConnector : Selmevex.Core.Framework.Connectors.IDataConnector
    {
        bool IsFileExists(string inFileName);
        bool IsDirectoryExists(string inDirectoryName);
        bool DeleteDirectory(string inDirectoryName);
        bool DeleteFile(string inFileName);
        bool CreateDirectory(string inDirectoryLocation);
    }
}
