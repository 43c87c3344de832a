using System;

namespace Planet.ALife
{
    internal class lifFishBody : lifPrimitive
    {
        public lifFishBody(ALifeEffect e, lifPrimitives p) : base(e, p) { throw new NotImplementedException(); }
    }
}
