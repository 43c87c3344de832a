namespace Planet
{
    /// <summary>命の居場所の種類（ファイルに保存され、配列の添字にもなる）</summary>
    public enum Ecosphere
    {
        None = 0,           //!< 未設定
        Sky = 1,            //!< 空
        Land = 2,           //!< 地上
        UnderGround = 3,    //!< 地中
        TopWater = 4,       //!< 水面
        UnderWater = 5,     //!< 水中
        BottomWater = 6,    //!< 水底
        UnderSeabed = 7,    //!< 水底の地中
        Test = 8,           //!< 回転時の高度設定用
    }

    /// <summary>カメラから見た描画レイヤー</summary>
    public enum Ecolayer
    {
        Space = 0,          //!< 宇宙
        Air = 1,            //!< 大気
        UnderWater = 2,     //!< 水中
    }

    /// <summary>スフィアツリーのデモ表示モード</summary>
    public enum SPHERE_STATE
    {
        SHOW_ALL,
        SHOW_FRUSTUM,
        SHOW_RAYTRACE,
        SHOW_RANGE_TEST,
        SHOW_VIEW,
    }
}
