namespace Planet.ALife
{
    /// <summary>
    /// プリミティブ木の根（形を持たない）
    /// </summary>
    internal class lifPlain : lifPrimitive
    {
        /// <summary>
        /// The base constructor gives LifeBuffer entry 0 identity frames, and children multiply
        /// their frames onto these.
        /// </summary>
        public lifPlain(ALifeEffect myEffect, lifPrimitives myPrimitives)
            : base(myEffect, myPrimitives)
        {
        }
    }
}
