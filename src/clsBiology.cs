/*
 * Drives the living things of one planet view by forwarding to the core's ALife object: it loads
 * and saves their data, advances biology time, animates plants and animals each frame, and renders
 * them with the core's light and fog. Each frame, FrameMove also runs a sphere-tree visibility
 * test chosen by the core's SphereState. When the static demo flag is on, it draws the test shapes
 * and every reported hit sphere into a 2D back buffer. The constructor hooks DrawCallback and
 * DrawCircle to the factory's events, so the factory calls back into this class during those
 * tests.
 */
namespace Planet;

using System.IO;
using Microsoft.DirectX.Direct3D;
using System.Drawing.Imaging;
using System.Drawing;
using Microsoft.DirectX;
using ALife;
internal class clsBiology
{
    public const int SCREEN_WIDTH = 1024;
    public const int SCREEN_HEIGHT = 768;
    public const int FIXED = 16;
    public const int SWID = 16384;
    public const int SHIT = 12288;
    /// <summary>
    /// Shared core that holds the ALife simulation, the random source, the lights and the settings;
    /// every method here reads or writes through it.
    /// </summary>
    private clsCore mCore;
    /// <summary>
    /// Frame counter used by SphereViewTest; every 256th value picks a new random test shape.
    /// </summary>
    private int fcount;
    /// <summary>
    /// Number of spheres reported through DrawCallback since the last reset; it is reset before the
    /// frustum, ray and range tests.
    /// </summary>
    private int mHitCount;
    /// <summary>
    /// Current box for the frustum test, replaced by a random box every 256 frames.
    /// </summary>
    private Frustum mFrustum = new Frustum(-25.0f, -25.0f, -60.0f, 25.0f, 25.0f, -25.0f);
    private Vector3 mRayVec0 = new Vector3(-50.0f, -50.0f, -50.0f);
    private Vector3 mRayVec1 = new Vector3(50.0f, 50.0f, 50.0f);
    /// <summary>
    /// Centre and radius for the range test; both are replaced at random every 256 frames, the
    /// radius with a value between 25 and 50.
    /// </summary>
    private Vector3 mRengeCenter = new Vector3(50.0f, 0.0f, 0.0f);
    private float mRengeRadius = 25.0f;
    public clsBiology(clsCore Core)
    {
        this.mCore =  Core;
        // Subscribing here means DrawCallback runs for each sphere the factory reports, from the
        // first frame on.
        this.mCore.ALife.Factory.DrawCallbackEvent += this.DrawCallback;
        this.mCore.ALife.Factory.DrawCircleEvent += this.DrawCircle;
    }
    public void Dispose()
    {
    }
    //******************************************************
    //グラフィックデバイスに依存しない情報の初期化
    //******************************************************
    public void FileOpen(BinaryReader r)
    {
        this.mCore.ALife.EggFileOpen(r);
    }
    //******************************************************
    //グラフィックデバイスに依存しない情報の書き出し
    //******************************************************
    public void FileSave( BinaryWriter w )
    {
        this.mCore.ALife.EggFileSave( w );
    }
    //******************************************************
    //・生物・植物・惑星直接効果
    //******************************************************
    public void Update( float passDay )
    {
        // Scales elapsed days by the core's time scale before adding them; for example, 0.5 days
        // at scale 2 advance BiologyTime by 1.
        this.mCore.BiologyTime = this.mCore.BiologyTime + passDay * this.mCore.BiologyTimeScale;
    }
    public void FrameMove( float StepTime )
    {
        // When life updates are on, plants, owlRun and animals advance by StepTime in that order.
        if ( this.mCore.boolLifeUpdate )
        {
            this.mCore.ALife.AnimationPlant( StepTime );
            this.mCore.ALife.owlRun( StepTime );
            this.mCore.ALife.AnimationAnimal( StepTime );
        }
        else if ( this.mCore.loopNum != 1 )     //ループカウントが一つだけのバイオスフィアはオフスクリーンでバッファリングされ処理の必要なし
        {
            this.mCore.ALife.LoopShiftCheck();
        }

        // The sphere test runs every frame whether or not life is updating; flocking and LOD setup
        // follow it.
        this.SphereViewTest();
        if ( this.mCore.boolLifeUpdate )
        {
            this.mCore.ALife.FlockUpdate();
        }
        this.mCore.ALife.SetLOD();
    }
    public void Render( Ecolayer Where )
    {
        // Uses the first light only; the ambient passed on is the sun ambient multiplied component
        // by component with that light's diffuse, so an ambient of 0.5 grey with a diffuse of (1,
        // 0.8, 0.6) gives (0.5, 0.4, 0.3).
        this.mCore.ALife.LightSet( this.mCore.LightDir[ 0 ], this.mCore.LightDiffuse[ 0 ], ColorOperator.Modulate( this.mCore.SunAmbient, this.mCore.LightDiffuse[ 0 ] ) );
        this.mCore.ALife.FogSet( this.mCore.Fogstart, this.mCore.Fogend );
        this.mCore.ALife.NettedRayTextureSet( this.mCore.NettedRayTexture() );
        this.mCore.ALife.Render( Where );
    }
    //******************************************************
    //描画
    //******************************************************
    public void RenderEditSelect()
    {
        // Looks up the selected life by the core's model and life index; when none is found,
        // nothing is drawn.
        clsLife life = this.mCore.ALife.GetLifeIndex( this.mCore.ModelIndex, this.mCore.LifeIndex );
        if ( life != null )
        {
            this.mCore.EditShader.RenderBox( this.mCore, life.SelectFrame, new ColorValue(0.0f, 1.0f, 0.0f ) );
        }
    }
    //******************************************************
    //生物の初期化と表示情報初期化
    //******************************************************
    public void InitDeviceObjects( BinaryReader r )
    {
        // Graphics data is read from the same reader first, then the ecosphere placement is set up
        // and both animations are run with zero elapsed time.
        this.mCore.ALife.GrapOpen( r );
        this.mCore.ALife.InitEcosphereWhere();
        this.mCore.ALife.AnimationPlant( 0.0f);
        this.mCore.ALife.AnimationAnimal( 0.0f );
    }
    /// <summary>
    /// Raised by the factory for each sphere hit by the current test; it marks the sphere visible,
    /// counts it, and in demo mode outlines it in green.
    /// </summary>
    public void DrawCallback( SpherePack sphere )
    {
        if ( clsPlanet.boolSphereDemo )
        {
            this.DrawCircle( sphere.Center.X, sphere.Center.Y, sphere.Radius, Color.FromArgb( 0, 255, 0 ) );
        }
        this.mHitCount = this.mHitCount + 1;
        sphere.Visible = true;
    }
    private void SphereViewTest()
    {
        // The factory is processed first, so the tests below work on its updated sphere tree.
        this.mCore.ALife.Factory.Process();

        //画面更新
        if ( clsPlanet.boolSphereDemo )
        {
            clsPlanet.BufferGrap.Graphics.Clear( Color.Black );
        }

        // Incremented before the checks below, so the first random shape is chosen on the 256th
        // call, then on the 512th and so on.
        this.fcount = this.fcount + 1;
        this.mCore.ALife.Factory.boolSphereDemo = clsPlanet.boolSphereDemo;
        switch ( this.mCore.SphereState )
        {
            case SPHERE_STATE.SHOW_ALL:
                //全描画
                this.mCore.ALife.Factory.AllRender();
                break;
            case SPHERE_STATE.SHOW_FRUSTUM:
                if ( ( this.fcount & 255 ) == 0 )
                {
                    float x1;
                    float y1;

                    float z1;
                    float x2;
                    float y2;
                    float z2;
                    {
                        // Each size lies between -15 and 35 and each centre coordinate between -50
                        // and 50; with a size of 30 and a centre of 25, the box runs from 10 to 40
                        // on that axis.
                        float sizeX = (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 50.0 + 10.0 );
                        float sizeY = (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 50.0 + 10.0 );
                        float sizeZ = (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 50.0 + 10.0 );
                        x1 = (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 100.0 );
                        y1 = (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 100.0 );
                        z1 = (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 100.0 );
                        x2 = x1 + sizeX * 0.5f;
                        y2 = y1 + sizeY * 0.5f;
                        z2 = z1 + sizeZ * 0.5f;
                        x1 = x1 - sizeX * 0.5f;
                        y1 = y1 - sizeY * 0.5f;
                        z1 = z1 - sizeZ * 0.5f;
                        this.mFrustum.Set( x1, y1, z1, x2, y2, z2 );
                    }
                }
                this.mHitCount = 0;
                //カメラ回りの球を取得
                this.mCore.ALife.Factory.FrustumTest( this.mFrustum );
                if ( clsPlanet.boolSphereDemo )
                {
                    this.DrawLine( this.mFrustum.X1, this.mFrustum.Y1, this.mFrustum.X2, this.mFrustum.Y1, Color.White );
                    this.DrawLine( this.mFrustum.X1, this.mFrustum.Y2, this.mFrustum.X2, this.mFrustum.Y2, Color.White );
                    this.DrawLine( this.mFrustum.X1, this.mFrustum.Y1, this.mFrustum.X1, this.mFrustum.Y2, Color.White );
                    this.DrawLine( this.mFrustum.X2, this.mFrustum.Y1, this.mFrustum.X2, this.mFrustum.Y2, Color.White );
                }
                break;
            case SPHERE_STATE.SHOW_RAYTRACE:
                //レイトレース
                if ( ( this.fcount & 255 ) == 0 )
                {
                    // Both ray end points get coordinates between -50 and 50.
                    this.mRayVec0 = new Vector3( (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 100.0 ), (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 100.0 ), (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 100.0 ) );
                    this.mRayVec1 = new Vector3( (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 100.0 ), (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 100.0 ), (float)( ( this.mCore.Rnd.NextDouble() - 0.5 ) * 100.0 ) );
                }
                if ( clsPlanet.boolSphereDemo )
                {
                    this.DrawLine( this.mRayVec0.X, this.mRayVec0.Y, this.mRayVec1.X, this.mRayVec1.Y, Color.White );
                }
                this.mHitCount = 0;
                this.mCore.ALife.Factory.RayTrace( this.mRayVec0, this.mRayVec1 );
                break;
            case SPHERE_STATE.SHOW_RANGE_TEST:
                if ( ( this.fcount & 255 ) == 0 )
                {
                    // The new centre is a random map position converted to planet coordinates.
                    this.mRengeCenter = this.mCore.mapLocationToPlanet( this.mCore.RandomMapPosition() );
                    this.mRengeRadius = (float)( this.mCore.Rnd.NextDouble() * 25.0 + 25.0 );
                }
                if ( clsPlanet.boolSphereDemo )
                {
                    this.DrawCircle( this.mRengeCenter.X, this.mRengeCenter.Y, this.mRengeRadius, Color.FromArgb( 0, 0, 255 ) );
                }
                this.mHitCount = 0;
                //球と球の衝突判定
                this.mCore.ALife.Factory.RangeTest( this.mRengeCenter, this.mRengeRadius );
                break;
            // The view test uses the core's clip data and, unlike the three tests above, leaves
            // mHitCount as it was.
            case SPHERE_STATE.SHOW_VIEW:
                this.mCore.ALife.Factory.ViewTest( this.mCore.Clip );
                break;
        }
        if ( clsPlanet.boolSphereDemo )
        {
            // Shows the buffered 2D drawing once all test shapes and hits have been drawn into it.
            clsPlanet.BufferGrap.Render();
        }
    }

