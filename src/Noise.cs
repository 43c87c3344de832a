using System;

namespace Planet
{
	///
	/// Perlin Noise class  1.4 (* is used to mark new code for 1.4)
	/// 
	public class clsNoise
	{
		
		private const int mconNsBm = 256; //max dimension of arrays for speed... 
		private int[] mintPtX = new int[mconNsBm]; //our p from scratch grab bag... 
		private int[] mintPtY;
		private int[] mintPtZ;
		private float[] msngRndX = new float[mconNsBm]; //our g from scratch grab bag... 
		private float[] msngRndY;
		private float[] msngRndZ;
		private int mbmX = mconNsBm; //bm size for 1d noise 
		private int mbmY = mconNsBm; //bm size for 2d noise 
		private int mbmZ = mconNsBm; //bm size for 3d noise 
		private int mSeed; //noise seed 
		private int mintDim; //dimensions of grab bags 
		
		/// <summary> ///* width of perlin array in X dimension
		/// </summary> 
		
		public int bmX
		{
			
			get
			{
				return mbmX;
			}
			
			set
			{
				// Clamped to 256 because the period indexes the 256-entry permutation tables.
				if (value > mconNsBm)
				{
					value = mconNsBm;
				}
				mbmX = value;
			}
		}
		
		/// <summary> ///* width of perlin array in Y dimension
		/// </summary> 
		
		public int bmY
		{
			
			get
			{
				return mbmY;
			}
			
			set
			{
				if (value > mconNsBm)
				{
					value = mconNsBm;
				}
				mbmY = value;
			}
		}
		
		/// <summary> ///* width of perlin array in Z dimension
		/// </summary> 
		
		public int bmZ
		{
			
			get
			{
				return mbmZ;
			}
			
			set
			{
				if (value > mconNsBm)
				{
					value = mconNsBm;
				}
				mbmZ = value;
			}
		}
		
		/// <summary>
		/// intDim selects which of the Y and Z tables the Seed setter builds.
		/// </summary>
		public clsNoise(int Seed, int intDim)
		{
			mintDim = intDim;
			// Assigned after mintDim because the Seed setter reads it to decide which tables to
			// build.
			this.Seed = Seed;
		}
		
		
		/// <summary> /**
		/// * random numbers
		/// * @see Math#random
		/// *
		/// * our mechanizm for initializing the perlin noise
		/// *
		/// */
		/// </summary> 
		public int Seed
		{
			
			get
			{
				return mSeed;
			}
			
			set
			{
				mSeed = value;
				int i, j, k, l;
				// Every table draws from this one generator in a fixed order (X, then Y, then Z),
				// so a given seed always yields the same noise. Reordering or adding draws changes
				// every output for that seed.
				System.Random r = new System.Random(Seed);
				
				for (i = 0; i < mconNsBm; i++)
				{
					mintPtX[i] = i;
					msngRndX[i] = (float) r.NextDouble() * 2 - 1;
				}
				// Swaps each slot with a randomly chosen one, so mintPtX stays a permutation of
				// 0..255 with no repeats.
				for (i = 0; i < mconNsBm; i++)
				{
					j = mintPtX[i];
					k = r.Next(mconNsBm);
					mintPtX[i] = mintPtX[k];
					mintPtX[k] = j;
				}
				
				//
				// pick some more random numbers
				// for each dimension of the
				// noise array
				//
				
				if (mintDim >= 2)
				{
					// noise2 needs intDim of at least 2 and noise3 needs intDim of exactly 3;
					// otherwise these tables stay null.
					mintPtY = new int[mconNsBm];
					msngRndY = new float[mconNsBm];
					for (l = 0; l < mconNsBm; l++)
					{
						mintPtY[l] = l;
						msngRndY[l] = (float) r.NextDouble() * 2 - 1;
					}
					for (i = 0; i < mconNsBm; i++)
					{
						j = mintPtY[i];
						k = r.Next(mconNsBm);
						mintPtY[i] = mintPtY[k];
						mintPtY[k] = j;
					}
					
				}
				if (mintDim == 3)
				{
					mintPtZ = new int[mconNsBm];
					msngRndZ = new float[mconNsBm];
					for (l = 0; l < mconNsBm; l++)
					{
						mintPtZ[l] = l;
						msngRndZ[l] = (float) r.NextDouble() * 2 - 1;
					}
					for (i = 0; i < mconNsBm; i++)
					{
						j = mintPtZ[i];
						k = r.Next(mconNsBm);
						mintPtZ[i] = mintPtZ[k];
						mintPtZ[k] = j;
					}
				}
			}
			
		}
		
