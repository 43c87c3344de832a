using System;

namespace Planet.ALife
{
    internal class lifPlain : lifPrimitive
    {
        public lifPlain(ALifeEffect e, lifPrimitives p) : base(e, p) { throw new NotImplementedException(); }
    }
}
