/*
 * Runs the per-command animate and draw steps for a model stored as a flat array of draw entries
 * (DrawCmd.Command), where each entry names its parent by ParentIndex. The Animate* handlers work
 * out each entry's accumulated deform rotation, its end point (Position1) and its world matrix
 * from its parent's results, so a parent must be processed before its children. The Draw* handlers
 * then read those cached values to set materials and world matrices and hand the primitive to
 * mPrms. Group and part handlers push a matrix on ObjectMatrixDraw and advance mCommandIndex
 * through AnimateNext or DrawNext until that returns false; the EndSub handlers pop it. Prune and
 * DeleteParts flag or detach entries, and the nested classes hold per-command parameters and the
 * entry array.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using DX = Microsoft.DirectX;
using DXDX = Microsoft.DirectX.Direct3D;

namespace Planet.ALife
{
	public partial class ladyGraphicsPanel
	{
		/// <summary>
		/// Sets this entry's start point (the parent's Position1), its end point and its
		/// accumulated rotation, then sets the world matrix. The offset from the parent is
		/// stretched by YScale and turned by RotateQuaternion. When real-time animation is on and
		/// cmdBendy is nonzero, it is also bent by wind. Otherwise it just inherits the parent's
		/// DeformQuaternion.
		/// </summary>
		internal void PointAnimate(ref DrawCommand.DrawData cmd, DX.Vector3 cmdDistance, float cmdBendy)
		{
			DX.Quaternion tmpqrot;
			DX.Vector3 oldPosition = new DX.Vector3();
			DX.Vector3 newPosition;
			DX.Vector3 actualDistance;

			// ブランチ、リーフ引伸ばし(拡大行列)
			if(cmd.YScale == 1)
			{
				// A YScale of 1 leaves the offset unchanged.
				actualDistance = cmdDistance;
			}
			else
			{
				// Stretches the offset uniformly, e.g. distance (0,2,0) with YScale 1.5 gives
				// (0,3,0).
				actualDistance = DX.Vector3.Scale(cmdDistance, cmd.YScale);
			}
			// ブランチ、リーフ絞り(目玉オヤジ型ランダム回転)
			if(!cmd.RotateQuaternion.Equals(DX.Quaternion.Identity))
			{
				// The identity check skips building a rotation matrix for entries that have no
				// random twist.
				actualDistance = DX.Vector3.TransformCoordinate(actualDistance, DX.Matrix.RotationQuaternion(cmd.RotateQuaternion));
			}
			// Wind bending only runs while real-time animation is on and the entry can bend; a
			// Bendy of 0 makes the entry rigid and it simply follows its parent.
			if(boolRealTimeAnim && cmdBendy != 0)
			{
				// ゆれ変形(力計算)
				// 親の座標
				oldPosition = DrawCmd.Command[cmd.ParentIndex].Position1;

				DX.Vector3 vec;
				float s;
				// Samples the wind at the parent's point in world space, found through the current
				// top matrix; vec is the wind direction and s its strength.
				WindCalc(DX.Vector3.TransformCoordinate(oldPosition, ObjectMatrixDraw.Top), out vec, out s);

				// 風ベクトルをローカル座標系へ変換
				vec = DX.Vector3.TransformNormal(vec, ObjectMatrixDraw.TopInvert);

				// 親から見た対象座標ベクトルを計算
				DX.Vector3 target = DX.Vector3.TransformCoordinate(actualDistance, DX.Matrix.RotationQuaternion(DrawCmd.Command[cmd.ParentIndex].DeformQuaternion));

				// Whip mode keeps state between frames: the new bend is composed onto the previous
				// WindQuaternion and then eased back toward identity, so the entry swings and
				// settles instead of snapping.
				if(mState.WhipMode)
				{
					// Strength is scaled by the frame step. For example, s 2, Bendy -0.5 and step
					// 0.02 give 0.02.
					s = s * System.Math.Abs(cmdBendy) * mStepTime;
					if(cmdBendy > 0)
					{
						// A positive Bendy bends with the wind. A negative Bendy uses the reversed
						// vector, so the entry bends against it.
						tmpqrot = DX.Quaternion.Multiply(cmd.WindQuaternion, forceCalculation(target, vec, s));
					}
					else
					{
						tmpqrot = DX.Quaternion.Multiply(cmd.WindQuaternion, forceCalculation(target, -vec, s));
					}
					// The ease-back amount is the larger of s and the step time, so strong gusts
					// also relax faster.
					if(s > mStepTime)
					{
						tmpqrot = DX.Quaternion.Slerp(tmpqrot, DX.Quaternion.Identity, s);
					}
					else
					{
						tmpqrot = DX.Quaternion.Slerp(tmpqrot, DX.Quaternion.Identity, mStepTime);
					}
					// Stored so the next frame continues from this swing.
					cmd.WindQuaternion = tmpqrot;
				}
				else
				{
					// Non-whip mode is stateless: each frame's bend is computed fresh from the
					// current wind. The strength is capped at 1, e.g. s 0.4 with Bendy 3 gives
					// 1.2, which is clamped to 1.
					s *= System.Math.Abs(cmdBendy);
					if(s > 1)
					{
						s = 1;
					}
					// 接続部の変形を求める
					if(cmdBendy > 0)
					{
						tmpqrot = forceCalculation(target, vec, s);
					}
					else
					{
						// マイナス値の場合は逆方向の力
						tmpqrot = forceCalculation(target, -vec, s);
					}
				}

				// 累積変形角度を求める
				tmpqrot = DX.Quaternion.Multiply(DrawCmd.Command[cmd.ParentIndex].DeformQuaternion, tmpqrot);
				// 累積ローカル変形座標を求める
				newPosition = DX.Vector3.TransformCoordinate(actualDistance, DX.Matrix.RotationQuaternion(tmpqrot)) + oldPosition; 

				// ゆれ変形時の回転を計算
				cmd.boolBend = true;
			}
			else
			{
				// 親から見た対象角度を計算
				tmpqrot = DrawCmd.Command[cmd.ParentIndex].DeformQuaternion;

				// ゆれ変形(すでに計算ずみ)
				// 親の座標
				oldPosition = DrawCmd.Command[cmd.ParentIndex].Position1;

				// 累積ローカル変形座標を求める
				newPosition = DX.Vector3.TransformCoordinate(actualDistance, DX.Matrix.RotationQuaternion(tmpqrot)) + oldPosition; 

				// ゆれ変形時の回転を計算
				cmd.boolBend = false;
			}
			// Folds the entry's own twist into the stored rotation so children inherit it. The
			// offset was already turned by it above, and boolBend marks the entry as changed from
			// its rest shape.
			if(!cmd.RotateQuaternion.Equals(DX.Quaternion.Identity))
			{
				cmd.boolBend = true;
				tmpqrot = DX.Quaternion.Multiply(cmd.RotateQuaternion, tmpqrot);
			}
			// DeformVector holds only the extra length beyond the unscaled distance. For example,
			// distance (0,2,0) with YScale 1.5 gives (0,1,0); DrawModel later applies it as a
			// translation.
			if(cmd.YScale != 1)
			{
				cmd.boolBend = true;
				cmd.DeformVector = DX.Vector3.Scale(cmdDistance, cmd.YScale - 1);
			}
			else
			{
				cmd.DeformVector = new DX.Vector3(0, 0, 0);
			}
			cmd.Position0 = oldPosition;
			cmd.Position1 = newPosition;
			cmd.DeformQuaternion = tmpqrot;
			// The world matrix uses the parent's rotation, not this entry's, so it describes the
			// frame the entry starts in.
			cmd.WorldMatrix = DX.Matrix.Multiply(DX.Matrix.RotationQuaternion(DrawCmd.Command[cmd.ParentIndex].DeformQuaternion), ObjectMatrixDraw.Top);
		}
		

		/// <summary>
		/// プリミティブのマテリアル（テクスチャ）を選択
		/// </summary>
		/// <param name="Mat">デフォルトのマテリアル</param>
		/// <param name="Pencolor">デフォルトの色</param>
		/// <param name="sngAmbient">デフォルトのアンビエント</param>
		/// <param name="boolColor">カラーモード</param>
		private void PrimitiveMaterial(Lib.PrimMaterial Mat,System.Drawing.Color Pencolor,float sngAmbient,bool boolColor)
		{
			// Color mode uses the material, or the pen color when there is no material. Mono mode
			// ignores both and uses mMonoColor with no texture.
			if(boolColor)
			{
				// カラーモード
				if(Mat == null)
				{
					// Texture index -1 turns texturing off for this primitive.
					mPrms.SetTexture(mDX,-1);
					mDX.SetMaterialDiffuse(DXDX.ColorValue.FromColor(Pencolor));
					// Ambient is the pen color scaled per channel, e.g. red 200 with sngAmbient
					// 0.2 gives 40. Values are truncated by the int cast.
					mDX.SetMaterialAmbient(DXDX.ColorValue.FromColor(System.Drawing.Color.FromArgb((int)(Pencolor.R * sngAmbient),(int)(Pencolor.G * sngAmbient),(int)(Pencolor.B * sngAmbient))));
					mDX.SetMaterialEmissive(DXDX.ColorValue.FromArgb(0));
					mDX.SetSpecularEnable(false);
				}
				else
				{
					if(Mat.TexUse)
					{
						// A textured material binds its texture through its Suffix; otherwise
						// texturing is turned off before the material values are applied.
						mPrms.SetTexture(mDX,Mat.Tex.Suffix);
					}
					else
					{
						mPrms.SetTexture(mDX,-1);
					}
					LadySetMaterial(Mat);
				}
			}
			else
			{
				// 単色モード
				mPrms.SetTexture(mDX,-1);
				mDX.SetMaterialDiffuse(DXDX.ColorValue.FromColor(mMonoColor));
				mDX.SetMaterialAmbient(DXDX.ColorValue.FromColor(System.Drawing.Color.FromArgb((int)(mMonoColor.R * sngAmbient),(int)(mMonoColor.G * sngAmbient),(int)(mMonoColor.B * sngAmbient))));
				mDX.SetMaterialEmissive(DXDX.ColorValue.FromArgb(0));
			}
		}

		/// <summary>
		/// Applies a material's transparency, diffuse, ambient, emissive and specular to the
		/// device. Blending is only enabled for non-zero transparency.
		/// </summary>
		private void LadySetMaterial(Lib.PrimMaterial Mat)
		{
			// マテリアルのプロパティを設定
			if(Mat.Transparency == 0)
			{
				mDX.SetAlphaBlend(false);
			}
			else
			{
				mDX.SetAlphaBlend(true);
			}
			Color	TmpColor;
			// Textured materials use a white diffuse so the texture colors show unchanged. If the
			// texture has its own alpha, the material transparency is dropped and the diffuse
			// alpha is 255.
			if(Mat.TexUse)
			{
				float TmpTrans;
				if(mPrms.boolTextureAlpha(Mat.Tex.Suffix))
				{
					TmpTrans = 0;
				}
				else
				{
					TmpTrans = Mat.Transparency;
				}
				// Alpha comes from transparency, e.g. 0.25 gives (int)(0.75*255) = 191.
				TmpColor = System.Drawing.Color.FromArgb((int)((1 - TmpTrans) * 255),255,255,255);
			}
			else
			{
				TmpColor = System.Drawing.Color.FromArgb((int)((1 - Mat.Transparency) * 255),(int)(Mat.Diffuse.R),(int)(Mat.Diffuse.G),(int)(Mat.Diffuse.B));
			}
			mDX.SetMaterialDiffuse(DXDX.ColorValue.FromColor(TmpColor));
			// Ambient is the chosen diffuse scaled by Mat.Ambient per channel.
			mDX.SetMaterialAmbient(DXDX.ColorValue.FromColor(System.Drawing.Color.FromArgb((int)(TmpColor.R * Mat.Ambient),(int)(TmpColor.G * Mat.Ambient),(int)(TmpColor.B * Mat.Ambient))));
			mDX.SetMaterialEmissive(DXDX.ColorValue.FromColor(Mat.Emissive));
			// Black specular counts as no specular, so the highlight is switched off rather than
			// drawn black.
			if(Mat.Specular.ToArgb() != System.Drawing.Color.Black.ToArgb())
			{
				mDX.SetSpecularEnable(true);
				mDX.SetMaterialSpecular(DXDX.ColorValue.FromColor(Mat.Specular));
				// Shininess is mapped onto a 0-128 scale, e.g. 0.5 gives 64.
				mDX.SetMaterialShininess(System.Convert.ToInt32(Mat.Shininess * 128));
			}
			else
			{
				mDX.SetSpecularEnable(false);
			}
		}

		/// <summary>
		/// 部品の表示処理
		/// </summary>
		protected void AnimateModel()
		{
			// The entry's Command must be a ModelCommand, or the cast throws.
			ModelCommand actionLine = (ModelCommand)(DrawCmd.Command[mCommandIndex].Command);
			PointAnimate(ref DrawCmd.Command[mCommandIndex], actionLine.Distance, actionLine.Bendy);
		}

		/// <summary>
		/// 部品の表示処理
		/// </summary>
		protected virtual void DrawModel()
		{
			// Builds the part's local matrix from the rotation and stretch that AnimateModel
			// cached, so AnimateModel must run first in the same frame.
			ModelCommand actionLine = (ModelCommand)(DrawCmd.Command[mCommandIndex].Command);
			Lib.PrimMaterial Mat;
			Mat = mPrms.GetPrimMat(actionLine.PrimNo);
			// When OrderSkip accepts the material, this part is not drawn in this pass.
			if(OrderSkip(Mat))
			{
				return;
			}
			// 表示点×累積変形角度のつけるマトリックスを計算する
			DX.Matrix resultMatrix = DX.Matrix.RotationQuaternion(DrawCmd.Command[mCommandIndex].DeformQuaternion);
			// 累積変形角で回転して累積変形座標を加える
			resultMatrix = Lib.RotateTranslation(resultMatrix, DX.Vector3.TransformNormal(DrawCmd.Command[mCommandIndex].DeformVector, resultMatrix));
			// 点を描く
			int tmpRev = ObjectMatrixDraw.MultiplyTopRev(actionLine.Rev);
			// tmpRev combines the part's own Rev with the mirroring of the current top matrix.
			DrawModel(actionLine, Mat, resultMatrix, tmpRev);
		}
		
		/// <summary>
		/// Sets the material, sets the blend weights between this entry and its parent, and asks
		/// mPrms to draw the model at a detail level between cmd.Level and 4.
		/// </summary>
		protected void DrawModel(ModelCommand cmd, Lib.PrimMaterial Mat, DX.Matrix FMtx, int cmdRev)
		{
			// Model parts always use a fixed ambient factor of 0.2 of the pen color.
			PrimitiveMaterial(Mat, cmd.Pencolor, 0.2F, boolColor);
			SetEffectWaight(ref DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex], ref DrawCmd.Command[mCommandIndex], FMtx);
			// The level is interpolated by mDrawLevel: 0 gives cmd.Level and 1 gives 4. For
			// example, Level 2 with 0.5 gives 3.
			int tmpLevel = System.Convert.ToInt32((4 - cmd.Level) * mDrawLevel + cmd.Level);
			mPrms.LadyDrawModel(cmd, DrawCmd, tmpLevel, cmdRev);
		}


		/// <summary>
		/// 変形部品の表示処理
		/// </summary>
		protected virtual void DrawMorph()
		{
			// Morph world matrix = BaseMatrix, then scaling (with Y also stretched by YScale),
			// then the accumulated rotation, moved to the parent's end point and placed under the
			// current top matrix.
			DrawCommand.DrawData cmd = DrawCmd.Command[mCommandIndex];
			MorphCommand actionLine = (MorphCommand)(cmd.Command);
			// 表示点×累積変形角度のつけるマトリックスを計算する
			DX.Matrix resultMatrix = actionLine.BaseMatrix * DX.Matrix.Scaling(actionLine.ObjectScale.X, actionLine.ObjectScale.Y * cmd.YScale, actionLine.ObjectScale.Z) * DX.Matrix.RotationQuaternion(cmd.DeformQuaternion);
			// 點の座標を加えたものを計算する
			resultMatrix = DX.Matrix.Multiply(Lib.RotateTranslation(resultMatrix, DrawCmd.Command[cmd.ParentIndex].Position1), ObjectMatrixDraw.Top);
			mDX.SetWorld(resultMatrix);
			// The sign of the scale product tells whether the morph is mirrored. For example,
			// (1,1,-1) gives -1, which flips face orientation through MultiplyTopRev.
			int tmpRev = ObjectMatrixDraw.MultiplyTopRev(System.Math.Sign(actionLine.ObjectScale.X * actionLine.ObjectScale.Y * actionLine.ObjectScale.Z));
			// This is the same detail interpolation as DrawModel, normalised by 4, so mDrawLevel 1
			// gives 1.
			float tmpLevel = ((4 - actionLine.Level) * mDrawLevel + actionLine.Level) / 4;

			// 点を描く
			if(boolColor)
			{
				// Color mode passes no override material so the morph's own materials are used;
				// mono mode forces mMonoMat.
				mPrms.LadyDrawMorph(this, actionLine.PrimNo, System.Math.Abs(actionLine.MorphTime), tmpLevel, tmpRev, null);
			}
			else
			{
				mPrms.LadyDrawMorph(this, actionLine.PrimNo, System.Math.Abs(actionLine.MorphTime), tmpLevel, tmpRev, mMonoMat);
			}
		}

		/// <summary>
		/// 部品の移動処理
		/// </summary>
		protected void AnimateMorph()
		{
			// Bends and places the morph exactly as a model part, then advances its morph clock.
			MorphCommand actionLine = (MorphCommand)(DrawCmd.Command[mCommandIndex].Command);
			PointAnimate(ref DrawCmd.Command[mCommandIndex], actionLine.Distance, actionLine.Bendy);
			// A negative MorphTime holds the morph still. DrawMorph uses its absolute value, so
			// the frozen time is still drawn.
			if(actionLine.MorphTime >= 0)
			{
				actionLine.MorphTime = mLady.ActionQue.PassMorphTime(actionLine.MorphTime, mStepTime);
			}
		}

		/// <summary>
		/// サブツリーを終了する 
		/// </summary>
		protected void DrawEndSub()
		{
			// Pops the matrix that the matching Draw group, group-use or part handler pushed.
			ObjectMatrixDraw.Pop();
		}

		/// <summary>
		/// サブツリーを終了する 
		/// </summary>
		protected void AnimateEndSub()
		{
			// Pops the matrix that the matching Animate group, group-use or part handler pushed,
			// keeping the stack balanced.
			ObjectMatrixDraw.Pop();
		}



		/// <summary>
		/// ルートをスタックする
		/// </summary>
		protected void AnimateRoot()
		{
			// The root takes the current top matrix as its world matrix and its own twist as the
			// starting rotation that every child accumulates from.
			DrawCmd.Command[mCommandIndex].WorldMatrix = ObjectMatrixDraw.Top;
			DrawCmd.Command[mCommandIndex].DeformQuaternion = DrawCmd.Command[mCommandIndex].RotateQuaternion;
		}

		/// <summary>
		/// サブツリーを開始する 
		/// </summary>
		protected void DrawGroup()
		{
			// 逃げる
			bool boolEsc = mboolColor;
			// The color flag is saved and restored around the subtree so its setting does not leak
			// to later siblings.
			mboolColor = boolColor;
			
			// コマンド実行
			if(mCommandIndex < DrawCmd.CommandNum)
			{
				// Reuses BaseMatrixDraw cached by AnimateGroup and places it at the parent's end
				// point; mirroring factor 1 leaves orientation unchanged.
				ObjectMatrixDraw.PushDraw(Lib.RotateTranslation(DrawCmd.Command[mCommandIndex].BaseMatrixDraw, DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].Position1),1);
				mCommandIndex ++;
				while(DrawNext())
				{
					mCommandIndex ++;
				}
			}

			mboolColor = boolEsc;
		}

		/// <summary>
		/// サブツリーを開始する 
		/// </summary>
		protected void AnimateGroup()
		{
			// Caches the group's base matrix, including its own twist and the parent's accumulated
			// rotation, then animates the subtree under it.
			if(mCommandIndex < DrawCmd.CommandNum)
			{
				GroupCommand actionLine = (GroupCommand)(DrawCmd.Command[mCommandIndex].Command);
				DrawCmd.Command[mCommandIndex].WorldMatrix = DX.Matrix.Multiply(DX.Matrix.RotationQuaternion(DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].DeformQuaternion), ObjectMatrixDraw.Top);
				DX.Matrix tmpmat, tmpsmt;
				// Without a twist, the stored base and last matrices are used as they are.
				if(DrawCmd.Command[mCommandIndex].RotateQuaternion.Equals(DX.Quaternion.Identity))
				{
					tmpmat = actionLine.BaseMatrix;
					tmpsmt = actionLine.lastMatrix;
				}
				else
				{
					DX.Matrix tmprot;
					DX.Vector3 axis = new DX.Vector3(0, 0, 0);
					float theta = 0;
					tmprot = DX.Matrix.RotationQuaternion(DrawCmd.Command[mCommandIndex].RotateQuaternion);
					tmpmat = DX.Matrix.Multiply(actionLine.BaseMatrix, tmprot);
					// The twist axis is moved into the group's own frame by the inverse base
					// matrix, and a rotation by -theta about it is built to undo the twist inside
					// that frame. This is combined with lastMatrix and cached as lastMatrixDraw.
					DX.Quaternion.ToAxisAngle(DrawCmd.Command[mCommandIndex].RotateQuaternion, ref axis, ref theta);
					axis = DX.Vector3.TransformCoordinate(axis, DX.Matrix.Invert(actionLine.BaseMatrix));
					tmprot = DX.Matrix.RotationAxis(axis, -theta);
					tmpsmt = DX.Matrix.Multiply(actionLine.lastMatrix, tmprot);
				}
				// The parent's accumulated rotation is applied last, so the group follows the
				// bending of the entry it hangs on.
				tmpmat = DX.Matrix.Multiply(tmpmat, DX.Matrix.RotationQuaternion(DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].DeformQuaternion));
				ObjectMatrixDraw.PushDraw(Lib.RotateTranslation(tmpmat, DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].Position1),1);
				// boolLast marks that lastMatrixDraw holds a valid matrix for this entry.
				DrawCmd.Command[mCommandIndex].boolLast = true;
				DrawCmd.Command[mCommandIndex].lastMatrixDraw = tmpsmt;
				DrawCmd.Command[mCommandIndex].BaseMatrixDraw = tmpmat;
				mCommandIndex ++;
				while(AnimateNext())
				{
					mCommandIndex ++;
				}
			}
		}

		/// <summary>
		/// サブツリーを開始する 
		/// </summary>
		protected void DrawGroupUse()
		{
			// 逃げる
			bool boolEsc = mboolColor;
			// Same as DrawGroup except the pushed matrix carries the mirroring sign that
			// AnimateGroupUse stored in Rev.
			mboolColor = boolColor;
			
			// コマンド実行
			if(mCommandIndex < DrawCmd.CommandNum)
			{
				ObjectMatrixDraw.PushDraw(Lib.RotateTranslation(DrawCmd.Command[mCommandIndex].BaseMatrixDraw, DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].Position1),DrawCmd.Command[mCommandIndex].Rev);
				mCommandIndex ++;
				while(DrawNext())
				{
					mCommandIndex ++;
				}
			}

			mboolColor = boolEsc;
		}

		/// <summary>
		/// サブツリーを開始する 
		/// </summary>
		protected void AnimateGroupUse()
		{
			// Re-instances an existing group at another place and scale. It rescales the
			// referenced group's matrices by the ratio of the two scales, then pushes and animates
			// like AnimateGroup.
			if(mCommandIndex < DrawCmd.CommandNum)
			{
				UseGroupCommand actionLine = (UseGroupCommand)(DrawCmd.Command[mCommandIndex].Command);
				DrawCmd.Command[mCommandIndex].WorldMatrix = DX.Matrix.Multiply(DX.Matrix.RotationQuaternion(DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].DeformQuaternion), ObjectMatrixDraw.Top);
				DX.Matrix tmpmat, tmpsmt, tmprot, omat, smat, osmat;
				DX.Vector3 axis = new DX.Vector3(0, 0, 0);
				// CommandPt minus one is the index of the entry holding the GroupCommand being
				// reused.
				GroupCommand pt = (GroupCommand)(DrawCmd.Command[actionLine.CommandPt - 1].Command);
				DX.Vector3 preScale = pt.ObjectScale;
				// Mirroring comes from the sign of both scales combined. For example, group
				// (2,2,2) and use (1,1,-1) give a product of -8, so NewRev is -1.
				int NewRev = System.Math.Sign(preScale.X * actionLine.ObjectScale.X * preScale.Y * actionLine.ObjectScale.Y * preScale.Z * actionLine.ObjectScale.Z);
				// preScale becomes the ratio of the new scale to the original, e.g.
				// (1,1,-1)/(2,2,2) = (0.5,0.5,-0.5).
				preScale.X = actionLine.ObjectScale.X / preScale.X;
				preScale.Y = actionLine.ObjectScale.Y / preScale.Y;
				preScale.Z = actionLine.ObjectScale.Z / preScale.Z;
				smat = DX.Matrix.Scaling(preScale);
				osmat = DX.Matrix.Scaling(new DX.Vector3(1 / preScale.X, 1 / preScale.Y, 1 / preScale.Z));
				omat = DX.Matrix.Multiply(smat, actionLine.BaseMatrix);
				// osmat is lastMatrix wrapped between the ratio scaling and its inverse, so the
				// last-matrix correction works in the rescaled frame.
				osmat = DX.Matrix.Multiply(smat, DX.Matrix.Multiply(actionLine.lastMatrix, osmat));
				if(DrawCmd.Command[mCommandIndex].RotateQuaternion.Equals(DX.Quaternion.Identity))
				{
					tmpmat = omat;
					tmpsmt = osmat;
				}
				else
				{
					float theta = 0;
					tmprot = DX.Matrix.RotationQuaternion(DrawCmd.Command[mCommandIndex].RotateQuaternion);
					tmpmat = DX.Matrix.Multiply(omat, tmprot);
					DX.Quaternion.ToAxisAngle(DrawCmd.Command[mCommandIndex].RotateQuaternion, ref axis, ref theta);
					axis = DX.Vector3.TransformCoordinate(axis, DX.Matrix.Invert(omat));
					tmprot = DX.Matrix.RotationAxis(axis, -theta);
					tmpsmt = DX.Matrix.Multiply(osmat, tmprot);
				}
				tmpmat = DX.Matrix.Multiply(tmpmat, DX.Matrix.RotationQuaternion(DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].DeformQuaternion));
				ObjectMatrixDraw.PushDraw(Lib.RotateTranslation(tmpmat, DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].Position1),NewRev);
				DrawCmd.Command[mCommandIndex].boolLast = true;
				DrawCmd.Command[mCommandIndex].lastMatrixDraw = tmpsmt;
				DrawCmd.Command[mCommandIndex].BaseMatrixDraw = tmpmat;
				// Rev is cached so DrawGroupUse pushes with the same mirroring.
				DrawCmd.Command[mCommandIndex].Rev = NewRev;
				mCommandIndex ++;
				while(AnimateNext())
				{
					mCommandIndex ++;
				}
			}
		}

		/// <summary>
		/// サブパーツを開始する 
		/// </summary>
		protected void DrawPart()
		{
			// 逃げる
			bool boolEsc = mboolColor;
			mboolColor = boolColor;
			
			// コマンド実行
			if(mCommandIndex < DrawCmd.CommandNum)
			{
				ObjectMatrixDraw.PushDraw(Lib.RotateTranslation(DrawCmd.Command[mCommandIndex].BaseMatrixDraw, DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].Position1),1);
				mCommandIndex ++;
				while(DrawNext())
				{
					mCommandIndex ++;
				}
			}

			mboolColor = boolEsc;
		}

		/// <summary>
		/// サブパーツを開始する 
		/// </summary>
		protected void AnimatePart()
		{
			// Like AnimateGroup, but a part has no stored lastMatrix. When twisted, lastMatrixDraw
			// is only the inverse twist about the axis in the part's frame.
			if(mCommandIndex < DrawCmd.CommandNum)
			{
				PartCommand actionLine = (PartCommand)(DrawCmd.Command[mCommandIndex].Command);
				DrawCmd.Command[mCommandIndex].WorldMatrix = DX.Matrix.Multiply(DX.Matrix.RotationQuaternion(DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].DeformQuaternion), ObjectMatrixDraw.Top);
				DX.Matrix tmpmat;
				if(DrawCmd.Command[mCommandIndex].RotateQuaternion.Equals(DX.Quaternion.Identity))
				{
					tmpmat = actionLine.BaseMatrix;
					// boolLast false tells later users that lastMatrixDraw is not set for an
					// untwisted part.
					DrawCmd.Command[mCommandIndex].boolLast = false;
				}
				else
				{
					DX.Matrix tmprot;
					DX.Vector3 axis = new DX.Vector3(0, 0, 0);
					float theta = 0;
					tmprot = DX.Matrix.RotationQuaternion(DrawCmd.Command[mCommandIndex].RotateQuaternion);
					tmpmat = DX.Matrix.Multiply(actionLine.BaseMatrix, tmprot);
					DX.Quaternion.ToAxisAngle(DrawCmd.Command[mCommandIndex].RotateQuaternion, ref axis, ref theta);
					axis = DX.Vector3.TransformCoordinate(axis, DX.Matrix.Invert(actionLine.BaseMatrix));
					DrawCmd.Command[mCommandIndex].boolLast = true;
					DrawCmd.Command[mCommandIndex].lastMatrixDraw = DX.Matrix.RotationAxis(axis, -theta);
				}
				tmpmat = DX.Matrix.Multiply(tmpmat, DX.Matrix.RotationQuaternion(DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].DeformQuaternion));
				ObjectMatrixDraw.PushDraw(Lib.RotateTranslation(tmpmat, DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].Position1),1);
				DrawCmd.Command[mCommandIndex].BaseMatrixDraw = tmpmat;
				mCommandIndex ++;
				while(AnimateNext())
				{
					mCommandIndex ++;
				}
			}
		}

		/// <summary>
		/// Marks the selected entry as pruned or restored. When its parent is a Stump, the parent's
		/// two-sided flag is updated from whether any direct child is still visible.
		/// </summary>
		public void Prune(bool boolPrune)
		{
			int parentIndex;
			bool boolKeep = false;
			// The flag is written before the sibling scan so the scan sees the selected entry's
			// new state.
			PruneSet(boolPrune);
			parentIndex = DrawCmd.Command[mSelectCommandIndex].ParentIndex;
			if(DrawCmd.Command[parentIndex].Type == DrawType.Stump)
			{
				// 手前の葉
				int loop = parentIndex;
				// Children sit directly after their parent, each followed by its own descendants.
				// The scan therefore walks entries whose ParentIndex is the stump and jumps over
				// the descendants of each child it passes.
				while(DrawCmd.Command[loop + 1].ParentIndex == parentIndex)
				{
					loop ++;
					// A child counts as visible when it is not pruned and is not an EndSub or
					// Nectar entry; the first one found ends the scan.
					if(!DrawCmd.Command[loop].boolPrune && DrawCmd.Command[loop].Type != DrawType.EndSub && DrawCmd.Command[loop].Type != DrawType.Nectar)
					{
						boolKeep = true;
						break;
					}
					else
					{
						SkipChildren(ref loop);
					}
				}
				// Bit 0 of TwoSides is cleared while any child is visible and set when all are
				// pruned. The & 254 also clears every bit above the low byte.
				if(boolKeep)
				{
					((PassCommand)(DrawCmd.Command[parentIndex].Command)).TwoSides &= 254;
				}
				else
				{
					((PassCommand)(DrawCmd.Command[parentIndex].Command)).TwoSides |= 1;
				}
			}
		}
		/// <summary>
		/// Separator and flexor entries keep their prune state in the command object's Prune field;
		/// all other types use the entry's boolPrune. A SeparatorCommand is also a FlexorCommand,
		/// and both cases write the same inherited field.
		/// </summary>
		protected virtual void PruneSet(bool boolPrune)
		{
			if(DrawCmd.Command[mSelectCommandIndex].Command is SeparatorCommand)
			{
				SeparatorCommand tmp = (SeparatorCommand)(DrawCmd.Command[mSelectCommandIndex].Command);
				tmp.Prune = boolPrune;
			}
			else if(DrawCmd.Command[mSelectCommandIndex].Command is FlexorCommand)
			{
				FlexorCommand tmp = (FlexorCommand)(DrawCmd.Command[mSelectCommandIndex].Command);
				tmp.Prune = boolPrune;
			}
			else
			{
				DrawCmd.Command[mSelectCommandIndex].boolPrune = boolPrune;
			}
		}

		/// <summary>
		/// 親モデルの子を飛ばす
		/// </summary>
		/// <param name="Index">モデルのインデックス、終了後は最後の孫のインデックス。</param>
		private void SkipChildren(ref int Index)
		{
			// Depth-first walk that leaves Index on the last descendant of the starting entry. It
			// leaves Index unchanged when the entry has no children, so the caller's next Index+1
			// is the next sibling.
			int parentIndex = Index;
			while(DrawCmd.Command[Index + 1].ParentIndex == parentIndex)
			{
				Index ++;
				SkipChildren(ref Index);
			}
		}

		public DX.Vector3 SizeMin
		{
			get
			{
				return DrawCmd.SizeMin;
			}
		}
		
		public DX.Vector3 SizeMax
		{
			get
			{
				return DrawCmd.SizeMax;
			}
		}

		/// <summary>
		/// 部品を削除する
		/// </summary>
		/// <param name="NectarID">
		/// 想葉ID
		/// </param>
		public void DeleteParts(int NectarID)
		{
			// IDs at or beyond NectarCount do nothing, and no message is sent.
			if(NectarID < DrawCmd.NectarCount)
			{
				if(DrawCmd.Command[DrawCmd.Nectar[NectarID].Index].Command is NectarCommand)
				{
					// For a nectar, the part it hangs on is pruned. mSelectCommandIndex is set
					// first because Prune reads it, then cleared to -1 before the nectar record is
					// removed.
					mSelectCommandIndex = DrawCmd.Command[DrawCmd.Nectar[NectarID].Index].ParentIndex;
					Prune(true);
					mSelectCommandIndex = -1;
					DrawCmd.DeleteNectar(NectarID);
				}
				else
				{
					// Any non-nectar entry is treated as a separator: it is marked pruned, its
					// position object is removed from the factory, and it is re-attached with
					// SeparatorApart(false) before its record is deleted.
					SeparatorCommand actionLine = (SeparatorCommand)(DrawCmd.Command[DrawCmd.Nectar[NectarID].Index].Command);
					actionLine.Prune = true;
					actionLine.Pos.FactoryRemove();
					DrawCmd.SeparatorApart(actionLine, false);
					DrawCmd.DeleteNectar(NectarID);
				}
				// Reports the deletion with the panel and lady IDs and the nectar ID.
				mALife.SendMessageID(Lib.owlMsg.DELETEPARTS, mPrms.ID, mLady.ID, NectarID, mPrms.ID, mLady.ID, -1);
			}
		}

		public Lib.PartsPoint Nectar(int Index)
		{
			return DrawCmd.Nectar[Index];
		}
		/// <summary>
		/// 移動の描画パラメータ
		/// </summary>
		protected class MoveCommand
		{
			public DX.Vector3 Distance;		// 距離
		}
		/// <summary>
		/// 線の描画パラメータ
		/// </summary>
		protected class LineCommand
		{
			public DX.Vector3 Distance;		// 距離
			public Color Pencolor;			// 色
			public float Bendy;				// ゆれ変形(曲がり易さ)
		}
		/// <summary>
		/// 面の描画パラメータ
		/// </summary>
		protected class CurveCommand
		{
			public DX.Vector3 Distance;		// 距離
			public Color Pencolor;			// 色
			public float Bendy;				// ゆれ変形(曲がり易さ)
			public Lib.PrimMaterial Mat;	// マテリアル(テクスチャ)
			public int Level;				// 詳細度
			public int[] LineNum;			// 線の数
			public int[] LineIndex;			// 線のインデックス
		}
		/// <summary>
		/// 葉の描画パラメータ
		/// </summary>
		protected class PassCommand
		{
			public DX.Vector3 Distance;		// 距離
			public Color Pencolor;			// 色
			public float Bendy;				// ゆれ変形(曲がり易さ)
			public Lib.PrimMaterial Mat;	// マテリアル(テクスチャ)
			public int Level;				// 詳細度
			/// <summary>
			/// Face flip flag used by model drawing.
			/// </summary>
			public int Rev;					// 回転（0=無し 1=表裏反転）
			/// <summary>
			/// Bit 0 is set by Prune when every child of a stump is pruned, and cleared when any
			/// child is still visible.
			/// </summary>
			public int TwoSides;			// 両面表示（0 = 無し 1 = 両面）
			public int[] Notch;				// 厚み
			public int[] VertexIndex;		// 点のインデックス
		}
		/// <summary>
		/// 部品の描画パラメータ
		/// </summary>
		public class ModelCommand
		{
			public DX.Vector3 Distance;		// 距離
			public Color Pencolor;			// 色
			public float Bendy;				// ゆれ変形(曲がり易さ)
			public int PrimNo;				// プリミティブNo
			public int Level;				// 詳細度
			public int[] VertexIndex;		// 点のインデックス
			public int Rev;					//回転（0=無し 1=表裏反転）
		}

		/// <summary>
		/// モーフの描画パラメータ
		/// </summary>
		public class MorphCommand
		{
			public DX.Vector3 Distance;		// 距離
			public float Bendy;				// ゆれ変形(曲がり易さ)
			public int PrimNo;				// プリミティブNo
			public int Level;				// 詳細度
			/// <summary>
			/// The sign carries meaning: AnimateMorph only advances non-negative values, and
			/// DrawMorph uses the absolute value.
			/// </summary>
			public float MorphTime;			// モーフ変化の経過時間
			public DX.Matrix BaseMatrix;	// モーフの作業座標系と中立点の変換座標
			public DX.Vector3 ObjectScale;	// モーフの基本スケール（AdddObject)
		}
		/// <summary>
		/// 装飾部品グループの描画パラメータ
		/// </summary>
		protected class GroupCommand
		{
			public DX.Matrix BaseMatrix;		// 作業座標系と部品座標系の変換座標
			public DX.Vector3 ObjectScale;		// 部品の基本スケール（AdddObject)
			/// <summary>
			/// Correction that AnimateGroup combines with the inverse twist to give lastMatrixDraw.
			/// </summary>
			public DX.Matrix lastMatrix;		// 移動座標用
		}
		/// <summary>
		/// 装飾部品グループの描画パラメータ（GroupCommandからの移動モデル）
		/// </summary>
		protected class UseGroupCommand
		{
			public DX.Matrix BaseMatrix;	// モデルから見た基本座標系
			public DX.Vector3 ObjectScale;	// モデルの基本スケール（AdddObject)
			/// <summary>
			/// One-based: the referenced entry is at CommandPt - 1.
			/// </summary>
			public int CommandPt;			// グループ命令ポインタ
			public DX.Matrix lastMatrix;	// 移動座標用
		}
		/// <summary>
		/// 装飾部品の描画パラメータ
		/// </summary>
		protected class PartCommand
		{
			public DX.Matrix BaseMatrix;		// モデルから見た基本座標系
		}
		/// <summary>
		/// 屈曲状態の部品の描画パラメータ
		/// </summary>
		public class FlexorCommand
		{
			public int SubNo;				// 枝、葉付け根
			public bool Prune;				// 枝、葉付け根
			public float StaA;				// 屈曲開始角度A
			public float StaB;				// 屈曲開始角度B
			public float InitA;				// 屈曲角度A
			public float InitB;				// 屈曲角度B
			public DX.Vector3 BendRot;		// だぼの曲がる方向
			public DX.Matrix BaseMatrix;	// 変形角の計算に使用。
		}
		/// <summary>
		/// 切り離し可能な屈曲状態の部品の描画パラメータ
		/// </summary>
		public class SeparatorCommand : FlexorCommand
		{
			/// <summary>
			/// Clear calls FactoryRemove on Pos for separators with this flag set before the entry
			/// array is replaced.
			/// </summary>
			public bool Apart;					// 切り離し
			public DX.Matrix MatrixDrawTop;		// 座標で未計算の描画座標系
			public DX.Matrix MatrixDrawTopInvert;		// 座標で未計算の描画座標系
			public DX.Vector3 Center;			// オブジェクトの基本中心
			public DX.Vector3 Transfer;			// オブジェクトの平行移動量(累積変形座標)
			public DX.Quaternion Rotation;		// オブジェクトの回転量(変形回転角度)
			public DX.Vector3 Speed;			// オブジェクトの速度
			/// <summary>
			/// Position object removed through FactoryRemove when the separator is deleted or the
			/// command list is cleared while apart.
			/// </summary>
			public clsPositionEx Pos;
		}
		public class clsPositionEx : clsPosition
		{
			public ladyGraphicsPanel Grap;
			public int NectarIndex;
			internal clsPositionEx(clsCore Core) : base(Core) {}
		}
		protected class NectarCommand
		{
			public DX.Vector3 Distance;		// 距離
			public int NectarIndex;			// 草の Command配列Indexを格納
		}
		/// <summary>
		/// 描画緒パラメータと描画処理をひとまとめにしたクラス
		/// </summary>
		public partial class DrawCommand
		{
			/// <summary>
			/// Flat, parent-before-child array of draw entries. CommandNum is the index of the last
			/// used slot, not a count; -1 means the array has never been filled.
			/// </summary>
			public DrawData[] Command;
			public int CommandNum = -1;

			public DX.Vector3 SizeMin;
			public DX.Vector3 SizeMax;
			// 同じプリミティブが参照する情報（キャッシュ情報）
			public DXDX.VertexBuffer Vertex;
			/// <summary>
			/// Shared vertex cache. Clear reallocates it to VertsInitSize, or larger when the last
			/// build needed more.
			/// </summary>
			public ALifeEffect.VertexWeight2[] verts = new ALifeEffect.VertexWeight2[0];
			private int mVertsSize = 0;
			public int VertsInitSize = 5000;
			public bool boolInSize = true;
			public bool boolFreeVerts;		// 共有されないキャッシュ

			public Lib.PartsPoint[] Nectar;
			public int NectarCount;
			public int NectarRemain;

			public int[] Separator;
			public int SeparatorCount;
			public int SeparatorRemain;

			/// <summary>
			/// Nectar and Separator are given empty arrays before Clear, which then resets their
			/// counters. The parent index that Clear returns is discarded here.
			/// </summary>
			public DrawCommand(int VertsSize)
			{
				int tmp = 0;
				VertsInitSize = VertsSize;
				Nectar = new Lib.PartsPoint[0];
				Separator = new int[0];
				Clear(ref tmp, new DX.Vector3(0, 0, 0));
			}
			/// <summary>
			/// Empties the command list back to a single Root entry, optionally followed by a Move
			/// to Position. ParentIndex receives the index that new commands should attach to.
			/// </summary>
			public virtual void Clear(ref int ParentIndex, DX.Vector3 Position)
			{
				int expand;
				
				// 切り離しオブジェクトの登録解除
				for(int loop = 0;loop <= CommandNum;loop ++)
				{
					// Detached separators are removed from the position factory before their
					// entries are dropped with the old array.
					if(Command[loop].Type == DrawType.Separator && ((SeparatorCommand)Command[loop].Command).Apart)
					{
						((SeparatorCommand)Command[loop].Command).Pos.FactoryRemove();
					}
				}

				// オブジェクト共通キャッシュの抹消
				if(Vertex != null)
				{
					Vertex.Dispose();
					Vertex = null;
				}
				// When the last build used more than VertsInitSize vertices, the cache is sized to
				// the next multiple of MAXSCALE strictly above that use, so the next build needs
				// no regrowth.
				if(VertsInitSize < mVertsSize)
				{
					verts = new ALifeEffect.VertexWeight2[mVertsSize / MAXSCALE * MAXSCALE + MAXSCALE];
				}
				else
				{
					verts = new ALifeEffect.VertexWeight2[VertsInitSize];
				}
				mVertsSize = 0;

				// 描画情報
				expand = (CommandNum / 100 + 1) * 100;
				CommandNum = 0;
				Command = new DrawData[expand];
				// The root starts with identity rotations, YScale 1 and the origin as its end
				// point, because every PointAnimate chain reads these values.
				Command[CommandNum].Type = DrawType.Root;
				Command[CommandNum].DeformQuaternion = DX.Quaternion.Identity;
				Command[CommandNum].WindQuaternion = DX.Quaternion.Identity;
				Command[CommandNum].RotateQuaternion = DX.Quaternion.Identity;
				Command[CommandNum].YScale = 1;
				Command[CommandNum].boolPrune = false;
				Command[CommandNum].Position1 = new DX.Vector3(0, 0, 0);
				// A non-zero start position is placed as a Move under the root, and ParentIndex is
				// set to 1 so later commands attach to the Move rather than to the root.
				if(Position.Length() > 0)
				{
					MoveCommand actionLine = new MoveCommand();
					actionLine.Distance = Position;
					Add(DrawType.Move, actionLine, 0);
					ParentIndex = 1;
				}
				else
				{
					ParentIndex = 0;
				}

				// バウンディング
				SizeMin = new DX.Vector3(0, 0, 0);
				// The bounding box is reset to a single point at the origin.
				SizeMax = new DX.Vector3(0, 0, 0);

				// 草、だぼ
				NectarCount = 0;
				// All nectar and separator counters return to zero; the arrays keep their existing
				// length.
				NectarRemain = 0;
				SeparatorCount = 0;
				SeparatorRemain = 0;
			}
		}
	}
}
