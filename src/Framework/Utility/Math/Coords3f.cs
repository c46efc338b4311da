namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// A point or direction in 3D space, in single precision.
    /// </summary>
    public struct Coords3f
    {
        public float x;
        public float y;
        public float z;
    }
}
