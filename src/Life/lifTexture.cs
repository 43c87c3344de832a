using System;

namespace Planet.ALife
{
    internal class lifTexture : lifPrimitive
    {
        public lifTexture(ALifeEffect e, lifPrimitives p) : base(e, p) { throw new NotImplementedException(); }
    }
}
