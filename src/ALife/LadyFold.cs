/*
 * Produces a scalar offset for a 2D point by sampling a base-class noise function and scaling the
 * result by sngPow and by the red channel of a 128×128 grayscale mask bitmap. The mask is redrawn
 * by drawMask when the mask type or its two control points change through MaskType, MaskSet or
 * setPt. Those points are kept in mPt as fractions of the bitmap size and turned into pixels only
 * while drawing. Gradation masks use a linear gradient between the points, with LineElse painting
 * the areas beyond them, while ellipse masks draw concentric rings around the second point. Deform
 * reads whatever the bitmap holds, so edit handles drawn into it also change the output.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Planet.ALife
{
	/// <summary> 
	/// A class for deforming a 2-dimensional coordinate system. 
	/// </summary>
	public class ladyFold : clsNoise
	{
        /// <summary>
        /// Selects how drawMask paints imgMask; Null leaves the mask white, so Deform applies no
        /// attenuation.
        /// </summary>
        public enum Mask
        {
            Null,
            Gradation,
            Gradation_in,
            Gradation_out,
            Gradation_edge,
            Ellipse_in,
            Ellipse_out,
            Ellipse_edge
        }

        /// <summary>
        /// Backing field for MaskType; MaskSet also writes it directly, without resetting the
        /// control points.
        /// </summary>
        private ladyFold.Mask mMaskType;
        /// <summary>
        /// Deform multiplies the noise by this mask's red channel divided by 255. It starts white,
        /// so a new object returns unattenuated noise.
        /// </summary>
        public System.Drawing.Bitmap imgMask;
        /// <summary>
        /// When true at the time drawMask runs, the control line and handles are painted in blue
        /// into imgMask itself; blue has red 0, so Deform returns 0 on those pixels.
        /// </summary>
        public bool mboolEdit;

        /// <summary>
        /// Offset added to the sample coordinate after dividing by 360; for example, AreaSX = 90
        /// shifts x by 0.25 before the bmX factor.
        /// </summary>
        public int AreaSX;
        public int AreaSY;
        /// <summary>
        /// Scale of the input coordinate relative to 360; the default of 360 leaves X unchanged,
        /// and 180 halves the range that is sampled.
        /// </summary>
        public float AreaX = 360;
        public float AreaY = 360;
        /// <summary>
        /// Amplitude multiplied into every Deform result; it defaults to 0, which zeroes the result
        /// until it is set.
        /// </summary>
        public float sngPow;
        public bool boolOrder;
        /// <summary>Maskの使用Pointを保持します</summary>
        private PointF[] mPt = new PointF[2];

		/// <summary> 想像主としての乱数の種を指定してオブジェクトを初期化します。</summary>
		/// <param name="Seed"> 世界や生命の名前です。</param>
		public ladyFold(int Seed) : base(Seed, 2)
		{
            // Creates the mask at the 128×128 size that Deform's index clamping assumes, and
            // clears it white so the factor is 1 everywhere until a mask is drawn.
            imgMask = new System.Drawing.Bitmap(128,128, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            Graphics.FromImage(imgMask).Clear(Color.White);
		}

		/// <summary>
		/// Expects X and Y roughly in 0..1, because the same values index the mask: X = 0.5 reads
		/// column 64, while 1.0 gives 128 and is clamped to 127; values out of range reuse the
		/// border pixel.
		/// </summary>
		public float Deform(float X,float Y)
		{
			// x = bmX·(X·AreaX/360 + AreaSX/360); with the defaults AreaX = 360 and AreaSX = 0
			// this is bmX·X.
			float x = bmX * (X * AreaX / 360f + ((float)AreaSX / 360f));
			float y = bmY * (Y * AreaY / 360f + ((float)AreaSY / 360f));

            int MaskX = (int)(X * 128);
            int MaskY = (int)(Y * 128);
            if (MaskX > 127) MaskX = 127;
            if (MaskY > 127) MaskY = 127;
            if (MaskX < 0) MaskX = 0;
            if (MaskY < 0) MaskY = 0;
            // A black mask pixel gives 0 and a white one gives the full noise. Reading only red is
            // enough because every mask colour drawn here is gray, apart from the blue edit marks.
            return noise2(x, y) * sngPow * ((float)imgMask.GetPixel(MaskX, MaskY).R/255);
		}
		#region "mask"
        public ladyFold.Mask MaskType
        {
            get
            {
                return this.mMaskType;
            }
            set
            {
                //もしマスク種類が変わったら、座標のデフォルトをセットする
                if (this.mMaskType != value)
                {
                    // Defaults, as fractions of the mask size, are applied only on a real type
                    // change, so assigning the same type keeps any placed points. Gradation runs
                    // from top-centre to bottom-centre, the three banded gradations from
                    // right-middle to left-middle, and the ellipses put Pt0 at the bottom-right
                    // corner with the centre Pt1 in the middle.
                    if (value == ladyFold.Mask.Null)
                    {
                        this.mPt[0] = new PointF(0, 0);
                        this.mPt[1] = new PointF(0, 0);
                    }
                    else if (value == ladyFold.Mask.Gradation)
                    {
                        this.mPt[0] = new PointF((float)0.5, 0);
                        this.mPt[1] = new PointF((float)0.5, 1);
                    }
                    else if (value == ladyFold.Mask.Gradation_in | value == ladyFold.Mask.Gradation_out | value  == ladyFold.Mask.Gradation_edge)
                    {
                        this.mPt[0] = new PointF(1, (float)0.5);
                        this.mPt[1] = new PointF(0, (float)0.5);
                    }
                    else if (value == ladyFold.Mask.Ellipse_in | value == ladyFold.Mask.Ellipse_out | value == ladyFold.Mask.Ellipse_edge)
                    {
                        this.mPt[0] = new PointF(1, 1);
                        this.mPt[1] = new PointF((float)0.5, (float)0.5);
                    }
                }
                // The mask is redrawn on every assignment, even when the value is unchanged.
                this.mMaskType = value;
                this.drawMask();
            }
        }

        /// <summary>
        /// Sets the type and both points at once, as fractions of the mask size, and redraws only
        /// if the type or a stored point differs, so repeating a call with the same arguments draws
        /// nothing.
        /// </summary>
        public void MaskSet(ladyFold.Mask MaskType, float X0, float Y0, float X1, float Y1)
        {
            //もし、同じ返信ならマスクを描かなくていい
            //もしボタンによるマスク種類変更だったら、必才描画する
            //座標変更0なら描画しない

            bool draw = false;
            if (this.mMaskType != MaskType)draw = true;
            // Coincident points are pulled apart by 0.001 in Y toward 0.5, since equal points give
            // drawMask a zero-length gradient and a 0/0 ellipse ratio. For example, (0.7, 0.7) for
            // both points gives Y0 = 0.699.
            if (X0 == X1 & Y0 == Y1)
            {
                if (Y0 > 0.5)
                {
                    Y0 -= (float)0.001;
                }
                else
                {
                    Y0 += (float)0.001;
                }

            }
            // The comparison uses the nudged Y0, so the same coincident input given twice in a row
            // is seen as unchanged.
            if (this.mPt[0].X != X0 | this.mPt[0].Y != Y0 |
                this.mPt[1].X != X1 | this.mPt[1].Y != Y1) draw = true;

            // Unlike the MaskType setter, this assigns the field directly, so no default points
            // are applied.
            this.mMaskType = MaskType;
            this.mPt[0] = new PointF(X0, Y0);
            this.mPt[1] = new PointF(X1, Y1);
            if(draw) drawMask();
        }


        /// <summary>
        /// Index must be 0 or 1; any other value throws from the array access.
        /// </summary>
        public PointF Pt(int Index)
        {
            return this.mPt[Index];
        }

        /// <summary>
        /// Replaces one point and always redraws. If the point now equals the other one, only the
        /// point just set is nudged 0.001 in Y toward 0.5; writing through the array element
        /// changes the stored PointF in place.
        /// </summary>
        public void setPt(int Index, PointF Value)
        {

            //コピペ対策
            this.mPt[Index] = Value;
            if (this.mPt[0].Equals(this.mPt[1]))
            {
                if (this.mPt[Index].Y > 0.5)
                {
                    this.mPt[Index].Y -= (float)0.001;
                }
                else
                {
                    this.mPt[Index].Y += (float)0.001;
                }
            }


            this.drawMask();
        }

        /// <summary>
        /// Repaints the whole of imgMask for the current type. The first point starts the gradient
        /// or sets the ellipse size; the second ends the gradient or centres the ellipses.
        /// </summary>
        private void drawMask()
        {
            Graphics grfMask;
            float x; //円の中心座標x
            float y; //円の中心座標y
            float loopR; //円の半径
            int r; //色
            float t; //相対座標t用
            float s; //相対座標s用
            int x2; //円中心座標の丸め
            int y2;
            LinearGradientBrush br;
            PointF[] Pt = { new PointF(), new PointF() };

            grfMask = Graphics.FromImage(this.imgMask);
            // Fractions become pixels; for example, 0.5 becomes 64 on the 128-pixel mask.
            Pt[0].X = this.mPt[0].X * this.imgMask.Width;
            Pt[0].Y = this.mPt[0].Y * this.imgMask.Height;

            Pt[1].X = this.mPt[1].X * this.imgMask.Width;
            Pt[1].Y =this.mPt[1].Y * this.imgMask.Height;



            switch (this.mMaskType)
            {
                case ladyFold.Mask.Null:
                    grfMask.Clear(Color.White);
                    break;
                case ladyFold.Mask.Gradation:
                    grfMask.Clear(Color.Black);
                    // Ramp from white at Pt0 to black at Pt1. The flip wrap only affects the areas
                    // outside the segment, which LineElse then paints white behind Pt0 and black
                    // past Pt1.
                    br = new LinearGradientBrush(Pt[0], Pt[1], Color.White, Color.Black);
                    br.WrapMode = WrapMode.TileFlipXY;
                    grfMask.FillRectangle(br, 0, 0, this.imgMask.Width, this.imgMask.Height);
                    this.LineElse(Pt, grfMask, Brushes.White, Brushes.Black);
                    break;
                case ladyFold.Mask.Gradation_in:
                    // Colour stops are black, white, black at positions 0, 0.5 and 1 (Blend[0]
                    // stays 0), so the mask peaks at the segment midpoint and is black at and
                    // beyond both points.
                    Color[] Col = new Color[3];
                    Col[0] = Color.Black;
                    Col[1] = Color.White;
                    Col[2] = Color.Black;
                    float[] Blend = new float[3];
                    Blend[1] =  0.5f;
                    Blend[2] = 1;
                    ColorBlend cb = new ColorBlend(3);
                    grfMask.Clear(Color.Black);
                    br = new LinearGradientBrush(Pt[0], Pt[1], Color.White, Color.Black);
                    cb.Colors = Col;
                    cb.Positions = Blend;
                    br.InterpolationColors = cb;
                    grfMask.FillRectangle(br, 0, 0, this.imgMask.Width, this.imgMask.Height);
                    this.LineElse(Pt, grfMask, Brushes.Black, Brushes.Black);
                    break;
                case ladyFold.Mask.Gradation_out:
                    // The inverse of Gradation_in: black at the midpoint, white at both ends and
                    // beyond them.
                    Color[] Col2 = new Color[3];
                    Col2[0] = Color.White;
                    Col2[1] = Color.Black;
                    Col2[2] = Color.White;
                    float[] Blend2 = new float[3];
                    Blend2[1] = 0.5f;
                    Blend2[2] = 1;
                    ColorBlend cb2 = new ColorBlend(3);
                    grfMask.Clear(Color.Black);
                    br = new LinearGradientBrush(Pt[0], Pt[1], Color.White, Color.Black);
                    cb2.Colors = Col2;
                    cb2.Positions = Blend2;
                    br.InterpolationColors = cb2;
                    grfMask.FillRectangle(br, 0, 0, this.imgMask.Width, this.imgMask.Height);
                    this.LineElse(Pt, grfMask, Brushes.White, Brushes.White);
                    break;
                case ladyFold.Mask.Gradation_edge:
                    // A black plateau over the middle half of the segment (positions 0.25 to 0.75)
                    // fades to white at both points, and the areas beyond stay white.
                    Color[] Col3 = new Color[4];
                    Col3[0] = Color.White;
                    Col3[1] = Color.Black;
                    Col3[2] = Color.Black;
                    Col3[3] = Color.White;
                    float[] Blend3 =  { 0,0.25f,0.75f,1f };
                    ColorBlend cb3 = new ColorBlend(4);
                    grfMask.Clear(Color.Black);
                    br = new LinearGradientBrush(Pt[0], Pt[1], Color.White, Color.Black);
                    cb3.Colors = Col3;
                    cb3.Positions = Blend3;
                    br.InterpolationColors = cb3;
                    grfMask.FillRectangle(br, 0, 0, this.imgMask.Width, this.imgMask.Height);
                    this.LineElse(Pt, grfMask, Brushes.White, Brushes.White);
                    break;
                case ladyFold.Mask.Ellipse_in:
                    // loopR is the pixel distance between the points. t and s scale the horizontal
                    // and vertical semi-axes, so the larger axis equals the ring index and the
                    // other follows the ratio of |dy| to |dx|. With the defaults (128,128) and
                    // (64,64) both are 1 and loopR ≈ 90.5, which gives circles.
                    loopR = (float)Math.Sqrt(Math.Pow(Pt[1].X - Pt[0].X, 2) + Math.Pow(Pt[1].Y - Pt[0].Y, 2)); //探査半径
                    grfMask.Clear(Color.White);
                    if (Math.Abs(Pt[1].X-Pt[0].X) > Math.Abs(Pt[1].Y-Pt[0].Y))
                    {
                        t = 1;
                        s = (Math.Abs(Pt[1].Y-Pt[0].Y) / Math.Abs(Pt[1].X-Pt[0].X));
                    }
                    else
                    {
                        s = 1;
                        t = (Math.Abs(Pt[1].X - Pt[0].X) / Math.Abs(Pt[1].Y - Pt[0].Y));
                    }

                    // Rings step by half a pixel so neighbouring outlines leave no gaps. Each box
                    // is offset by its semi-axes from Pt1, so every ring shares that centre. Gray
                    // rises from 0 at the centre to 255 at loopR; the 255.4 factor keeps the
                    // rounded value at no more than 255. The white clear remains outside the last
                    // ring.
                    for (float i = 0; i <= loopR; i+=0.5f)
                    {
                        x = Pt[1].X - i * t;
                        y = Pt[1].Y - i * s;
                        r = Convert.ToInt32(i / loopR * 255.4);
                        using (Pen pen = new Pen(Color.FromArgb(r, r, r))) grfMask.DrawEllipse(pen, x, y, i * 2 * t, i * 2 * s);
                    }
                    // The centre pixel is set only when the rounded centre lies inside the bitmap.
                    x2 = Convert.ToInt32(Pt[1].X);
                    y2 = Convert.ToInt32(Pt[1].Y);
                    if ((x2 >= 0) & (x2 < this.imgMask.Width) & (y2 >= 0) & (y2 < this.imgMask.Height)) this.imgMask.SetPixel((int)Pt[1].X, (int)Pt[1].Y, Color.White);
                    break;
                // Uses the same rings with the gray inverted: white at the centre falling to black
                // at loopR, with black beyond.
                case ladyFold.Mask.Ellipse_out:
                    loopR = (float)Math.Sqrt(Math.Pow(Pt[1].X - Pt[0].X, 2) + Math.Pow(Pt[1].Y - Pt[0].Y, 2)); //探査半径
                    grfMask.Clear(Color.Black);
                    if (Math.Abs(Pt[1].X - Pt[0].X) > Math.Abs(Pt[1].Y - Pt[0].Y))
                    {
                        t = 1;
                        s = (Math.Abs(Pt[1].Y - Pt[0].Y) / Math.Abs(Pt[1].X - Pt[0].X));
                    }
                    else
                    {
                        s = 1;
                        t = (Math.Abs(Pt[1].X - Pt[0].X) / Math.Abs(Pt[1].Y - Pt[0].Y));
                    }

                    for (float i = 0; i <= loopR; i+=0.5f)
                    {
                        x = Pt[1].X - i * t;
                        y = Pt[1].Y - i * s;
                        r = Convert.ToInt32((1 - i / loopR) * 255.4);
                        using (Pen pen = new Pen(Color.FromArgb(r, r, r))) grfMask.DrawEllipse(pen, x, y, i * 2 * t, i * 2 * s);
                    }
                    x2 = Convert.ToInt32(Pt[1].X);
                    y2 = Convert.ToInt32(Pt[1].Y);
                    if ((x2 >= 0) & (x2 < this.imgMask.Width) & (y2 >= 0) & (y2 < this.imgMask.Height)) this.imgMask.SetPixel((int)Pt[1].X, (int)Pt[1].Y, Color.Black);
                    break;
                case ladyFold.Mask.Ellipse_edge:
                    loopR = (float)Math.Sqrt(Math.Pow(Pt[1].X - Pt[0].X, 2) + Math.Pow(Pt[1].Y - Pt[0].Y, 2)); //探査半径

                    grfMask.Clear(Color.White);
                    if (Math.Abs(Pt[1].X - Pt[0].X) > Math.Abs(Pt[1].Y - Pt[0].Y))
                    {
                        t = 1;
                        s = (Math.Abs(Pt[1].Y - Pt[0].Y) / Math.Abs(Pt[1].X - Pt[0].X));
                    }
                    else
                    {
                        s = 1;
                        t = (Math.Abs(Pt[1].X - Pt[0].X) / Math.Abs(Pt[1].Y - Pt[0].Y));
                    }

                    // Rings are drawn from the outside inward; r maps loopR to 255 and half of
                    // loopR to about 0. With loopR ≈ 90.5, i = 45.5 gives 257 − 256 = 1 and i = 45
                    // gives 254 − 256 = −2, so a solid black ellipse fills the rest and the loop
                    // stops.
                    for (float i = loopR; i>= 0; i = i - 0.5f)
                    {
                        x = Pt[1].X - i * t;
                        y = Pt[1].Y - i * s;
                        r = Convert.ToInt32(i / loopR * 511.4) - 256;
                        if (r < 0)
                        {
                            grfMask.DrawEllipse( new Pen(Color.Black),x, y, i * 2 * t, i * 2 * s);
                            grfMask.FillEllipse(Brushes.Black , x, y, i * 2 * t, i * 2 * s);
                            break;
                        }
                        using (Pen pen = new Pen(Color.FromArgb(r, r, r))) grfMask.DrawEllipse(pen, x, y, i * 2 * t, i * 2 * s);
                    }
                    break;
            }


            //描画した図にクリックできる点を描画
            if (this.mboolEdit) {
                // Draws a blue line between the points and a 4×4 square centred on each; nothing
                // is drawn for Null.
                if (this.mMaskType != ladyFold.Mask.Null)
                {
                    grfMask.DrawLine(new Pen(Color.Blue), Pt[0], Pt[1]);
                    grfMask.FillRectangle(new SolidBrush(Color.Blue), Pt[0].X - 2, Pt[0].Y - 2, 4, 4);
                    grfMask.FillRectangle(new SolidBrush(Color.Blue), Pt[1].X - 2, Pt[1].Y - 2, 4, 4);
                }
            }
        }


        /// <summary>
        /// Paints the areas beyond the two lines perpendicular to Pt0–Pt1 through each point: BCol0
        /// on Pt0's outer side and BCol1 on Pt1's outer side, leaving the band between them as
        /// drawn.
        /// </summary>
        private void LineElse(PointF[] Pt, Graphics grfMask, System.Drawing.Brush BCol0, System.Drawing.Brush BCol1)
        {
            PointF[] Pt2 = new PointF[4];


            if (Pt[1].X != Pt[0].X)
            {
                float kat; //傾き
                float r;
                // The perpendicular is written as x = kat·y + r: from (x−x0)·dx + (y−y0)·dy = 0 it
                // follows that x − x0 = −(dy/dx)(y − y0). r is where the line crosses y = 0.
                kat = -((Pt[1].Y - Pt[0].Y) / (Pt[1].X - Pt[0].X));
                r = Pt[0].X - kat * Pt[0].Y;

                Pt2[0].Y = 0;
                Pt2[0].X = r; 
                Pt2[1].Y = this.imgMask.Height;
                Pt2[1].X = kat * Pt2[1].Y + r;
                // When Pt0.X < Pt1.X, the side away from Pt1 is toward the left edge, so the
                // quadrilateral closes there; otherwise it closes toward the right edge.
                if (Pt[0].X < Pt[1].X)
                {
                    Pt2[2].Y =this.imgMask.Height;
                    Pt2[2].X =  0;
                    Pt2[3].Y = 0;
                    Pt2[3].X = 0;
                }
                else
                {
                    Pt2[2].Y = this.imgMask.Height;
                    Pt2[2].X = this.imgMask.Width;
                    Pt2[3].Y = 0;
                    Pt2[3].X = this.imgMask.Width;
                }
                grfMask.FillPolygon(BCol0, Pt2);

                kat = -((Pt[1].Y - Pt[0].Y) / (Pt[1].X - Pt[0].X));
                r = Pt[1].X - kat * Pt[1].Y;

                Pt2[0].Y = 0;
                Pt2[0].X = r;
                Pt2[1].Y = this.imgMask.Height;
                Pt2[1].X = kat * Pt2[1].Y + r;

                // Pt1's outer region closes toward the opposite edge from Pt0's.
                if (Pt[0].X < Pt[1].X)
                {
                    Pt2[2].Y = this.imgMask.Height;
                    Pt2[2].X = this.imgMask.Width;
                    Pt2[3].Y = 0;
                    Pt2[3].X = this.imgMask.Width;
                }
                else
                {
                    Pt2[2].Y = this.imgMask.Height;
                    Pt2[2].X = 0;
                    Pt2[3].Y = 0;
                    Pt2[3].X = 0;
                }
                grfMask.FillPolygon(BCol1, Pt2);
            }
            else
            {
                // For a vertical segment the perpendiculars are horizontal, so the bands above and
                // below are filled with rectangles, skipped when the point lies outside; any part
                // past the bottom is clipped by the bitmap.
                if (Pt[0].Y < Pt[1].Y)
                {
                    if (Pt[0].Y > 0)
                    {
                        grfMask.FillRectangle(BCol0, 0, 0, this.imgMask.Width, Pt[0].Y);
                    }
                    if (Pt[1].Y < this.imgMask.Height)
                    {
                        grfMask.FillRectangle(BCol1, 0,Pt[1].Y, this.imgMask.Width, this.imgMask.Height);
                    }
                }
                else
                {
                    if (Pt[1].Y > 0)
                    {
                        grfMask.FillRectangle(BCol1, 0,0, this.imgMask.Width, Pt[1].Y);
                    }
                    if (Pt[0].Y < this.imgMask.Height)
                    {
                        grfMask.FillRectangle(BCol0, 0,Pt[0].Y, this.imgMask.Width, this.imgMask.Height);
                    }
                }
            } //水平垂直Ln
        }
		#endregion
    }
}
