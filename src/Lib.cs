using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace Planet
{
	public static class Lib
	{

		/// <summary>
		/// Turns T1 toward T2 about T1×T2 by the angle from the acos of the normalized dot.
		/// Example: T1=(1,0,0) and T2=(0,1,0) give axis (0,0,1) and angle π/2.
		/// </summary>
		public static Quaternion ParallelQuaternion(Vector3 T1, Vector3 T2)
		{	//	서로 평행하지 않는 벡터 T1과 T2사이의 회전 Quaternion을 Vector의 순서를 지켜 안전하게 찾는다.
			Vector3		Axis					;	//	회전축
			float		Angle					;	//	회전각
			
			Axis		=Vector3.Cross(T1, T2);
			Angle		=(float)Math.Acos(Vector3.Dot(T1, T2) / ( Vector3.Length(T1) * Vector3.Length(T2) ));
			// Identity is returned for same or opposite directions (zero cross), for a zero-length
			// input (0/0 gives NaN), and when rounding pushes the cosine past ±1 so Acos gives
			// NaN.
			if(float.IsNaN(Axis.X) || float.IsNaN(Angle) || Axis == new Vector3(0.0f, 0.0f, 0.0f)){
				return	Quaternion.Identity;	//	T1, T2가 평행할 때는   Identity 를 돌려준다.
			}
			return	Quaternion.RotationAxis(Axis, Angle);
		}
		//	서로 평행하지 않는 벡터 T1과 T2사이의 회전 Matrix을 Vector의 순서를 지켜 안전하게 찾는다.
		public static Matrix ParallelMatrix(Vector3 T1, Vector3 T2)
		{
			Vector3		Axis					;	//	회전축
			float		Angle					;	//	회전각
			
			Axis		=Vector3.Cross(T1, T2);
			Angle		=(float)Math.Acos(Vector3.Dot(T1, T2) / ( Vector3.Length(T1) * Vector3.Length(T2) ));
			if(float.IsNaN(Axis.X) || float.IsNaN(Angle) || Axis == new Vector3(0.0f, 0.0f, 0.0f)){
				return	Matrix.Identity;	//	T1, T2가 평행할 때는   Identity 를 돌려준다.
			}
			return	Matrix.RotationAxis(Axis, Angle);
		}
		//	서로 평행하지 않는 벡터 T1과 T2사이의 회전 Matrix을 Vector의 순서를 지켜 안전하게 찾는다.
		public static Matrix ParallelMatrix(Vector3 T1, Vector3 T2, float S)
		{
			Vector3		Axis					;	//	회전축
			float		Angle					;	//	회전각
			
			Axis		=Vector3.Cross(T1, T2);
			Angle		=(float)Math.Acos(Vector3.Dot(T1, T2) / ( Vector3.Length(T1) * Vector3.Length(T2) ));
			if(float.IsNaN(Axis.X) || float.IsNaN(Angle) || Axis == new Vector3(0.0f, 0.0f, 0.0f)){
				return	Matrix.Identity;	//	T1, T2가 평행할 때는   Identity 를 돌려준다.
			}
			// S scales the angle: S=0.5 turns halfway from T1 to T2, and S=0 gives no turn.
			return	Matrix.RotationAxis(Axis, Angle*S);
		}


		//	방향 Fd 와 아래 Up 으로부터 행렬을 만든다
		public static Matrix FixedWayMatrix(Vector3 Fd, Vector3 Up)
		{
			Vector3		P2					;	//	전방좌표
			Vector3		P1					;	//	하방좌표
			Vector3		P0					;	//	우방좌표

			// Rows are forward, P1 and right. Fd is kept exactly and Up only sets the roll, so Up
			// need not be perpendicular, but it must not be parallel to Fd, or the cross is zero
			// and Normalize gives NaN. P1 needs no normalizing because P0 and P2 are unit and
			// perpendicular.
			P2=Vector3.Normalize(Fd);
			P0=Vector3.Normalize(Vector3.Cross(P2, Up));
			P1=Vector3.Cross(P0, P2);

// Only the 3x3 part is written; the fourth row stays identity, so there is no translation.
Matrix	mtx	=Matrix.Identity;
mtx.M11=P2.X;	mtx.M12=P2.Y;	mtx.M13=P2.Z;
mtx.M21=P1.X;	mtx.M22=P1.Y;	mtx.M23=P1.Z;
mtx.M31=P0.X;	mtx.M32=P0.Y;	mtx.M33=P0.Z;
return			mtx;
		}
		//	아래 Up 와 방향 Fd 으로부터 행렬을 만든다
		public static Matrix FixedUpMatrix(Vector3 Up, Vector3 Fd)
		{
			Vector3		P1					;	//	하방좌표
			Vector3		P2					;	//	전방좌표
			Vector3		P0					;	//	우방좌표

			// Same row layout as FixedWayMatrix, but here Up is kept exactly and the forward row
			// is made perpendicular to it. Fd must not be parallel to Up.
			P1=Vector3.Normalize(Up);
			P0=Vector3.Normalize(Vector3.Cross(Fd, P1));
			P2=Vector3.Cross(P1, P0);

Matrix	mtx	=Matrix.Identity;
mtx.M11=P2.X;	mtx.M12=P2.Y;	mtx.M13=P2.Z;
mtx.M21=P1.X;	mtx.M22=P1.Y;	mtx.M23=P1.Z;
mtx.M31=P0.X;	mtx.M32=P0.Y;	mtx.M33=P0.Z;
return			mtx;
		}
		//	Face[PC]
		public static void SetFace(short[] Face, int PC, int P0, int P1, int P2)
		{
			// PC is a triangle number turned into the first of three slots, e.g. PC=2 writes
			// Face[6..8]. Vertex numbers must fit in short, because the cast keeps only the low 16
			// bits.
			PC		*=3				;
			Face[PC+0]=(short)P0	;
			Face[PC+1]=(short)P1	;
			Face[PC+2]=(short)P2	;
		}



		//	0～2πにまるめる
		public static float ModPi(float sngR)
		{
int		i		;
i=(int)Math.Floor(sngR / (Math.PI*2.0));
sngR=(float)(sngR-i*Math.PI*2.0);

return	sngR																						;
		}
		//	-π～πにまるめる
		public static float ModPiM(float sngR)
		{
int		i		;
float	f		;
i=(int)Math.Floor(sngR / (Math.PI*2.0));
f=(float)(sngR-i*Math.PI*2.0);
// Values above π drop by 2π, giving (-π, π]; e.g. 4 becomes -2.283, while π stays π.
if(f>Math.PI)f=(float)(f-Math.PI*2);
return	f																							;
		}




		//--------------------------------------------------------
		// String Lib
		//--------------------------------------------------------
		//	文字が正常かどうか調べる
		public static bool NameCheck(string Text)
		{
			char	StrChar	;
			// Returns true when the name is rejected: any character other than a letter or number,
			// or a number in first place. An empty string returns false.
			for (int Cnt=0 ;Cnt<Text.Length ;Cnt++ ){ //文字を一文字づつ調査
				StrChar=Text[Cnt] ;
				if (!(char.IsLetter(StrChar) || char.IsNumber(StrChar))) return true;
				if (Cnt==0 && char.IsNumber(StrChar)) return true;
			}
			return	false	;
		}

		public static bool IsNumeric(string stTarget)
		{
			// 文字列を数値に変換できるか調査
			double result;

			// NumberStyles.Any with a null provider uses the current culture. It accepts signs,
			// thousands separators, currency symbols, exponents and parentheses, so "(1,000)"
			// passes where ',' groups thousands. A null string returns false.
			return double.TryParse(stTarget,
				System.Globalization.NumberStyles.Any,
				null,
				out result);
		}


		//	文字列の先頭から iLength 文字数をコピー
		public static string Left(string stTarget, int iLength)
		{
			// A request longer than the string returns the whole string; a negative iLength makes
			// Substring throw.
			if (iLength <= stTarget.Length){
				return stTarget.Substring(0, iLength);
			}else	return stTarget			;
		}
		public static string Right(string stTarget, int iLength)
		{
			// Example: Right("abcdef", 2) gives "ef". A longer request returns the whole string.
			if (iLength <= stTarget.Length){
				return stTarget.Substring(stTarget.Length - iLength);
			}else	return stTarget			;
		}




		//	アスペクト比から bmY を求める
		public static int bmY(int bmX, float Aspect)
		{
			int	ret;
			// Example: bmX=640 with Aspect=0.75 gives 480. Math.Round takes halves to even, so 2.5
			// gives 2. A result of 0 is raised to 1; negative results pass through.
			ret=(int)Math.Round(Aspect*bmX);
			if(ret==0)ret=1;
			return	ret;
		}


		//--------------------------------------------------------
		// File Io
		//--------------------------------------------------------
		public static Matrix ReadRotationMatrix(System.IO.BinaryReader r)
{
	// 回転行列を生成
	return
		Matrix.RotationQuaternion
			(
			new Quaternion
				(
				r.ReadSingle(),
				r.ReadSingle(),
				r.ReadSingle(),
				r.ReadSingle()
				)
			)
			;
}
		/// <summary>
		/// Writes 16 bytes as X, Y, Z, W floats, the same order ReadRotationMatrix reads them back.
		/// </summary>
		public static void WriteRotationMatrix(System.IO.BinaryWriter w, Matrix Mtx)
{
	Quaternion		Quat				;	//	マトリックスから取り出した Quaternion

	//	計算誤差でマトリックスは正規化されていないことが多いので正規化して取り出す。
	Quat=Quaternion.RotationMatrix(Mtx);
	// A matrix with scale or drift yields a quaternion off unit length; normalizing makes the
	// reloaded matrix a pure rotation.
	Quat.Normalize();
	w.Write(Quat.X);
	w.Write(Quat.Y);
	w.Write(Quat.Z);
	w.Write(Quat.W);
}
		/// <summary>
		/// Same 16-byte X, Y, Z, W layout as WriteRotationMatrix. Quat is a struct copy, so the
		/// caller's value is not normalized.
		/// </summary>
		public static void WriteQuaternion(System.IO.BinaryWriter w, Quaternion Quat)
{
	//	計算誤差でマトリックスから取り出した Quaternion は正規化されていないことが多いので正規化して取り出す。
	Quat.Normalize();
	w.Write(Quat.X);
	w.Write(Quat.Y);
	w.Write(Quat.Z);
	w.Write(Quat.W);
}
		/// <summary>
		/// 12 bytes in X, Y, Z order.
		/// </summary>
		public static void WriteVector3(System.IO.BinaryWriter w, Vector3 Vct)
{
	w.Write(Vct.X);
	w.Write(Vct.Y);
	w.Write(Vct.Z);
}


		//--------------------------------------------------------
		// Matrix Lib
		//--------------------------------------------------------
		//	RotateTranslation
		public static Matrix RotateTranslation(Matrix mtxRotate, Vector3 vctTranslation)
{
	// Adds to any translation already in the matrix instead of replacing it. Matrix is a struct,
	// so the caller's value is unchanged.
	mtxRotate.M41=mtxRotate.M41+vctTranslation.X;
	mtxRotate.M42=mtxRotate.M42+vctTranslation.Y;
	mtxRotate.M43=mtxRotate.M43+vctTranslation.Z;
	return	mtxRotate				;	//	パラメータを上書きしているが構わないとする。
}


		//	新規作成時のプログラムひな形
		public static string newOwlProgram = "sub main\r\n    machine\r\n    state default\r\n    {\r\n    }\r\n    loopmachine\r\nend\r\n";


		//--------------------------------------------------------
		// Sphere Math
		//--------------------------------------------------------
		public static class sphereMath
		{
			const		int			conIcosaFace	=20				;	// 二十面体の規模			
			const		float		conSin60		=0.866025403784f;//	ルートの３の半分
			const		float		conCos60		=0.5f			;	//	５０％
			public		const		float		conTriX0		=2.886751f		;
			public		const		float		conTriY0		=7.557613f		;
			public		const		float		conTriX1		=8.660254f		;
			static		Vector3[]	vecIcosa		=new Vector3[12];	//	二十面体の各頂点座標
			/// <summary>
			/// Each row is three (row, column) vertex pairs on a 0..4 grid across one face, four
			/// coarse triangles in all. IndexS splits each of them into four, and every IndexS row
			/// lies inside its IndexL row, e.g. row 0 (0,0),(0,1),(1,1) inside (0,0),(0,2),(2,2).
			/// </summary>
			static		int[,]		IndexL			=new int[4,6]{{0,0,0,2,2,2},{0,2,0,4,2,4},{2,2,2,4,4,4},{2,4,2,2,0,2}};
			static		int[,]		IndexS			=new int[16,6]{
{0,0,0,1,1,1},{0,1,0,2,1,2},{1,1,1,2,2,2},{1,2,1,1,0,1},
{0,2,0,3,1,3},{0,3,0,4,1,4},{1,3,1,4,2,4},{1,4,1,3,0,3},
{2,2,2,3,3,3},{2,3,2,4,3,4},{3,3,3,4,4,4},{3,4,3,3,2,3},
{2,4,2,3,1,3},{1,3,1,2,0,2},{2,3,2,2,1,2},{1,2,1,3,2,3}
			};
			//	Δ Catezian to Face Δ
			public static void Initialize()
			{
				//	正二十面体の１２頂点の座標を計算
		 		float	theta		=(float)Math.Asin(Math.Sqrt(2.0)/Math.Sqrt(5.0+Math.Sqrt(5.0)));
				// Must run before any other sphereMath member, since the static tables start as
				// zero vectors and matrices. vecIcosa[0] and [6] are the poles. [1]..[5] form a
				// ring spaced 2π/5 about Y, and [7]..[11] form the mirrored ring from the other
				// pole.
				vecIcosa[ 0]		=new Vector3(0.0f,1.0f,0.0f)					;
				vecIcosa[ 1]		=Vector3.TransformCoordinate(vecIcosa[0], Matrix.RotationX(theta*2))	;
				for(int Index=1; Index<5; Index++){
					vecIcosa[1+Index]=Vector3.TransformCoordinate(vecIcosa[1], Matrix.RotationY((float)(Math.PI*Index/2.5)));
				}
				vecIcosa[ 6]		=new Vector3(0.0f,-1.0f,0.0f)					;
				vecIcosa[ 7]		=Vector3.TransformCoordinate(vecIcosa[6], Matrix.RotationX(theta*2))	;
				for(int Index=1; Index<5; Index++)
				{
					vecIcosa[7+Index] 	= Vector3.TransformCoordinate(vecIcosa[7], Matrix.RotationY((float)(Math.PI*Index/2.5)))	;
				}
				//	０番目の軸
				//	０番目の射影軸方向
				Vector3	Axis0			=new Vector3(0.0f,1.0f,0.0f)					;
				//	Y 軸まわりに 180 度回転する行列
				Matrix	MtxConvLhRh =Matrix.Identity										;
						// Negating M11 and M33 is a half turn about Y, sending x to -x and z to
						// -z.
						MtxConvLhRh.M11 =-1.0f												;
						MtxConvLhRh.M33 =-1.0f												;
				//	０番目の軸座標変換行列
				Vector3	D0			=vecIcosa[1]+vecIcosa[9]+vecIcosa[10]				;
						D0.Normalize()														;
						// Zeroing X leaves the tilt in the YZ plane, so RotationX alone can apply
						// it.
						D0.X		=0							  							;
				float	Phi			=(float)Math.Acos(Vector3.Dot(Axis0, D0))				;
				mtxIcosa[ 5]		=Matrix.RotationX(Phi)									;
				for(int Index=1; Index<5; Index++){
					// Face slots follow axis + 4*k. For k=4, slot 5+16=21 is past the 20 slots, so
					// it wraps to slot 1; likewise 4+16=20 wraps to slot 0 below.
					if(Index==4)	mtxIcosa[ 1]=Matrix.RotationX(Phi)*Matrix.RotationY((float)(-Math.PI*Index/2.5))	;
					else			mtxIcosa[5+Index*4]=Matrix.RotationX(Phi)*Matrix.RotationY((float)(-Math.PI*Index/2.5))	;
				}
				//	1番目の軸座標変換行列
				Vector3	D1			=vecIcosa[6]+vecIcosa[9]+vecIcosa[10]				;
						D1.Normalize()														;
						D1.X		=0							  							;
						Phi			=(float)Math.Acos(Vector3.Dot(Axis0, D1))				;
				mtxIcosa[ 4]		=MtxConvLhRh*Matrix.RotationX(Phi)						;
				for(int Index=1; Index<5; Index++){
					if(Index==4)	mtxIcosa[ 0]=MtxConvLhRh*Matrix.RotationX(Phi)*Matrix.RotationY((float)(-Math.PI*Index/2.5))	;
					else			mtxIcosa[4+Index*4]=MtxConvLhRh*Matrix.RotationX(Phi)*Matrix.RotationY((float)(-Math.PI*Index/2.5))	;
				}
				//	2番目の軸座標変換行列
				Vector3	D2			=vecIcosa[1]+vecIcosa[10]+vecIcosa[2]					;
						D2.Normalize();
						Phi			=(float)Math.Acos(Vector3.Dot(Axis0, D2))				;
				for(int Index=0; Index<5; Index++){
					// With Index 0 the angle is -π*(-1)/5 = +π/5, half a step from the faces set
					// above.
					mtxIcosa[2+Index*4]=MtxConvLhRh*Matrix.RotationX(Phi)*Matrix.RotationY((float)(-Math.PI*(2*Index-1)/5.0))	;
				}
				//	3番目の軸座標変換行列
				Vector3	D3			=vecIcosa[0]+vecIcosa[1]+vecIcosa[2]					;
						D3.Normalize();
						Phi			=(float)Math.Acos(Vector3.Dot(Axis0, D3))				;
				for(int Index=0; Index<5; Index++){
					mtxIcosa[3+Index*4]=Matrix.RotationX(Phi)*Matrix.RotationY((float)(-Math.PI*(2*Index-1)/5.0))	;
				}
				// PlanetToMapLocation uses these inverses to bring a direction into a face's
				// frame. This loop must follow every mtxIcosa assignment.
				for(int Index=0; Index<conIcosaFace; Index++){
					mtxIcosaInv[Index]	=Matrix.Invert(mtxIcosa[Index])							;
				}

				//	正二十面体の基盤計算
				theta			=(float)(Math.Asin(2.0/(Math.Sqrt(3)+Math.Sqrt(15)))*2.0)			;
				// Rows and columns 1..5 of mSwelling are the face grid; these three are its
				// corners, normalized onto the unit sphere.
				mSwelling[1,1]=new Vector3(-5.0f,conTriY0,  conTriX0)										; mSwelling[1,1].Normalize();
				mSwelling[1,5]=new Vector3( 0.0f,conTriY0, -5.7735023f)										; mSwelling[1,5].Normalize();
				mSwelling[5,5]=new Vector3( 5.0f,conTriY0,  conTriX0)										; mSwelling[5,5].Normalize();
				// Two unit vectors added and normalized give the midpoint of the arc between them.
				// Edges are halved, then halved again, so each line reads entries set on earlier
				// lines and the order must be kept.
				mSwelling[1,3]=mSwelling[1,1]+mSwelling[1,5]					; mSwelling[1,3].Normalize();
				mSwelling[3,5]=mSwelling[1,5]+mSwelling[5,5]					; mSwelling[3,5].Normalize();
				mSwelling[3,3]=mSwelling[1,1]+mSwelling[5,5]					; mSwelling[3,3].Normalize();
				mSwelling[1,2]=mSwelling[1,1]+mSwelling[1,3]					; mSwelling[1,2].Normalize();
				mSwelling[2,3]=mSwelling[1,3]+mSwelling[3,3]					; mSwelling[2,3].Normalize();
				mSwelling[2,2]=mSwelling[1,1]+mSwelling[3,3]					; mSwelling[2,2].Normalize();
				mSwelling[1,4]=mSwelling[1,3]+mSwelling[1,5]					; mSwelling[1,4].Normalize();
				mSwelling[2,5]=mSwelling[1,5]+mSwelling[3,5]					; mSwelling[2,5].Normalize();
				mSwelling[2,4]=mSwelling[1,3]+mSwelling[3,5]					; mSwelling[2,4].Normalize();
				mSwelling[3,4]=mSwelling[3,3]+mSwelling[3,5]					; mSwelling[3,4].Normalize();
				mSwelling[4,5]=mSwelling[3,5]+mSwelling[5,5]					; mSwelling[4,5].Normalize();
				mSwelling[4,4]=mSwelling[3,3]+mSwelling[5,5]					; mSwelling[4,4].Normalize();


				// Border entries in row or column 0 or 6 are interior points rotated into the
				// neighbouring faces, so Swelling can read index 6 at the face edge. They read
				// interior entries, so they must come after the midpoints.
				Matrix	RotRSwell=MtxConvLhRh*Matrix.RotationAxis(mSwelling[1,1]-mSwelling[5,5] ,-theta)			;
				mSwelling[2,1]	=Vector3.TransformCoordinate(mSwelling[4,5] , RotRSwell)						;
				mSwelling[3,2]	=Vector3.TransformCoordinate(mSwelling[3,4] , RotRSwell)						;
				mSwelling[4,3]	=Vector3.TransformCoordinate(mSwelling[2,3] , RotRSwell)						;
				mSwelling[5,4]	=Vector3.TransformCoordinate(mSwelling[1,2] , RotRSwell)						;
				Matrix	RotLSwell=MtxConvLhRh*Matrix.RotationAxis(mSwelling[1,1]-mSwelling[1,5] , theta)				;
				mSwelling[0,1]	=Vector3.TransformCoordinate(mSwelling[2,5] , RotLSwell)						;
				mSwelling[0,2]	=Vector3.TransformCoordinate(mSwelling[2,4] , RotLSwell)						;
				mSwelling[0,3]	=Vector3.TransformCoordinate(mSwelling[2,3] , RotLSwell)						;
				mSwelling[0,4]	=Vector3.TransformCoordinate(mSwelling[2,2] , RotLSwell)						;
				Matrix	RotDSwell=MtxConvLhRh*Matrix.RotationAxis(mSwelling[1,5]-mSwelling[5,5] , theta)				;	//正面→下面に回転
				mSwelling[2,6]	=Vector3.TransformCoordinate(mSwelling[4,4] , RotDSwell)						;
				mSwelling[3,6]	=Vector3.TransformCoordinate(mSwelling[3,4] , RotDSwell)						;
				mSwelling[4,6]	=Vector3.TransformCoordinate(mSwelling[2,4] , RotDSwell)						;
				mSwelling[5,6]	=Vector3.TransformCoordinate(mSwelling[1,4] , RotDSwell)						;
				Matrix	RotPSwell=Matrix.RotationAxis(mSwelling[1,1] , (float)(-Math.PI*0.8) )		;
				mSwelling[0,0]	=Vector3.TransformCoordinate(mSwelling[2,2] , RotPSwell)						;
				mSwelling[1,0]	=Vector3.TransformCoordinate(mSwelling[2,2] , RotPSwell)						;
				Matrix	RotNSwell=Matrix.RotationAxis(mSwelling[5,5] , (float)(-Math.PI*0.8) )		;
				mSwelling[6,6]	=Vector3.TransformCoordinate(mSwelling[4,5] , RotNSwell)						;
				mSwelling[6,5]	=Vector3.TransformCoordinate(mSwelling[4,5] , RotNSwell)						;
				Matrix	RotLSwell1=Matrix.RotationAxis(mSwelling[1,5] , (float)(-Math.PI*0.8) )		;
				mSwelling[0,5]	=Vector3.TransformCoordinate(mSwelling[1,4] , RotLSwell1)						;
				mSwelling[1,6]	=Vector3.TransformCoordinate(mSwelling[1,4] , RotLSwell1)						;
			}
			//	Δ Cartesian to Map
			public static Location PlanetToMapLocation(Vector3 vecPlanet, float PlanetRadius)
			{	//　地球表面を経緯度ならぬ面緯度の座標でさし示す
				//　x,yの順に 0.0 から 1.0
				Vector3		vecDir						;	//	光の向き
				Location	locCart	=default(Location);
				// Gives face pair No 0..9, x and y in 0..1, and Z as the height above
				// PlanetRadius. Each No is returned by two icosahedron triangles, one as is and
				// one as 1-x, 1-y, so the 20 triangles map onto 10 pairs. Z is recomputed on every
				// pass, so after a nudge it comes from the shifted vector.
				while(true){
					//	射影軸で光の向きを変換
					vecDir				=Vector3.Normalize(vecPlanet)						;
					//	中心からの距離を求める
					locCart.Z			=vecPlanet.Length()-PlanetRadius				;

					float	x			=0.0f;	//	Ｘ座標値
					float	y			=0.0f;	//	Ｙ座標値
					// The band tests only decide which triangles are tried. A direction can pass
					// several bands, and the first triangle that accepts it wins, so the order of
					// these blocks settles points on shared edges.
					if(
						vecDir.Y >= vecIcosa[1].Y 
					){
						if(IntersectTriangle(vecDir, vecIcosa[0], vecIcosa[1], vecIcosa[2])){
							//  上五角形従属地図座標を求める
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[3]), ref x, ref y)	;
							locCart.No	=  1	;
							// This triangle shares No 1 with the one using mtxIcosaInv[2], which
							// is returned unflipped.
							locCart.X	=  1.0f-x	;
							locCart.Y	=1.0f-y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[0], vecIcosa[2], vecIcosa[3])){
							//  上五角形従属地図座標を求める
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[19]), ref x, ref y)	;
							locCart.No	=  9	;
							locCart.X	=  1.0f-x	;
							locCart.Y	=1.0f-y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[0], vecIcosa[3], vecIcosa[4])){
							//  上五角形従属地図座標を求める
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[15]), ref x, ref y)	;
							locCart.No	=  7	;
							locCart.X	=1.0f-x	;
							locCart.Y	=1.0f-y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[0], vecIcosa[4], vecIcosa[5])){
							//  上五角形従属地図座標を求める
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[11]), ref x, ref y)	;
							locCart.No	=  5	;
							locCart.X	=1.0f-x	;
							locCart.Y	=1.0f-y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[0], vecIcosa[5], vecIcosa[1])){
							//  上五角形従属地図座標を求める
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[7]), ref x, ref y)	;
							locCart.No	=  3	;
							locCart.X	=1.0f-x	;
							locCart.Y	=1.0f-y	;
							return locCart		;
						}
					}
					if(vecDir.Y <= vecIcosa[7].Y)
					{
						if(IntersectTriangle(vecDir, vecIcosa[6], vecIcosa[8], vecIcosa[7])){
							//  下五角形従属地図座標を求める
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[12]), ref x, ref y)	;
							locCart.No	=  6	;
							locCart.X	=x	;
							locCart.Y	=y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[6], vecIcosa[9], vecIcosa[8])){
							//  下五角形従属地図座標を求める
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[8]), ref x, ref y)	;
							locCart.No	=  4	;
							locCart.X	=x	;
							locCart.Y	=y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[6], vecIcosa[10], vecIcosa[9])){
							//  下五角形従属地図座標を求める
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[4]), ref x, ref y)	;
							locCart.No	=  2	;
							locCart.X	=x	;
							locCart.Y	=y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[6], vecIcosa[11], vecIcosa[10])){
							//  下五角形従属地図座標を求める
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[0]), ref x, ref y)	;
							locCart.No	= 0	;
							locCart.X	=x	;
							locCart.Y	=y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[6], vecIcosa[7], vecIcosa[11])){
							//  下五角形従属地図座標を求める
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[16]), ref x, ref y)	;
							locCart.No	= 8	;
							locCart.X	=x	;
							locCart.Y	=y	;
							return locCart		;
						}
					}
					if(vecDir.Z >= vecIcosa[5].Z)
					{	//　表面の要素
						if(IntersectTriangle(vecDir, vecIcosa[1], vecIcosa[5], vecIcosa[9])){
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[ 6]), ref x, ref y)	;
							locCart.No	=  3	;
							locCart.X	=x	;
							locCart.Y	=y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[1], vecIcosa[9], vecIcosa[10])){
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[ 5]), ref x, ref y)	;
							locCart.No	=  2	;
							locCart.X	=1.0f-x;
							locCart.Y	=1.0f-y;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[1], vecIcosa[10], vecIcosa[2])){
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[ 2]), ref x, ref y)	;
							locCart.No	=  1	;
							locCart.X	=x	;
							locCart.Y	=y	;
							return locCart		;
						}
					}
					if(vecDir.Z <= vecIcosa[8].Z)
					{	//　裏面要素
						if(IntersectTriangle(vecDir, vecIcosa[7], vecIcosa[3], vecIcosa[11])){
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[17]), ref x, ref y)	;
							locCart.No	=  8	;
							locCart.X	=1.0f-x	;
							locCart.Y	=1.0f-y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[7], vecIcosa[4], vecIcosa[3])){
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[14]), ref x, ref y)	;
							locCart.No	=  7	;
							locCart.X	=x	;
							locCart.Y	=y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[7], vecIcosa[8], vecIcosa[4])){
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[13]), ref x, ref y)	;
							locCart.No	=  6	;
							locCart.X	=1.0f-x	;
							locCart.Y	=1.0f-y	;
							return locCart		;
						}
					}
					if(vecDir.X >= vecIcosa[10].X)
					{
						if(IntersectTriangle(vecDir, vecIcosa[2], vecIcosa[10], vecIcosa[11])){
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[ 1]), ref x, ref y)	;
							locCart.No	=  0	;
							locCart.X	=1.0f-x	;
							locCart.Y	=1.0f-y	;
							return locCart		;
						}else 
						if(IntersectTriangle(vecDir, vecIcosa[2], vecIcosa[11], vecIcosa[3])){
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[18]), ref x, ref y)	;
							locCart.No	=  9	;
							locCart.X	=x	;
							locCart.Y	=y	;
							return locCart		;
						}
					}
					if(vecDir.X <= vecIcosa[4].X)
					{
						if(IntersectTriangle(vecDir, vecIcosa[5], vecIcosa[4], vecIcosa[8])){
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[10]), ref x, ref y)	;
							locCart.No	=  5	;
							locCart.X	=x	;
							locCart.Y	=y	;
							return locCart		;
						}else	if(IntersectTriangle(vecDir, vecIcosa[5], vecIcosa[8], vecIcosa[9])){
							IntersectSwelling(Vector3.TransformNormal(vecDir, mtxIcosaInv[ 9]), ref x, ref y)	;
							locCart.No	=  4	;
							locCart.X	=1.0f-x	;
							locCart.Y	=1.0f-y	;
							return locCart		;
						}
					}
					//	どの面にも該当しない座標が指定された
					System.Console.WriteLine("PlanetToMapLocation Error")	;
					//	計算誤差を含んだとき、そうでないとき。
					//	わずかな誤差は1.0E-37と，有効数字7桁に満たないので長さの1.0E-5倍ほど値を動かしてやる
					float	nudge		=1.0E-5f*vecPlanet.Length()		;
					if(vecPlanet.X < 0.0f){
						vecPlanet.X=vecPlanet.X+nudge					;
					}else{
						vecPlanet.X=vecPlanet.X-nudge					;
					}
					if(vecPlanet.Y < 0.0f){
						vecPlanet.Y=vecPlanet.Y+nudge					;
					}else{
						vecPlanet.Y=vecPlanet.Y-nudge					;
					}
					if(vecPlanet.Z < 0.0f){
						vecPlanet.Z=vecPlanet.Z+nudge					;
					}else{
						vecPlanet.Z=vecPlanet.Z-nudge					;
					}
					vecDir=Vector3.Normalize(vecPlanet)				;
				}
			}

			//	Δ 面の中を丸める Δ
			static void IntersectSwelling(Vector3 dir, ref float x, ref float y)
			{
				IntersectInformation 	Result				;
				//	空の四角面座標と光線の交差計算
				Vector3		nilPoint	=new Vector3(0.0f,0.0f,0.0f)	;
				while(true){
					// Each retry shrinks X and Z by a relative 5e-7. A direction lying exactly on
					// a shared edge, where every test can fail from rounding, is pushed into one
					// triangle. The loop only exits on a hit, so dir must point into the face the
					// caller chose.
					dir.X=dir.X*(1.0f-5.0e-7f)			;
					dir.Z=dir.Z*(1.0f-5.0e-7f)			;

					int			ViewQuadIndex		;	//	表示四角形の順番

					//	交差を求める
					for(int QuadIndex=0; QuadIndex<4; QuadIndex++){
						// The +1 skips row and column 0 of mSwelling, which hold points of the
						// neighbouring faces. The pairs are passed as 0/1, 4/5, 2/3 so their
						// winding suits IntersectTriangle.
						if(IntersectTriangle(dir,		//	光の向き
mSwelling[ IndexL[QuadIndex,0]+1, IndexL[QuadIndex,1]+1],
mSwelling[ IndexL[QuadIndex,4]+1, IndexL[QuadIndex,5]+1],
mSwelling[ IndexL[QuadIndex,2]+1, IndexL[QuadIndex,3]+1]
						)){
							//	表示四角形の位置を ViewQuadIndexに憶える
							ViewQuadIndex=QuadIndex					;

							for (int TriCount=0 ;TriCount<4 ;TriCount++){ //４角形の４つの四角形の選択を行う
								int		TriXCount	;	//	４角形の部分四角形カウンタＸ
								// The small triangles of coarse triangle q are IndexS rows q*4 ..
								// q*4+3, 16 rows for the whole face.
								TriXCount	=ViewQuadIndex * 4 + TriCount ;//　(4x4面=16)
								//	光線と三角形が交わる交点の座標計算
								if(Geometry.IntersectTri(
									mSwelling[ IndexS[TriXCount,0]+1, IndexS[TriXCount,1]+1 ],
									mSwelling[ IndexS[TriXCount,2]+1, IndexS[TriXCount,3]+1 ],
									mSwelling[ IndexS[TriXCount,4]+1, IndexS[TriXCount,5]+1 ],
									nilPoint, dir, out Result)){

									//　４角形中の四角形に光線が交差したとき
									if( ViewQuadIndex==3 && TriCount != 3 ){
										// In quads 0..2, small triangles 0..2 add the barycentric
										// U and V and triangle 3 subtracts them. In quad 3 it is
										// the other way round, since those triangles point the
										// opposite way. One grid step is a quarter of the face,
										// hence /4.
										x =( IndexS[ TriXCount , 0 ]-Result.V)/ 4.0f						;
										y =x + (IndexS[ TriXCount , 1 ]-IndexS[ TriXCount,0 ]-Result.U) / 4.0f	;
										return								;
									}else 
									if( ViewQuadIndex==3 && TriCount != 0 ){
										x =( IndexS[ TriXCount , 0 ]+Result.V)/ 4.0f						;
										y =x + (IndexS[ TriXCount , 1 ]-IndexS[ TriXCount,0 ]+Result.U) / 4.0f	;
										return								;
									}else 
									if( ViewQuadIndex!=3 && TriCount != 3 ){
										// Example: IndexS row 0 {0,0,0,1,1,1} with U=0.2, V=0.3
										// gives x=(0+0.3)/4=0.075 and y=0.075+(0-0+0.2)/4=0.125.
										x =( IndexS[ TriXCount , 0 ]+Result.V)/ 4.0f						;
										y =x + (IndexS[ TriXCount , 1 ]-IndexS[ TriXCount,0 ]+Result.U) / 4.0f	;
										return								;
									}else 
									if( ViewQuadIndex!=3 && TriCount != 0 ){
										x =( IndexS[ TriXCount , 0 ]-Result.V)/ 4.0f						;
										y =x + (IndexS[ TriXCount , 1 ]-IndexS[ TriXCount,0 ]-Result.U) / 4.0f	;
										return								;
									}
								}
							}
						}
					}
					// No small triangle took dir; the loop shrinks it again and retries.
					System.Console.WriteLine("IntersectSwelling Error")	;
				}
			}
			//　三角形交点関数
			static bool IntersectTriangle(Vector3 dir, Vector3 v0, Vector3 v1, Vector3 v2)
			{
				float		w	,v	;
				Vector3		e1	,e2	,p,	t	;
				e2=	v1	-	v0											;
				e1=	v2	-	v0											;
				p=	Vector3.Cross(dir, e1)								;
				float			det  =	-Vector3.Dot(e2, p)					;
				v	=	Vector3.Dot(v0, p)									;
				// Tests whether the line from the origin along dir passes through triangle v0, v1,
				// v2. It compares the unscaled barycentric weights v and w against det, so it
				// needs no division and makes no distance check. When det is negative, v > det
				// holds for every v >= 0, so only one vertex winding is accepted, and for that
				// winding only dir, not -dir. Callers must pass the vertices in the matching
				// order.
				if (v < 0 || v > det) return	false						;
				t	=	Vector3.Cross(v0, e2)								;
				w	=	Vector3.Dot(dir, t)									;
				if (w < 0 || v + w >  det) return 	false					;

				//	仕上げ
				return true	;
			}
			//　球状マッピング座標変換関数
			public static Vector3 Swelling(float x, float y)
			{
				// Inverse of IntersectSwelling. x and y in 0..1 become grid coordinates 1..5, with
				// +1 skipping the border row and column. Example: x=0.3 becomes 2.2, cell 2,
				// fraction 0.2.
				x=x*4.0f+1.0f	;	//	ポリゴン面分割用に４倍する
				y=y*4.0f+1.0f	;	//	面中心成分も考慮し1で辻褄合わせ
				int		Cls			;	//	行目
				int		Rws			;	//	列目
				Cls=(int)x		;
				Rws=(int)y		;
				// Clamping to 5 keeps Cls+1 at most 6, the last index of mSwelling; x=1.0 becomes
				// cell 5 with fraction 0.
				if(Cls > 5){
					Cls=5		;	//　面を超えた場合は５に等しくなる
				}
				if(Rws > 5){
					Rws=5		;		//　面を超えた場合は５に等しくなる
				}
				x=x-Cls ;								//　計算結果の位相を調整
				y=y-Rws ;								//　計算結果の位相を調整

				Vector3		Swell1		;						//　一次補完ベクトル
				Vector3		Swell2		;						//　一次補完ベクトル
				Vector3		Swell3		;						//　一次補完ベクトル
				Vector3		Swell4		;						//　一次補完ベクトル
				Vector3		VecResult	;						//　二次補完結果ベクトル		
				// The cell is split along its diagonal. y <= x uses corners (Cls,Rws), (Cls+1,Rws)
				// and (Cls+1,Rws+1).
				if(y <= x){
					Swell1		=mSwelling[Cls   , Rws   ];//　一次補完ベクトル
					Swell3		=mSwelling[Cls+1 , Rws   ];//　一次補完ベクトル
					Swell4		=mSwelling[Cls+1 , Rws+1 ];//　一次補完ベクトル

					// At x=0 the point is the corner itself. Dividing would give NaN or infinity,
					// so the edge lerp is skipped.
					if(x!=0.0f){
						y			/=x									;	//　yの位相を計算結果に効かせる
						Swell3		=Vector3.Lerp(Swell3, Swell4	, y);	//　各頂点ベクトルの線形補完
					}
					VecResult	=Vector3.Lerp(Swell1,Swell3,x);	//　各頂点ベクトルの線形補完
				}else{
					Swell4		=mSwelling[Cls+1 , Rws+1 ];//　一次補完ベクトル
					Swell1		=mSwelling[Cls   , Rws   ];//　一次補完ベクトル
					Swell2		=mSwelling[Cls   , Rws+1 ];//　一次補完ベクトル

					// Mirrors the point so the other triangle uses the same formula, measured from
					// corner (Cls+1, Rws+1).
					x			=1.0f-x								;	//  shift x=y=1 to x=y=0
					y			=1.0f-y								;	
					if(x!=0.0f){
						y			/=x									;	//　yの位相を計算結果に効かせる
						Swell2		=Vector3.Lerp(Swell2, Swell1 , y);	//　各頂点ベクトルの線形補完
					}
					VecResult	=Vector3.Lerp(Swell4,Swell2,x);	//　各頂点ベクトルの線形補完
				}

				// Lerped unit vectors are shorter than 1 between corners, so the result is put
				// back on the unit sphere.
				return Vector3.Normalize(VecResult) ;	//　戻り値
			}

			public 	static Matrix[] mtxIcosa=new Matrix[conIcosaFace];	// すべての有効面の座標変換行列
			public	static Matrix[] mtxIcosaInv=new Matrix[conIcosaFace];	// すべての有効面の座標変換行列の逆行列
			/// <summary>
			/// Filled only by Initialize. Rows and columns 1..5 are one face; 0 and 6 hold points
			/// from neighbouring faces.
			/// </summary>
			internal static Vector3[,]	mSwelling=new Vector3[7,7];
			internal	static	Matrix	MapPositionMatrix(Vector3 plaPosition)
			{
				// Rows are right, the normalized position, and the recomputed up. plaPosition must
				// be nonzero and off the Y axis, or the cross with (0,1,0) is zero and rt becomes
				// NaN.
				Matrix	ret=Matrix.Identity								;	//戻り値
				Vector3	vecUp=new Vector3(0.0f, 1.0f, 0.0f)				;	//垂直座標
				Vector3	f=Vector3.Normalize(plaPosition)				;	//Y座標
				Vector3	rt=Vector3.Normalize(Vector3.Cross(f, vecUp))	;	//X座標
				vecUp=Vector3.Normalize(Vector3.Cross(rt, f))			;	//Z座標
				ret.M11 =rt.X											;		//X
				ret.M12 =rt.Y											;
				ret.M13 =rt.Z											;
				ret.M21 =f.X											;		// Y
				ret.M22 =f.Y											;
				ret.M23 =f.Z											;
				ret.M31 =vecUp.X										;		// Z
				ret.M32 =vecUp.Y										;
				ret.M33 =vecUp.Z										;
				return ret												;	//戻り値
			}

		}

		public class PrimMaterial
		{
			public  bool 			TexUse		;	// テクスチャを貼り付けるか否か
			public	Lib.TextureParameter	Tex	;	// テクスチャ

			public	Color 			Diffuse		;
			public	float 			Ambient		;	// 反射する環境光の比率(0.0～1.0)
			public	float 			Transparency;	// 透明度
			public	Color 			Specular	;
			public	float 			Shininess	;
			public	Color 			Emissive	;
		}

		// parts data (spot)
		public struct PartsPoint
		{
			public int 		Index		;	//	１から始まるパーツの順番
			public int 		FoodChain	;	//	食物連鎖
			public Vector3 	Position	;	//	質点位置
			public Vector3 	Direction	;	//　質点方向
		}

		public enum	Perspective{XYZ, XZY};

		// building put way
		public enum TextureMode{Normal, Wide, WideH, Angle};

		public struct	TextureParameter
		{
			public	int 			Suffix;		// テクスチャ名後方付加文字(99までの数字)
			public	TextureWay		Way;		// 表示ジオメトリ
			public	TextureMode		Mode;		// UVパターン形状 , BuildingのUVパターン形状
			public	bool			Back;		// テクスチャを裏返つ使うか否か
			public	bool			Alpha;		// アルファブレンディング使用有無
			public	bool			Bump;		// バンプマッピング使用有無
			public	System.Drawing.RectangleF UVPart;	// テクスチャ矩形部分指定
			public	System.Drawing.RectangleF UVBack;	// テクスチャ矩形部分指定
			public	float 			XScale;
			public	float 			Angle;
			public	int 			Margin;			// shift front/side texture
		}

		// xy texture
		public enum TextureWay{Side, Up, Front};

		public enum ladyCmd
		{
			/// <summary>
			/// Values follow declaration order from 0, so inserting or removing an entry shifts
			/// every later value; renaming a DUMMY entry does not.
			/// </summary>
			COMMAND_NOT_FOUND=-1	, 
			RUN, SETT, SHOW, FORR, REPEAT, WHILEE, DOWHILE, IF_THEN, ELSEIF_THEN, ELSEE, SELECTT, 
			CASEE, RANDOMIZE, DUMMY00, DUMMY01, DUMMY02, DUMMY03, DUMMY04, 
			POSITION, AXIS, SCALE, ROTATE, FORCE, WIND, SEPARATOR, FLEXOR, FORWARD, LINE, STUMP, SETVECTOR, 
			TAPE, BUD, BACK, RIGHTWARD, LEFTWARD, UPWARD, DOWNWARD, TOWARD, RIGHT,  
			LEFT, UP, DOWN, RIGHTBANK, LEFTBANK, LRIGHT, LLEFT, LUP, LDOWN, LRIGHTBANK, 
			LLEFTBANK, TILT, CRAWL, PEN_UP, PEN_DOWN, SHOW_CURSOR, HIDE_CURSOR, 
			SHOW_PROGRESS, HIDE_PROGRESS,IN_SIZE, OUT_SIZE, CLEAR_SCREEN, HOME, PUSH_POS, POP_POS, 
			SET_PEN_COLOR, SET_BACK_COLOR, SET_LIGHT, BREAK, PAUSE, LEVEL, MODEL, MORPH, GROUP, PART,
			MATERIAL, UV, TIMER, FOLD, FOLDSET, NECTAR, LSTRAIGHT, SENDMESSAGE, 
			DUMMY05, DUMMY06, DUMMY07, DUMMY08, DUMMY09, 
			PRUNE, BENDRIGHT, BENDLEFT, BENDUP, BENDDOWN, BENDRIGHTBANK, BENDLEFTBANK, 
			BENDUPRIGHT, BENDSUNRIGHT, SPEED, MOVE, UPRIGHT, SUNRIGHT, 
			DUMMY10, DUMMY11, DUMMY12, DUMMY13, DUMMY14, ENDD, HELP, TOPICS, 
			RND, SEED, ARG0, ARG1, ARG2, DATETIMEX, DATETIMEY, DATETIMEZ,
			DUMMY20, DUMMY21, DUMMY22, DUMMY23, DUMMY24, 
			CURX, CURY, CURZ, ROTX, ROTY, ROTZ, SCAX, SCAY, SCAZ, 
			BENDY, TEXTHETA, 
			DUMMY25, DUMMY26, DUMMY27, DUMMY28, DUMMY29, 
			SUNX, SUNY, SUNZ, SUNDIAL, TEMPERATURE, RAIN, SNOW, 
			LATITUDE, HEIGHT, DEPTH, WHERE, DUMMY30, DUMMY31, DUMMY32, DUMMY33, DUMMY34, 
			STEPTIME, POSX, POSY, POSZ, WINDX, WINDY, WINDZ, WINDP, STAA, STAB, BENDROTX, BENDROTY, BENDROTZ,
			STRETCH, MORPHTIME, FOODCHAIN, APART, SPEEDX, SPEEDY, SPEEDZ, 
			DUMMY40, DUMMY41, DUMMY42, DUMMY43, DUMMY44, 
			SIN, COS, ASIN, ACOS, TAN, ATAN, ATAN2, SQRT, INT, CINTT, ABSS, LERPP, FOLDXY, 
			DUMMY50, DUMMY51, DUMMY52, DUMMY53, DUMMY54, 
			SYSTEM_NO, SUB_NO, FUNCTION_NO, VAL_NO, GEN_NO, VALSQ_NO, GENSQ_NO, NUM_VAL, 
			DUMMY60, DUMMY61, DUMMY62, DUMMY63, DUMMY64, 
			NEGA, NOTT, POW, MAL, DIV, PLUS, MINUS, GREAT, LOWER, GREATTHAN, LOWERTHAN, 
			EQUAL, NOTEQUAL, ANDD, ORR, MODD, 
			DUMMY70, DUMMY71,DUMMY72, DUMMY73, DUMMY74, 
			SUB_GENERAL, SUB_ROUTINE, 
			SUB_SEPARATOR, SUB_FLEXOR, FUN_INT, FUN_FLOAT, 
			DUMMY80, DUMMY81, DUMMY82, DUMMY83, DUMMY84, 
			VAR_INT, VAR_FLOAT, VAR_INTSQ, VAR_FLOATSQ, VAR_INT_INIT, VAR_FLOAT_INIT, VAR_INTSQ_INIT, VAR_FLOATSQ_INIT,
			GEN_INT, GEN_FLOAT, GEN_INTSQ, GEN_FLOATSQ
		};

		///<summary>
		///OwlCmd Planet で使用されている物体生命体のブレインコマンドを列挙します
		///</summary>	
		public enum owlCmd
		{
			/// <summary>
			/// Values follow declaration order from 0. Renaming a DUMMY entry keeps every later
			/// value, while inserting or removing an entry shifts them all.
			/// </summary>
			COMMAND_NOT_FOUND=-1,

			//=================================
			// Control Statement
			//=================================
			SHOW,				//			1– LOOP–END
			FORRX,				//			〃
			FORR_CHECK,			//			〃
			FOREACHMODEL,		//			〃
			FOREACHMODEL_CHECK,	//			〃
			FOREACHLIFE,		//			〃
			FOREACHLIFE_CHECK,	//			〃
			FOREACHPARTS,		//			〃
			FOREACHPARTS_CHECK,	//			〃
			FOREACHRANGE,		//			〃
			FOREACHRANGE_CHECK,	//			〃
			REPEAT,				//			〃
			REPEAT_CHECK,		//			〃
			WHILEE,
			DOWHILE,
			IF_THEN,			//			(expression) statement [/expression] statement … [ELSE] statement
			ELSEIF_THEN,		//			(expression) statement [/expression] statement … [ELSE] statement
			ELSEE,				//			(expression) statement [/expression] statement … [ELSE] statement
			IF_ENDIF,			//			(expression) statement [/expression] statement … [ELSE] statement
			SELECTT,			//			Select (expression) statement …
			CASEE,				//			Select (expression) statement [case (expression)] statement
			CASE_ELSE,			//			[ELSE] statement
			SELECT_END,			//			[END]
			MACHINE,			//			[state (name)   (fuzzy)   (handler) ....)]...[(hadler)]
			MACHINE_LOOP,		//			[state (name)   (fuzzy)   (handler) ....)]...[(hadler)]
			MACHINE_EXIT,		//			[state (name)   (fuzzy)   (handler) ....)]...[(hadler)]
			STATE,				//			[state (name)   (fuzzy)   (handler) ....)]...[(hadler)]
			FUZZY,				//			[state (name)   (fuzzy)   (handler) ....)]...[(hadler)]
			ENTER,				//			[ENTER] (statement)
			UPDATE,				//			handler
			EXITT,				//			[EXIT]  (statement)
			WAIT,				//			WAIT
			//=================================
			// Life Control
			//=================================
			SETT,				//			SET (var/int) var
			UP,					//			Up
			DOWN,				//			Down
			RIGHT,				//			Right
			LEFT,				//			Left
			RIGHTBANK,			//			Right Bank
			LEFTBANK,			//			Left Bank
			POSTURE,			//			Posture
			RANDOMIZE,			//			Randomize
			SETDESTINATION,		//			Set Destination (type) boy
			SETTARGET,			//			Set Target (Type) boy
			SETTERRITORY,		//			Set Territory (Target) boy
			SETCHARM,			//			Set Charm (Target) boy
			JOINT,				//			Joint (Type) boy
			//=================================
			// Send Message Statement
			//=================================
			SENDMESSAGE,		//			SEND (receiver)
			SENDRELATIVE,		//			Send Relative
			SENDFRIEND,			//			Send Friend
			SENDENEMY,			//			SENDENEMY
			SENDTARGET,			//			Send Target
			SENDFOOD,			//			Send Food
			//=================================
			// 物体生命体の消去を置き換える
			//=================================
			DELETE,				//			DELETE (Mouth)
			//=================================
			// 物体生命体の生成を置き換える
			//=================================
			CREATE,				//			Create
			RUN,				//			Run
			//=================================
			// Animation
			//=================================
			ANIMATION,			//			Animation
			ACTIONCHANGE,
			DUMMY10,
			DUMMY11,
			DUMMY12,
			DUMMY13,
			DUMMY14,
			DUMMY15,
			DUMMY16,
			DUMMY17,
			DUMMY18,
			DUMMY19,
			DUMMY20,
			DUMMY21,
			DUMMY22,
			DUMMY23,
			DUMMY24,
			DUMMY25,
			DUMMY26,
			DUMMY27,
			DUMMY28,
			DUMMY29,
			//=================================
			// Actor Commands
			//=================================
			BREAK,				//			BREAK, Skip,Stop,終了
			TOPICS,				//			Topics, 部分, 要点, 焦点
			ENDD_LOOP,			//			ENDD_LOOP
			ENDD,				//			終わる」。（物体生命体命令終了）
			//=================================
			// Predicate
			//=================================
			NOTHINGG,			//			Nothing
			RND,				//			RND (int/float)
			SYSFUZZY,			//			System Fuzzy
			SYSSTATE,			//			System State
			STEPTIME,			//			Step Time
			LIFECOUNT,			//			LifeCount
			PARTSCOUNT,			//			Partscount
			SEPARATORCOUNT,		//			separatorcount
			//=================================
			// Qualifier
			//=================================
			GETRELATIVE,		//			Get Relative
			GETFRIEND,			//			Get Friend
			GETENEMY,			//			Get Enemy
			GETTARGET,			//			Get Target
			GETFOOD,			//			Get Food
			BIGGEST,			//			Biggest
			SMALLEST,			//			Smallest
			NEAREST,			//			Nearest
			SENDER,				//			Sender
			RECEIVER,			//			Receiver
			MODELVARIABLE,		//			model Variable (variable)
			PLANETVARIABLE,		//			Planet Variable (variable)
			DATETIME,			//			datetime year/month/day/hour/day/min/seconds
			TIMESPEED,			//			Time Speed(relation time scale)
			CAMERAPOSITION,		//			Camera Position
			CAMERALOOKAT,		//			Camera LookAt
			CAMERAYPR,			//			Camera Yaw Pitch Roll
			CAMERASIZE,			//			Camera Size(Zoom)
			CAMERATARGET,		//			Camera Target
			CAMERACHASE,		//			Camera Chase
			DUMMY50,
			DUMMY51,
			DUMMY52,
			DUMMY53,
			DUMMY54,
			DUMMY55,
			DUMMY56,
			DUMMY57,
			DUMMY58,
			DUMMY59,
			//=================================
			// Function
			//=================================
			SIN,				//			Sin
			COS,				//			Cos
			ASIN,				//			ArcSin
			ACOS,				//			ArcCos
			TAN,				//			Tan
			ATAN,				//			ArcTan
			ATAN2,				//			ArcTan2 (x/y)
			SQRT,				//			Sqrt
			INT,				//			Int
			CINTT,				//			CInt
			ABSS,				//			Abs
			LERPP,				//			Lerp
			TRI,
			TRAP,
			CROSS,				//			Cross Vector3
			DOT,				//			Dot Vector
			LENGTH,				//			Length Vector
			NORMALIZE,			//			Normalize Vector
			VECTOR,				//			Vector(x,y,z)
			LIFE,				//			Life (int)
			SCALE,				//			Scale XYZ
			ROTATIONAXIS,		//			ROTATION AXIS
			ISFRIEND,			//			Is Friend
			ISENEMY,			//			Is Enemy
			ISTARGET,			//			Is Target
			ISFOOD,				//			Is Food
			PORTSEARCH,			//			Port Search
			DUMMY60,
			DUMMY61,
			DUMMY62,
			DUMMY63,
			DUMMY64,
			DUMMY65,
			DUMMY66,
			DUMMY67,
			DUMMY68,
			DUMMY69,
			//=================================
			// Var Num, Str, Fun
			//=================================
			SYSTEM_NO,			//			system No.
			SUB_NO,				//			Sub No.
			SUB_END,			//			Sub End
			FUNCTION_NO,		//			Function No.
			VAL_NO,				//			Val No. (Int32)
			GEN_NO,				//			Gen No.
			VALSQ_NO,			//			ValSq No.(Int32 Sq)
			GENSQ_NO,			//			GenSq No.
			NUM_VAL,			//			Num Value
			STR_VAL,			//			String Value
			DUMMY70,
			DUMMY71,
			DUMMY72,
			DUMMY73,
			DUMMY74,
			DUMMY75,
			DUMMY76,
			DUMMY77,
			DUMMY78,
			DUMMY79,
			//=================================
			// SSOP operator
			//=================================
			NEGA,				//	- nega     負号
			NOTT,				//	! nott      非
			POW,				//	^ pow    べき乗
			MAL,				//	* mal      乗算
			DIV,				//	/ div      除算
			PLUS,				//	+ plus     加算
			MINUS,				//	- minus    減算
			GREAT,				//	> great    より大きい
			LOWER,				//	< lower   より小さい
			GREATTHAN,			//	>= not lower  不小さい
			LOWERTHAN,			//	<= not great  不大きい
			EQUAL,				//	= equal   是等しい
			NOTEQUAL,			//	<> not equal  非等しくない
			ANDD,				//	and andd  かつ
			ORR,				//	or orr    又は
			MODD,				//	mod modd  余算剰余
			ANDF,				//	and andd  かつ
			ORF,				//	or orr    又は
			DUMMY80,
			DUMMY81,
			DUMMY82,
			DUMMY83,
			DUMMY84,
			DUMMY85,
			DUMMY86,
			DUMMY87,
			DUMMY88,
			DUMMY89,
			//=================================
			// Sub Routine
			//=================================
			SUB_GENERAL,		//			Sub General
			SUB_ROUTINE,		//			Sub Routine
			ACTION_ROUTINE,		//			Action Routine
			MSG_ROUTINE,		//			Message Routine
			FUN_INT,			//			Function Int
			FUN_FLOAT,			//			Function Float
			FUN_VECTOR,			//			Function Vector
			FUN_LIFE,			//			Function Life
			DUMMY90,
			DUMMY91,
			DUMMY92,
			DUMMY93,
			DUMMY94,
			DUMMY95,
			DUMMY96,
			DUMMY97,
			DUMMY98,
			DUMMY99,
			//=================================
			// Variable
			//=================================
			VAR_INT,			//			var int
			VAR_INT_INIT,		//			var int init
			VAR_FLOAT,			//			var float
			VAR_FLOAT_INIT,		//			var float init
			VAR_INTSQ,			//			var intsq
			VAR_INTSQ_INIT,		//			var intsq init
			VAR_FLOATSQ,		//			var Floatsq
			VAR_FLOATSQ_INIT,	//			var Floatsq init
			VAR_VECTOR,			//			var vector
			VAR_VECTOR_INIT,	//			var vector init
			VAR_LIFE,			//			var life
			VAR_LIFE_INIT,		//			var life init
			//=================================
			// General
			//=================================
			GEN_INT,			//			int
			GEN_FLOAT,			//			float
			GEN_INTSQ,			//			intsq
			GEN_FLOATSQ,		//			Floatsq
			GEN_VECTOR,			//			vector
			GEN_LIFE,			//			life
		};

		/// <summary>
		/// OwlLifeDot Planet で使用されている物体生命体の Lifeのプロパティ を列挙します
		/// </summary>	
		public enum owlLifeDot
		{
			COMMAND_NOT_FOUND=-1,
			XYZ=0,		
			ARG=1,
			Length=2,
			Flock=3,
			Chain=4,
			Flag=5,
			TerritoryCenter=6,
			CharmLife=7,
			RangeSize=8,
			TargetLife=9,
			DestinationKind=10,
			SpeedControl=11,
			WhereGoing=12,
			Stay=13,
			Sundial=14,
			Arrival=15,
			Position=16,
			Center=17,
			Mouth=18,
			Forward=19,
			Rightward=20,
			Upward=21,
			West=22,
			North=23,
			Up=24,
			Sun=25,
			Destination=26,
			Speed=27,
			Rotate=28,
			RotateSpeed=29,
			HeightDepth=30,
			Height=31,
			RockFlower=32,
			Normal=33,
			Stream=34,
			Weather=35,
			SurfaceColor=36,
			StoneColor=37,
			Stuff=38,
			Topping=39,
			Separate=40,
			Align=41,
			Cohesion=42,
			Avoid=43,
			Unity=44,
			Escape=45,
			Territory=46,
			Charm=47,
			Habitat=48,
			Altitude=49,
			ClimbSteep=50,
			ClimbFlat=51,
			Slope=52,
			Result=53,

			///<summary>
			///ベクトルDOTプロパティ用の方向指定マスク
			///</summary>
			DotX=0x40,
			DotY=0x80,
			DotZ=0xC0
		}

		///<summary>
		///OwlMsg Planet で使用されている物体生命体が受け取るメッセージを列挙します
		///</summary>	
		public enum owlMsg
		{
			/// <summary>
			/// The numbers in the summaries match positions, e.g. WHERECHANGED 7 and TARGETLOST 18,
			/// only while the order is kept.
			/// </summary>
			COMMAND_NOT_FOUND=-1,
			///<summary>ユーザーメッセージ、const USER_MESSAGE = 0</summary>		
			USER_MESSAGE,
			///<summary>クリックされた、const CLICK = 1</summary>		
			CLICK,
			///<summary>ダミー定数スロット, const DUMMY00 = 2</summary>		
			DUMMY00,
			///<summary>ダミー定数スロット, const DUMMY01 = 3</summary>		
			DUMMY01,
			///<summary>ダミー定数スロット, const DUMMY02 = 4</summary>		
			DUMMY02,
			///<summary>ダミー定数スロット, const DUMMY03 = 5</summary>		
			DUMMY03,
			///<summary>ダミー定数スロット, const DUMMY04 = 6</summary>		
			DUMMY04,
			///<summary>WHERECHANGED, const WHERECHANGED = 7</summary>		
			WHERECHANGED,
			///<summary>Where 設定、更新GOINGCHANGED、</summary>		
			GOINGCHANGED,
			///<summary>設定キャンセルGOINGCANCELED、</summary>		
			GOINGCANCELED,
			///<summary>緊急停止GOINGEMERGENCY</summary>		
			GOINGEMERGENCY,
			///<summary>ストップ設定、</summary>		
			STAYHERE,
			///<summary>ストップ更新</summary>		
			STAYCHANGED,
			///<summary>ダミー定数スロット, const DUMMY10 = 13</summary>		
			DUMMY10,
			///<summary>ダミー定数スロット, const DUMMY11 = 14</summary>		
			DUMMY11,
			///<summary>ダミー定数スロット, const DUMMY12 = 15</summary>		
			DUMMY12,
			///<summary>ダミー定数スロット, const DUMMY13 = 16</summary>		
			DUMMY13,
			///<summary>ダミー定数スロット, const DUMMY14 = 17</summary>		
			DUMMY14,
			///<summary>ターゲットを失った 18</summary>		
			TARGETLOST,
			///<summary> チャームを失った 19</summary>		
			CHARMLOST,
			///<summary>ダミー定数スロット, const DUMMY15 = 20</summary>		
			DUMMY15,
			///<summary>ダミー定数スロット, const DUMMY16 = 21</summary>		
			DUMMY16,
			///<summary>ダミー定数スロット, const DUMMY17 = 22</summary>		
			DUMMY17,
			///<summary>ダミー定数スロット, const DUMMY18 = 23</summary>		
			DUMMY18,
			///<summary>ダミー定数スロット, const DUMMY19 = 24</summary>		
			DUMMY19,
			///<summary>ターゲットになった,  25</summary>		
			TARGETME,
			///<summary>チャームされた</summary>		
			CHARMME,
			///<summary>ダミー定数スロット, const DUMMY20 = 27</summary>		
			DUMMY20,
			///<summary>ダミー定数スロット, const DUMMY21 = 28</summary>		
			DUMMY21,
			///<summary>ダミー定数スロット, const DUMMY22 = 29</summary>		
			DUMMY22,
			///<summary>ダミー定数スロット, const DUMMY23 = 30</summary>		
			DUMMY23,
			///<summary>ダミー定数スロット, const DUMMY24 = 31</summary>		
			DUMMY24,
			///<summary>目的地到着 32</summary>		
			ARRIVED,
			///<summary> 放浪開始</summary>		
			STARTED,
			///<summary>捕食</summary>		
			BITE,
			///<summary>パーツ削除 35</summary>		
			DELETEPARTS,
			///<summary>死亡</summary>		
			TERMINATED,
			///<summary>ダミー定数スロット, const DUMMY30 = 37</summary>		
			DUMMY30,
			///<summary>ダミー定数スロット, const DUMMY31 = 38</summary>		
			DUMMY31,
			///<summary>ダミー定数スロット, const DUMMY32 = 39</summary>		
			DUMMY32,
			///<summary>ダミー定数スロット, const DUMMY33 = 40</summary>		
			DUMMY33,
			///<summary>ダミー定数スロット, const DUMMY34 = 41</summary>		
			DUMMY34,
			///<summary>攻撃</summary>		
			ATTACK,
			///<summary> 救助</summary>		
			HELP,
			///<summary>逃走 44</summary>		
			RUNAWAY,
			///<summary>発芽</summary>		
			SPROUT,
			///<summary>花開く 46</summary>		
			FLOWEROPEN,
			///<summary>花とじる</summary>		
			FLOWERCLOSE,
			///<summary>枝先分割</summary>		
			FRUITGROW,
			///<summary>枝先合一 49</summary>		
			FRUITOFF,
			///<summary>ダミー定数スロット, const DUMMY40 = 50</summary>		
			DUMMY40,
			///<summary>ダミー定数スロット, const DUMMY41 = 51</summary>		
			DUMMY41,
			///<summary>ダミー定数スロット, const DUMMY42 = 52</summary>		
			DUMMY42,
			///<summary>ダミー定数スロット, const DUMMY43 = 53</summary>		
			DUMMY43,
			///<summary>ダミー定数スロット, const DUMMY44 = 54</summary>		
			DUMMY44
		}
	}
}
