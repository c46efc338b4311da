using System;
using System.Linq;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Component.Caching.Interfaces.Documents;

namespace Selmevex.Core.Component.Caching.Interfaces.Manager
{
    /// <summary>
    /// File uses a folder on disk set by SetCacheFileStore; Database keeps the data in a database
    /// instead.
    /// </summary>
    public enum ECacheMode
    {
        None = 0,
        File = 1,
        Database = 2,
    }

    public interface ICacheManager : IDisposable
    {
        #region API's

        // Sets the cache mode.
        bool SetCacheMode(ECacheMode inCacheMode);

        // Gets the Cache mode.
        ECacheMode GetCacheMode();

        // Set the file store location for file cache mode.
        bool SetCacheFileStore(string inFileStoreName);

        // Get the cache document based on the key.
        ICacheDocument GetCacheDocument(string inKey);

        // Clears the cache
        bool FlushCacheDocuments();

        // Clear the cache
        bool ClearCacheDocuments(bool inDeleteCacheLocation);

        // Get Cache location.
        string GetCacheLocation();

        // Set the cache location.
        bool SetCacheLocation(string inCacheLocation, bool inDeleteOldLocation);

        // Delete the cache location.
        bool DeleteCacheLocation(string inCacheLocation);

        // Checks whether cache is empty or not.
        bool IsCacheEmpty();

        // Event occurs when new InterPartMesh gets cached;
        event EventHandler<UpdateRenderMeshEventArgs> CacheMesh;

        // Event occurs when cache encounters error.
        event EventHandler<CacheErrorEventArgs> CacheError;

        // get the connector object so that client can read the file from FS or db Name.
        IDataConnector GetCacheConnector();

        // Terminate Cache Component
        void Terminate(bool inDeleteFileStore);


        #endregion
    }


}
