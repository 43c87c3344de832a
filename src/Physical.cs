/*
 * Location bundles a number with a 3D position. Physical holds six physics coefficients and reads
 * and writes them as single-precision floats in one fixed order, so the load order must match the
 * save order for saved files to round-trip.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet
{
	public struct Location
	{
		public int No;
		public float X;
		public float Y;
		public float Z;
		public Location(int intNo, float sngX, float sngY, float sngZ)
		{
			No = intNo;
			X = sngX;
			Y = sngY;
			Z = sngZ;
		}
	}
	public struct Physical
	{
		public float Gravity;
		public float Elasticity;
		public float Resist;
		public float Friction;
		public float StopFriction;
		public float Cling;

		public void LifeFileOpen(BinaryReader fr)
		{
			Gravity = fr.ReadSingle();
			Elasticity = fr.ReadSingle();
			Resist = fr.ReadSingle();
			Friction = fr.ReadSingle();
			StopFriction = fr.ReadSingle();
			Cling = fr.ReadSingle();
		}
		public void LifeFileSave(BinaryWriter sw)
		{
			sw.Write(Gravity);
			sw.Write(Elasticity);
			sw.Write(Resist);
			sw.Write(Friction);
			sw.Write(StopFriction);
			sw.Write(Cling);
		}
	}
}
