using System;
using System.Drawing;
using Microsoft.DirectX;

namespace Planet.ALife
{
	/// <summary>
	/// Flags of a SpherePack.
	/// </summary>
	[Flags]
	public enum SpherePackFlag
	{
		/// <summary>
		/// Flags combine. SPF_ROOT_TREE or SPF_LEAF_TREE says which tree a pack belongs to.
		/// SPF_RECOMPUTE and SPF_INTEGRATE mark queue membership and are cleared once handled.
		/// </summary>
		SPF_SUPERSPHERE = 1,
		SPF_ROOT_TREE = 2,
		SPF_LEAF_TREE = 4,
		/// <summary>
		/// Only the two fixed roots carry this flag. Remove ignores them and Recompute leaves their
		/// bounds alone.
		/// </summary>
		SPF_ROOTNODE = 8,
		SPF_RECOMPUTE = 16,
		SPF_INTEGRATE = 32,
	}

	/// <summary>
	/// Result of a visibility test.
	/// </summary>
	public enum ViewState
	{
		VS_INSIDE,
		VS_PARTIAL,
		VS_OUTSIDE
	}

	/// <summary>
	/// Builds and keeps the SpherePack trees.
	/// </summary>
	public class SpherePackFactory
	{
		public delegate void RayCallbackHandler(SpherePack pack);
		public delegate void RangeCallbackHandler(SpherePack pack, Vector3 direction, float distance);
		public delegate void DrawCallbackHandler(SpherePack pack);
		public delegate void DrawCircleHandler(float x, float y, float r, Color color);
		/// <summary>
		/// Each event is raised only when it has a subscriber; without one the matching callback
		/// does nothing.
		/// </summary>
		public event RayCallbackHandler RayCallbackEvent;
		public event RangeCallbackHandler RangeCallbackEvent;
		public event DrawCallbackHandler DrawCallbackEvent;
		public event DrawCircleHandler DrawCircleEvent;
		public bool boolSphereDemo;
		/// <summary>
		/// Largest radius Integrate may grow an existing supersphere to when it takes a new child.
		/// Newly created superspheres are not limited by it.
		/// </summary>
		public float MaxRootSize;
		public float MaxLeafSize;
		/// <summary>
		/// Padding added to every supersphere radius, so a child can move a little before it has to
		/// leave its parent.
		/// </summary>
		public float SuperSphereGravy;

		/// <summary>
		/// Root of the root tree.
		/// </summary>
		private SpherePack mRoot;

		/// <summary>
		/// Root of the leaf tree.
		/// </summary>
		private SpherePack mLeaf;

		/// <summary>
		/// SpherePacks waiting to be integrated.
		/// </summary>
		private SpherePackFifo mIntegrate;

		/// <summary>
		/// SpherePacks waiting to be recomputed.
		/// </summary>
		private SpherePackFifo mRecompute;

