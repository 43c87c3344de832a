/*
 * A first-in, first-out queue of SpherePack references kept in a List: Push appends to the end and
 * Pop takes from the front.
 */
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System.Collections.Generic;

namespace Planet.ALife
{
    public class SpherePackFifo
    {
        // 先入れ先出し.

        List<SpherePack> mFifo;

        public SpherePackFifo()
        {
            mFifo = new List<SpherePack>();
        }
        public void Push(SpherePack sphere)
        {
            mFifo.Add(sphere);
        }
        /// <summary>
        /// Popping an empty queue throws from the list indexer. RemoveAt(0) shifts every remaining
        /// element.
        /// </summary>
        public SpherePack Pop()
        {
            SpherePack work = mFifo[0];
            mFifo.RemoveAt(0);
            return work;
        }
        public void Remove(SpherePack sphere)
        {
            mFifo.Remove(sphere);
        }
        public int GetCount()
        {
            return mFifo.Count;
        }
    }
}
