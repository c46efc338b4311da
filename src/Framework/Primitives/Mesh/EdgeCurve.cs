using System.Collections.Generic;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// One edge of a part mesh, as indices into the mesh's position list.
    /// </summary>
    public class EdgeCurve
    {
        public int EdgePid { get; set; }

        public List<int> EdgePositionIndices { get; } = new List<int>();
    }
}
