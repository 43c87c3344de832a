namespace Planet.ALife
{
    using System;
    using Microsoft.DirectX;

    public class lifAnimation
    {
        private lifPrimitive mPrim;
        public float sngAxisXMax;
        public float sngAxisXMin;
        public float sngAxisYMax;
        public float sngAxisYMin;
        public float sngAxisZMax;
        public float sngAxisZMin;
        public Vector3 vecAxisX = new Vector3(1f, 0f, 0f);
        public Vector3 vecAxisY = new Vector3(0f, 1f, 0f);
        public Vector3 vecAxisZ = new Vector3(0f, 0f, 1f);
        protected int[] MorphNumL;
        protected int[] MorphNumR;
        public AnimationKeys[] Keys;

        public lifAnimation()
        {
        }

        public lifAnimation(lifPrimitive LPrim)
        {
            this.mPrim = LPrim;
        }

        public void AnimationAngle(out float Pow, out float Angle, float sngTime, AnimationKey[] AxisKey, float sngAxisMin, float sngAxisMax)
        {
            Pow = 0f;
            Angle = 0f;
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
                    float sngR = (sngTime - AxisKey[index - 1].Time) / (AxisKey[index].Time - AxisKey[index - 1].Time);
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
                    Pow = (AxisKey[index - 1].Volume * (1f - sngR)) + (AxisKey[index].Volume * sngR);
                    break;
                }
                index++;
            }
            if (Pow < 0f)
            {
                Angle = -Pow * sngAxisMin;
            }
            else
            {
                Angle = Pow * sngAxisMax;
            }
        }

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
                this.AnimationMorphVertex(MorphWeight, out MorphVtx0, out MorphVtx1, this.MorphNumR);
            }
        }

        private float AnimationMorphL(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float num2;
            this.AnimationMorphCalculation(out num2, sngTime, this.Keys[intAction].MorphKeyL);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float num;
                this.AnimationMorphCalculation(out num, sngTime, this.Keys[AQue.AlterAction[intAction]].MorphKeyL);
                num2 = (num * AQue.AlterRatio[intAction]) + (num2 * (1f - AQue.AlterRatio[intAction]));
            }
            return num2;
        }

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
                    MorphWeight = (MorphKey[index - 1].Volume * (1f - sngR)) + (MorphKey[index].Volume * sngR);
                    return;
                }
                index++;
            }
        }

        private float AnimationMorphR(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float num2;
            this.AnimationMorphCalculation(out num2, sngTime, this.Keys[intAction].MorphKeyR);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float num;
                this.AnimationMorphCalculation(out num, sngTime, this.Keys[AQue.AlterAction[intAction]].MorphKeyR);
                num2 = (num * AQue.AlterRatio[intAction]) + (num2 * (1f - AQue.AlterRatio[intAction]));
            }
            return num2;
        }

        public void AnimationMorphLady(out float MorphWeight, out lifPrimitive.lifVertex MorphVtx0, out lifPrimitive.lifVertex MorphVtx1, float sngTime)
        {
            this.AnimationMorphCalculation(out MorphWeight, sngTime, this.Keys[0].MorphKeyL);
            this.AnimationMorphVertex(MorphWeight, out MorphVtx0, out MorphVtx1, this.MorphNumL);
        }

        public virtual void AnimationMorphVertex(float MorphWeight, out lifPrimitive.lifVertex MorphVtx0, out lifPrimitive.lifVertex MorphVtx1, int[] MorphNum)
        {
            MorphVtx0 = this.mPrim.aryVertex[MorphNum[(int)MorphWeight]];
            if ((MorphNum.Length - 1) == (int)MorphWeight)
            {
                MorphVtx1 = MorphVtx0;
            }
            else
            {
                MorphVtx1 = this.mPrim.aryVertex[MorphNum[((int)MorphWeight) + 1]];
            }
        }

        public Quaternion AnimationQuat(clsAction.clsActionQue AQue, bool boolLeft)
        {
            Quaternion quaternion;
            Quaternion quaternion3;
            Quaternion quaternion4;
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
                quaternion = Quaternion.RotationAxis(this.vecAxisX, sngR);
                sngR = this.AnimationAxisYKeyL(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    sngR = (this.AnimationAxisYKeyL(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (sngR * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    sngR = (sngR * AQue.PastRatio) + (this.AnimationAxisYKeyL(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                quaternion3 = Quaternion.RotationAxis(this.vecAxisY, sngR);
                sngR = this.AnimationAxisZKeyL(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    sngR = (this.AnimationAxisZKeyL(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (sngR * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    sngR = (sngR * AQue.PastRatio) + (this.AnimationAxisZKeyL(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                quaternion4 = Quaternion.RotationAxis(this.vecAxisZ, sngR);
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
                quaternion = Quaternion.RotationAxis(this.vecAxisX, sngR);
                sngR = this.AnimationAxisYKeyR(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    sngR = (this.AnimationAxisYKeyR(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (sngR * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    sngR = (sngR * AQue.PastRatio) + (this.AnimationAxisYKeyR(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                quaternion3 = Quaternion.RotationAxis(this.vecAxisY, sngR);
                sngR = this.AnimationAxisZKeyR(AQue, AQue.CurrentAction, AQue.CurrentTime);
                if (AQue.CompositionAction >= 0)
                {
                    sngR = (this.AnimationAxisZKeyR(AQue, AQue.CompositionAction, AQue.CurrentTime) * AQue.CompositionRatio) + (sngR * (1f - AQue.CompositionRatio));
                }
                if (AQue.PastAction >= 0)
                {
                    sngR = (sngR * AQue.PastRatio) + (this.AnimationAxisZKeyR(AQue, AQue.PastAction, AQue.PastTime) * (1f - AQue.PastRatio));
                }
                quaternion4 = Quaternion.RotationAxis(this.vecAxisZ, sngR);
            }
            return Quaternion.Multiply(Quaternion.Multiply(quaternion4, quaternion3), quaternion);
        }

        private float AnimationAxisXKeyL(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float num2;
            float angle = 0f;
            this.AnimationAngle(out num2, out angle, sngTime, this.Keys[intAction].AxisXKeyL, this.sngAxisXMin, this.sngAxisXMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float num;
                this.AnimationAngle(out num2, out num, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisXKeyL, this.sngAxisXMin, this.sngAxisXMax);
                angle = (num * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        private float AnimationAxisYKeyL(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float num2;
            float angle = 0f;
            this.AnimationAngle(out num2, out angle, sngTime, this.Keys[intAction].AxisYKeyL, this.sngAxisYMin, this.sngAxisYMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float num;
                this.AnimationAngle(out num2, out num, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisYKeyL, this.sngAxisYMin, this.sngAxisYMax);
                angle = (num * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        private float AnimationAxisZKeyL(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float num2;
            float angle = 0f;
            this.AnimationAngle(out num2, out angle, sngTime, this.Keys[intAction].AxisZKeyL, this.sngAxisZMin, this.sngAxisZMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float num;
                this.AnimationAngle(out num2, out num, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisZKeyL, this.sngAxisZMin, this.sngAxisZMax);
                angle = (num * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        private float AnimationAxisXKeyR(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float num2;
            float angle = 0f;
            this.AnimationAngle(out num2, out angle, sngTime, this.Keys[intAction].AxisXKeyR, this.sngAxisXMin, this.sngAxisXMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float num;
                this.AnimationAngle(out num2, out num, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisXKeyR, this.sngAxisXMin, this.sngAxisXMax);
                angle = (num * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        private float AnimationAxisYKeyR(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float num2;
            float angle = 0f;
            this.AnimationAngle(out num2, out angle, sngTime, this.Keys[intAction].AxisYKeyR, this.sngAxisYMin, this.sngAxisYMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float num;
                this.AnimationAngle(out num2, out num, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisYKeyR, this.sngAxisYMin, this.sngAxisYMax);
                angle = (num * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        private float AnimationAxisZKeyR(clsAction.clsActionQue AQue, int intAction, float sngTime)
        {
            float num2;
            float angle = 0f;
            this.AnimationAngle(out num2, out angle, sngTime, this.Keys[intAction].AxisZKeyR, this.sngAxisZMin, this.sngAxisZMax);
            if (AQue.AlterAction[intAction] >= 0)
            {
                float num;
                this.AnimationAngle(out num2, out num, sngTime, this.Keys[AQue.AlterAction[intAction]].AxisZKeyR, this.sngAxisZMin, this.sngAxisZMax);
                angle = (num * AQue.AlterRatio[intAction]) + (angle * (1f - AQue.AlterRatio[intAction]));
            }
            return angle;
        }

        public Quaternion AnimationQuatLady(float sngTime)
        {
            float num;
            float angle = 0f;
            this.AnimationAngle(out num, out angle, sngTime, this.Keys[0].AxisXKeyL, this.sngAxisXMin, this.sngAxisXMax);
            Quaternion quaternion = Quaternion.RotationAxis(this.vecAxisX, angle);
            this.AnimationAngle(out num, out angle, sngTime, this.Keys[0].AxisYKeyL, this.sngAxisYMin, this.sngAxisYMax);
            Quaternion quaternion2 = Quaternion.RotationAxis(this.vecAxisY, angle);
            this.AnimationAngle(out num, out angle, sngTime, this.Keys[0].AxisZKeyL, this.sngAxisZMin, this.sngAxisZMax);
            Quaternion quaternion3 = Quaternion.RotationAxis(this.vecAxisZ, angle);
            return Quaternion.Multiply(Quaternion.Multiply(quaternion3, quaternion2), quaternion);
        }

        public void LifeOpen(System.IO.BinaryReader fr, clsAction Action)
        {
            int num2 = fr.ReadInt16();
            this.MorphNumL = new int[num2];
            int index = 0;
            while (index < this.MorphNumL.Length)
            {
                this.MorphNumL[index] = fr.ReadInt16();
                index++;
            }
            num2 = fr.ReadInt16();
            this.MorphNumR = new int[num2];
            int num3 = 0;
            while (num3 < this.MorphNumR.Length)
            {
                this.MorphNumR[num3] = fr.ReadInt16();
                num3++;
            }
            this.Keys = new AnimationKeys[Action.ActionNum];
            int num4 = 0;
            while (num4 < this.Keys.Length)
            {
                num2 = fr.ReadInt16();
                this.Keys[num4].MorphKeyL = new AnimationKey[num2];
                int num5 = 0;
                while (num5 < this.Keys[num4].MorphKeyL.Length)
                {
                    this.Keys[num4].MorphKeyL[num5].Time = fr.ReadSingle();
                    this.Keys[num4].MorphKeyL[num5].Volume = fr.ReadSingle();
                    this.Keys[num4].MorphKeyL[num5].Kind = (KKind)fr.ReadInt16();
                    num5++;
                }
                num2 = fr.ReadInt16();
                this.Keys[num4].MorphKeyR = new AnimationKey[num2];
                int num6 = 0;
                while (num6 < this.Keys[num4].MorphKeyR.Length)
                {
                    this.Keys[num4].MorphKeyR[num6].Time = fr.ReadSingle();
                    this.Keys[num4].MorphKeyR[num6].Volume = fr.ReadSingle();
                    this.Keys[num4].MorphKeyR[num6].Kind = (KKind)fr.ReadInt16();
                    num6++;
                }
                num2 = fr.ReadInt16();
                this.Keys[num4].AxisXKeyL = new AnimationKey[num2];
                int num7 = 0;
                while (num7 < this.Keys[num4].AxisXKeyL.Length)
                {
                    this.Keys[num4].AxisXKeyL[num7].Time = fr.ReadSingle();
                    this.Keys[num4].AxisXKeyL[num7].Volume = fr.ReadSingle();
                    this.Keys[num4].AxisXKeyL[num7].Kind = (KKind)fr.ReadInt16();
                    num7++;
                }
                num2 = fr.ReadInt16();
                this.Keys[num4].AxisXKeyR = new AnimationKey[num2];
                int num8 = 0;
                while (num8 < this.Keys[num4].AxisXKeyR.Length)
                {
                    this.Keys[num4].AxisXKeyR[num8].Time = fr.ReadSingle();
                    this.Keys[num4].AxisXKeyR[num8].Volume = fr.ReadSingle();
                    this.Keys[num4].AxisXKeyR[num8].Kind = (KKind)fr.ReadInt16();
                    num8++;
                }
                num2 = fr.ReadInt16();
                this.Keys[num4].AxisYKeyL = new AnimationKey[num2];
                int num9 = 0;
                while (num9 < this.Keys[num4].AxisYKeyL.Length)
                {
                    this.Keys[num4].AxisYKeyL[num9].Time = fr.ReadSingle();
                    this.Keys[num4].AxisYKeyL[num9].Volume = fr.ReadSingle();
                    this.Keys[num4].AxisYKeyL[num9].Kind = (KKind)fr.ReadInt16();
                    num9++;
                }
                num2 = fr.ReadInt16();
                this.Keys[num4].AxisYKeyR = new AnimationKey[num2];
                int num10 = 0;
                while (num10 < this.Keys[num4].AxisYKeyR.Length)
                {
                    this.Keys[num4].AxisYKeyR[num10].Time = fr.ReadSingle();
                    this.Keys[num4].AxisYKeyR[num10].Volume = fr.ReadSingle();
                    this.Keys[num4].AxisYKeyR[num10].Kind = (KKind)fr.ReadInt16();
                    num10++;
                }
                num2 = fr.ReadInt16();
                this.Keys[num4].AxisZKeyL = new AnimationKey[num2];
                int num11 = 0;
                while (num11 < this.Keys[num4].AxisZKeyL.Length)
                {
                    this.Keys[num4].AxisZKeyL[num11].Time = fr.ReadSingle();
                    this.Keys[num4].AxisZKeyL[num11].Volume = fr.ReadSingle();
                    this.Keys[num4].AxisZKeyL[num11].Kind = (KKind)fr.ReadInt16();
                    num11++;
                }
                num2 = fr.ReadInt16();
                this.Keys[num4].AxisZKeyR = new AnimationKey[num2];
                int num12 = 0;
                while (num12 < this.Keys[num4].AxisZKeyR.Length)
                {
                    this.Keys[num4].AxisZKeyR[num12].Time = fr.ReadSingle();
                    this.Keys[num4].AxisZKeyR[num12].Volume = fr.ReadSingle();
                    this.Keys[num4].AxisZKeyR[num12].Kind = (KKind)fr.ReadInt16();
                    num12++;
                }
                num4++;
            }
        }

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
            int num2 = 0;
            while (num2 < this.MorphNumR.Length)
            {
                sr.Write(Convert.ToInt16(this.MorphNumR[num2]));
                num2++;
            }
            int num3 = 0;
            while (num3 < this.Keys.Length)
            {
                if (Action.boolActive[num3])
                {
                    sr.Write(Convert.ToInt16(this.Keys[num3].MorphKeyL.Length));
                    int num4 = 0;
                    while (num4 < this.Keys[num3].MorphKeyL.Length)
                    {
                        sr.Write(this.Keys[num3].MorphKeyL[num4].Time);
                        sr.Write(this.Keys[num3].MorphKeyL[num4].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[num3].MorphKeyL[num4].Kind));
                        num4++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[num3].MorphKeyR.Length));
                    int num5 = 0;
                    while (num5 < this.Keys[num3].MorphKeyR.Length)
                    {
                        sr.Write(this.Keys[num3].MorphKeyR[num5].Time);
                        sr.Write(this.Keys[num3].MorphKeyR[num5].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[num3].MorphKeyR[num5].Kind));
                        num5++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[num3].AxisXKeyL.Length));
                    int num6 = 0;
                    while (num6 < this.Keys[num3].AxisXKeyL.Length)
                    {
                        sr.Write(this.Keys[num3].AxisXKeyL[num6].Time);
                        sr.Write(this.Keys[num3].AxisXKeyL[num6].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[num3].AxisXKeyL[num6].Kind));
                        num6++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[num3].AxisXKeyR.Length));
                    int num7 = 0;
                    while (num7 < this.Keys[num3].AxisXKeyR.Length)
                    {
                        sr.Write(this.Keys[num3].AxisXKeyR[num7].Time);
                        sr.Write(this.Keys[num3].AxisXKeyR[num7].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[num3].AxisXKeyR[num7].Kind));
                        num7++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[num3].AxisYKeyL.Length));
                    int num8 = 0;
                    while (num8 < this.Keys[num3].AxisYKeyL.Length)
                    {
                        sr.Write(this.Keys[num3].AxisYKeyL[num8].Time);
                        sr.Write(this.Keys[num3].AxisYKeyL[num8].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[num3].AxisYKeyL[num8].Kind));
                        num8++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[num3].AxisYKeyR.Length));
                    int num9 = 0;
                    while (num9 < this.Keys[num3].AxisYKeyR.Length)
                    {
                        sr.Write(this.Keys[num3].AxisYKeyR[num9].Time);
                        sr.Write(this.Keys[num3].AxisYKeyR[num9].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[num3].AxisYKeyR[num9].Kind));
                        num9++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[num3].AxisZKeyL.Length));
                    int num10 = 0;
                    while (num10 < this.Keys[num3].AxisZKeyL.Length)
                    {
                        sr.Write(this.Keys[num3].AxisZKeyL[num10].Time);
                        sr.Write(this.Keys[num3].AxisZKeyL[num10].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[num3].AxisZKeyL[num10].Kind));
                        num10++;
                    }
                    sr.Write(Convert.ToInt16(this.Keys[num3].AxisZKeyR.Length));
                    int num11 = 0;
                    while (num11 < this.Keys[num3].AxisZKeyR.Length)
                    {
                        sr.Write(this.Keys[num3].AxisZKeyR[num11].Time);
                        sr.Write(this.Keys[num3].AxisZKeyR[num11].Volume);
                        sr.Write(Convert.ToInt16((int)this.Keys[num3].AxisZKeyR[num11].Kind));
                        num11++;
                    }
                }
                num3++;
            }
        }

        public struct AnimationKey
        {
            public float Time;
            public float Volume;
            public lifAnimation.KKind Kind;
        }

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

        public enum KKind
        {
            Line,
            RightSmooth,
            LeftSmooth,
            Smooth
        }
    }
}