		/// <summary> /**
		/// * noise
		/// *
		/// * 1d perlin noise function.  1.4 changed this to modulo the vector
		/// *
		/// * @param vecX our normalized float
		/// * @returns a noise value normalized to +/- 1.0
		/// * @see clsPerlin#noise2
		/// * @see clsPerlin#noise3
		/// */
		/// </summary> 
		public float noise1(float vecX)
		{
			int bx0, bx1;
			float rx0, rx1, sx, u, v;
			
			//                             modulo our input vector, matches period
			//                             of our bm array. (* 1.4)
			
			vecX %= mbmX;
			// Negative inputs are shifted into [0, bmX), so the int cast below acts as a floor.
			// With bmX 256, -3.25 becomes 252.75, giving bx0 252, bx1 253 and rx0 0.75.
			if (vecX < 0)
			{
				vecX += mbmX;
			}
			
			//
			// determine x bounding points and decimal fraction
			//
			bx0 = (int) vecX % mbmX;
			// bx0 is reduced modulo bmX again because a tiny negative input plus bmX can round to
			// exactly bmX in float. bx1 wraps, so at bx0 = bmX - 1 it reads slot 0 and the noise
			// repeats every bmX units.
			bx1 = (bx0 + 1) % mbmX;
			rx0 = vecX - (int) vecX;
			rx1 = rx0 - 1.0f;
			
			//
			// s curve the decimal points
			//
			sx = sCurve(rx0);
			
			// At an integer input rx0 and sx are both 0, so the noise is zero on every lattice
			// point.
			u = rx0 * msngRndX[mintPtX[bx0]];
			v = rx1 * msngRndX[mintPtX[bx1]];
			
			//
			// Linearly interpolate and return the normalized value
			return lerp(sx, u, v);
		}
		
		/// <summary> /**
		/// * noise
		/// *
		/// * 2d perlin noise function. 1.4 modulos the input vectors
		/// *
		/// * @param vecX our normalized float
		/// * @param vecY our normalized float
		/// * @returns a noise value normalized to +/- 1.0
		/// * @see clsPerlin#noise1
		/// */
		/// </summary> 
		public float noise2(float vecX, float vecY)
		{
			int bx0, bx1, by0, by1, b00, b01, b10, b11;
			float rx0, rx1, ry0, ry1, sx, sy, a, b, u, v;
			
			//
			// 1.4 added modulo functions to the input vectors
			// this provides a period for our noise based on the
			// width of our bm arrays.. like old time textures..
			//
			vecX %= mbmX;
			if (vecX < 0)
			{
				vecX += mbmX;
			}
			
			//
			// determine x bounding points and decimal fraction
			//
			
			bx0 = (int) vecX % mbmX;
			bx1 = (bx0 + 1) % mbmX;
			rx0 = vecX - (int) vecX;
			rx1 = rx0 - 1.0f;
			
			//
			// repeat for the Y dimension
			//
			vecY %= mbmY;
			if (vecY < 0)
			{
				vecY += mbmY;
			}
			
			by0 = (int) vecY % mbmY;
			by1 = (by0 + 1) % mbmY;
			ry0 = vecY - (int) vecY;
			ry1 = ry0 - 1.0f;
			
			//
			// determine noise grid position of each input vector's x and y values
			
			
			b00 = (mintPtX[bx0] + mintPtY[by0]) % mconNsBm;
			// Each permutation entry is below 256, so a sum of two is below 510 and the modulo
			// keeps it a valid table index.
			b10 = (mintPtX[bx1] + mintPtY[by0]) % mconNsBm;
			b01 = (mintPtX[bx0] + mintPtY[by1]) % mconNsBm;
			b11 = (mintPtX[bx1] + mintPtY[by1]) % mconNsBm;
			
			//
			// s-curve the decimal portion
			//
			
			sx = sCurve(rx0);
			sy = sCurve(ry0);
			
			//
			// At this point, we have decimal x and y components for each
			// of our input vectors.  We combine them with our "random"
			// unit vectors just like we did for 1d noise with a dot product.
			//
			// We combine that value with the opposite corner on the bounding box.
			// For instance if we have three input values, we combine those strengths
			// with those of the 4th corner.
			u = rx0 * msngRndX[b00] + ry0 * msngRndY[b00];
			v = rx1 * msngRndX[b10] + ry0 * msngRndY[b10];
			a = lerp(sx, u, v);
			
			//
			// repeat with the Y dimension
			//
			
			u = rx0 * msngRndX[b01] + ry1 * msngRndY[b01];
			v = rx1 * msngRndX[b11] + ry1 * msngRndY[b11];
			b = lerp(sx, u, v);
			
			//
			// finally, map a value between -1 and 1
			return lerp(sy, a, b);
		}
		
