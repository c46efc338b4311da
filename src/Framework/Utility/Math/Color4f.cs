namespace Selmevex.Core.Framework.Utility.Math
{
    /// <summary>
    /// An RGBA colour with float channels from 0 to 1. Packed into a uint it is one byte a
    /// channel, red in the highest byte.
    /// </summary>
    public struct Color4f
    {
        private readonly float r;
        private readonly float g;
        private readonly float b;
        private readonly float a;

        public Color4f(uint inPackedColor)
        {
            r = ((inPackedColor >> 24) & 0xFF) / 255f;
            g = ((inPackedColor >> 16) & 0xFF) / 255f;
            b = ((inPackedColor >> 8) & 0xFF) / 255f;
            a = (inPackedColor & 0xFF) / 255f;
        }

        public uint ToUint32()
        {
            return (ToByte(r) << 24) | (ToByte(g) << 16) | (ToByte(b) << 8) | ToByte(a);
        }

        private static uint ToByte(float inChannel)
        {
            return (uint)System.Math.Round(inChannel * 255f);
        }
    }
}
