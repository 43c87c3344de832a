using System;
using Microsoft.DirectX;
namespace Planet.ALife
{
	///
	/// <summary> 
	/// Implements a simple view Frustum for culling
	/// </summary> 
	public class clsClip
	{
		
		/// <summary>
		/// Plane order in both arrays is 0 near, 1 far, 2 to 5 the sides. Loops over the view array
		/// start at 2.
		/// </summary>
		private const int gnumClipPlanes = 6;
		
		private Plane[] gClipPlanesWorld = new Plane[gnumClipPlanes];
		/// <summary>
		/// Only entries 2 to 5 are ever filled. Near and far are tested against gFront and gBack
		/// instead.
		/// </summary>
		private Plane[] gClipPlanesView = new Plane[gnumClipPlanes];
		
		// internal local variables for near and far clip fat versions
		private float gFront;
		/// <summary>
		/// Both are set only when SetViewMatrix builds the world planes, so they stay zero until
		/// the first SetViewMatrix call.
		/// </summary>
		private float gBack;
		
		// Saved version incase needed for speed management ; used to render sky
		private float mfltFov = (float) (0.25 * System.Math.PI); //Used to cull based on angle
		private float mfltAspect = 1; // assuming square
		private float mfltFront = 1; //really close
		private float mfltBack = 1000;
		private bool mblnOrtho = false;
		private float mfltOrthoWidth;
		private float mfltOrthoHeight;
		
		// needed for height correct per pixel lod
		private Vector3 mcameraPosition;
		
		private Matrix mWorldMatrix;
		private Matrix mViewMatrix;
		private Matrix mProjMatrix;
		
		public clsClip()
		{

			
			// initialize MATRICIES
			mWorldMatrix = Matrix.Identity;
			mViewMatrix = Matrix.Identity;
			// The field of view passed is Sin(60°), about 0.866 radians, not 60° itself. Near is 1
			// and far is 400.
			mProjMatrix = Matrix.PerspectiveFovRH((float) System.Math.Sin((float) (60 * System.Math.PI / 180)), 1, 1, 400);
		}
		public Matrix WorldMatrix
		{
			get
			{
				return mWorldMatrix;
			}
			set
			{
				mWorldMatrix = value;
			}
		}
		public Matrix ViewMatrix
		{
			get
			{
				return mViewMatrix;
			}
		}
		public Matrix ProjMatrix
		{
			get
			{
				return mProjMatrix;
			}
		}
		public float Fov
		{
			get
			{
				return mfltFov;
			}
		}
		public float Aspect
		{
			get
			{
				return mfltAspect;
			}
		}
		public float Front
		{
			get
			{
				return mfltFront;
			}
		}
		public float Back
		{
			get
			{
				return mfltBack;
			}
		}


		public Vector3 cameraPosition
		{
			get
			{
				return mcameraPosition;
			}
		}
		
		Vector3 mDirection;
		public Vector3 Direction
		{
			get
			{
				return mDirection;
			}
		}
		
		///
		/// <summary> *  Computes the correct 3D view transformation for a perspective viewing Frustum.
		/// *  We take the same parameters as gluPerspective(fov, aspect, near, far) - field of
		/// *  view angle (specified in radians in Direct3D), viewing area aspect ratio, distance
		/// *  from the eye to the near and far clipping plane respectively.
		/// </summary> 
		public void  SetProjMatrixFov(float fov, float aspect, float front, float back)
		{
			// Saved so that SetViewMatrix can rebuild the world planes with the same frustum.
			mfltFov = fov;
			mfltAspect = aspect;
			mfltFront = front;
			mfltBack = back;
			mblnOrtho = false;
			mProjMatrix = Matrix.PerspectiveFovRH(fov, aspect, front, back);
			Vector3 nearDist;
			Vector3 nearLLeft;
			Vector3 nearLRight;
			Vector3 nearULeft;
			Vector3 nearURight;
			float x;
			float y;
			
			// These are the half extents of the frustum at distance back. For example, fov π/2,
			// back 100 and aspect 1.5 give y = 100 and x = 150.
			float tang = (float) System.Math.Tan(fov * 0.5) * back;
			y = tang;
			x = tang * aspect;
			
			// This is view space, with the camera at the origin looking down -Z. The corners lie
			// at depth back, and all four side planes pass through the origin.
			nearDist = new Vector3(0, 0, -1) * back; // camera points -z
			nearLLeft = nearDist + new Vector3(- 1, 0, 0) * x;
			nearLRight = nearDist + new Vector3(- 1, 0, 0) * - x;
			nearULeft = nearLLeft + new Vector3(0, 1, 0) * y;
			nearURight = nearLRight + new Vector3(0, 1, 0) * y;
			nearLLeft = nearLLeft + new Vector3(0, 1, 0) * - y;
			nearLRight = nearLRight + new Vector3(0, 1, 0) * - y;
			
			// reset clip planes as they are only valid for last set camera position
			gClipPlanesView[2] = Plane.FromPoints(new Vector3(0, 0, 0), nearULeft, nearLLeft);
			gClipPlanesView[3] = Plane.FromPoints(new Vector3(0, 0, 0), nearLRight, nearURight);
			gClipPlanesView[4] = Plane.FromPoints(new Vector3(0, 0, 0), nearURight, nearULeft);
			gClipPlanesView[5] = Plane.FromPoints(new Vector3(0, 0, 0), nearLLeft, nearLRight);
		}
		
