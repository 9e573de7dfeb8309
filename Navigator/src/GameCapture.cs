/*
 * Captures the game window through Windows.Graphics.Capture on a Direct3D 11 device. Sample reads
 * the compass band of the newest frame for the radar, and NextAsync hands over a whole frame for a
 * tip or a pin. Offsets are scaled from the 1920x1440 reference screen that Compass and Heading use.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Navigator.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using WinRT;

namespace Navigator;

internal sealed class GameCapture : IDisposable
{
    [DllImport("user32", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string? className, string title);
    [DllImport("user32")] static extern bool IsWindowVisible(IntPtr handle);
    [DllImport("d3d11")] static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr device);

    readonly ID3D11Device device;
    readonly ID3D11DeviceContext context;
    readonly StripReader strip;
    readonly IDirect3DDevice direct3D;
    readonly Direct3D11CaptureFramePool pool;
    readonly GraphicsCaptureSession session;

    public List<Bearing> Bearings { get; private set; } = [];
    public double? Direction { get; private set; }

    /// <summary>
    /// Matches the exact title only, so this program's own windows, whose titles begin with the
    /// same word, are never taken for the game.
    /// </summary>
    public static nint Find()
    {
        for (IntPtr window = 0; (window = FindWindowEx(0, window, null, "Permafrost")) != 0;)
            if (IsWindowVisible(window)) return window;
        return 0;
    }

    public GameCapture(nint game)
    {
        D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware, DeviceCreationFlags.BgraSupport, FeatureLevel.Level_11_0, out var created, out var immediate).CheckError();
        device = created!; context = immediate!;
        strip = new StripReader(device.NativePointer, context.NativePointer);
        using (var dxgi = device.QueryInterface<IDXGIDevice>())
        {
            Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out IntPtr raw));
            direct3D = MarshalInterface<IDirect3DDevice>.FromAbi(raw);
            Marshal.Release(raw);
        }
        // The IID of IGraphicsCaptureItem, the interface CreateForWindow returns.
        Guid iid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
        IntPtr pointer = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>().CreateForWindow(game, ref iid);
        var item = GraphicsCaptureItem.FromAbi(pointer);
        Marshal.Release(pointer);
        pool = Direct3D11CaptureFramePool.CreateFreeThreaded(direct3D, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, item.Size);
        session = pool.CreateCaptureSession(item);
        session.StartCapture();
    }

    /// <summary>
    /// Reads the newest waiting frame, older ones are dropped. scan runs while the frame is still
    /// open, so it must copy the surface before it returns.
    /// </summary>
    public bool Sample(Action<List<Bearing>, IDirect3DSurface>? scan)
    {
        Direct3D11CaptureFrame? frame = null;
        while (pool.TryGetNextFrame() is { } next) { frame?.Dispose(); frame = next; }
        if (frame is null) return false;
        using (frame)
        {
            var size = frame.Surface.Description;
            double scale = Math.Min(size.Height / 1440d, size.Width / 1920d);
            byte[] band = strip.Copy(frame.Surface, size.Width, scale, out int stride);
            Bearings = Compass.Read(band, stride, band.Length / 4 / stride, scale);
            Direction = Heading.Read(band, stride, scale);
            scan?.Invoke(Bearings, frame.Surface);
            return true;
        }
    }

    /// <summary>
    /// Waits about a second for a frame; with fresh, frames that were already waiting are dropped
    /// first. Returns null when none came.
    /// </summary>
    public async Task<Frame?> NextAsync(bool fresh)
    {
        if (fresh) while (pool.TryGetNextFrame() is { } old) old.Dispose();
        for (long end = Environment.TickCount64 + 1000; Environment.TickCount64 < end; await Task.Delay(15))
        {
            using var frame = pool.TryGetNextFrame();
            if (frame is null) continue;
            using var bitmap = await SoftwareBitmap.CreateCopyFromSurfaceAsync(frame.Surface);
            byte[] pixels = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
            bitmap.CopyToBuffer(pixels.AsBuffer());
            var image = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, PixelFormats.Bgr32, null, pixels, bitmap.PixelWidth * 4);
            image.Freeze();
            return new Frame(image);
        }
        return null;
    }

    public void Dispose()
    {
        session.Dispose();
        pool.Dispose();
        strip.Dispose();
        direct3D.Dispose();
        context.Dispose();
        device.Dispose();
    }

    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        IntPtr CreateForWindow(IntPtr window, ref Guid id);
    }
}
