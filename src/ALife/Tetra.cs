/*
 * Fixes the values 0 to 5 for six named faces.
 */
namespace Planet.ALife
{
    /// <summary>停止中四面体の面（clsLife.JointWayVector の順）</summary>
    public static class Tetra
    {
        public enum TetraEnum { Bottom = 0, Top = 1, Front = 2, Rear = 3, RightSide = 4, LeftSide = 5 }
    }
}
