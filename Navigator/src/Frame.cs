/*
 * One captured game image. Image is the whole window as a frozen BitmapSource, so it can be pinned,
 * cropped and encoded on any thread; Jpeg encodes it for the vision request.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace Navigator;

public sealed record Frame(BitmapSource Image)
{
    public byte[] Jpeg()
    {
        var encoder = new JpegBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(Image));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }
}
