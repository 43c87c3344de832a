/*
 * An axis-aligned box from (X1, Y1, Z1) to (X2, Y2, Z2) that sorts a sphere as outside, partly
 * inside or wholly inside. The tests treat each 1 value as the lower bound.
 */
using Microsoft.DirectX;

namespace Planet.ALife
{
    /// <summary>軸に沿った箱の視錐台（スフィアツリーのフラスタムテスト用）</summary>
    public class Frustum
    {
        public float X1, Y1, Z1, X2, Y2, Z2;

        public Frustum(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            Set(x1, y1, z1, x2, y2, z2);
        }

        public void Set(float x1, float y1, float z1, float x2, float y2, float z2)
        {
            X1 = x1; Y1 = y1; Z1 = z1;
            X2 = x2; Y2 = y2; Z2 = z2;
        }

        /// <summary>球が箱の外か、一部か、内側かを判定する</summary>
        public ViewState ViewVolumeTest(Vector3 center, float radius)
        {
            // The sphere is outside when it lies wholly beyond any one face.
            if (center.X + radius < X1 || center.X - radius > X2 ||
                center.Y + radius < Y1 || center.Y - radius > Y2 ||
                center.Z + radius < Z1 || center.Z - radius > Z2)
                return ViewState.VS_OUTSIDE;
            if (center.X - radius >= X1 && center.X + radius <= X2 &&
                center.Y - radius >= Y1 && center.Y + radius <= Y2 &&
                center.Z - radius >= Z1 && center.Z + radius <= Z2)
                return ViewState.VS_INSIDE;
            // For a box from 0 to 10, centre (11, 5, 5) with radius 2 is neither outside nor
            // inside: 9 ≤ 10, but 13 > 10.
            return ViewState.VS_PARTIAL;
        }
    }
}
