/*
 * Decodes every QR code in a BGRA frame with ZXing's multi-code reader over a hybrid binarizer,
 * returning detections with their points, ordered top to bottom and then left to right.
 */
using System.Runtime.InteropServices;
using BellaVik.Core;
using ZXing;
using ZXing.Common;
using ZXing.Multi.QrCode;

namespace BellaVik.App.Scanning;

public sealed class ZxingDecoder : IQrDecoder
{
    public IReadOnlyList<Detection> Decode(PixelFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        byte[] pixels = GetBytes(frame.Pixels);
        BinaryBitmap bitmap = new(new HybridBinarizer(
            new RGBLuminanceSource(pixels, frame.Width, frame.Height, RGBLuminanceSource.BitmapFormat.BGRA32)));
        Result[]? results = new QRCodeMultiReader().decodeMultiple(bitmap);
        if (results is null)
        {
            return [];
        }

        // Results without points are dropped; ordering uses each code's smallest Y, with ties
        // broken by its smallest X.
        return Array.AsReadOnly(results.Where(result => result.ResultPoints is { Length: > 0 })
            .OrderBy(result => result.ResultPoints.Min(point => point.Y))
            .ThenBy(result => result.ResultPoints.Min(point => point.X))
            .Select(result => new Detection(result.Text, result.ResultPoints
                .Select(point => new ScanPoint(point.X, point.Y)))).ToArray());
    }

    private static byte[] GetBytes(ReadOnlyMemory<byte> pixels)
    {
        // Reuses the backing array only when the memory spans all of it; otherwise the bytes are
        // copied.
        return MemoryMarshal.TryGetArray(pixels, out ArraySegment<byte> segment) && segment.Array is byte[] array &&
               segment.Offset == 0 && segment.Count == array.Length
            ? array
            : pixels.ToArray();
    }
}