		///
		/// <summary> *  Computes the correct 3D view transformation for a Ortho viewing Frustum.
		/// </summary> 
		public void SetProjMatrixOrtho(float width, float height, float front, float back)
		{
			
			mfltFront = front;
			mfltBack = back;
			
			// Fov and aspect are left untouched here. The ortho flag makes SetViewMatrix use width
			// and height instead.
			mProjMatrix = Matrix.OrthoRH(width, height, front, back);
			mblnOrtho = true;
			mfltOrthoWidth = width;
			mfltOrthoHeight = height;
			
			float y;
			float x;
			
			
			y = height * 0.5f;
			x = width * 0.5f;
			// These are corners of the view box at depths -front and -back. Each side plane is
			// built from three of them.
			Vector3 pNearDist = new Vector3(- x, y, - front);
			Vector3 pNearLLeft = new Vector3(x, y, - front);
			Vector3 pNearLRight = new Vector3(- x, - y, - front);
			Vector3 pNearULeft = new Vector3(- x, y, - back);
			Vector3 pNearURight = new Vector3(x, y, - back);
			Vector3 pNearLLeftr = new Vector3(- x, - y, - back);
			Vector3 pNearLRightr = new Vector3(x, - y, - back);
			
			// reset clip planes as they are only valid for last set camera position
			gClipPlanesView[2] = Plane.FromPoints(pNearDist, pNearULeft, pNearLLeftr);
			gClipPlanesView[3] = Plane.FromPoints(pNearLLeft, pNearLRightr, pNearURight);
			gClipPlanesView[4] = Plane.FromPoints(pNearLLeft, pNearURight, pNearULeft);
			gClipPlanesView[5] = Plane.FromPoints(pNearLRight, pNearLLeftr, pNearLRightr);
		}
		
		public void SetProjMatrix(float width, float height, float front, float back)
		{
			// The fov is twice the half-angle that height subtends at distance front: height 2 and
			// front 1 give 2·atan(1) = π/2. A height of 0 makes the aspect infinite or NaN.
			float fov = (float) System.Math.Atan(height / (2 * front)) * 2.0f;
			float aspect = width / height;
			
			SetProjMatrixFov(fov, aspect, front, back);
		}
		
		//  computes the correct Frustum planes for this view
		public void SetViewMatrix(Vector3 veye, Vector3 vat, Vector3 vUp)
		{
			mcameraPosition = veye; // use for height correct per pixle lod
			// The projection must be set before this call, because the planes use the saved
			// frustum parameters, not mProjMatrix.
			if (mblnOrtho)
				ComputeOrthoClipPlanes(veye, vat, vUp, mfltOrthoWidth, mfltOrthoHeight, mfltFront, mfltBack, gClipPlanesWorld);
			else
				ComputeClipPlanes(veye, vat, vUp, mfltFov, mfltAspect, mfltFront, mfltBack, gClipPlanesWorld);
			mViewMatrix = Matrix.LookAtRH(veye, vat, vUp);
		}
		
		///
		/// <summary> *  Computes the clip planes for this view and also stores it in local storage
		/// </summary> 
		private void  ComputeClipPlanes(Vector3 veye, Vector3 vat, Vector3 vUp, float fov, float aspect, float front, float back, Plane[] ClipPlanes)
		{
			// Recorded for the near and far tests in SphereVisibleView.
			gFront = front;
			gBack = back;
			mDirection = vat - veye;
			mDirection = Vector3.Normalize(mDirection);
			vUp = Vector3.Normalize(vUp);
			// vUp is only normalized, so the corners are exact when it is perpendicular to the
			// view direction.
			Vector3 vRight = Vector3.Cross(mDirection, vUp);
			
			Vector3 nearDist;
			Vector3 nearLLeft;
			Vector3 nearLRight;
			Vector3 nearULeft;
			Vector3 nearURight;
			Vector3 nearLLeftr;
			Vector3 nearLRightr;
			float x;
			float y;
			
			float tang = (float) System.Math.Tan(fov * 0.5) * back;
			y = tang;
			x = tang * aspect;
			
			nearDist = mDirection * back + veye;
			nearLLeft = nearDist + vRight * x;
			nearLRight = nearDist + vRight * - x;
			
			nearULeft = nearLLeft + vUp * y;
			nearURight = nearLRight + vUp * y;
			nearLLeftr = nearLLeft + vUp * - y;
			nearLRightr = nearLRight + vUp * - y;
			
			// The near plane passes through the eye itself, not at distance front. The normals of
			// planes 0 and 1 point into the frustum.
			ClipPlanes[0] = Plane.FromPointNormal(veye, mDirection);
			ClipPlanes[1] = Plane.FromPointNormal(nearDist, - mDirection);
			ClipPlanes[2] = Plane.FromPoints(veye, nearULeft, nearLLeftr);
			ClipPlanes[3] = Plane.FromPoints(veye, nearLRightr, nearURight);
			ClipPlanes[4] = Plane.FromPoints(veye, nearURight, nearULeft);
			ClipPlanes[5] = Plane.FromPoints(veye, nearLLeftr, nearLRightr);
			//
			// Note:
			// at this point the ClipPlanes array is fully loaded with planes that
			// intersect our viewing frustum.  The cullers can now figure out if an object's
			// bounding box is visible inside our view by using these planes.
			//
		}
		
