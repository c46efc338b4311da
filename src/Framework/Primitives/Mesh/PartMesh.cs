using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// Kind of a part mesh, kept as its int value.
    /// </summary>
    public enum PartMeshType
    {
    }

    /// <summary>
    /// A part's display mesh: triangle-strip faces and edge curves that index into shared
    /// position and normal lists, with maps from vertex to position and to normal.
    /// </summary>
    public class PartMesh
    {
        public PartMeshType PartMeshType { get; set; }

        public List<TriStripFace> TriStripFaceList { get; } = new List<TriStripFace>();

        /// <summary>
        /// Follows the face list, so the count written before the faces always matches them.
        /// </summary>
        public int FaceCount
        {
            get { return TriStripFaceList.Count; }
        }

        public List<EdgeCurve> EdgeList { get; } = new List<EdgeCurve>();

        public List<Coords3f> PositionList { get; } = new List<Coords3f>();

        public List<Coords3f> NormalList { get; } = new List<Coords3f>();

        public List<int> Vertex2PositionMap { get; } = new List<int>();

        public List<int> Vertex2NormalMap { get; } = new List<int>();

        public void AddFace(TriStripFace inFace)
        {
            TriStripFaceList.Add(inFace);
        }

        public void AddEdge(EdgeCurve inEdge)
        {
            EdgeList.Add(inEdge);
        }
    }
}
