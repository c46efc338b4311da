using System.Collections.Generic;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
    /// <summary>
    /// One face of a part mesh, drawn as triangle strips in its colour.
    /// </summary>
    public class TriStripFace
    {
        public TriStripFace(Color4f inColor)
        {
            Color = inColor;
        }

        public int FacePid { get; set; }

        public bool HasColorAttribute { get; set; }

        public Color4f Color { get; }

        public List<TriStrip> StripData { get; } = new List<TriStrip>();
    }
}
