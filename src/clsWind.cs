/*
 * Models a wind field that adds noise-driven gusts to a steady flow along a unit direction. Setup
 * or the Direction setter store the direction and rebuild a rotation matrix and its inverse.
 * Animation advances two phase offsets, and WindVector uses them to sample three noise generators
 * in the wind's own frame; with Enabled false, neither does anything and WindVector returns zero.
 */
using System;
using System.Drawing;
using DX9 = Microsoft.DirectX;
using System.Windows.Forms;

namespace Planet {
	public class clsWind {
		 
		// ========================================
		// Member variable declaration 
		// ========================================

		private const int NoiseWidth = 255;
		public bool Enabled;
		private DX9.Vector3 mDirection;
		public float Speed;
		public float SwingSpeed;
		public float SwingWidth;

		private float mWindPoint;
		private float mSwingCycle;

		private DX9.Matrix mWindMatrixInv;
		private DX9.Matrix mWindMatrix;

		private clsNoise mNoiseX;
		private clsNoise mNoiseY;
		private clsNoise mNoiseZ;
		 
		// ========================================
		// Property procedure
		// ========================================

		public clsWind() {
			mDirection = new DX9.Vector3(1, 0, 0);
			mDirection.Normalize();
			Speed = 0;
			SwingSpeed = 1;
			SwingWidth = 30;
			Update();
			mNoiseX = new clsNoise(1692263680, 2);
			mNoiseY = new clsNoise(1223880192, 2);
			mNoiseZ = new clsNoise(184388672, 2);
		}

		public void Setup(
				DX9.Vector3 WDirection,
				float WSpeed,
				float SSpeed,
				float SWidth) {
			mDirection = DX9.Vector3.Normalize(WDirection);
			Speed = WSpeed;
			SwingSpeed = SSpeed;
			SwingWidth = SWidth;
			Update();
		}

		public bool LoopWind {
			set {
				if (value) {
					mNoiseX.bmX = 2;
					mNoiseX.bmY = 2;
				} else {
					mNoiseX.bmX = NoiseWidth;
					mNoiseX.bmY = NoiseWidth;
				}
			}
		}

		public DX9.Vector3 Direction {
			get {
				return mDirection;
			}
			set {
				mDirection = value;
				Update();
			}
		}

		/// <summary>
		/// Must run after every direction change, because WindVectorCalc reads these cached
		/// matrices.
		/// </summary>
		private void Update() {
			mWindMatrix = MatrixWindDirection;
			mWindMatrixInv = DX9.Matrix.Invert(mWindMatrix);
		}

		 
		/// <summary>
		/// Tilts by the direction's elevation about Z, then turns by its heading about Y; for the
		/// default (1,0,0) both angles are 0, giving the identity.
		/// </summary>
		public DX9.Matrix MatrixWindDirection {
			get {
				return DX9.Matrix.Multiply(
							DX9.Matrix.RotationZ(
								(float)Math.Atan2(mDirection.Y, Math.Sqrt(Math.Pow(mDirection.X, 2) + Math.Pow(mDirection.Z, 2)))),
							DX9.Matrix.RotationY(-(float)Math.Atan2(mDirection.Z, mDirection.X)));
			}
		}
		// ========================================
		// Sub- procedures
		// ========================================

		 
		public void Animation(float StepTime) {
			if (Enabled) {
				// Each phase grows by rate times StepTime times 12.5 and wraps at
				// SwingWidth*NoiseWidth; with Speed 2, StepTime 0.1 and width 30 it gains 2.5 per
				// step and wraps at 7650.
				mWindPoint = (
						mWindPoint+(Speed * StepTime * (float)12.5)) %
						(SwingWidth * NoiseWidth);
				mSwingCycle = (
						mSwingCycle + (SwingSpeed * StepTime * (float)12.5)) %
						(SwingWidth * NoiseWidth);
			}
		}
		 
		public void Animation2D(float StepTime) {
			// Sets the phases from StepTime instead of accumulating them, regardless of Enabled.
			mWindPoint = StepTime * SwingWidth * 2;
			mSwingCycle = StepTime * SwingWidth * 2;
		}

		 
		public DX9.Vector3 WindVector(DX9.Vector3 Point) {
			if (Enabled) {
				return WindVectorCalc(Point);
			}
			else {
				return new DX9.Vector3(0, 0, 0);
			}
		}

		private DX9.Vector3 WindVectorCalc(DX9.Vector3 Point) {
			DX9.Vector3 p, wind1;
			DX9.Vector3 wind= new DX9.Vector3(0, 0, 0);
			 
			// In this frame X runs along the wind, so the noise lookups follow its direction.
			p = DX9.Vector3.TransformCoordinate(Point, mWindMatrixInv);
			float along = (p.X - mSwingCycle - mWindPoint) / SwingWidth;
			float across = p.Z / SwingWidth;
			// Only this sample is shifted by mWindPoint, so along-wind gusts drift faster than the
			// Y and Z ones.
			wind.X = mNoiseX.noise2(along, across) * 2;
			along = (p.X - mSwingCycle) / SwingWidth;
			wind.Y = mNoiseY.noise2(along, across) * 2;
			wind.Z = mNoiseZ.noise2(along, across) * 2;
			 
			wind1 = DX9.Vector3.Scale(Direction, Speed);
			wind = DX9.Vector3.Scale(wind, SwingSpeed);
			// Gusts are rotated back to world space and added to the steady Direction*Speed flow.
			wind1 = DX9.Vector3.Add(
						wind1,
						DX9.Vector3.TransformNormal(
							wind,
							mWindMatrix));

			return wind1;
		}
		 
	}
}
