/*
 * Walks a flattened command tree in DrawCmd.Command, where an entry's children are the consecutive
 * entries after it whose ParentIndex equals its index, tracking the position in the shared field
 * mCommandIndex. The animate pass (AnimateAll and the handlers in AnimateSubTable) passes each
 * entry's DeformQuaternion and Position1 down from its parent, caches separator matrices, and runs
 * flexor and separator motion with wind forces. The draw pass (DrawChildren, DrawSeparator,
 * DrawSeparated and the handlers in DrawSubTable) reads those cached values to issue Direct3D
 * draws. Both passes share the matrix stack ObjectMatrixDraw, so skipped subtrees still push and
 * pop it. ResetAnimation returns separators and flexors to their initial state.
 */
namespace Planet.ALife
{
  using Microsoft.DirectX;
  using Microsoft.DirectX.Direct3D;
  using System;
  using System.Drawing;

  public partial class ladyGraphicsPanel
  {
    /// <summary>
    /// Draws every descendant of the entry at mCommandIndex and leaves mCommandIndex on the last
    /// one. Each child's handler runs, then the recursive call consumes that child's own children,
    /// so the ParentIndex test that follows sees the next sibling. A pruned Group, GroupUse or Part
    /// pushes an identity separator, so each EndSub that PruneChildren pops inside the skipped
    /// subtree still has a push to match.
    /// </summary>
    protected void DrawChildren()
    {
      int Parent = mCommandIndex;
      while (DrawCmd.Command[mCommandIndex + 1].ParentIndex == Parent)
      {
        mCommandIndex++;
        if (DrawCmd.Command[mCommandIndex].boolPrune)
        {
          if (DrawCmd.Command[mCommandIndex].Type == DrawType.Group || DrawCmd.Command[mCommandIndex].Type == DrawType.GroupUse || DrawCmd.Command[mCommandIndex].Type == DrawType.Part)
            ObjectMatrixDraw.PushSeparator(Matrix.Identity);
          PruneChildren();
        }
        else
        {
          if (DrawSubTable[(int)DrawCmd.Command[mCommandIndex].Type] != null)
            DrawSubTable[(int)DrawCmd.Command[mCommandIndex].Type]();
        }
        DrawChildren();
      }
      return;
    }

    /// <summary>
    /// Moves mCommandIndex past every descendant of the current entry without drawing or animating.
    /// Only the matrix stack is replayed: Group, GroupUse and Part push identity and EndSub pops,
    /// so each pop in the skipped subtree still has a push.
    /// </summary>
    protected void PruneChildren()
    {
      int Parent = mCommandIndex;
      while (DrawCmd.Command[mCommandIndex + 1].ParentIndex == Parent)
      {
        mCommandIndex++;
        if (DrawCmd.Command[mCommandIndex].Type == DrawType.EndSub)
          ObjectMatrixDraw.Pop();
        else
        {
          if (DrawCmd.Command[mCommandIndex].Type == DrawType.Group || DrawCmd.Command[mCommandIndex].Type == DrawType.GroupUse || DrawCmd.Command[mCommandIndex].Type == DrawType.Part)
            ObjectMatrixDraw.PushSeparator(Matrix.Identity);
        }
        PruneChildren();
      }
      return;
    }

    private void AnimateAll()
    {
      // The stack base is identity in pony mode and the lady's Frame otherwise; every matrix
      // cached during this pass is built on that base.
      mCommandIndex = 0;
      if (boolPony)
        ObjectMatrixDraw.Clear(Matrix.Identity);
      else
        ObjectMatrixDraw.Clear(mLady.Frame);
      // CommandNum is the last valid index, hence the inclusive bound. Handlers such as
      // AnimateSeparator consume whole subtrees by advancing mCommandIndex, so the increment moves
      // past the last entry they reached.
      while (mCommandIndex <= DrawCmd.CommandNum)
      {
        AnimateNext();
        mCommandIndex++;
      }
    }

    /// <summary>
    /// Animates the entry at mCommandIndex, or skips its subtree if it is pruned. Returns false at
    /// or past the last command, and otherwise true unless the entry is an EndSub. AnimateAll
    /// ignores the result.
    /// </summary>
    protected bool AnimateNext()
    {
      if (DrawCmd.Command[mCommandIndex].boolPrune)
      {
        if (DrawCmd.Command[mCommandIndex].Type == DrawType.Group || DrawCmd.Command[mCommandIndex].Type == DrawType.GroupUse || DrawCmd.Command[mCommandIndex].Type == DrawType.Part)
          ObjectMatrixDraw.PushSeparator(Matrix.Identity);
        PruneChildren();
      }
      else
      {
        if (AnimateSubTable[(int)DrawCmd.Command[mCommandIndex].Type] != null)
          AnimateSubTable[(int)DrawCmd.Command[mCommandIndex].Type]();
      }
      if (mCommandIndex >= DrawCmd.CommandNum)
        return false;
      else
        return !(DrawCmd.Command[mCommandIndex].Type == DrawType.EndSub);
    }

