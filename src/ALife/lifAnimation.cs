/*
 * Evaluates keyframe animation for one primitive. Each action owns eight key tracks: a left and
 * right morph track and a left and right track for each of the X, Y and Z rotation axes. At a
 * given time a track is searched for its surrounding keys and eased between them. Per-axis angles
 * and morph weights are blended across the queue's current, composition, past and alternate
 * actions. Angles become a combined quaternion; morph weights pick vertex pairs from the
 * primitive. LifeOpen, or direct assignment of Keys and the morph index arrays, must come before
 * any evaluation.
 */
namespace Planet.ALife
{
    using System;
    using Microsoft.DirectX;

    /// <summary>
    /// Holds per-action key tracks plus axis limits and axis vectors. Left or right tracks are
    /// chosen by the boolLeft flag, or the left tracks are used alone by the Lady methods.
    /// </summary>
    public class lifAnimation
    {
        /// <summary>
        /// Set only by the one-argument constructor; AnimationMorphVertex reads aryVertex from it,
        /// so morph vertex lookups need that constructor.
        /// </summary>
        private lifPrimitive mPrim;
        /// <summary>
        /// Axis limits used by AnimationAngle: a positive interpolated volume is scaled by the Max
        /// field and a negative one by the Min field with its sign flipped. An axis whose Min and
        /// Max are both zero always yields angle 0.
        /// </summary>
        public float sngAxisXMax;
        public float sngAxisXMin;
        public float sngAxisYMax;
        public float sngAxisYMin;
        public float sngAxisZMax;
        public float sngAxisZMin;
        /// <summary>
        /// Rotation axes passed to Quaternion.RotationAxis; they are public and can be replaced,
        /// and default to the unit X, Y and Z vectors.
        /// </summary>
        public Vector3 vecAxisX = new Vector3(1f, 0f, 0f);
        public Vector3 vecAxisY = new Vector3(0f, 1f, 0f);
        public Vector3 vecAxisZ = new Vector3(0f, 0f, 1f);
        /// <summary>
        /// Indices into mPrim.aryVertex for the left and right morph; the integer part of a morph
        /// weight selects the entry. They are stored in files as Int16.
        /// </summary>
        protected int[] MorphNumL;
        protected int[] MorphNumR;
        /// <summary>
        /// One entry per action, indexed by action number; LifeOpen sizes it to Action.ActionNum.
        /// </summary>
        public AnimationKeys[] Keys;

        public lifAnimation()
        {
        }

        public lifAnimation(lifPrimitive LPrim)
        {
            this.mPrim = LPrim;
        }