		/// <summary> /**
		/// * noise
		/// *
		/// * 3d perlin noise function... 1.4 added modulos to input vectors
		/// *
		/// * @param vecX our normalized float
		/// * @param vecY our normalized float
		/// * @param vecZ our normalized float
		/// * @returns a noise value normalized to +/- 1.0
		/// * @see clsPerlin#noise1
		/// */
		/// </summary> 
		public float noise3(float vecX, float vecY, float vecZ)
		{
			
			//
			// determine x bounding range and decimal fraction
			//
			vecX %= mbmX;  // int
			if (vecX < 0)
			{
				vecX += mbmX;
			}
			
			int bx0 = (int) vecX % mbmX; //the 1.4 float to int bug fix.. 
			int bx1 = (bx0 + 1) % mbmX;
			float rx0 = vecX - (int) vecX;
			float rx1 = rx0 - 1.0f;
			
			//
			// repeat for Y
			//
			vecY %= mbmY;  //float
			if (vecY < 0)
			{
				vecY += mbmY;
			}
			
			int by0 = (int) vecY % mbmY;
			int by1 = (by0 + 1) % mbmY;
			float ry0 = vecY - (int) vecY;
			float ry1 = ry0 - 1.0f;
			
			//
			// and for Z
			//
			vecZ %= mbmZ; //float
			if (vecZ < 0)
			{
				vecZ += mbmZ;
			}
			
			int bz0 = (int) vecZ % mbmZ;
			int bz1 = (bz0 + 1) % mbmZ;
			float rz0 = vecZ - (int) vecZ;
			float rz1 = rz0 - 1.0f;
			
			//
			// calculate bounding oordinates
			//
			
			int b00 = (mintPtX[bx0] + mintPtY[by0]) % mconNsBm;
			int b10 = (mintPtX[bx1] + mintPtY[by0]) % mconNsBm;
			int b01 = (mintPtX[bx0] + mintPtY[by1]) % mconNsBm;
			int b11 = (mintPtX[bx1] + mintPtY[by1]) % mconNsBm;
			
			//
			// s-curve the decimal components
			float sx = sCurve(rx0);
			float sy = sCurve(ry0);
			float sz = sCurve(rz0);
			
			//
			// evaluate noise at each corner of bounding box
			//
			int i;
			float n00, n10, ny0, n01, n11, ny1, nz0, nz1;
			// Z is folded in the same way: its permutation entry is added to the X/Y index and
			// reduced modulo 256.
			i = (b00 + mintPtZ[bz0]) % mconNsBm;
			n00 = (rx0 * msngRndX[i]) + (ry0 * msngRndY[i]) + (rz0 * msngRndZ[i]);
			i = (b10 + mintPtZ[bz0]) % mconNsBm;
			n10 = (rx1 * msngRndX[i]) + (ry0 * msngRndY[i]) + (rz0 * msngRndZ[i]);
			ny0 = lerp(sx, n00, n10);
			
			i = (b01 + mintPtZ[bz0]) % mconNsBm;
			n01 = (rx0 * msngRndX[i]) + (ry1 * msngRndY[i]) + (rz0 * msngRndZ[i]);
			i = (b11 + mintPtZ[bz0]) % mconNsBm;
			n11 = (rx1 * msngRndX[i]) + (ry1 * msngRndY[i]) + (rz0 * msngRndZ[i]);
			ny1 = lerp(sx, n01, n11);
			
			nz0 = lerp(sy, ny0, ny1);
			
			i = (b00 + mintPtZ[bz1]) % mconNsBm;
			n00 = rx0 * msngRndX[i] + (ry0 * msngRndY[i]) + (rz1 * msngRndZ[i]);
			i = (b10 + mintPtZ[bz1]) % mconNsBm;
			n10 = rx1 * msngRndX[i] + (ry0 * msngRndY[i]) + (rz1 * msngRndZ[i]);
			ny0 = lerp(sx, n00, n10);
			
			i = (b01 + mintPtZ[bz1]) % mconNsBm;
			n01 = rx0 * msngRndX[i] + (ry1 * msngRndY[i]) + (rz1 * msngRndZ[i]);
			i = (b11 + mintPtZ[bz1]) % mconNsBm;
			n11 = rx1 * msngRndX[i] + (ry1 * msngRndY[i]) + (rz1 * msngRndZ[i]);
			ny1 = lerp(sx, n01, n11);
			
			nz1 = lerp(sy, ny0, ny1);
			
			//
			// lerp between the two planes 
			// and return a value between -1 and 1
			//

			return lerp(sz, nz0, nz1);
		}
		
		private float sCurve(float t)
		{
			// 3t^2 - 2t^3 gives 0 at t=0, 0.5 at t=0.5 and 1 at t=1. Its slope is zero at both
			// ends, so neighbouring cells join smoothly.
			return t * t * (3.0f - 2.0f * t);
		}
		
		private float lerp(float t, float a, float b)
		{
			// t=0 returns a and t=1 returns b; t outside 0..1 extrapolates.
			return a + t * (b - a);
		}
	}
}