    protected void AnimateMove()
    {
      MoveCommand Cmd;
      Quaternion Quat;
      Matrix Pos;
      Vector3 actualDistance;

      Cmd = (MoveCommand)DrawCmd.Command[mCommandIndex].Command;

      // Rotation builds up down the tree. The parent's DeformQuaternion is combined with this
      // entry's RotateQuaternion, skipped when that is identity, and stored so this entry's
      // children inherit it.
      Quat = DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].DeformQuaternion;
      if (!DrawCmd.Command[mCommandIndex].RotateQuaternion.Equals(Quaternion.Identity))
        Quat = Quaternion.Multiply(DrawCmd.Command[mCommandIndex].RotateQuaternion, Quat);
      DrawCmd.Command[mCommandIndex].DeformQuaternion = Quat;
      // YScale stretches the segment: Distance (0,2,0) with YScale 0.5 gives (0,1,0). The multiply
      // is skipped when the scale is exactly 1.
      if (DrawCmd.Command[mCommandIndex].YScale == 1f)
        actualDistance = Cmd.Distance;
      else
        actualDistance = Vector3.Scale(Cmd.Distance, DrawCmd.Command[mCommandIndex].YScale);
      // The end point is Distance rotated by Quat and placed relative to the parent's Position1
      // through Lib.RotateTranslation, so Position1 chains from node to node in model space.
      Pos = Lib.RotateTranslation(Matrix.RotationQuaternion(Quat), DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].Position1);
      DrawCmd.Command[mCommandIndex].Position1 = Vector3.TransformCoordinate(actualDistance, Pos);
      // WorldMatrix uses the parent's rotation, not the one just computed, on top of the current
      // stack.
      DrawCmd.Command[mCommandIndex].WorldMatrix = Matrix.Multiply(Matrix.RotationQuaternion(DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].DeformQuaternion), ObjectMatrixDraw.Top);
    }

    /// <summary>
    /// Draws nothing itself; a pruned flexor skips its subtree here, otherwise the caller's
    /// recursion reaches its children.
    /// </summary>
    protected void DrawFlexor()
    {
      FlexorCommand cmd = (FlexorCommand)DrawCmd.Command[mCommandIndex].Command;
      if (cmd.Prune)
        PruneChildren();
    }

    protected void AnimateFlexor()
    {
      FlexorCommand cmd = (FlexorCommand)DrawCmd.Command[mCommandIndex].Command;
      if (!cmd.Prune)
      {
        // An unpruned flexor takes its parent's rotation and end point unchanged, adding no offset
        // of its own.
        DrawCmd.Command[mCommandIndex].DeformQuaternion = DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].DeformQuaternion;
        DrawCmd.Command[mCommandIndex].Position1 = DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].Position1;

        // The following fields are set before RunFlexor, which receives this panel: the flexor
        // index, wind at its world position, the next model entry and that entry's world position,
        // and the first Nectar below the flexor.
        if (boolRealTimeAnim && mCommandIndex < DrawCmd.CommandNum)
        {
          mRealIndex = mCommandIndex;
          mRealPosition = DrawCmd.Command[mCommandIndex].Position1;
          WindCalc(Vector3.TransformCoordinate(mRealPosition, ObjectMatrixDraw.Top), out mSepaWDir, out mSepaWPow);
          mFlexorIndex = DrawCmd.NextModelIndex(mCommandIndex);
          mRealPosition = Vector3.TransformCoordinate(DrawCmd.Command[mFlexorIndex].Position1, ObjectMatrixDraw.Top);
          mNectarIndex = mCommandIndex;
          // With no Nectar descendant, -1 marks its absence, because a failed search leaves the
          // index on an unrelated entry.
          if (!NextNectarIndex(ref mNectarIndex))
            mNectarIndex = -1;
          RunFlexor(cmd.SubNo, this);
        }
      }
      else
        PruneChildren();
    }

    /// <summary>
    /// Depth-first search of the subtree under Index for the first Nectar entry; on success Index
    /// holds it, on failure Index is left on the last entry visited. Example: entry 6 is a child of
    /// 5 and Nectar 7 is a child of 6; starting at 5 it steps to 6, recurses, steps to 7 and
    /// returns true with Index 7.
    /// </summary>
    private bool NextNectarIndex(ref int Index)
    {
      int Parent = Index;

      while (DrawCmd.Command[Index + 1].ParentIndex == Parent)
      {
        Index = Index + 1;
        if (DrawCmd.Command[Index].Type == DrawType.Nectar)
          return true;
        if (NextNectarIndex(ref Index))
          return true;
      }
      return false;
    }

    protected void AnimateNectar()
    {
      NectarCommand cmd = (NectarCommand)DrawCmd.Command[mCommandIndex].Command;
      // The position is the parent's end point taken into world space by the stack top. Distance
      // is transformed as a direction, so the stack's translation does not move it.
      DrawCmd.Nectar[cmd.NectarIndex].Position = Vector3.TransformCoordinate(DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].Position1, ObjectMatrixDraw.Top);
      DrawCmd.Nectar[cmd.NectarIndex].Direction = Vector3.TransformNormal(cmd.Distance, ObjectMatrixDraw.Top);
    }

    /// <summary>
    /// Draws only the detached (Apart) separators in layer Where, each under the matrix
    /// AnimateSeparator cached, because outside pony mode DrawSeparator skips detached separators
    /// during the tree walk.
    /// </summary>
    protected void DrawSeparated(Ecolayer Where)
    {
      if (boolPony)
        ObjectMatrixDraw.Clear(Matrix.Identity);
      else
        ObjectMatrixDraw.Clear(mLady.Frame);
      for (int i = 0; i < DrawCmd.SeparatorCount; i++)
      {
        // DrawCmd.Separator holds command indices, so each iteration moves the shared
        // mCommandIndex before drawing.
        mCommandIndex = DrawCmd.Separator[i];
        if (DrawCmd.Command[mCommandIndex].Type == DrawType.Separator)
        {
          SeparatorCommand cmd = (SeparatorCommand)DrawCmd.Command[mCommandIndex].Command;
          if (!cmd.Prune)
          {
            if (cmd.Apart)
            {
              if (cmd.Pos.Visible)
              {
                if (cmd.Pos.Ecolayer == Where)
                {
                  // A separator without children has nothing to draw. The first test also keeps
                  // the look-ahead at mCommandIndex + 1 within CommandNum.
                  if (mCommandIndex < DrawCmd.CommandNum)
                  {
                    if (DrawCmd.Command[mCommandIndex + 1].ParentIndex == mCommandIndex)
                    {
                      ObjectMatrixDraw.PushSeparator(cmd.MatrixDrawTop);
                      // Lighting and LOD come from this separator's own Pos and the lady's Radius,
                      // and mDrawLevel sets the level its child primitives use.
                      mALife.PlaceDiffuse(cmd.Pos.Ecolayer, cmd.Pos);
                      mALife.EyeLenSetLOD(cmd.Pos, mLady.Radius);
                      mDrawLevel = cmd.Pos.LODLevel;
                      DrawChildren();
                      // Visible is cleared after the draw and VisibleRequest is raised, so the
                      // separator is not drawn again until Visible is set once more.
                      cmd.Pos.Visible = false;
                      mLady.VisibleRequest = true;
                    }
                  }
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Counts, per ecolayer, the detached separators that are unpruned, visible and have children,
    /// using the same tests as DrawSeparated; EcolayerCt has three slots and is zeroed first.
    /// EcolayerSet runs before the increment, so the slot is whatever layer cmd.Pos.Ecolayer holds
    /// after that call.
    /// </summary>
    public void SeparatorVisibleCheck()
    {
      mLady.EcolayerCt[0] = 0;
      mLady.EcolayerCt[1] = 0;
      mLady.EcolayerCt[2] = 0;

      for (int i = 0; i < DrawCmd.SeparatorCount; i++)
      {
        int Index = DrawCmd.Separator[i];
        if (DrawCmd.Command[Index].Type == DrawType.Separator)
        {
          SeparatorCommand cmd = (SeparatorCommand)DrawCmd.Command[Index].Command;
          if (!cmd.Prune)
          {
            if (cmd.Apart)
            {
              if (cmd.Pos.Visible)
              {
                if (Index < DrawCmd.CommandNum)
                {
                  if (DrawCmd.Command[Index + 1].ParentIndex == Index)
                  {
                    mALife.Core.EcolayerSet(cmd.Pos);
                    mLady.EcolayerCt[(int)cmd.Pos.Ecolayer]++;
                  }
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Attached separators, and any separator in pony mode, draw their children under the matrix
    /// cached by AnimateSeparator and pop it afterwards. Pruned separators only skip their subtree,
    /// as do detached ones outside pony mode, which DrawSeparated draws instead.
    /// </summary>
    protected void DrawSeparator()
    {
      SeparatorCommand cmd = (SeparatorCommand)DrawCmd.Command[mCommandIndex].Command;
      if (!cmd.Prune)
      {
        if (!cmd.Apart || boolPony)
        {
          if (mCommandIndex < DrawCmd.CommandNum)
          {
            if (DrawCmd.Command[mCommandIndex + 1].ParentIndex == mCommandIndex)
            {
              // The cached MatrixDrawTop is pushed rather than the current top, so the children
              // match the pose from the animate pass.
              ObjectMatrixDraw.PushSeparator(cmd.MatrixDrawTop);
              if (cmd.Apart && !boolPony)
              {
                mALife.PlaceDiffuse(cmd.Pos.Ecolayer, cmd.Pos);
                mALife.EyeLenSetLOD(cmd.Pos, mLady.Radius);
                mDrawLevel = cmd.Pos.LODLevel;
              }
              DrawChildren();
              if (cmd.Apart && !boolPony)
              {
                mALife.Core.ALifeShader.Effect.SetValue(mALife.Core.ALifeShader.LightDiffuse, mSunDiffuse);
                mDrawLevel = mLady.LODLevel;
                cmd.Pos.Visible = false;
                mLady.VisibleRequest = true;
              }
              ObjectMatrixDraw.Pop();
            }
          }
        }
        else
          PruneChildren();
      }
      else
        PruneChildren();
    }

    protected void AnimateSeparator()
    {
      SeparatorCommand cmd = (SeparatorCommand)DrawCmd.Command[mCommandIndex].Command;
      // An attached separator inherits its parent's rotation and end point and stores them,
      // together with the current stack top and its inverse, in the command for the draw pass.
      if (!cmd.Apart)
      {
        DrawCmd.Command[mCommandIndex].DeformQuaternion = DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].DeformQuaternion;
        cmd.Rotation = DrawCmd.Command[mCommandIndex].DeformQuaternion;
        DrawCmd.Command[mCommandIndex].Position1 = DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].Position1;
        cmd.MatrixDrawTop = ObjectMatrixDraw.Top;
        cmd.MatrixDrawTopInvert = ObjectMatrixDraw.TopInvert;
        if (cmd.Pos.NectarIndex != -1)
        {
          // The nectar sits at Center, rotated and offset by Position1, in world space. Its
          // direction is row two of MatrixDrawTop (M21 to M23), the world image of the local Y
          // axis.
          Vector3 Trans = DrawCmd.Command[mCommandIndex].Position1 + Vector3.TransformCoordinate(cmd.Center, Matrix.RotationQuaternion(cmd.Rotation));
          DrawCmd.Nectar[cmd.Pos.NectarIndex].Position = Vector3.TransformCoordinate(Trans, cmd.MatrixDrawTop);
          DrawCmd.Nectar[cmd.Pos.NectarIndex].Direction = new Vector3(cmd.MatrixDrawTop.M21, cmd.MatrixDrawTop.M22, cmd.MatrixDrawTop.M23);
        }
      }
      else
      {
        // A detached separator uses its own Rotation, and Position1 is chosen so that Position1
        // plus the rotated Center equals Transfer.
        DrawCmd.Command[mCommandIndex].DeformQuaternion = cmd.Rotation;
        DrawCmd.Command[mCommandIndex].Position1 = cmd.Transfer - Vector3.TransformCoordinate(cmd.Center, Matrix.RotationQuaternion(cmd.Rotation));
      }
      if (!cmd.Prune)
      {
        if (boolRealTimeAnim)
        {
          mRealIndex = mCommandIndex;
          mFlexorIndex = DrawCmd.NextModelIndex(mCommandIndex);
          if (cmd.Apart)
          {
            // A detached piece is driven by the stream speed at its Pos, turned by mtxSouth
            // outside pony mode. Power is length/50 times a factor running from 1 at LandToWater 1
            // to 12 at 0, clamped to 1: length 10 gives 0.2 at 1, and 2.4, clamped to 1, at 0.
            mRealPosition = cmd.Transfer;
            mSepaWDir = cmd.Pos.StreamSpeed + cmd.Pos.AddStreamSpeed;
            if (!boolPony)
              mSepaWDir = Vector3.TransformNormal(mSepaWDir, mLady.mtxSouth);
            mSepaWPow = mSepaWDir.Length() / 50f;
            mSepaWPow = mSepaWPow * (1f * cmd.Pos.LandToWater + 12f * (1f - cmd.Pos.LandToWater));
            if (mSepaWPow > 1f)
              mSepaWPow = 1f;
          }
          else
          {
            // An attached separator samples wind at its parent's end point plus Center, taken to
            // world space by the stack top.
            mRealPosition = DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex].Position1 + cmd.Center;
            WindCalc(Vector3.TransformCoordinate(mRealPosition, ObjectMatrixDraw.Top), out mSepaWDir, out mSepaWPow);
          }
          if (cmd.Pos.NectarIndex != -1)
            mNectarIndex = mCommandIndex;
          else
            mNectarIndex = -1;
          RunSeparator(cmd.SubNo, this);
        }
      }
      // Prune is read again after RunSeparator, so its value at that point decides whether the
      // children are animated. They run under MatrixDrawTop, which this method refreshes only
      // while the separator is attached, and the push is popped right after.
      if (!cmd.Prune)
      {
        if (mCommandIndex < DrawCmd.CommandNum)
        {
          {
            ObjectMatrixDraw.PushSeparator(cmd.MatrixDrawTop);

            AnimateChildren();

            ObjectMatrixDraw.Pop();
          }
        }
      }
      else
        PruneChildren();
    }

    /// <summary>
    /// Animates every descendant of the current entry and leaves mCommandIndex on the last one.
    /// Unlike DrawChildren and AnimateNext, it pushes no identity separator before skipping a
    /// pruned child.
    /// </summary>
    protected void AnimateChildren()
    {
      int Parent = mCommandIndex;
      while (DrawCmd.Command[mCommandIndex + 1].ParentIndex == Parent)
      {
        mCommandIndex++;
        if (DrawCmd.Command[mCommandIndex].boolPrune)
          PruneChildren();
        else
        {
          if (AnimateSubTable[(int)DrawCmd.Command[mCommandIndex].Type] != null)
            AnimateSubTable[(int)DrawCmd.Command[mCommandIndex].Type]();
          AnimateChildren();
        }
      }
      return;
    }

    /// <summary>
    /// Scans the entries after PIndex, stopping at the first whose ParentIndex is not PIndex, and
    /// recurses into each that matches. SepaCommand only rises to the highest index reached, so its
    /// starting value is a lower bound on the result.
    /// </summary>
    private void SeparatorChildren(int PIndex, ref int SepaCommand)
    {
      for (int i = PIndex + 1; i <= DrawCmd.CommandNum; i++)
      {
        if (DrawCmd.Command[i].ParentIndex != PIndex)
          return;
        else
        {
          if (i > SepaCommand)
            SepaCommand = i;
        }
        SeparatorChildren(i, ref SepaCommand);
      }
      return;
    }

    /// <summary>
    /// Detached separators outside pony mode are removed with FactoryRemove, and every separator is
    /// rejoined through SeparatorApart with false. Prune flags, bend angles and speeds are zeroed,
    /// and StaA and StaB are restored from InitA and InitB.
    /// </summary>
    public void ResetAnimation()
    {
      for (int i = 0; i <= DrawCmd.CommandNum; i++)
      {
        if (DrawCmd.Command[i].Type == DrawType.Separator)
        {
          if (!boolPony)
          {
            if (((SeparatorCommand)DrawCmd.Command[i].Command).Apart)
              ((SeparatorCommand)DrawCmd.Command[i].Command).Pos.FactoryRemove();
          }
          DrawCmd.SeparatorApart(((SeparatorCommand)DrawCmd.Command[i].Command), false);
          ((SeparatorCommand)DrawCmd.Command[i].Command).Prune = false;
          ((SeparatorCommand)DrawCmd.Command[i].Command).BendRot.X = 0;
          ((SeparatorCommand)DrawCmd.Command[i].Command).BendRot.Y = 0;
          ((SeparatorCommand)DrawCmd.Command[i].Command).BendRot.Z = 0;
          ((SeparatorCommand)DrawCmd.Command[i].Command).Speed = new Vector3(0f, 0f, 0f);
          ((SeparatorCommand)DrawCmd.Command[i].Command).Pos.Speed = new Vector3(0f, 0f, 0f);
          ((SeparatorCommand)DrawCmd.Command[i].Command).StaA = ((SeparatorCommand)DrawCmd.Command[i].Command).InitA;
          ((SeparatorCommand)DrawCmd.Command[i].Command).StaB = ((SeparatorCommand)DrawCmd.Command[i].Command).InitB;
          // The next model entry loses its extra rotation and its YScale returns to 1, with the
          // previous scale passed to YScaleCheck. An index equal to CommandNum is left untouched.
          int Index = DrawCmd.NextModelIndex(i);
          if (Index != DrawCmd.CommandNum)
          {
            DrawCmd.Command[Index].RotateQuaternion = Quaternion.Identity;
            float oldYScale = DrawCmd.Command[Index].YScale;
            DrawCmd.Command[Index].YScale = 1f;
            YScaleCheck(Index, oldYScale);
          }
        }
        if (DrawCmd.Command[i].Type == DrawType.Flexor)
        {
          ((FlexorCommand)DrawCmd.Command[i].Command).Prune = false;
          ((FlexorCommand)DrawCmd.Command[i].Command).BendRot.X = 0;
          ((FlexorCommand)DrawCmd.Command[i].Command).BendRot.Y = 0;
          ((FlexorCommand)DrawCmd.Command[i].Command).BendRot.Z = 0;
          ((FlexorCommand)DrawCmd.Command[i].Command).StaA = ((FlexorCommand)DrawCmd.Command[i].Command).InitA;
          ((FlexorCommand)DrawCmd.Command[i].Command).StaB = ((FlexorCommand)DrawCmd.Command[i].Command).InitB;
          int Index = DrawCmd.NextModelIndex(i);
          if (Index != DrawCmd.CommandNum)
          {
            DrawCmd.Command[Index].RotateQuaternion = Quaternion.Identity;
            float oldYScale = DrawCmd.Command[Index].YScale;
            DrawCmd.Command[Index].YScale = 1f;
            YScaleCheck(Index, oldYScale);
          }
        }
      }
      // Nectar state is reset once, after all commands.
      DrawCmd.ResetNector();
    }

    protected virtual void DrawLine()
    {
    }

    protected void AnimateLine()
    {
      LineCommand cmd = (LineCommand)DrawCmd.Command[mCommandIndex].Command;
      // The stored entry is passed by reference, so PointAnimate updates it in place.
      PointAnimate(ref DrawCmd.Command[mCommandIndex], cmd.Distance, cmd.Bendy);
    }

    /// <summary>
    /// Gives a force direction FVector and a power FPow between 0 and 1 at Point. Once a result is
    /// cached under mState.SimpleWind, later calls return it for any point while mSimpleWindSet
    /// stays true.
    /// </summary>
    private void WindCalc(Vector3 Point, out Vector3 FVector, out float FPow)
    {
      Vector3 BodyVector;

      if (mSimpleWindSet)
      {
        FVector = mFVector;
        FPow = mFPow;
        return;
      }

      bool AirFlow = false;
      if (boolPony)
      {
        // Wind fields are sampled in meters, so the point is divided by MeterScale. The vertical
        // part is dropped.
        FVector = mALife.Core.AddedWind.WindVector(Vector3.Scale(Point, 1f / mALife.Core.MeterScale));
        FVector.Y = 0f;
        if (EcospherePony <= Ecosphere.TopWater)
          AirFlow = true;
      }
      else
      {
        FVector = mLady.StreamSpeed;
        BodyVector = new Vector3(0, 0, 0);
        // Outside pony mode the flow counts as air when the water is below the ground, or when the
        // point's height, scaled by mtxScale.M22 and offset by mapPosition.Z, is above the water.
        AirFlow = (mLady.WaterHeight < mLady.GroundHeight);
        if (!AirFlow)
        {
          if (mLady.WaterHeight < Point.Y * mLady.mtxScale.M22 + mLady.mapPosition.Z)
            AirFlow = true;
        }
        // Added wind applies in air. Otherwise, including air with wind disabled, the added stream
        // is used when it is enabled. The sample is taken into the lady's frame, flattened, added
        // to her stream speed and turned by mtxSouth.
        if (AirFlow && mALife.Core.AddedWind.Enabled)
          BodyVector = mALife.Core.AddedWind.WindVector(Vector3.Scale(Point, 1f / mALife.Core.MeterScale));
        else if (mALife.Core.AddedStream.Enabled)
          BodyVector = mALife.Core.AddedStream.WindVector(Vector3.Scale(Point, 1f / mALife.Core.MeterScale));
        BodyVector = Vector3.TransformNormal(BodyVector, mLady.PosMatrixInv);
        BodyVector.Y = 0f;

        FVector = FVector + BodyVector;
        FVector = Vector3.TransformNormal(FVector, mLady.mtxSouth);
      }
      // In air, length 25 gives power 0.5. In water, about 2.08 already gives 0.5, and lengths
      // above about 4.17 are clamped to 1.
      if (AirFlow)
        FPow = FVector.Length() / 50f;
      else
        FPow = FVector.Length() / 4.1666f;
      if (FPow > 1f)
        FPow = 1f;
      if (mState.SimpleWind)
      {
        mSimpleWindSet = true;
        mFVector = FVector;
        mFPow = FPow;
      }
    }

    /// <summary>
    /// Turns T1 toward T2 by the fraction Pow of the angle between them, about their cross product.
    /// Parallel or opposite vectors give a zero axis, and zero-length vectors or a cosine rounded
    /// past 1 give NaN; each case returns identity. Example: T1 (1,0,0), T2 (0,1,0), Pow 0.5 gives
    /// axis (0,0,1) and a 45-degree turn.
    /// </summary>
    private Quaternion forceCalculation(Vector3 T1, Vector3 T2, float Pow)
    {
      Vector3 Axis;
      float Angle;
      Axis = Vector3.Cross(T1, T2);
      Angle = (float)Math.Acos(Vector3.Dot(T1, T2) / (Vector3.Length(T1) * Vector3.Length(T2)));
      if (float.IsNaN(Axis.X) || float.IsNaN(Angle) || Axis == new Vector3(0, 0, 0))
        return Quaternion.Identity;
      return Quaternion.RotationAxis(Axis, Angle * Pow);
    }

    protected virtual void DrawCurve()
    {
      CurveCommand cmd = (CurveCommand)DrawCmd.Command[mCommandIndex].Command;
      if (OrderSkip(cmd.Mat))
        return;
      // FMtx is the DeformQuaternion rotation, with DeformVector, rotated by that rotation, as its
      // translation.
      Matrix FMtx = Matrix.RotationQuaternion(DrawCmd.Command[mCommandIndex].DeformQuaternion);
      FMtx = Lib.RotateTranslation(FMtx, Vector3.TransformNormal(DrawCmd.Command[mCommandIndex].DeformVector, FMtx));
      DrawCurve(cmd, FMtx);
    }

    protected virtual void AnimateCurve()
    {
      CurveCommand cmd = (CurveCommand)DrawCmd.Command[mCommandIndex].Command;
      PointAnimate(ref DrawCmd.Command[mCommandIndex], cmd.Distance, cmd.Bendy);
    }

    protected void DrawCurve(CurveCommand cmd, Matrix FMtx)
    {
      int LevelIndex;

      PrimitiveMaterial(cmd.Mat, cmd.Pencolor, 0.5f, boolColor);
      SetEffectWaight(ref DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex], ref DrawCmd.Command[mCommandIndex], FMtx);
      // LevelIndex runs from cmd.Level at mDrawLevel 0 to 4 at mDrawLevel 1; with Level 1 these
      // give 1 and 4. Fractional results are rounded by Convert.ToInt32, with ties going to even.
      LevelIndex = Convert.ToInt32((4 - cmd.Level) * mDrawLevel + cmd.Level);
      // LineIndex is multiplied by 36 to give the byte offset that SetStreamSource takes, and
      // LineNum gives the line count for that level.
      mDX.Device.SetStreamSource(0, DrawCmd.Vertex, cmd.LineIndex[LevelIndex] * 36);
      mDX.Device.DrawPrimitives(PrimitiveType.LineList, 0, cmd.LineNum[LevelIndex]);
    }

    private void SetEffectWaight(ref DrawCommand.DrawData CmdParent, ref DrawCommand.DrawData Cmd, Matrix FMtx)
    {
      Matrix EffectTimeW1;
      Matrix EffectTimeW2;
      // Two weighted matrices are used when the parent is marked boolLast or the entry bends;
      // otherwise there is a single world matrix at the parent's rotation and end point, with
      // weighting off.
      if (CmdParent.boolLast || Cmd.boolBend)
      {
        // A last parent puts its lastMatrixDraw ahead of its world matrix in the first weight. A
        // bending entry puts FMtx at the parent's end point in the second weight; without bending,
        // the second weight is the plain parent world matrix.
        if (CmdParent.boolLast)
        {
          if (Cmd.boolBend)
          {
            EffectTimeW1 = Matrix.Multiply(Lib.RotateTranslation(Matrix.RotationQuaternion(CmdParent.DeformQuaternion), CmdParent.Position1), ObjectMatrixDraw.Top);
            EffectTimeW1 = Matrix.Multiply(CmdParent.lastMatrixDraw, EffectTimeW1);
            EffectTimeW2 = Matrix.Multiply(Lib.RotateTranslation(FMtx, CmdParent.Position1), ObjectMatrixDraw.Top);
          }
          else
          {
            EffectTimeW2 = Matrix.Multiply(Lib.RotateTranslation(Matrix.RotationQuaternion(CmdParent.DeformQuaternion), CmdParent.Position1), ObjectMatrixDraw.Top);
            EffectTimeW1 = Matrix.Multiply(CmdParent.lastMatrixDraw, EffectTimeW2);
          }
        }
        else
        {
          // With bending alone, the first weight is the parent's world matrix and the second uses
          // FMtx at the parent's end point.
          EffectTimeW1 = Matrix.Multiply(Lib.RotateTranslation(Matrix.RotationQuaternion(CmdParent.DeformQuaternion), CmdParent.Position1), ObjectMatrixDraw.Top);
          EffectTimeW2 = Matrix.Multiply(Lib.RotateTranslation(FMtx, CmdParent.Position1), ObjectMatrixDraw.Top);
        }
        mDX.SetWeightdMatrix(EffectTimeW1, EffectTimeW2);
        mDX.SetWeightEnable(true);
      }
      else
      {
        mDX.SetWorld(Matrix.Multiply(Lib.RotateTranslation(Matrix.RotationQuaternion(CmdParent.DeformQuaternion), CmdParent.Position1), ObjectMatrixDraw.Top));
        mDX.SetWeightEnable(false);
      }
      // CommitChanges sends the changed effect parameters to the device, as needed when values
      // change inside an active effect pass.
      mDX.Effect.CommitChanges();
    }

    virtual protected void DrawPass()
    {
      PassCommand cmd = (PassCommand)DrawCmd.Command[mCommandIndex].Command;
      if (OrderSkip(cmd.Mat))
        return;
      Matrix FMtx = Matrix.RotationQuaternion(DrawCmd.Command[mCommandIndex].DeformQuaternion);
      FMtx = Lib.RotateTranslation(FMtx, Vector3.TransformNormal(DrawCmd.Command[mCommandIndex].DeformVector, FMtx));
      // MultiplyTopRev combines cmd.Rev with the stack; a negative result selects the reversed
      // index buffers below.
      int cmdRev = ObjectMatrixDraw.MultiplyTopRev(cmd.Rev);
      DrawPass(cmd, FMtx, cmdRev);
    }

    virtual protected void AnimatePass()
    {
      PassCommand cmd = (PassCommand)DrawCmd.Command[mCommandIndex].Command;
      PointAnimate(ref DrawCmd.Command[mCommandIndex], cmd.Distance, cmd.Bendy);
    }

    protected void DrawPass(PassCommand cmd, Matrix FMtx, int cmdRev)
    {
      PrimitiveMaterial(cmd.Mat, cmd.Pencolor, 0.2f, boolColor);
      SetEffectWaight(ref DrawCmd.Command[DrawCmd.Command[mCommandIndex].ParentIndex], ref DrawCmd.Command[mCommandIndex], FMtx);

      int LevelIndex = Convert.ToInt32((4 - cmd.Level) * mDrawLevel + cmd.Level);

      // Stump and Bud use the PassIndex tables and draw the index range chosen by TwoSides; Tape
      // uses TapeIndex starting at index 0. Other types set material and world matrix but draw
      // nothing here.
      if (DrawCmd.Command[mCommandIndex].Type == DrawType.Stump || DrawCmd.Command[mCommandIndex].Type == DrawType.Bud)
      {
        mDX.Device.SetStreamSource(0, DrawCmd.Vertex, cmd.VertexIndex[LevelIndex] * 36);
        if (cmdRev >= 0)
          mDX.Device.Indices = mDX.PassIndex[LevelIndex, cmd.Notch[LevelIndex]].Index;
        else
          mDX.Device.Indices = mDX.PassIndex[LevelIndex, cmd.Notch[LevelIndex]].IndexRev;
        // The arguments are base vertex, minimum index, vertex count, start index and primitive
        // count, so IndexNum counts triangles.
        mDX.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mDX.PassIndex[LevelIndex, cmd.Notch[LevelIndex]].VertexNum, mDX.PassIndex[LevelIndex, cmd.Notch[LevelIndex]].IndexStart[cmd.TwoSides], mDX.PassIndex[LevelIndex, cmd.Notch[LevelIndex]].IndexNum[cmd.TwoSides]);
      }
      else if (DrawCmd.Command[mCommandIndex].Type == DrawType.Tape)
      {
        mDX.Device.SetStreamSource(0, DrawCmd.Vertex, cmd.VertexIndex[LevelIndex] * 36);
        if (cmdRev >= 0)
          mDX.Device.Indices = mDX.TapeIndex[LevelIndex, cmd.Notch[LevelIndex]].Index;
        else
          mDX.Device.Indices = mDX.TapeIndex[LevelIndex, cmd.Notch[LevelIndex]].IndexRev;
        mDX.Device.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, mDX.TapeIndex[LevelIndex, cmd.Notch[LevelIndex]].VertexNum, 0, mDX.TapeIndex[LevelIndex, cmd.Notch[LevelIndex]].IndexNum);
      }
    }
  }
}
