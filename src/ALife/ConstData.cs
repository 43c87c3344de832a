namespace Planet.ALife
{
    /// <summary>レディ描画の定数</summary>
    public static class ConstData
    {
        /// <summary>テープの面指定（twoSides のビット）</summary>
        [System.Flags] public enum CYLINDER2SIZE { NONE = 0, FLONT_BACK = 1, CENTER_OPEN = 2 }
        /// <summary>つぼみの接続指定（intJoin のビット）</summary>
        [System.Flags] public enum BUD_JOIN { NONE = 0, TOP_OPEN = 1, CENTER_OPEN = 2 }
    }
}
