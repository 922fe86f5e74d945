/*
 * Converts BGRA frames to JPEG bytes and back with SkiaSharp. The encoder wraps the frame's own
 * pixel array in a bitmap without copying it, pinning the array only while encoding. The decoder
 * copies Skia's native pixels into a new BGRA array, converting the color type first when the
 * decoded bitmap is not Bgra8888.
 */
using System;
using System.Runtime.InteropServices;

namespace PriraLia.Core;

/// JPEG encoding of BGRA frames via SkiaSharp.
public sealed class JpegFrameEncoder : IFrameEncoder
{
    private volatile int _quality;

    public JpegFrameEncoder(int quality = 75) => _quality = quality;

    /// Live-adjustable; the setter clamps to 10..95.
    public int Quality
    {
        get => _quality;
        set => _quality = Math.Clamp(value, 10, 95);
    }

    public byte[] Encode(FrameBuffer frame)
    {
        var info = new SkiaSharp.SKImageInfo(
            frame.Width, frame.Height,
            SkiaSharp.SKColorType.Bgra8888,
            SkiaSharp.SKAlphaType.Opaque);

        using var bitmap = new SkiaSharp.SKBitmap();
        // Pinning stops the garbage collector moving the array while Skia reads it through its raw
        // address, and the finally frees the pin even when encoding throws.
        var handle = GCHandle.Alloc(frame.Bgra, GCHandleType.Pinned);
        try
        {
            bitmap.InstallPixels(info, handle.AddrOfPinnedObject(), info.RowBytes);
            using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, _quality);
            return data.ToArray();
        }
        finally { handle.Free(); }
    }

    public void Dispose() { }
}

/// JPEG → BGRA via SkiaSharp.
public sealed class JpegFrameDecoder : IFrameDecoder
{
    public FrameBuffer Decode(byte[] data)
    {
        using var codecImage = SkiaSharp.SKBitmap.Decode(data)
            ?? throw new InvalidOperationException("JPEG decode failed");
        // Normalize to Bgra8888 if the codec hands back something else.
        using var img = codecImage.ColorType == SkiaSharp.SKColorType.Bgra8888
            ? codecImage
            : codecImage.Copy(SkiaSharp.SKColorType.Bgra8888);
        // Four bytes per pixel, so a 1920x1080 image gives 8,294,400 bytes.
        var bgra = new byte[img.Width * img.Height * 4];
        Marshal.Copy(img.GetPixels(), bgra, 0, bgra.Length);
        return new FrameBuffer(img.Width, img.Height, bgra);
    }

    public void Dispose() { }
}
