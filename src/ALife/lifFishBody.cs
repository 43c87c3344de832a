using System;
using System.IO;

namespace Planet.ALife
{
    /// <summary>
    /// 魚体（頭から尾への断面 × 背から腹への半周の格子）
    /// </summary>
    internal class lifFishBody : lifPrimitive
    {
        private int mintBodyH;      // 断面の数（頭→尾）
        private int mintBodyV;      // 断面の頂点数（背→腹）
        // レベル毎の断面数と断面頂点数
        private static readonly int[] LevelH = { 0, 9, 5, 3, 2 };
        private static readonly int[] LevelV = { 0, 5, 3, 3, 2 };

        public lifFishBody(ALifeEffect myEffect, lifPrimitives myPrimitives)
            : base(myEffect, myPrimitives)
        {
        }

        public override void FileOpen(BinaryReader fr)
        {
            base.FileOpen(fr);
            mintBodyH = fr.ReadInt16();
            mintBodyV = fr.ReadInt16();
            for (int l = PrimLevel; l <= 4; l++)
            {
                BuildFishBody(l);
            }
        }

        private void BuildFishBody(int intLevel)
        {
            // At PrimLevel the full grid is kept. Other levels take at most the LevelH and LevelV
            // entries, and never more than the source has. Index 0 of the tables is never read,
            // because level 0 is built only when it is PrimLevel.
            int Vh = mintBodyH;
            int Vv = mintBodyV;
            int i = 0;

            if (intLevel != PrimLevel)
            {
                Vh = Math.Min(LevelH[intLevel], mintBodyH);
                Vv = Math.Min(LevelV[intLevel], mintBodyV);
            }
            PFace[intLevel].Vpt = new short[Vh * Vv];
            PFace[intLevel].F = new short[(Vh - 1) * (Vv - 1) * 2 * 3];

            // 頭と尾の断面、背と腹の頂点は必ず残す
            for (int ih = 0; ih < Vh; ih++)
            {
                for (int iv = 0; iv < Vv; iv++)
                {
                    // Integer division maps the first and last sections and vertices onto
                    // themselves. For example, 12 sections cut to 5 pick 0, 2, 5, 8 and 11. A
                    // count of 1 divides by zero.
                    SelectVertex(intLevel, ih * Vv + iv,
                        ih * (mintBodyH - 1) / (Vh - 1) * mintBodyV + iv * (mintBodyV - 1) / (Vv - 1));
                }
            }
            for (int ih = 0; ih < Vh - 1; ih++)
            {
                for (int iv = 0; iv < Vv - 1; iv++)
                {
                    short V0 = (short)(ih * Vv + iv);
                    SelectFace(intLevel, i, V0, (short)(V0 + Vv), (short)(V0 + 1));
                    i++;
                    SelectFace(intLevel, i, (short)(V0 + 1), (short)(V0 + Vv), (short)(V0 + Vv + 1));
                    i++;
                }
            }
        }
    }
}
