/*
 * Stores cubic coefficients for each axis so that each coordinate follows a Hermite segment from a
 * start point to an end point, with given tangents at each end, sampled by the parameter t. All
 * fields start at zero, so x, y, z and Vector return zero until a setter has filled them. The
 * X-only and XY setters leave the other axes' coefficients unchanged, so earlier values persist
 * there.
 */
using System;
using Microsoft.DirectX;
namespace Planet
{
	
	public class clsHermite
	{
		
		
		/// <summary>
		/// For the X axis, these are the coefficients of t cubed, t squared, t and the constant
		/// term; Y and Z use the same layout.
		/// </summary>
		private float Ax;
		private float Bx;
		private float Cx;
		private float Dx;
		
		
		private float Ay;
		private float By;
		private float Cy;
		private float dy;
		
		
		private float Az;
		private float Bz;
		private float Cz;
		private float dz;
		
		/// <summary>
		/// Evaluates A t^3 + B t^2 + C t + D. At t=0 this gives the start point and at t=1 the end
		/// point; t is not clamped.
		/// </summary>
		public float x(float t)
		{
			return Ax * (float) System.Math.Pow(t, 3) + Bx * t * t + Cx * t + Dx;
		}
		
		public float y(float t)
		{
			return Ay * (float) System.Math.Pow(t, 3) + By * t * t + Cy * t + dy;
		}
		
		public float z(float t)
		{
			return Az * (float) System.Math.Pow(t, 3) + Bz * t * t + Cz * t + dz;
		}
		
		public Vector3 Vector(float t)
		{
			return new Vector3(Ax * (float) System.Math.Pow(t, 3) + Bx * t * t + Cx * t + Dx, Ay * (float) System.Math.Pow(t, 3) + By * t * t + Cy * t + dy, Az * (float) System.Math.Pow(t, 3) + Bz * t * t + Cz * t + dz);
		}
		
		public void SetHermiteValuesX(float ex1, float ex2, float Vx1, float vx2)
		{
			// These come from solving p(0)=ex1, p(1)=ex2, p'(0)=Vx1 and p'(1)=vx2. For example,
			// ex1=0, ex2=1 and zero tangents give A=-2 and B=3, so x(0.5)=0.5.
			Ax = vx2 + Vx1 - (2 * ex2) + (2 * ex1);
			Bx = (3 * ex2) - (2 * Vx1) - (3 * ex1) - vx2;
			Cx = Vx1;
			Dx = ex1;
		}
		
		public void SetHermiteValuesXY(float ex1, float ey1, float ex2, float ey2, float Vx1, float Vy1, float vx2, float vy2)
		{
			Ax = vx2 + Vx1 - (2 * ex2) + (2 * ex1);
			Bx = (3 * ex2) - (2 * Vx1) - (3 * ex1) - vx2;
			Cx = Vx1;
			Dx = ex1;
			
			Ay = vy2 + Vy1 - (2 * ey2) + (2 * ey1);
			By = (3 * ey2) - (2 * Vy1) - (3 * ey1) - vy2;
			Cy = Vy1;
			dy = ey1;
		}
		
		public void SetHermiteValues(float ex1, float ey1, float ez1, float ex2, float ey2, float ez2, float Vx1, float Vy1, float Vz1, float vx2, float vy2, float vz2)
		{
			Ax = vx2 + Vx1 - (2 * ex2) + (2 * ex1);
			Bx = (3 * ex2) - (2 * Vx1) - (3 * ex1) - vx2;
			Cx = Vx1;
			Dx = ex1;
			
			Ay = vy2 + Vy1 - (2 * ey2) + (2 * ey1);
			By = (3 * ey2) - (2 * Vy1) - (3 * ey1) - vy2;
			Cy = Vy1;
			dy = ey1;
			
			Az = vz2 + Vz1 - (2 * ez2) + (2 * ez1);
			Bz = (3 * ez2) - (2 * Vz1) - (3 * ez1) - vz2;
			Cz = Vz1;
			dz = ez1;
		}
		public void SetHermiteValues(Vector3 E1, Vector3 E2, Vector3 V1, Vector3 V2)
		{
			Ax = V2.X + V1.X - 2 * E2.X + 2 * E1.X;
			Bx = 3 * E2.X - 2 * V1.X - 3 * E1.X - V2.X;
			Cx = V1.X;
			Dx = E1.X;
			
			Ay = V2.Y + V1.Y - 2 * E2.Y + 2 * E1.Y;
			By = 3 * E2.Y - 2 * V1.Y - 3 * E1.Y - V2.Y;
			Cy = V1.Y;
			dy = E1.Y;
			
			Az = V2.Z + V1.Z - 2 * E2.Z + 2 * E1.Z;
			Bz = 3 * E2.Z - 2 * V1.Z - 3 * E1.Z - V2.Z;
			Cz = V1.Z;
			dz = E1.Z;
		}
		public void SetHermiteValuesXY(Vector2 E1, Vector2 E2, Vector2 V1, Vector2 V2)
		{
			Ax = V2.X + V1.X - 2 * E2.X + 2 * E1.X;
			Bx = 3 * E2.X - 2 * V1.X - 3 * E1.X - V2.X;
			Cx = V1.X;
			Dx = E1.X;
			
			Ay = V2.Y + V1.Y - 2 * E2.Y + 2 * E1.Y;
			By = 3 * E2.Y - 2 * V1.Y - 3 * E1.Y - V2.Y;
			Cy = V1.Y;
			dy = E1.Y;
		}
	}
}