    /// <summary>
    /// Maps world X and Y to buffer pixels by scaling with GrapRatio and shifting to the buffer's
    /// centre; with a ratio of 2 on a 400-pixel-wide buffer, X = 10 lands at 220. Z plays no part
    /// in the 2D view.
    /// </summary>
    public void DrawLine( float X0, float Y0, float X1, float Y1, Color color )
    {
        clsPlanet.BufferGrap.Graphics.DrawLine( new Pen( color ), X0 * clsPlanet.GrapRatio + clsPlanet.GrapRect.Width * 0.5f, Y0 * clsPlanet.GrapRatio + clsPlanet.GrapRect.Height * 0.5f, X1 * clsPlanet.GrapRatio + clsPlanet.GrapRect.Width * 0.5f, Y1 * clsPlanet.GrapRatio + clsPlanet.GrapRect.Height * 0.5f );
    }
    /// <summary>
    /// Unlike DrawLine, this does nothing when there is no buffer; the ellipse's box starts at the
    /// centre minus R and spans 2R, both scaled the same way as in DrawLine.
    /// </summary>
    public void DrawCircle( float X, float Y, float R, Color color )
    {
        if ( clsPlanet.BufferGrap != null )
        {
            clsPlanet.BufferGrap.Graphics.DrawEllipse( new Pen( color ), ( X - R ) * clsPlanet.GrapRatio + clsPlanet.GrapRect.Width * 0.5f, ( Y - R ) * clsPlanet.GrapRatio + clsPlanet.GrapRect.Height * 0.5f, R * 2.0f * clsPlanet.GrapRatio, R * 2.0f * clsPlanet.GrapRatio );
        }
    }
    //******************************************************
    //ルートリーフパック球のデバッグ設定
    //******************************************************
    public float SphereRootsize
    {
        // Write-only; the value goes straight to the factory's maximum root size.
        set
        {
            this.mCore.ALife.Factory.MaxRootSize = value;
        }
    }
    //******************************************************
    //スーパー球のデバッグ設定
    //******************************************************
    public float SphereLeafsize
    {
        // Write-only; the value goes straight to the factory's maximum leaf size.
        set
        {
            this.mCore.ALife.Factory.MaxLeafSize = value;
        }
    }
    //******************************************************
    //スーパー球のデバッグ設定
    //******************************************************
    public float SphereGravy
    {
        // Write-only; the value goes straight to the factory's SuperSphereGravy.
        set
        {
            this.mCore.ALife.Factory.SuperSphereGravy = value;
        }
    }
}
