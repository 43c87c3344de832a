using System.IO;

namespace Planet.ALife
{
    /// <summary>
    /// テクスチャメッシュ（頂点と各レベルの面をファイルから読む）
    /// </summary>
    internal class lifTexture : lifPrimitive
    {
        public lifTexture(ALifeEffect myEffect, lifPrimitives myPrimitives)
            : base(myEffect, myPrimitives)
        {
        }

        /// <summary>
        /// Per level from PrimLevel to 4: an Int16 vertex count, that many Int16 vertex numbers, an
        /// Int16 triangle count, then three Int16 indices per triangle. A negative count makes the
        /// array allocation throw.
        /// </summary>
        public override void FileOpen(BinaryReader fr)
        {
            base.FileOpen(fr);
            for (int l = PrimLevel; l <= 4; l++)
            {
                // 頂点の選択
                PFace[l].Vpt = new short[fr.ReadInt16()];
                for (int i = 0; i < PFace[l].Vpt.Length; i++)
                {
                    SelectVertex(l, i, fr.ReadInt16());
                }
                // 三角形
                PFace[l].F = new short[fr.ReadInt16() * 3];
                for (int i = 0; i < PFace[l].F.Length / 3; i++)
                {
                    SelectFace(l, i, fr.ReadInt16(), fr.ReadInt16(), fr.ReadInt16());
                }
            }
        }
    }
}
