/*
 * Maintains a hierarchy of bounding spheres used to prune drawing, frustum, ray and range queries.
 * Superspheres hold children in a doubly linked sibling list headed by mChildren. A node that
 * moves past its binding distance detaches itself, queues its parent for recompute and queues
 * itself for integration through the factory. Queries descend through superspheres' children, call
 * factory callbacks at SPF_LEAF_TREE nodes, and from other nodes continue into the tree at
 * LinkRoot. The flags in mFlags select each of these branches.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
	/// <summary>
	/// Represents a SpherePack. Holds the SpherePack tree data.
	/// </summary>
	public class SpherePack : Sphere
	{
		/// <summary>
		/// Node in another tree that this node is joined to. Queries on non-super, non-leaf nodes
		/// continue into it, and Recompute on an SPF_LEAF_TREE node pushes its new center and
		/// radius to it.
		/// </summary>
		public SpherePack LinkRoot = null;

		public SpherePack Parent = null;
		public SpherePack NextSibling = null;

		public SpherePack PrevSibling = null;
		/// <summary>
		/// The factory queue this node currently sits in, or null when it is not queued; Unlink
		/// clears both so that a detached node is not processed later.
		/// </summary>
		public SpherePackFifo FifoRecompute = null;
		public SpherePackFifo FifoIntegrate = null;

		/// <summary>
		/// A list of our child SpherePack.
		/// </summary>
		private SpherePack mChildren = null;

		/// <summary>
		/// Factory used to create and track this SpherePack.
		/// </summary>
		private SpherePackFactory mFactory = null;

		/// <summary>
		/// Number of children.
		/// </summary>
		private int mChildCount = 0;

		/// <summary>
		/// ORed flags
		/// </summary>
		private SpherePackFlag mFlags = 0;

		/// <summary>
		/// Binding distance
		/// </summary>
		private float mBindingDistance = 0.0f;

		/// <summary>
		/// Zero arg constructor for base SpherePack objects.
		/// </summary>
		public SpherePack() {}

		/// <summary>
		/// Constructs a new SpherePack.
		/// </summary>
		public SpherePack(SpherePackFactory factory, SpherePack linkroot, Vector3 center, float radius) : base(center, radius)
		{
			mFactory = factory;
			LinkRoot = linkroot;
		}

		public void SpherePackInit(SpherePackFactory factory)
		{
			mFactory = factory;
		}

		/// <summary>
		/// Does nothing when no factory was given, as with the zero-argument constructor.
		/// </summary>
		public void FactoryRemove()
		{
			if (mFactory !=null)
			{
				mFactory.Remove(this);
			}
		}

		public void SetSpherePackFlag(SpherePackFlag flag)
		{
			mFlags |= flag;
		}

		public void ClearSpherePackFlag(SpherePackFlag flag)
		{
			mFlags &= ~flag;
		}

		public bool HasSpherePackFlag(SpherePackFlag flag)
		{
			return (mFlags & flag) != 0;
		}

		/// <summary>
		/// Used to internaly unlink SpherePack from there parent.
		/// </summary>
		public void Unlink()
		{
			if (FifoRecompute != null)
			{
				FifoRecompute.Remove(this);
				FifoRecompute = null;
			}
			if (FifoIntegrate != null)
			{
				FifoIntegrate.Remove(this);
				FifoIntegrate = null;
			}
			if (Parent != null)
			{
				Parent.LostChild(this);
			}
			Parent = null;
		}

		/// <summary>
		/// Internal use: this SpherePack will add pack to it's internal list of
		/// SpherePack.
		/// </summary>
		public void AddChild(SpherePack pack)
		{
			SpherePack temp;

			temp = mChildren;
			mChildren = pack;
			pack.NextSibling = temp;
			pack.PrevSibling = null;
			pack.Parent = this;

			if (temp != null)
				temp.PrevSibling = pack;

			mChildCount++;
		}

		/// <summary>
		/// Internal use: this SpherePack will remove pack from it's internal list of 
		/// SpherePack.
		/// </summary>
		public void LostChild(SpherePack t)
		{
			SpherePack temp = t.PrevSibling;
			if (temp != null)
			{
				SpherePack u = t.NextSibling;
				temp.NextSibling = u;
				if (u != null)
					u.PrevSibling = temp;
			}
			else
			{
				SpherePack u = t.NextSibling;
				mChildren = u;
				if (mChildren != null)
					mChildren.PrevSibling = null;
			}
			mChildCount--;
			if (mChildCount == 0)
			{
				if (HasSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE))
				{
					FactoryRemove();
				}
			}
		}

		/// <summary>
		/// Recalculates the center and radius of this SpherePack from its
		/// children.
		/// </summary>
		public bool Recompute(float gravy)
		{
			if (mChildren == null)
			{
				return true;
			}
			else if (HasSpherePackFlag(SpherePackFlag.SPF_ROOTNODE))
			{
				return false;
			}
			else
			{
				Vector3 children_sum = new Vector3(0,0,0);
				int childCount = 0;
				for (SpherePack child = mChildren; child != null; child = child.NextSibling)
				{
					children_sum += child.Center;
					childCount += 1;
				}
				if (childCount != 0)
				{
					children_sum *= 1.0f / childCount; // compute average.
				}

				Vector3 SaveCenter = Center;
				Center = children_sum;

				float MaxTotal = 0.0f;
				for (SpherePack child = mChildren; child != null; child = child.NextSibling)
				{
					float ChildBoundRadius = (float)System.Math.Sqrt(DistanceSquared(child)) +  child.Radius;

					if (ChildBoundRadius > MaxTotal)
					{
						MaxTotal = ChildBoundRadius;
						if (MaxTotal + gravy >= Radius)
						{ 
							Center = SaveCenter;
							ClearSpherePackFlag(SpherePackFlag.SPF_RECOMPUTE);
							return false;
						}
					}
				}
				Radius = MaxTotal + gravy;
				for (SpherePack child = mChildren; child != null; child = child.NextSibling)
				{
					// The radius changed, so every child's allowed slack must be refreshed before
					// its next NewPos check.
					child.ComputeBindingDistance(this);
				}
				if (HasSpherePackFlag(SpherePackFlag.SPF_LEAF_TREE))
				{
					LinkRoot.NewPosRadius(Center,Radius);
				}
			}
			ClearSpherePackFlag(SpherePackFlag.SPF_RECOMPUTE);
			return false;
		}
		internal SpherePack Children
		{
			get
			{
				return mChildren;
			}
		}

		public int ChildCount
		{
			get
			{
				return mChildCount;
			}
		}

		/// <summary>
		/// Stores the squared slack between this sphere and the parent's radius, compared against
		/// DistanceSquared in NewPos and NewPosRadius. Example: parent radius 10, own radius 4,
		/// gives 36, so the center may drift up to 6 units from the parent's center. A node that
		/// does not fit gets 0 and detaches on any move.
		/// </summary>
		public void ComputeBindingDistance(SpherePack parent)
		{
			mBindingDistance = parent.Radius - Radius;
			if (mBindingDistance <= 0.0f)
			{
				mBindingDistance = 0.0f;
			}
			else
			{
				mBindingDistance *= mBindingDistance;
			}
		}

		/// <summary>
		/// Recursively draws this SpherePack and all of it's children.
		/// </summary>
		public void AllRender()
		{
			if (HasSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE))
			{
				if (mFactory.boolSphereDemo)
				{
					if (HasSpherePackFlag(SpherePackFlag.SPF_ROOT_TREE))
					{
						mFactory.DrawCircle(Center.X,Center.Y,Radius,Color.Red);
					}
					else
					{
						mFactory.DrawCircle(Center.X,Center.Y,Radius,Color.DarkGray);
					}
				}
				for (SpherePack child = mChildren; child != null; child = child.NextSibling)
				{
					child.AllRender();
				}
			}
			else
			{
				if (HasSpherePackFlag(SpherePackFlag.SPF_LEAF_TREE))
				{
					mFactory.DrawCallback(this);
				}
				else
				{
					if (mFactory.boolSphereDemo)
					{
						mFactory.DrawCircle(Center.X,Center.Y,Radius,Color.Yellow);
					}
					SpherePack LinkS = LinkRoot;
					if (LinkS != null) LinkS.AllRender();
				}
			}
		}
	
		public void VisibilityTest(Frustum f,ViewState state)
		{
			// Once a sphere is found fully inside, descendants inherit that state and skip the
			// frustum test.
			if (state == ViewState.VS_PARTIAL)
			{
				state = f.ViewVolumeTest(Center,Radius);
				if (state == ViewState.VS_OUTSIDE) return;
			}

			if (HasSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE))
			{
				if (mFactory.boolSphereDemo)
				{
					if (state == ViewState.VS_PARTIAL)
					{
						mFactory.DrawCircle(Center.X,Center.Y,Radius,Color.DarkGray);
					}
				}
				for (SpherePack child = mChildren; child != null; child = child.NextSibling)
				{
					child.VisibilityTest(f,state);
				}
			}
			else
			{
				if (HasSpherePackFlag(SpherePackFlag.SPF_LEAF_TREE))
				{
					mFactory.DrawCallback(this);
				}
				else
				{
					SpherePack LinkS = LinkRoot;
					if (LinkS != null) LinkS.VisibilityTest(f,state);
				}
			}
		}
	
		/// <summary>
		/// Superspheres accept any intersection in front of the ray start, while other nodes must
		/// intersect within distance.
		/// </summary>
		public void RayTrace(Vector3 p1, Vector3 dir, float distance)
		{
			if (HasSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE))
			{
				Vector3 pos;
				if (RayIntersectionInFront(p1,dir,out pos))
				{
					if (mFactory.boolSphereDemo)
					{
						mFactory.DrawCircle(Center.X,Center.Y,Radius,Color.DarkGray);
					}
					for (SpherePack child = mChildren; child != null; child = child.NextSibling)
					{
						child.RayTrace(p1,dir,distance);
					}
				}
			}
			else
			{
				Vector3 pos;
				if (RayIntersectionInDistance(p1,dir,distance,out pos))
				{
					if (HasSpherePackFlag(SpherePackFlag.SPF_LEAF_TREE))
					{
						if (mFactory.boolSphereDemo)
						{
							mFactory.DrawCallback(this);
						}
						else
						{
							mFactory.RayCallback(this);
						}
					}
					else
					{
						SpherePack LinkS = LinkRoot;
						if (LinkS != null) LinkS.RayTrace(p1,dir,distance);
					}
				}
			}
		}

		/// <summary>
		/// boolLink is true when entered through LinkRoot; the distance check is then skipped, and
		/// dist and length stay zero for any callback on this node.
		/// </summary>
		public void RangeTest(Vector3 p,float distance, ViewState state,bool boolLink)
		{
			Vector3 dist = new Vector3(0,0,0);
			float length = 0.0f;

			if (!boolLink)
			{
				dist = Center - p;
				length = dist.Length();
			}
			if (!boolLink && state == ViewState.VS_PARTIAL)
			{
				if ((length - distance) > Radius)
				{
					return; // Not in range.
				}
				// The whole sphere lies within the query radius, so descendants skip the distance
				// test.
				if (Radius + length < distance)
				{
					state = ViewState.VS_INSIDE;  // Entirely inside this SpherePack.
				}
			}
			if (HasSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE))
			{
				if (mFactory.boolSphereDemo)
				{
					if (state == ViewState.VS_PARTIAL)
					{
						mFactory.DrawCircle(Center.X,Center.Y,Radius,Color.DarkGray);
					}
				}
				for (SpherePack child = mChildren; child != null; child = child.NextSibling)
				{
					child.RangeTest(p,distance,state,false);
				}
			}
			else
			{
				if (HasSpherePackFlag(SpherePackFlag.SPF_LEAF_TREE))
				{
					if (mFactory.boolSphereDemo)
					{
						mFactory.DrawCallback(this);
					}
					else
					{
						mFactory.RangeCallback(this,dist,length);
					}
				}
				else
				{
					if (mFactory.boolSphereDemo)
					{
						mFactory.DrawCircle(Center.X,Center.Y,Radius,Color.Yellow);
					}

					SpherePack LinkS = LinkRoot;
					if (LinkS != null) LinkS.RangeTest(p,distance,state,true);
				}
			}
		}

		/// <summary>
		/// As in RangeTest, a node reached through a link skips the clip test and keeps the state
		/// passed in.
		/// </summary>
		public void ViewTest(ViewState state ,clsClip Clip,bool boolLink)
		{
			if (!boolLink)
			{
				if (state == ViewState.VS_PARTIAL)
				{
					state = Clip.SphereStateWorld(Center,Radius);
					if (state == ViewState.VS_OUTSIDE) return; 
				}
			}

			if (HasSpherePackFlag(SpherePackFlag.SPF_SUPERSPHERE))
			{
				if (mFactory.boolSphereDemo)
				{
					if (state == ViewState.VS_PARTIAL)
					{
						mFactory.DrawCircle(Center.X,Center.Y,Radius,Color.DarkGray);
					}
				}
				for (SpherePack child = mChildren; child != null; child = child.NextSibling)
				{
					child.ViewTest(state,Clip,false);
				}
			}
			else
			{
				if (HasSpherePackFlag(SpherePackFlag.SPF_LEAF_TREE))
				{
					mFactory.DrawCallback(this);
				}
				else
				{
					if (mFactory.boolSphereDemo)
					{
						mFactory.DrawCircle(Center.X,Center.Y,Radius,Color.Yellow);
					}
					SpherePack LinkS = LinkRoot;
					if (LinkS != null) LinkS.ViewTest(state,Clip,true);
				}
			}
		}

		/// <summary>
		/// Provides a convienent way to assign a new center and recalculate the
		/// appropriate radius of the tree.
		/// </summary>
		public void NewPos(Vector3 pos)
		{
			Center = pos;
			if (Parent != null)
			{
				if (!HasSpherePackFlag(SpherePackFlag.SPF_INTEGRATE))
				{
					if (DistanceSquared(Parent) >= mBindingDistance)
					{
						if (!Parent.HasSpherePackFlag(SpherePackFlag.SPF_RECOMPUTE))
						{
							mFactory.AddRecompute(Parent);
						}
						Unlink();
						mFactory.AddIntegrate(this);
					}
				}
			}
		}

		/// <summary>
		/// Provides a convienent way to assign a new center and recalculate the
		/// appropriate radius of the tree.
		/// </summary>
		public void NewPosRadius(Vector3 pos,float radius)
		{
			Center = pos;
			if (Parent != null && !HasSpherePackFlag(SpherePackFlag.SPF_INTEGRATE))
			{

				if (radius != Radius)
				{
					Radius = radius;
					ComputeBindingDistance(Parent);
				}

				if (DistanceSquared(Parent) >= mBindingDistance)
				{
					if (!Parent.HasSpherePackFlag(SpherePackFlag.SPF_RECOMPUTE))
					{
						mFactory.AddRecompute(Parent);
					}
					Unlink();
					mFactory.AddIntegrate(this);
				}
				else
				{
					if (!Parent.HasSpherePackFlag(SpherePackFlag.SPF_RECOMPUTE))
					{
						mFactory.AddRecompute(Parent);
					}
				}
			}
			else
			{
				Radius = radius;
			}
		}
		/// <summary>
		/// Squared distance between the two centers, avoiding a square root in the binding test.
		/// </summary>
		public float DistanceSquared(SpherePack pack)
		{
			return Vector3.LengthSq(pack.Center - Center);
		}
	}
}
