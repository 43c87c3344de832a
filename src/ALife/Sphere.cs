using System;
using Microsoft.DirectX;

namespace Planet.ALife
{
	/// <summary>
	/// Sphere intersection code.
	/// </summary>
	public class Sphere
	{
		/// <summary>
		/// Is sphere visible.
		/// </summary>
		public bool Visible;

		/// <summary>
		/// Sphere position
		/// </summary>
		public Vector3 Center;

		/// <summary>
		/// Sphere radius.
		/// </summary>
		private float mRadius;

		/// <summary>
		/// Sphere radius squared (precalculated)
		/// </summary>
		private float mRadius2;

		/// <summary>
		/// Creates a new sphere.
		/// </summary>
		public Sphere()
		{
		}

		/// <summary>
		/// Creates a new sphere.
		/// </summary>
		/// <param name="center">Sphere position.</param>
		/// <param name="radius">Sphere radius.</param>
		public Sphere(Vector3 center,float radius)
		{
			Center = center;

			mRadius = radius;
			mRadius2 = radius*radius;		
		}

		/// <summary>
		/// Calculate if a ray intersects with the sphere.
		/// </summary>
		/// <param name="rayOrigin">Ray origin.</param>
		/// <param name="V">Ray direction.</param>
		/// <param name="intersect">Intersection position.</param>
		private bool RayIntersection(Vector3 rayOrigin, Vector3 V, out Vector3 intersect)
		{
			// http://www.gamedev.net/reference/articles/article1026.asp
			Vector3 Q = Center - rayOrigin;

			// Vector3 is a struct, so reversing V below never changes the caller's direction.
			float c = Q.LengthSq();

			// Ray origin inside sphere, move ray back
			if (c < mRadius2)
				V *= -1;

			float v = Vector3.Dot(Q, V);
		
			// d is the squared radius minus the squared distance from Center to the ray's line.
			// Example: Center (0,0,5), origin at zero, V (0,0,1), radius 1 gives c=25, v=5, d=1,
			// and the hit is at (0,0,4).
			float d = mRadius2 - (c - v*v);

			if (d>0.0f)
			{
				// v-dsqrt is taken as a distance along V, so V must be unit length.
				float dsqrt = (float)Math.Sqrt(d);
				intersect = rayOrigin + V*(v-dsqrt);
				return true;
			}
		
			// An out parameter must be assigned on every path.
			intersect = new Vector3(0,0,0);
			return false;
		}

		/// <summary>
		/// Calculate if a ray intersects with the sphere if the intersection is in front of the ray origin.
		/// </summary>
		/// <param name="rayOrigin">Ray origin.</param>
		/// <param name="V">Ray direction.</param>
		/// <param name="intersect">Intersection position.</param>
		public bool RayIntersectionInFront(Vector3 rayOrigin, Vector3 V, out Vector3 intersect)
		{
			if (RayIntersection(rayOrigin,V,out intersect))
			{
				Vector3 tI = intersect - rayOrigin;

				// A hit exactly at the origin gives zero and counts as in front.
				float r = Vector3.Dot(tI,V);

				// Intersection is in front
				if (r>=0)
					return true;	
			}			

			return false;
		}

		/// <summary>
		/// Calculate if a ray intersects with the sphere if the intersection is in front of the ray origin.
		/// And if that intersection is not to far away from the ray origin.
		/// </summary>
		/// <param name="rayOrigin">Ray origin.</param>
		/// <param name="V">Ray direction.</param>
		/// <param name="distance">Intersection distance.</param>
		/// <param name="intersect">Intersection position.</param>
		public bool RayIntersectionInDistance(Vector3 rayOrigin, Vector3 V, float distance, out Vector3 intersect)
		{
			if (RayIntersectionInFront(rayOrigin,V,out intersect))
			{
				// Squared lengths are compared to avoid a square root; the sign of distance is
				// ignored.
				float intersectDist = (intersect - rayOrigin).LengthSq();

				// Check distance
				if (intersectDist > distance*distance) return false;

				return true;
			}

			return false;	
		}

		/// <summary>
		/// Test if a point is within the radius of the sphere.
		/// </summary>
		/// <param name="pos">Position to check.</param>
		/// <param name="distance">Distance from center.</param>
		public bool InSphere(Vector3 pos, float distance)
		{
			float l = Vector3.Subtract(pos,Center).Length();

			// Only if within exclude distance
			return l < (mRadius+distance);
		}

		/// <summary>
		/// Sphere radius.
		/// </summary>
		public float Radius
		{
			get { return mRadius; }
			set
			{
				mRadius = value;
				// Keeps mRadius2 in step with mRadius, because RayIntersection reads only the
				// squared value.
				mRadius2 = mRadius*mRadius;
			}
		}

		/// <summary>
		/// Sphere radius squared.
		/// </summary>
		public float Radius2
		{
			get { return mRadius2; }
		}
	}
}
