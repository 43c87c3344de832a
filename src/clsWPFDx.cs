/*
 * Creates and maintains a Direct3D device and render surface in one of two ways: in ex mode
 * through the native D3DCreator.dll, otherwise as a windowed managed device on a new Form used
 * only for its handle. Size and alpha settings must be set before CreateDeviceEx, since the
 * managed path reads them only when the device is built, while in ex mode each change is also
 * pushed to the native side. CheckSurfaceEx and CheckDeviceStateEx poll the native side for a
 * replaced surface or the device state. The TextureCreateEx overloads hand image file bytes to
 * native code to build textures.
 */
namespace Planet;

using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.DirectX.Direct3D;
using Microsoft.Win32.SafeHandles;
using System.Drawing;
public class clsWPFDx
{
    public bool Enabled;
    public Microsoft.DirectX.Direct3D.Surface DXSurface;
    public Microsoft.DirectX.Direct3D.Device DXDevice;
    internal bool boolExMode
    {
        get
        {
            return this.mboolExMode;
        }
        set
        {
            this.mboolExMode = value;
        }
    }
    private Form WPFForm;
    private PresentParameters mPresentParams;
    private int m_iWidth = 300;
    private int m_iHeight = 300;
    /// <summary>
    /// Starts true and is set when the size or alpha actually changes; it is cleared after device
    /// creation and, in managed mode, by CheckSurfaceEx.
    /// </summary>
    private bool m_fSurfaceSettingsChanged = true;
    private bool mboolExMode;
    private bool m_fUseAlpha;
    public bool FogEnable = false;

    [DllImport( "D3DCreator.dll", EntryPoint = "CreateDevice" )]
    private static extern int CreateDevice( out IntPtr pDev, out IntPtr pSurface );
    [DllImport( "D3DCreator.dll", EntryPoint = "CheckSurface" )]
    private static extern int CheckSurface( out IntPtr pSurface );
    [DllImport( "D3DCreator.dll", EntryPoint = "CheckDeviceState" )]
    private static extern int CheckDeviceState();
    [DllImport( "D3DCreator.dll", EntryPoint = "SetSize" )]
    private static extern int SetSize( uint width, uint height );
    [DllImport( "D3DCreator.dll", EntryPoint = "SetAlpha" )]
    private static extern int SetAlpha( bool useAlpha );
    [DllImport( "D3DCreator.dll" )]
    private static extern void TextureCreate( out IntPtr pTexture, IntPtr pArray, uint SrcDataSize );
    [DllImport( "D3DCreator.dll" )]
    private static extern void Destroy();

    /// <summary>
    /// Native resources are released only in ex mode; the managed device is not touched here.
    /// </summary>
    ~clsWPFDx()
    {
        if ( this.mboolExMode )
        {
            clsWPFDx.Destroy();
        }
    }
    public void SetSizeEx( int iWidth, int iHeight )
    {
        // Only a real change marks the settings dirty; calling with the current 300 by 300 leaves
        // the flag alone, but ex mode still forwards the size every time.
        if ( iWidth != m_iWidth || iHeight != m_iHeight )
        {
            this.m_iWidth = iWidth;
            this.m_iHeight = iHeight;
            this.m_fSurfaceSettingsChanged = true;
        }
        if ( this.mboolExMode )
        {
            // HRESULT.Check turns a failing native result into an exception.
            HRESULT.Check( clsWPFDx.SetSize( (uint)iWidth, (uint)iHeight ) );
        }
    }
    public void SetAlphaEx( bool fUseAlpha )
    {
        if ( fUseAlpha != m_fUseAlpha )
        {
            this.m_fUseAlpha = fUseAlpha;
            this.m_fSurfaceSettingsChanged = true;
        }
        if ( this.mboolExMode )
        {
            HRESULT.Check( clsWPFDx.SetAlpha( fUseAlpha ) );
        }
    }

