using System.Collections.Generic;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// A triangle strip: the vertex indices of its triangles in strip order.
    /// </summary>
    public class TriStrip
    {
        public readonly List<int> vertexList = new List<int>();
    }
}