		public SpherePackFactory(float rootSize, float leafSize, float gravy)
		{
			MaxRootSize = rootSize;
			MaxLeafSize = leafSize;
			SuperSphereGravy = gravy;
			mIntegrate = new SpherePackFifo();
			mRecompute = new SpherePackFifo();
			// the two roots, which are never removed
			mRoot = new SpherePack(this, null, new Vector3(0, 0, 0), 6553600f);
			// SPF_ROOTNODE keeps these two out of Remove and Recompute.
			mRoot.SetSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE | SpherePackFlag.SPF_ROOTNODE | SpherePackFlag.SPF_ROOT_TREE);
			mLeaf = new SpherePack(this, null, new Vector3(0, 0, 0), 1638400f);
			mLeaf.SetSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE | SpherePackFlag.SPF_ROOTNODE | SpherePackFlag.SPF_LEAF_TREE);
		}

		/// <summary>
		/// Recomputes and integrates the SpherePacks waiting for it.
		/// </summary>
		public void Process()
		{
			// superspheres that lost a child
			while (mRecompute.GetCount() > 0)
			{
				// The recompute queue is drained first, so superspheres have their shrunk bounds
				// before packs are placed into them.
				SpherePack pack = mRecompute.Pop();
				// Cleared before Recompute so that a removal during it does not reach back into a
				// queue the pack has already left.
				pack.FifoRecompute = null;
				if (pack.Recompute(SuperSphereGravy))
				{
					Remove(pack);
				}
			}
			// SpherePacks waiting to go into the tree
			while (mIntegrate.GetCount() > 0)
			{
				// Integrating a new leaf supersphere pushes its link sphere here, so this loop
				// handles it in the same call. Recomputes queued during integration wait for the
				// next call.
				SpherePack pack = mIntegrate.Pop();
				pack.FifoIntegrate = null;
				if (pack.HasSpherePackFlag(SpherePackFlag.SPF_ROOT_TREE))
				{
					Integrate(pack, mRoot, MaxRootSize);
				}
				else
				{
					Integrate(pack, mLeaf, MaxLeafSize);
				}
			}
		}

		/// <summary>
		/// Adds a life's sphere to the leaf tree.
		/// </summary>
		public void AddSphere(SpherePack pack)
		{
			// Marks the pack as a leaf-tree member and parks it under the leaf root until Process
			// places it.
			pack.SpherePackInit(this);
			pack.SetSpherePackFlag(SpherePackFlag.SPF_LEAF_TREE);
			AddIntegrate(pack);
		}

		public void AddIntegrate(SpherePack pack)
		{
			// The pack joins the root's child list at once, so traversals still reach it while it
			// waits. It must not be linked anywhere else.
			if (pack.HasSpherePackFlag(SpherePackFlag.SPF_ROOT_TREE))
			{
				mRoot.AddChild(pack);
			}
			else
			{
				mLeaf.AddChild(pack);
			}
			pack.SetSpherePackFlag(SpherePackFlag.SPF_INTEGRATE);
			mIntegrate.Push(pack);
			pack.FifoIntegrate = mIntegrate;
		}

		public void AddRecompute(SpherePack pack)
		{
			// The flag stops a pack from being queued twice. An empty supersphere is removed
			// instead of queued.
			if (!pack.HasSpherePackFlag(SpherePackFlag.SPF_RECOMPUTE))
			{
				if (pack.ChildCount > 0)
				{
					pack.SetSpherePackFlag(SpherePackFlag.SPF_RECOMPUTE);
					mRecompute.Push(pack);
					pack.FifoRecompute = mRecompute;
				}
				else
				{
					Remove(pack);
				}
			}
		}

		/// <summary>
		/// Puts pack into the nearest supersphere, or into a new one if none can take it.
		/// </summary>
		private void Integrate(SpherePack pack, SpherePack supersphere, float nodeSize)
		{
			SpherePack nearest1 = null;			// a supersphere that holds pack whole
			float neardist1 = 1e9f;
			SpherePack nearest2 = null;			// the supersphere that grows least to hold pack
			float neardist2 = 1e9f;
			// Only non-empty superspheres directly under the given root are candidates.
			for (SpherePack search = supersphere.Children; search != null; search = search.NextSibling)
			{
				if (!search.HasSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE) || search.ChildCount == 0)
				{
					continue;
				}
				float dist = pack.DistanceSquared(search);
				// How far pack sticks out of search; zero or less means it fits whole. Radius 1 at
				// distance 3 from a radius-5 sphere gives -1; at distance 6 it gives 2.
				float d = (float)Math.Sqrt(dist) + pack.Radius - search.Radius;
				if (nearest1 != null)
				{
					// Once a sphere that holds pack is found, only closer holding spheres replace
					// it, by squared center distance.
					if (dist < neardist1 && d <= 0)
					{
						neardist1 = dist;
						nearest1 = search;
					}
				}
				else if (d < neardist2)
				{
					if (d < 0)
					{
						neardist1 = dist;
						nearest1 = search;
					}
					else
					{
						neardist2 = d;
						nearest2 = search;
					}
				}
			}
			// Growth keeps the center. d 2, radius 5 and gravy 0.5 give 7.5, allowed only if
			// nodeSize is at least 7.5.
			if (nearest1 == null && nearest2 != null && neardist2 + nearest2.Radius + SuperSphereGravy <= nodeSize)
			{
				// grow it to hold pack
				nearest1 = nearest2;
				nearest1.Radius = neardist2 + nearest2.Radius + SuperSphereGravy;
			}
			// Detaches pack from the root it was parked under, since AddChild does not.
			pack.Unlink();
			if (nearest1 != null)
			{
				nearest1.AddChild(pack);
				pack.ComputeBindingDistance(nearest1);
				nearest1.Recompute(SuperSphereGravy);
				// Recompute updates the link only when it shrinks the sphere. Without this call,
				// growth from the step above would never reach the root tree.
				if (nearest1.HasSpherePackFlag(SpherePackFlag.SPF_LEAF_TREE))
				{
					nearest1.LinkRoot.NewPosRadius(nearest1.Center, nearest1.Radius);
				}
			}
			else
			{
				// wrap it in a new supersphere
				SpherePack parent = new SpherePack(this, null, pack.Center, pack.Radius + SuperSphereGravy);
				// The new supersphere holds the pack with gravy as slack, so the pack's binding
				// distance is gravy squared. It joins the same tree as supersphere.
				parent.SetSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE | (supersphere.HasSpherePackFlag(SpherePackFlag.SPF_ROOT_TREE) ? SpherePackFlag.SPF_ROOT_TREE : SpherePackFlag.SPF_LEAF_TREE));
				parent.AddChild(pack);
				supersphere.AddChild(parent);
				pack.ComputeBindingDistance(parent);
				if (parent.HasSpherePackFlag(SpherePackFlag.SPF_LEAF_TREE))
				{
					// its link sphere in the root tree, each pointing at the other
					SpherePack link = new SpherePack(this, parent, parent.Center, parent.Radius);
					// The link sphere enters the root tree through the integrate queue, with the
					// same bounds as its supersphere.
					link.SetSpherePackFlag(SpherePackFlag.SPF_ROOT_TREE);
					parent.LinkRoot = link;
					AddIntegrate(link);
				}
			}
			// Cleared only after placement, so NewPos reacts to moves again.
			pack.ClearSpherePackFlag(SpherePackFlag.SPF_INTEGRATE);
		}

		public void Remove(SpherePack pack)
		{
			// the roots are never removed
			if (pack.HasSpherePackFlag(SpherePackFlag.SPF_ROOTNODE))
			{
				return;
			}
			if (pack.HasSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE) && pack.HasSpherePackFlag(SpherePackFlag.SPF_LEAF_TREE))
			{
				// A leaf supersphere takes its link sphere with it, which may in turn empty and
				// remove a root-tree supersphere.
				Remove(pack.LinkRoot);
			}
			pack.Unlink();
		}

		/// <summary>
		/// Draws the whole tree.
		/// </summary>
		public void AllRender()
		{
			mRoot.AllRender();
		}

		public void FrustumTest(Frustum f)
		{
			mRoot.VisibilityTest(f, ViewState.VS_PARTIAL);
		}

		/// <summary>
		/// Traces the ray from p1 to p2 through the tree.
		/// </summary>
		public void RayTrace(Vector3 p1, Vector3 p2)
		{
			// dist limits leaf hits to the segment from p1 to p2.
			Vector3 dir = p2 - p1;
			float dist = dir.Length();
			dir.Normalize();
			mRoot.RayTrace(p1, dir, dist);
		}

		/// <summary>
		/// Finds the spheres that touch the sphere at center.
		/// </summary>
		public void RangeTest(Vector3 center, float radius)
		{
			// Every query starts as partial, so the root itself is tested.
			mRoot.RangeTest(center, radius, ViewState.VS_PARTIAL, false);
		}

		public void ViewTest(clsClip clip)
		{
			mRoot.ViewTest(ViewState.VS_PARTIAL, clip, false);
		}

		public void DrawCallback(SpherePack pack)
		{
			if (DrawCallbackEvent != null)
			{
				DrawCallbackEvent(pack);
			}
		}

		public void DrawCircle(float x, float y, float r, Color c)
		{
			if (DrawCircleEvent != null)
			{
				DrawCircleEvent(x, y, r, c);
			}
		}

		public void RayCallback(SpherePack pack)
		{
			if (RayCallbackEvent != null)
			{
				RayCallbackEvent(pack);
			}
		}

		public void RangeCallback(SpherePack pack, Vector3 dir, float dist)
		{
			if (RangeCallbackEvent != null)
			{
				RangeCallbackEvent(pack, dir, dist);
			}
		}
	}
}
