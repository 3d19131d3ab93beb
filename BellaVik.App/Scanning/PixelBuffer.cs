/*
 * Turns WPF or Windows Runtime bitmaps into PixelFrame buffers of 32-bit BGRA bytes with a row
 * stride of width × 4, and turns them back into frozen bitmaps. Both entry points first reject
 * oversized sources through EnsureSourceDimensions. They then copy the pixels and pass the frame
 * to ScaleToWorkLimit, whose target size comes from FitToWorkLimit, so each frame handed on is at
 * most 3072 pixels on its long side and about 8 million pixels in area.
 */
using System.Buffers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BellaVik.Core;
using Windows.Graphics.Imaging;

namespace BellaVik.App.Scanning;

internal static class PixelBuffer
{
    public static PixelFrame FromBitmapSource(BitmapSource source)
    {
        BitmapSource conversion = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        int width = conversion.PixelWidth;
        int height = conversion.PixelHeight;
        EnsureSourceDimensions(width, height);

        byte[] pixels = new byte[checked(width * height * 4)];
        conversion.CopyPixels(pixels, width * 4, 0);
        return ScaleToWorkLimit(new PixelFrame(width, height, pixels));
    }

    public static PixelFrame FromSoftwareBitmap(SoftwareBitmap bitmap)
    {
        EnsureSourceDimensions(bitmap.PixelWidth, bitmap.PixelHeight);
        using SoftwareBitmap? converted = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8 &&
                                          bitmap.BitmapAlphaMode != BitmapAlphaMode.Premultiplied
            ? null
            : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
        SoftwareBitmap source = converted ?? bitmap;
        int width = source.PixelWidth;
        int height = source.PixelHeight;
        byte[] pixels = new byte[checked(width * height * 4)];
        source.CopyToBuffer(pixels.AsBuffer());
        return ScaleToWorkLimit(new PixelFrame(width, height, pixels));
    }

    public static PixelFrame ScaleToWorkLimit(PixelFrame frame)
    {
        int width = frame.Width;
        int height = frame.Height;
        (int nextWidth, int nextHeight) = FitToWorkLimit(width, height);
        // With the default requested scale of 1, FitToWorkLimit never enlarges, so small frames
        // come back as the same instance.
        if (nextWidth == width && nextHeight == height)
        {
            return frame;
        }

        TransformedBitmap scaled = new(BitmapSource.Create(width, height, 96, 96,
                PixelFormats.Bgra32, null, frame.Pixels.ToArray(), width * 4),
            new ScaleTransform((double)nextWidth / width, (double)nextHeight / height));
        scaled.Freeze();
        byte[] pixels = new byte[checked(nextWidth * nextHeight * 4)];
        FormatConvertedBitmap bgra = new(scaled, PixelFormats.Bgra32, null, 0);
        bgra.CopyPixels(pixels, nextWidth * 4, 0);
        return new PixelFrame(nextWidth, nextHeight, pixels);
    }

    public static BitmapSource ToBitmapSource(PixelFrame frame)
    {
        BitmapSource source = BitmapSource.Create(frame.Width, frame.Height, 96, 96, PixelFormats.Bgra32, null,
            frame.Pixels.ToArray(), frame.Width * 4);
        source.Freeze();
        return source;
    }

    public static void EnsureSourceDimensions(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // The product is computed in long so a large width × height cannot overflow int before the
        // comparison.
        if ((long)width * height > ScanLimits.MaxSourcePixels || Math.Max(width, height) > ScanLimits.MaxSourceEdge)
        {
            throw new ScanLimitException();
        }
    }

    public static (int Width, int Height) FitToWorkLimit(double width, double height, double requestedScale = 1)
    {
        if (!double.IsFinite(width) || !double.IsFinite(height) || width <= 0 || height <= 0)
        {
            throw new ScanLimitException();
        }

        double longSide = Math.Max(width, height);
        // Example: 4000 × 3000 gives scale min(1, 3072/4000) = 0.768 and an estimate of 3072 ×
        // 2304 = 7,077,888 pixels, under the cap, so the result is 3072 × 2304.
        double scale = Math.Min(requestedScale, ScanLimits.MaxWorkEdge / longSide);
        // Algebraically this equals width × height × scale²; for 6000 × 6000 the scale is 0.512
        // and the estimate 9,437,184, so the scale shrinks by about 0.9207, giving 2828 × 2828.
        double estimatedPixels = width / longSide * (height / longSide) * (longSide * scale) * (longSide * scale);
        if (estimatedPixels > ScanLimits.MaxWorkPixels)
        {
            scale *= Math.Sqrt(ScanLimits.MaxWorkPixels / estimatedPixels);
        }

        // Flooring keeps the area at or below the cap, and Math.Max guarantees at least one pixel
        // per side.
        return ((int)Math.Max(1, Math.Floor(width * scale)), (int)Math.Max(1, Math.Floor(height * scale)));
    }
}

internal sealed class ScanLimitException : Exception
{
}
