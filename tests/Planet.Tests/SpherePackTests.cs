using System.Collections.Generic;
using Microsoft.DirectX;
using Planet.ALife;
using Xunit;

namespace Planet.Tests
{
    /// <summary>The sphere tree of the lives (SpherePackFactory), driven through clsALife.Factory.</summary>
    public class SpherePackTests
    {
        private readonly SpherePackFactory mFactory = new clsCore(null, null).ALife.Factory;
        private readonly clsPosition mA, mB, mC, mD;

        public SpherePackTests()
        {
            // A and D share a supersphere, B and C stand alone (leaf size 12.5, gravy 2)
            mA = Life(0, 0, 0);
            mD = Life(2, 1, 0);
            mB = Life(20, 0, 0);
            mC = Life(0, 20, 0);
            mFactory.Process();
        }

        private clsPosition Life(float x, float y, float z)
        {
            var life = new clsPosition(null) { Center = new Vector3(x, y, z), Radius = 1f };
            mFactory.AddSphere(life);
            return life;
        }

        private List<SpherePack> Ray(Vector3 p1, Vector3 p2)
        {
            var hits = new List<SpherePack>();
            SpherePackFactory.RayCallbackHandler h = p => hits.Add(p);
            mFactory.RayCallbackEvent += h;
            mFactory.RayTrace(p1, p2);
            mFactory.RayCallbackEvent -= h;
            return hits;
        }

        private List<SpherePack> Range(Vector3 c, float r)
        {
            var hits = new List<SpherePack>();
            SpherePackFactory.RangeCallbackHandler h = (p, dir, len) => hits.Add(p);
            mFactory.RangeCallbackEvent += h;
            mFactory.RangeTest(c, r);
            mFactory.RangeCallbackEvent -= h;
            return hits;
        }

        [Fact]
        public void RayReportsTheLifeItPassesThrough()
        {
            Assert.Equal(new SpherePack[] { mA }, Ray(new Vector3(0, 0, -20), new Vector3(0, 0, 20)));
            // beside the life, and stopping short of it
            Assert.Empty(Ray(new Vector3(-3, 0, -20), new Vector3(-3, 0, 20)));
            Assert.Empty(Ray(new Vector3(0, 0, -20), new Vector3(0, 0, -5)));
        }

        [Fact]
        public void RangeFindsTheLivesWithinAndNotBeyond()
        {
            var hits = Range(new Vector3(0, 0, 0), 5f);
            Assert.Equal(2, hits.Count);
            Assert.Contains(mA, hits);
            Assert.Contains(mD, hits);
            // D widened A's supersphere; B, beyond the leaf size, got its own
            Assert.Same(mA.Parent, mD.Parent);
            Assert.NotSame(mA.Parent, mB.Parent);
            // a removed life is no longer found, nor its emptied supersphere
            mB.FactoryRemove();
            mFactory.Process();
            Assert.Empty(Range(new Vector3(20, 0, 0), 3f));
        }

        [Fact]
        public void ProcessKeepsAMovedLifeInsideItsSupersphere()
        {
            mA.NewPos(new Vector3(40, 0, 0));
            mD.NewPos(new Vector3(20, 1.5f, 0));
            mFactory.Process();
            foreach (var life in new[] { mA, mD })
            {
                SpherePack parent = life.Parent;
                Assert.True(parent.HasSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE) && !parent.HasSpherePackFlag(SpherePackFlag.SPF_ROOTNODE));
                Assert.True((life.Center - parent.Center).Length() + life.Radius <= parent.Radius + 1e-4f);
            }
            Assert.Same(mB.Parent, mD.Parent);
            Assert.Equal(new SpherePack[] { mA }, Range(new Vector3(40, 0, 0), 2f));
            Assert.Empty(Range(new Vector3(0, 0, 0), 1.5f));
        }
    }
}