        /// <summary>
        /// Finds the first key whose Time is not below sngTime. An exact hit returns that key's
        /// Volume; otherwise it eases between the previous key and this one. A time past the last
        /// key, or an empty track, leaves Pow at 0. The keys must be sorted by Time. A time before
        /// the first key that doesn't equal it reaches index - 1 = -1. Angle is in the units
        /// RotationAxis takes, radians.
        /// </summary>
        public void AnimationAngle(out float Pow, out float Angle, float sngTime, AnimationKey[] AxisKey, float sngAxisMin, float sngAxisMax)
        {
            Pow = 0f;
            Angle = 0f;
            // With both limits zero the track isn't read at all, and Pow and Angle stay 0.
            if ((sngAxisMin == 0f) & (sngAxisMax == 0f))
            {
                return;
            }
            int index = 0;
            while (index < AxisKey.Length)
            {
                if (sngTime == AxisKey[index].Time)
                {
                    Pow = AxisKey[index].Volume;
                    break;
                }
                if (sngTime < AxisKey[index].Time)
                {
                    // Fraction of the way from the previous key to this one. Example: keys at
                    // times 1 and 3 with sngTime 2 give 0.5. The previous loop pass didn't stop,
                    // so sngTime is strictly between the two times.
                    float sngR = (sngTime - AxisKey[index - 1].Time) / (AxisKey[index].Time - AxisKey[index - 1].Time);
                    // Easing depends on both key kinds. Leaving Line or LeftSmooth into LeftSmooth
                    // or Smooth uses 2r - r², which gives 0.75 at r = 0.5. Leaving RightSmooth or
                    // Smooth into Line or RightSmooth uses r², which gives 0.25. Smooth-style on
                    // both sides uses 3r² - 2r³, which gives 0.5. Every other pair, including
                    // unnamed kind values, stays linear.
                    switch (AxisKey[index - 1].Kind)
                    {
                        case KKind.Line:
                        case KKind.LeftSmooth:
                            switch (AxisKey[index].Kind)
                            {
                                case KKind.LeftSmooth:
                                case KKind.Smooth:
                                    sngR = (float)((2f * sngR) - Math.Pow((double)sngR, 2.0));
                                    break;
                            }
                            break;

                        case KKind.RightSmooth:
                        case KKind.Smooth:
                            switch (AxisKey[index].Kind)
                            {
                                case KKind.Line:
                                case KKind.RightSmooth:
                                    sngR = (float)Math.Pow((double)sngR, 2.0);
                                    break;

                                case KKind.LeftSmooth:
                                case KKind.Smooth:
                                    sngR = (float)((-2.0 * Math.Pow((double)sngR, 3.0)) + (3.0 * Math.Pow((double)sngR, 2.0)));
                                    break;
                            }
                            break;
                    }
                    // Weighted mix of the two volumes. Example: volumes 0.2 and 1.0 with eased r =
                    // 0.75 give 0.2·0.25 + 1.0·0.75 = 0.8.
                    Pow = (AxisKey[index - 1].Volume * (1f - sngR)) + (AxisKey[index].Volume * sngR);
                    break;
                }
                index++;
            }
            // Example: Pow -0.5 with sngAxisMin 0.8 gives Angle 0.4; Pow 0.5 with sngAxisMax 1.2
            // gives 0.6.
            if (Pow < 0f)
            {
                Angle = -Pow * sngAxisMin;
            }
            else
            {
                Angle = Pow * sngAxisMax;
            }
        }