    public bool UseAlpha
    {
        get
        {
            return m_fUseAlpha;
        }
    }
    public void CreateDeviceEx()
    {
        // Does nothing once a device exists, so in managed mode later size or alpha changes do not
        // reach the back buffer.
        if ( DXDevice == null )
        {
            if ( mboolExMode )
            {
                IntPtr pSurface = IntPtr.Zero;
                IntPtr pDev = IntPtr.Zero;
                HRESULT.Check( clsWPFDx.CreateDevice( out pDev, out pSurface ) );
                // Either pointer may come back zero, in which case that field stays null.
                if ( pDev != IntPtr.Zero )
                {
                    this.DXDevice = new Microsoft.DirectX.Direct3D.Device( pDev );
                }
                if ( pSurface != IntPtr.Zero )
                {
                    this.DXSurface = new Microsoft.DirectX.Direct3D.Surface( pSurface );
                }
            }
            else
            {
                mPresentParams = new PresentParameters();
                mPresentParams.Windowed = true;
                // The back buffer carries an alpha channel only when UseAlpha was set before
                // creation.
                mPresentParams.BackBufferFormat = m_fUseAlpha ? Format.A8R8G8B8 : Format.X8R8G8B8;
                mPresentParams.BackBufferWidth = this.m_iWidth;
                mPresentParams.BackBufferHeight = this.m_iHeight;
                mPresentParams.SwapEffect = SwapEffect.Discard;
                mPresentParams.EnableAutoDepthStencil = true;
                mPresentParams.AutoDepthStencilFormat = DepthFormat.D16;
                this.WPFForm = new Form();
                DXDevice = new Device(0, DeviceType.Hardware, WPFForm.Handle, CreateFlags.HardwareVertexProcessing, mPresentParams);
                this.DXSurface = this.DXDevice.GetRenderTarget(0);
            }
            DXDevice.RenderState.SourceBlend = Blend.SourceAlpha;             //αブレンドを半透明に合成
            DXDevice.RenderState.DestinationBlend = Blend.InvSourceAlpha;
            // With a separate alpha blend, colour uses src*a + dst*(1-a) while alpha adds
            // srcA*srcA to the destination alpha; a source alpha of 0.5 over a destination alpha
            // of 0.5 gives 0.75.
            DXDevice.RenderState.SeparateAlphaBlendEnabled = true;
            DXDevice.RenderState.AlphaSourceBlend = Blend.SourceAlpha;         //AlphaSourceBlendDestinationAlphaの2通りの計算
            DXDevice.RenderState.AlphaDestinationBlend = Blend.One;            //AlphaDestinationBlend
            m_fSurfaceSettingsChanged = false;
        }
    }
    public void CheckSurfaceEx()
    {
        if ( this.DXDevice != null )
        {
            if ( mboolExMode )
            {
                IntPtr pSurface = IntPtr.Zero;
                // A nonzero return means the native side has a new surface, which replaces the
                // disposed old one.
                if ( CheckSurface( out pSurface ) != 0 )
                {
                    if ( this.DXSurface != null )
                    {
                        this.DXSurface.Dispose();
                    }
                    if ( pSurface != IntPtr.Zero )
                    {
                        this.DXSurface = new Microsoft.DirectX.Direct3D.Surface( pSurface );
                    }
                }
            }
            else
            {
                if ( m_fSurfaceSettingsChanged )
                {
                    m_fSurfaceSettingsChanged = false;
                }
            }
        }
    }
    public bool CheckDeviceStateEx()
    {
        // Returns true only in ex mode with a device and a nonzero native state; managed mode
        // always reports false.
        if ( this.DXDevice != null )
        {
            if ( mboolExMode )
            {
                if ( clsWPFDx.CheckDeviceState() != 0 )
                {
                    return true;
                }
            }
        }
        return false;
    }

    public unsafe Texture TextureCreateEx( Bitmap TextureAlpha )
    {
        MemoryStream mStream = new MemoryStream();
        TextureAlpha.Save( mStream, ImageFormat.Bmp );
        mStream.Position = 0;
        // One extra byte keeps the array non-empty, so taking the address of element 0 works even
        // for zero data; only Length bytes are passed on.
        byte[] cArray = new byte[ mStream.Length + 1 ];
        mStream.Read( cArray, 0, (int)mStream.Length );
        IntPtr Texturepp;
        // Pinning stops the garbage collector moving the array while native code reads it.
        fixed ( byte* p = &cArray[ 0 ] )      //cSrcファイルデータを直接メモリに貼り付ける
        {
            clsWPFDx.TextureCreate( out Texturepp, (IntPtr)p, (uint)mStream.Length );
        }
        mStream.Close();
        // A zero pointer from native code means no texture, and null is returned.
        if ( Texturepp != IntPtr.Zero )
        {
            return new Texture( Texturepp );
        }
        return null;
    }

    public unsafe Texture TextureCreateEx( Stream ms )
    {
        byte[] cArray = new byte[ ms.Length + 1 ];
        ms.Read( cArray, 0, (int)ms.Length );
        IntPtr Texturepp;
        fixed ( byte* p = &cArray[ 0 ] )      //cSrcファイルデータを直接メモリに貼り付ける
        {
            clsWPFDx.TextureCreate( out Texturepp, (IntPtr)p, (uint)ms.Length );
        }
        // The caller's stream is closed here, so it cannot be used after this call.
        ms.Close();
        if ( Texturepp != IntPtr.Zero )
        {
            return new Texture( Texturepp );
        }
        return null;
    }

}
