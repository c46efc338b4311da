using System;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Caching.Interfaces.Documents
{
    /// <summary>
    /// Event argument for cache update mesh events 
    /// </summary>
    [Serializable]
    public class UpdateRenderMeshEventArgs : EventArgs
    {
        private readonly ICadSharableMeshData m__sharableMeshData;
        /// <summary>
        /// The part mesh is typed as object, so handlers must cast it to the mesh type they expect.
        /// </summary>
        private readonly object m__partMesh;

        /// <summary>
        /// Create a new UpdateRenderMeshEventArgs
        /// </summary>
        public UpdateRenderMeshEventArgs(ICadSharableMeshData sharableMeshData, object partMesh)
        {
            // Neither argument is checked, so handlers must allow for null mesh data or a null
            // part mesh.
            m__sharableMeshData = sharableMeshData;
            m__partMesh = partMesh;
        }

        /// <summary>
        /// Sharable Mesh data
        /// </summary>
        public ICadSharableMeshData SharableMeshData
        {
            get { return m__sharableMeshData; }
        }

        /// <summary>
        /// Part Mesh
        /// </summary>
        public object PartMesh
        {
            get { return m__partMesh; }
        }
    }
}