		private void ComputeOrthoClipPlanes(Vector3 veye, Vector3 vat, Vector3 vUp, float width, float height, float front, float back, Plane[] ClipPlanes)
		{
			gFront = front;
			gBack = back;
			mDirection = Vector3.Normalize(vat - veye);
			// vTrueUp is rebuilt perpendicular to both vectors, so vUp need not be exactly
			// orthogonal to the view direction. A vUp parallel to that direction gives a zero
			// cross product.
			Vector3 vRight = Vector3.Normalize(Vector3.Cross(mDirection, vUp));
			Vector3 vTrueUp = Vector3.Cross(vRight, mDirection);
			float x = width * 0.5f;
			float y = height * 0.5f;
			// All normals point inward, so points inside the box have positive distance, as
			// SphereVisibleWorld expects.
			ClipPlanes[0] = Plane.FromPointNormal(veye + mDirection * front, mDirection);
			ClipPlanes[1] = Plane.FromPointNormal(veye + mDirection * back, - mDirection);
			ClipPlanes[2] = Plane.FromPointNormal(veye + vRight * x, - vRight);
			ClipPlanes[3] = Plane.FromPointNormal(veye - vRight * x, vRight);
			ClipPlanes[4] = Plane.FromPointNormal(veye + vTrueUp * y, - vTrueUp);
			ClipPlanes[5] = Plane.FromPointNormal(veye - vTrueUp * y, vTrueUp);
		}
		
		///
		/// <summary> *  helper function to determine if a sphere is potentially visible in the view frustum.
		/// *  returns true if sphere is visible otherwise false.
		/// </summary> 
		public bool SphereVisibleView(Vector3 SphereCenterInViewSpace, float SphereRadius)
		{
			int i;
			
			// The camera looks down -Z, so -Z is the depth in front of the eye.
			if (- SphereCenterInViewSpace.Z + SphereRadius < gFront)
			{
				return false; // sphere is too close to camera
			}
			
			if (- SphereCenterInViewSpace.Z - SphereRadius > gBack)
			{
				return false; // sphere is too far away from camera
			}
			
			// work clip planes where viewing planes start
			
			float distance;
			for (i = 2; i < gnumClipPlanes; i++)
			{
				// frustum planes in view space
				distance = DotCoordinate(gClipPlanesView[i], SphereCenterInViewSpace);
				// Here a positive distance beyond the radius counts as outside, which is the
				// opposite sign from the world-space tests.
				if (distance > SphereRadius)
				{
					return false; // totally on outside of plane.
				}
			}
			return true;
		}
		public bool SphereVisibleWorld(Vector3 SphereCenterInWorldSpace, float SphereRadius)
		{
			//
			// helper function to determine if a sphere is potentially
			// visible in the view frustum.
			//
			// returns true if sphere is visible otherwise false.
			//
			
			for (int i = 0; i < gnumClipPlanes; i++)
			{
				//** NOTE:
				//** we use world space bounding volume as we go down the pipe
				//** direct 3d will automagically eliminate objects that
				//** fall inside the viewport and require clipping
				float fDistance = DotCoordinate(gClipPlanesWorld[i], SphereCenterInWorldSpace);
				// A sphere is rejected only when it lies wholly behind some plane. Spheres
				// straddling a plane count as visible.
				if (fDistance < - SphereRadius)
				{
					return false;
				}
			}
			return true;
		}
		
		public ViewState SphereStateWorld(Vector3 SphereCenterInWorldSpace, float SphereRadius)
		{
			//
			// helper function to determine if a sphere is contained in
			// or partially insides the view frustum.
			//
			
			float MinDist = SphereRadius * 2;
			
			for (int i = 0; i < gnumClipPlanes; i++)
			{
				//** NOTE:
				//** we use world space bounding volume as we go down the pipe
				//** direct 3d will automagically eliminate objects that
				//** fall inside the viewport and require clipping
				float fDistance = DotCoordinate(gClipPlanesWorld[i], SphereCenterInWorldSpace);

				if (fDistance < - SphereRadius)
					return ViewState.VS_OUTSIDE;

				if (fDistance < MinDist)
					MinDist = fDistance;
			}
			
			if (MinDist < SphereRadius)
			{
				return ViewState.VS_PARTIAL;
			}
			else
			{
				return ViewState.VS_INSIDE;
			}
		}
		private float DotCoordinate(Plane pPlane, Vector3 pV)
		{
			// This is the signed distance only when (A, B, C) has unit length; otherwise it is
			// scaled by that length.
			return (pPlane.A * pV.X) + (pPlane.B * pV.Y) + (pPlane.C * pV.Z) + pPlane.D;
		}
	}
}