        /// <summary>
        /// Blends morph weights in a fixed order. First comes the current action at CurrentTime.
        /// Then the composition action, also at CurrentTime, weighted by CompositionRatio. Last,
        /// the past action at PastTime takes (1 - PastRatio) against the blend so far. A negative
        /// action index skips that step. Example: current 2, composition 4, CompositionRatio 0.25
        /// gives 2.5; then past 1 with PastRatio 0.8 gives 2.5·0.8 + 1·0.2 = 2.2.
        /// </summary>
        public void AnimationMorph(clsAction.clsActionQue AQue, out float MorphWeight, out lifPrimitive.lifVertex MorphVtx0, out lifPrimitive.lifVertex MorphVtx1, bool boolLeft)
        {
            if (boolLeft)
            {
                MorphWeight = this.AnimationMorphL(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    MorphWeight = (this.AnimationMorphL(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (MorphWeight * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    MorphWeight = (MorphWeight * AQue.PastRatio) + (this.AnimationMorphL(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                // The blended weight then selects the vertex pair from the left index array.
                this.AnimationMorphVertex(MorphWeight, out MorphVtx0, out MorphVtx1, this.MorphNumL);
            }
            else
            {
                MorphWeight = this.AnimationMorphR(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    MorphWeight = (this.AnimationMorphR(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (MorphWeight * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    MorphWeight = (MorphWeight * AQue.PastRatio) + (this.AnimationMorphR(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                // The right side reads MorphKeyR tracks and MorphNumR indices but uses the same
                // queue ratios as the left.
                this.AnimationMorphVertex(MorphWeight, out MorphVtx0, out MorphVtx1, this.MorphNumR);
            }
        }

        /// <summary>
        /// Left morph weight for one action at one time. If the queue lists an alternate action for
        /// it, the alternate's left track is evaluated at the same time and mixed in by AlterRatio
        /// for this action.
        /// </summary>
        private float AnimationMorphL(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float MorphWeight;
            this.AnimationMorphCalculation(out MorphWeight, sngTime, this.Keys[intAction].MorphKeyL);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float AlterWeight;
                this.AnimationMorphCalculation(out AlterWeight, sngTime, this.Keys[AQue.AlterAction[intAction]].MorphKeyL);
                MorphWeight = (AlterWeight * AQue.AlterRatio[intAction]) + (MorphWeight * (1f - AQue.AlterRatio[intAction]));
            }
            return MorphWeight;
        }

        /// <summary>
        /// Same key search and easing as AnimationAngle, but with no axis scaling. The eased
        /// fraction is clamped to the range 0 to 1 so the weight lies between the two key volumes.
        /// Returns at once on a hit; beyond the last key or on an empty track the weight stays 0.
        /// </summary>
        public void AnimationMorphCalculation(out float MorphWeight, float sngTime, AnimationKey[] MorphKey)
        {
            MorphWeight = 0f;
            int index = 0;
            while (index < MorphKey.Length)
            {
                if (sngTime == MorphKey[index].Time)
                {
                    MorphWeight = MorphKey[index].Volume;
                    return;
                }
                if (sngTime < MorphKey[index].Time)
                {
                    float sngR = (sngTime - MorphKey[index - 1].Time) / (MorphKey[index].Time - MorphKey[index - 1].Time);
                    switch (MorphKey[index - 1].Kind)
                    {
                        case KKind.Line:
                        case KKind.LeftSmooth:
                            switch (MorphKey[index].Kind)
                            {
                                case KKind.LeftSmooth:
                                case KKind.Smooth:
                                    sngR = (float)((2f * sngR) - Math.Pow((double)sngR, 2.0));
                                    break;
                            }
                            break;

                        case KKind.RightSmooth:
                        case KKind.Smooth:
                            switch (MorphKey[index].Kind)
                            {
                                case KKind.Line:
                                case KKind.RightSmooth:
                                    sngR = (float)Math.Pow((double)sngR, 2.0);
                                    break;

                                case KKind.LeftSmooth:
                                case KKind.Smooth:
                                    sngR = (float)((-2.0 * Math.Pow((double)sngR, 3.0)) + (3.0 * Math.Pow((double)sngR, 2.0)));
                                    break;
                            }
                            break;
                    }
                    if (sngR < 0f)
                    {
                        sngR = 0f;
                    }
                    if (sngR > 1f)
                    {
                        sngR = 1f;
                    }
                    // Example: volumes 1 and 3 with r = 0.25 give 1.5, whose integer part later
                    // selects MorphNum[1].
                    MorphWeight = (MorphKey[index - 1].Volume * (1f - sngR)) + (MorphKey[index].Volume * sngR);
                    return;
                }
                index++;
            }
        }

        /// <summary>
        /// Right-side twin of AnimationMorphL, reading MorphKeyR of the action and of its
        /// alternate.
        /// </summary>
        private float AnimationMorphR(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float MorphWeight;
            this.AnimationMorphCalculation(out MorphWeight, sngTime, this.Keys[intAction].MorphKeyR);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float AlterWeight;
                this.AnimationMorphCalculation(out AlterWeight, sngTime, this.Keys[AQue.AlterAction[intAction]].MorphKeyR);
                MorphWeight = (AlterWeight * AQue.AlterRatio[intAction]) + (MorphWeight * (1f - AQue.AlterRatio[intAction]));
            }
            return MorphWeight;
        }

        /// <summary>
        /// Evaluates only action 0's left morph track at sngTime, with no queue, blending or
        /// alternate, then picks vertices from MorphNumL.
        /// </summary>
        public void AnimationMorphLady(out float MorphWeight, out lifPrimitive.lifVertex MorphVtx0, out lifPrimitive.lifVertex MorphVtx1, float sngTime)
        {
            this.AnimationMorphCalculation(out MorphWeight, sngTime, this.Keys[0].MorphKeyL);
            this.AnimationMorphVertex(MorphWeight, out MorphVtx0, out MorphVtx1, this.MorphNumL);
        }

        /// <summary>
        /// Casting truncates toward zero, so a weight of 1.6 returns the vertices at MorphNum[1]
        /// and MorphNum[2]. The weight's integer part must stay within 0 to MorphNum.Length - 1.
        /// The method is virtual, so a subclass can choose vertices another way.
        /// </summary>
        public virtual void AnimationMorphVertex(float MorphWeight, out lifPrimitive.lifVertex MorphVtx0, out lifPrimitive.lifVertex MorphVtx1, int[] MorphNum)
        {
            MorphVtx0 = this.mPrim.aryVertex[MorphNum[(int)MorphWeight]];
            // At the last index there is no next entry, so both outputs are the same vertex.
            if ((MorphNum.Length - 1) == (int)MorphWeight)
            {
                MorphVtx1 = MorphVtx0;
            }
            else
            {
                MorphVtx1 = this.mPrim.aryVertex[MorphNum[((int)MorphWeight) + 1]];
            }
        }

        /// <summary>
        /// Builds the rotation for the chosen side. For each axis in turn the angle is blended
        /// across current, composition and past actions with the same ratios and order as
        /// AnimationMorph. That angle becomes a rotation about the matching axis vector. Angles are
        /// blended before conversion, not quaternions.
        /// </summary>
        public Quaternion AnimationQuat(clsAction.clsActionQue AQue, bool boolLeft)
        {
            Quaternion QuatX;
            Quaternion QuatY;
            Quaternion QuatZ;
            float sngR;
            if (boolLeft)
            {
                sngR = this.AnimationAxisXKeyL(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    sngR = (this.AnimationAxisXKeyL(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (sngR * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    sngR = (sngR * AQue.PastRatio) + (this.AnimationAxisXKeyL(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                QuatX = Quaternion.RotationAxis(this.vecAxisX, sngR);
                sngR = this.AnimationAxisYKeyL(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    sngR = (this.AnimationAxisYKeyL(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (sngR * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    sngR = (sngR * AQue.PastRatio) + (this.AnimationAxisYKeyL(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                QuatY = Quaternion.RotationAxis(this.vecAxisY, sngR);
                sngR = this.AnimationAxisZKeyL(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    sngR = (this.AnimationAxisZKeyL(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (sngR * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    sngR = (sngR * AQue.PastRatio) + (this.AnimationAxisZKeyL(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                QuatZ = Quaternion.RotationAxis(this.vecAxisZ, sngR);
            }
            else
            {
                sngR = this.AnimationAxisXKeyR(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    sngR = (this.AnimationAxisXKeyR(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (sngR * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    sngR = (sngR * AQue.PastRatio) + (this.AnimationAxisXKeyR(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                QuatX = Quaternion.RotationAxis(this.vecAxisX, sngR);
                sngR = this.AnimationAxisYKeyR(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    sngR = (this.AnimationAxisYKeyR(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (sngR * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    sngR = (sngR * AQue.PastRatio) + (this.AnimationAxisYKeyR(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                QuatY = Quaternion.RotationAxis(this.vecAxisY, sngR);
                sngR = this.AnimationAxisZKeyR(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    sngR = (this.AnimationAxisZKeyR(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (sngR * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    sngR = (sngR * AQue.PastRatio) + (this.AnimationAxisZKeyR(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                QuatZ = Quaternion.RotationAxis(this.vecAxisZ, sngR);
            }
            // Quaternion products don't commute, so reordering these factors changes the pose
            // whenever two axes have non-zero angles.
            return Quaternion.Multiply(Quaternion.Multiply(QuatZ, QuatY), QuatX);
        }

        /// <summary>
        /// Left X angle for one action, mixed with the alternate action's left X angle by
        /// AlterRatio when one is set. The interpolated Pow is discarded, and the initial 0 for
        /// angle is replaced by the out call.
        /// </summary>
        private float AnimationAxisXKeyL(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float Pow;
            float angle = 0f;
            this.AnimationAngle(out Pow, out angle, sngTime, this.Keys[intAction].AxisXKeyL, this.sngAxisXMin, this.sngAxisXMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float AlterAngle;
                this.AnimationAngle(out Pow, out AlterAngle, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisXKeyL, this.sngAxisXMin, this.sngAxisXMax);
                angle = (AlterAngle * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        /// <summary>
        /// Left Y counterpart of AnimationAxisXKeyL, using the Y limits.
        /// </summary>
        private float AnimationAxisYKeyL(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float Pow;
            float angle = 0f;
            this.AnimationAngle(out Pow, out angle, sngTime, this.Keys[intAction].AxisYKeyL, this.sngAxisYMin, this.sngAxisYMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float AlterAngle;
                this.AnimationAngle(out Pow, out AlterAngle, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisYKeyL, this.sngAxisYMin, this.sngAxisYMax);
                angle = (AlterAngle * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        /// <summary>
        /// Left Z counterpart, using the Z limits.
        /// </summary>
        private float AnimationAxisZKeyL(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float Pow;
            float angle = 0f;
            this.AnimationAngle(out Pow, out angle, sngTime, this.Keys[intAction].AxisZKeyL, this.sngAxisZMin, this.sngAxisZMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float AlterAngle;
                this.AnimationAngle(out Pow, out AlterAngle, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisZKeyL, this.sngAxisZMin, this.sngAxisZMax);
                angle = (AlterAngle * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        /// <summary>
        /// Right X counterpart, reading AxisXKeyR of the action and its alternate.
        /// </summary>
        private float AnimationAxisXKeyR(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float Pow;
            float angle = 0f;
            this.AnimationAngle(out Pow, out angle, sngTime, this.Keys[intAction].AxisXKeyR, this.sngAxisXMin, this.sngAxisXMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float AlterAngle;
                this.AnimationAngle(out Pow, out AlterAngle, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisXKeyR, this.sngAxisXMin, this.sngAxisXMax);
                angle = (AlterAngle * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        /// <summary>
        /// Right Y counterpart, reading AxisYKeyR.
        /// </summary>
        private float AnimationAxisYKeyR(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float Pow;
            float angle = 0f;
            this.AnimationAngle(out Pow, out angle, sngTime, this.Keys[intAction].AxisYKeyR, this.sngAxisYMin, this.sngAxisYMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float AlterAngle;
                this.AnimationAngle(out Pow, out AlterAngle, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisYKeyR, this.sngAxisYMin, this.sngAxisYMax);
                angle = (AlterAngle * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        /// <summary>
        /// Right Z counterpart, reading AxisZKeyR.
        /// </summary>
        private float AnimationAxisZKeyR(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float Pow;
            float angle = 0f;
            this.AnimationAngle(out Pow, out angle, sngTime, this.Keys[intAction].AxisZKeyR, this.sngAxisZMin, this.sngAxisZMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float AlterAngle;
                this.AnimationAngle(out Pow, out AlterAngle, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisZKeyR, this.sngAxisZMin, this.sngAxisZMax);
                angle = (AlterAngle * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        /// <summary>
        /// Rotation from action 0's left axis tracks only, with no queue or blending, combined in
        /// the same Z, Y, X order as AnimationQuat.
        /// </summary>
        public Quaternion AnimationQuatLady(float sngTime)
        {
            float Pow;
            float angle = 0f;
            this.AnimationAngle(out Pow, out angle, sngTime, this.Keys[0].AxisXKeyL, this.sngAxisXMin, this.sngAxisXMax);
            Quaternion QuatX = Quaternion.RotationAxis(this.vecAxisX, angle);
            this.AnimationAngle(out Pow, out angle, sngTime, this.Keys[0].AxisYKeyL, this.sngAxisYMin, this.sngAxisYMax);
            Quaternion QuatY = Quaternion.RotationAxis(this.vecAxisY, angle);
            this.AnimationAngle(out Pow, out angle, sngTime, this.Keys[0].AxisZKeyL, this.sngAxisZMin, this.sngAxisZMax);
            Quaternion QuatZ = Quaternion.RotationAxis(this.vecAxisZ, angle);
            return Quaternion.Multiply(Quaternion.Multiply(QuatZ, QuatY), QuatX);
        }

        /// <summary>
        /// Reads an Int16 count and that many Int16 indices for MorphNumL, then the same for
        /// MorphNumR. Then for each of Action.ActionNum actions it reads eight tracks in the order
        /// MorphL, MorphR, XL, XR, YL, YR, ZL, ZR. Each track is an Int16 count followed, per key,
        /// by Single Time, Single Volume and Int16 Kind. A negative count makes the array
        /// allocation throw.
        /// </summary>
        public void LifeOpen(System.IO.BinaryReader fr, clsAction Action)
        {
            int intCount = fr.ReadInt16();
            this.MorphNumL = new int[intCount];
            int index = 0;
            while (index < this.MorphNumL.Length)
            {
                this.MorphNumL[index] = fr.ReadInt16();
                index++;
            }
            intCount = fr.ReadInt16();
            this.MorphNumR = new int[intCount];
            int iMorphNumR = 0;
            while (iMorphNumR < this.MorphNumR.Length)
            {
                this.MorphNumR[iMorphNumR] = fr.ReadInt16();
                iMorphNumR++;
            }
            // AnimationKeys is a struct, so the writes below go through the array element in
            // place; copying an element into a local first would drop them.
            this.Keys = new AnimationKeys[Action.ActionNum];
            int intAction = 0;
            while (intAction < this.Keys.Length)
            {
                intCount = fr.ReadInt16();
                this.Keys[intAction].MorphKeyL = new AnimationKey[intCount];
                int iMorphL = 0;
                while (iMorphL < this.Keys[intAction].MorphKeyL.Length)
                {
                    this.Keys[intAction].MorphKeyL[iMorphL].Time = fr.ReadSingle();
                    this.Keys[intAction].MorphKeyL[iMorphL].Volume = fr.ReadSingle();
                    // The cast doesn't check the range, so values outside 0 to 3 become unnamed
                    // kinds, which the easing switches leave linear.
                    this.Keys[intAction].MorphKeyL[iMorphL].Kind = (KKind)fr.ReadInt16();
                    iMorphL++;
                }
                intCount = fr.ReadInt16();
                this.Keys[intAction].MorphKeyR = new AnimationKey[intCount];
                int iMorphR = 0;
                while (iMorphR < this.Keys[intAction].MorphKeyR.Length)
                {
                    this.Keys[intAction].MorphKeyR[iMorphR].Time = fr.ReadSingle();
                    this.Keys[intAction].MorphKeyR[iMorphR].Volume = fr.ReadSingle();
                    this.Keys[intAction].MorphKeyR[iMorphR].Kind = (KKind)fr.ReadInt16();
                    iMorphR++;
                }
                intCount = fr.ReadInt16();
                this.Keys[intAction].AxisXKeyL = new AnimationKey[intCount];
                int iAxisXL = 0;
                while (iAxisXL < this.Keys[intAction].AxisXKeyL.Length)
                {
                    this.Keys[intAction].AxisXKeyL[iAxisXL].Time = fr.ReadSingle();
                    this.Keys[intAction].AxisXKeyL[iAxisXL].Volume = fr.ReadSingle();
                    this.Keys[intAction].AxisXKeyL[iAxisXL].Kind = (KKind)fr.ReadInt16();
                    iAxisXL++;
                }
                intCount = fr.ReadInt16();
                this.Keys[intAction].AxisXKeyR = new AnimationKey[intCount];
                int iAxisXR = 0;
                while (iAxisXR < this.Keys[intAction].AxisXKeyR.Length)
                {
                    this.Keys[intAction].AxisXKeyR[iAxisXR].Time = fr.ReadSingle();
                    this.Keys[intAction].AxisXKeyR[iAxisXR].Volume = fr.ReadSingle();
                    this.Keys[intAction].AxisXKeyR[iAxisXR].Kind = (KKind)fr.ReadInt16();
                    iAxisXR++;
                }
                intCount = fr.ReadInt16();
                this.Keys[intAction].AxisYKeyL = new AnimationKey[intCount];
                int iAxisYL = 0;
                while (iAxisYL < this.Keys[intAction].AxisYKeyL.Length)
                {
                    this.Keys[intAction].AxisYKeyL[iAxisYL].Time = fr.ReadSingle();
                    this.Keys[intAction].AxisYKeyL[iAxisYL].Volume = fr.ReadSingle();
                    this.Keys[intAction].AxisYKeyL[iAxisYL].Kind = (KKind)fr.ReadInt16();
                    iAxisYL++;
                }
                intCount = fr.ReadInt16();
                this.Keys[intAction].AxisYKeyR = new AnimationKey[intCount];
                int iAxisYR = 0;
                while (iAxisYR < this.Keys[intAction].AxisYKeyR.Length)
                {
                    this.Keys[intAction].AxisYKeyR[iAxisYR].Time = fr.ReadSingle();
                    this.Keys[intAction].AxisYKeyR[iAxisYR].Volume = fr.ReadSingle();
                    this.Keys[intAction].AxisYKeyR[iAxisYR].Kind = (KKind)fr.ReadInt16();
                    iAxisYR++;
                }
                intCount = fr.ReadInt16();
                this.Keys[intAction].AxisZKeyL = new AnimationKey[intCount];
                int iAxisZL = 0;
                while (iAxisZL < this.Keys[intAction].AxisZKeyL.Length)
                {
                    this.Keys[intAction].AxisZKeyL[iAxisZL].Time = fr.ReadSingle();
                    this.Keys[intAction].AxisZKeyL[iAxisZL].Volume = fr.ReadSingle();
                    this.Keys[intAction].AxisZKeyL[iAxisZL].Kind = (KKind)fr.ReadInt16();
                    iAxisZL++;
                }
                intCount = fr.ReadInt16();
                this.Keys[intAction].AxisZKeyR = new AnimationKey[intCount];
                int iAxisZR = 0;
                while (iAxisZR < this.Keys[intAction].AxisZKeyR.Length)
                {
                    this.Keys[intAction].AxisZKeyR[iAxisZR].Time = fr.ReadSingle();
                    this.Keys[intAction].AxisZKeyR[iAxisZR].Volume = fr.ReadSingle();
                    this.Keys[intAction].AxisZKeyR[iAxisZR].Kind = (KKind)fr.ReadInt16();
                    iAxisZR++;
                }
                intAction++;
            }
        }

        /// <summary>
        /// Writes the same layout LifeOpen reads, with the same track order and field types.
        /// Convert.ToInt16 throws OverflowException for any count or index above 32767.
        /// </summary>
        public void LifeSave(System.IO.BinaryWriter sr, clsAction Action)
        {
            sr.Write(Convert.ToInt16(this.MorphNumL.Length));
            int index = 0;
            while (index < this.MorphNumL.Length)
            {
                sr.Write(Convert.ToInt16(this.MorphNumL[index]));
                index++;
            }
            sr.Write(Convert.ToInt16(this.MorphNumR.Length));
            int iMorphNumR = 0;
            while (iMorphNumR < this.MorphNumR.Length)
            {
                sr.Write(Convert.ToInt16(this.MorphNumR[iMorphNumR]));
                iMorphNumR++;
            }
            int intAction = 0;
            while (intAction < this.Keys.Length)
            {
                // An action not flagged in boolActive writes no bytes, so the stream holds one
                // track set per active action, in action order.
                if (Action.boolActive[intAction])
                {
                    sr.Write(Convert.ToInt16(this.Keys[intAction].MorphKeyL.Length));
                    int iMorphL = 0;
                    while (iMorphL < this.Keys[intAction].MorphKeyL.Length)
                    {
                        sr.Write(this.Keys[intAction].MorphKeyL[iMorphL].Time);
                        sr.Write(this.Keys[intAction].MorphKeyL[iMorphL].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[intAction].MorphKeyL[iMorphL].Kind));
                        iMorphL++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[intAction].MorphKeyR.Length));
                    int iMorphR = 0;
                    while (iMorphR < this.Keys[intAction].MorphKeyR.Length)
                    {
                        sr.Write(this.Keys[intAction].MorphKeyR[iMorphR].Time);
                        sr.Write(this.Keys[intAction].MorphKeyR[iMorphR].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[intAction].MorphKeyR[iMorphR].Kind));
                        iMorphR++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[intAction].AxisXKeyL.Length));
                    int iAxisXL = 0;
                    while (iAxisXL < this.Keys[intAction].AxisXKeyL.Length)
                    {
                        sr.Write(this.Keys[intAction].AxisXKeyL[iAxisXL].Time);
                        sr.Write(this.Keys[intAction].AxisXKeyL[iAxisXL].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[intAction].AxisXKeyL[iAxisXL].Kind));
                        iAxisXL++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[intAction].AxisXKeyR.Length));
                    int iAxisXR = 0;
                    while (iAxisXR < this.Keys[intAction].AxisXKeyR.Length)
                    {
                        sr.Write(this.Keys[intAction].AxisXKeyR[iAxisXR].Time);
                        sr.Write(this.Keys[intAction].AxisXKeyR[iAxisXR].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[intAction].AxisXKeyR[iAxisXR].Kind));
                        iAxisXR++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[intAction].AxisYKeyL.Length));
                    int iAxisYL = 0;
                    while (iAxisYL < this.Keys[intAction].AxisYKeyL.Length)
                    {
                        sr.Write(this.Keys[intAction].AxisYKeyL[iAxisYL].Time);
                        sr.Write(this.Keys[intAction].AxisYKeyL[iAxisYL].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[intAction].AxisYKeyL[iAxisYL].Kind));
                        iAxisYL++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[intAction].AxisYKeyR.Length));
                    int iAxisYR = 0;
                    while (iAxisYR < this.Keys[intAction].AxisYKeyR.Length)
                    {
                        sr.Write(this.Keys[intAction].AxisYKeyR[iAxisYR].Time);
                        sr.Write(this.Keys[intAction].AxisYKeyR[iAxisYR].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[intAction].AxisYKeyR[iAxisYR].Kind));
                        iAxisYR++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[intAction].AxisZKeyL.Length));
                    int iAxisZL = 0;
                    while (iAxisZL < this.Keys[intAction].AxisZKeyL.Length)
                    {
                        sr.Write(this.Keys[intAction].AxisZKeyL[iAxisZL].Time);
                        sr.Write(this.Keys[intAction].AxisZKeyL[iAxisZL].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[intAction].AxisZKeyL[iAxisZL].Kind));
                        iAxisZL++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[intAction].AxisZKeyR.Length));
                    int iAxisZR = 0;
                    while (iAxisZR < this.Keys[intAction].AxisZKeyR.Length)
                    {
                        sr.Write(this.Keys[intAction].AxisZKeyR[iAxisZR].Time);
                        sr.Write(this.Keys[intAction].AxisZKeyR[iAxisZR].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[intAction].AxisZKeyR[iAxisZR].Kind));
                        iAxisZR++;
                    }
                }
                intAction++;
            }
        }

        /// <summary>
        /// One keyframe: Time is compared with the evaluation time, Volume is the value blended
        /// between keys, and Kind selects the easing on each side.
        /// </summary>
        public struct AnimationKey
        {
            public float Time;
            public float Volume;
            public lifAnimation.KKind Kind;
        }

        /// <summary>
        /// All key tracks of one action; the L and R arrays are chosen by the boolLeft argument,
        /// and the Lady methods use only L.
        /// </summary>
        public struct AnimationKeys
        {
            public lifAnimation.AnimationKey[] MorphKeyL;
            public lifAnimation.AnimationKey[] MorphKeyR;
            public lifAnimation.AnimationKey[] AxisXKeyL;
            public lifAnimation.AnimationKey[] AxisXKeyR;
            public lifAnimation.AnimationKey[] AxisYKeyL;
            public lifAnimation.AnimationKey[] AxisYKeyR;
            public lifAnimation.AnimationKey[] AxisZKeyL;
            public lifAnimation.AnimationKey[] AxisZKeyR;
        }

        /// <summary>
        /// Easing tag on a key, read both for the key a segment leaves and for the key it enters.
        /// The numeric values are stored as Int16 in files, so reordering the members changes how
        /// saved data is read.
        /// </summary>
        public enum KKind
        {
            Line,
            RightSmooth,
            LeftSmooth,
            Smooth
        }
    }
}
