/*
 * Copies a band of the capture surface into a reused CPU staging texture, then into a packed BGRA
 * byte array. The band is centred horizontally and starts at the top row, and its size follows the
 * scale. The texture and the array are rebuilt only when that size changes, and Dispose releases
 * them with the device wrappers.
 */
using System.Runtime.InteropServices;
using Windows.Graphics.DirectX.Direct3D11;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using WinRT;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace Navigator;

internal sealed class StripReader : IDisposable
{
    private readonly ID3D11Device device;
    private readonly ID3D11DeviceContext context;
    private ID3D11Texture2D? staging;
    private int width, height;
    private byte[] pixels = Array.Empty<byte>();

    /// <summary>
    /// Copies a screen strip from the GPU and keeps it staged for CPU reads.
    /// </summary>
    public StripReader(IntPtr devicePointer, IntPtr contextPointer)
    {
        // The wrappers built below release their pointers when disposed, so a reference is added
        // first to keep the caller's own references valid.
        Marshal.AddRef(devicePointer);
        Marshal.AddRef(contextPointer);
        device = new ID3D11Device(devicePointer);
        context = new ID3D11DeviceContext(contextPointer);
    }

    public byte[] Copy(IDirect3DSurface surface, int screenWidth, double scale, out int stride)
    {
        // For scale 1.5, w = ceil(645) * 2 = 1290 and h = ceil(168) = 168.
        int w = (int)Math.Ceiling(430d * scale) * 2;
        int h = (int)Math.Ceiling(112d * scale);
        if (staging is null || width != w || height != h)
        {
            staging?.Dispose();
            staging = device.CreateTexture2D(new Texture2DDescription(
                Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1,
                BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
            pixels = new byte[w * h * 4];
            width = w; height = h;
        }

        var id = typeof(ID3D11Texture2D).GUID;
        using var texture = new ID3D11Texture2D(surface.As<IDirect3DDxgiInterfaceAccess>().GetInterface(ref id));
        // Centres the band; with a 1920-wide screen and w = 1290, x = 315.
        int x = (screenWidth - w) / 2;
        context.CopySubresourceRegion(staging, 0, 0, 0, 0, texture, 0, new Box(x, 0, 0, x + w, h, 1));
        context.Map(staging, 0, MapMode.Read, MapFlags.None, out MappedSubresource map).CheckError();
        try
        {
            // Rows are copied one at a time because RowPitch may exceed w * 4, which leaves the
            // array tightly packed.
            for (int y = 0; y < h; y++)
                Marshal.Copy(map.DataPointer + y * (int)map.RowPitch, pixels, y * w * 4, w * 4);
        }
        finally { context.Unmap(staging, 0); }

        // The stride is in pixels, not bytes, and the returned array is the same one the next call
        // refills.
        stride = w;
        return pixels;
    }

    public void Dispose()
    {
        staging?.Dispose();
        context.Dispose();
        device.Dispose();
    }

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface(ref Guid id);
    }
}
