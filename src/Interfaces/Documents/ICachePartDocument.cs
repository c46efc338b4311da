using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Caching.Interfaces.Documents
{
    /// <summary>
    /// A part document holds solid (brep) and mesh variants, each stored under a process key.
    /// </summary>
    public interface ICachePartDocument : ICacheDocument
    {
        // Get brep data.
        byte[] GetBrepData(string inProcessKey);

        // Set brep data.
        bool SetBRepData(string inProcessKey, byte[] inBlobData);

        // Get mesh document.
        object GetMeshData(string inProcessKey);

        // Set mesh data.
        bool SetMeshData(string inProcessKey, ICadSharableMeshData sharableMeshData, object inMeshObject);

        // Delete brep data.
        bool DeleteBRepData(string inProcessKey);

        // Delete mesh data
        bool DeleteMeshData(string inProcessKey);

        //Get Brep varaint count.
        int GetBRepVariantCount();
        
        //Get mesh variant count
        int GetMeshVariantCount();

        /// <summary>
        /// Raised so that renderers can refresh when mesh data changes.
        /// </summary>
        event EventHandler<UpdateRenderMeshEventArgs> UpdateRenderMesh;

        event EventHandler<ReadDocumentFromCacheEventArgs> ReadDocumentFromCache;
        
    }
}
