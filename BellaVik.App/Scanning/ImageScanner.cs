/*
 * Scans one picture file for barcodes and returns a ScanResult for expected failures instead of
 * throwing. The file is opened through LocalFile.TryOpen with the accepted signatures and copied
 * to a random-access stream. The Windows imaging codec decodes it into a BGRA frame at the size
 * from FitToWorkLimit, and the frame goes to the IQrDecoder, with every hit tagged as page 1.
 * Failures are sorted by stage: codec errors give DamagedFile, decoder errors DecodeFailed, limit
 * or overflow errors LimitExceeded, cancellation Cancelled, and anything else ReadFailed.
 * OutOfMemoryException is never caught.
 */
using BellaVik.Core;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace BellaVik.App.Scanning;

public sealed class ImageScanner(IQrDecoder decoder) : IFileScanner
{
    private readonly IQrDecoder decoder = decoder;

    public async Task<ScanResult> ScanAsync(string path, IProgress<int> page, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (token.IsCancellationRequested)
        {
            // An already cancelled token returns before the file is touched.
            return LocalFile.Cancelled();
        }
        var failure = LocalFile.TryOpen(
            path, ScanLimits.MaxImageBytes, [LocalFile.Png, LocalFile.Jpeg, LocalFile.Bmp], out var stream);
        if (failure is not null)
        {
            return failure;
        }
        try
        {
            using (stream)
            {
                token.ThrowIfCancellationRequested();
                page.Report(1);
                PixelFrame frame;
                using (var random = await StreamConversion.CopyAsync(stream, token).ConfigureAwait(false))
                {
                    try
                    {
                        var bitmapDecoder = await BitmapDecoder.CreateAsync(random).AsTask(token).ConfigureAwait(false);
                        var sourceWidth = checked((int)bitmapDecoder.PixelWidth);
                        var sourceHeight = checked((int)bitmapDecoder.PixelHeight);
                        PixelBuffer.EnsureSourceDimensions(sourceWidth, sourceHeight);
                        // The size from FitToWorkLimit is applied by the codec through
                        // BitmapTransform, so scaling happens during decoding.
                        var (width, height) = PixelBuffer.FitToWorkLimit(sourceWidth, sourceHeight, 1d);
                        var transform = new BitmapTransform
                        {
                            ScaledWidth = (uint)width,
                            ScaledHeight = (uint)height,
                        };
                        using var bitmap = await bitmapDecoder.GetSoftwareBitmapAsync(
                            BitmapPixelFormat.Bgra8,
                            BitmapAlphaMode.Ignore,
                            transform,
                            ExifOrientationMode.IgnoreExifOrientation,
                            ColorManagementMode.DoNotColorManage).AsTask(token).ConfigureAwait(false);
                        token.ThrowIfCancellationRequested();
                        frame = PixelBuffer.FromSoftwareBitmap(bitmap);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException
                        and not ScanLimitException
                        and not OutOfMemoryException
                        and not OverflowException)
                    {
                        return LocalFile.Fail(ScanErrorCode.DamagedFile);
                    }
                    token.ThrowIfCancellationRequested();
                    IReadOnlyList<Detection> detections;
                    try
                    {
                        detections = decoder.Decode(frame);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
                    {
                        return LocalFile.Fail(ScanErrorCode.DecodeFailed);
                    }
                    token.ThrowIfCancellationRequested();
                    return DetectionMapper.ToResult(detections
                        .Select(detection => new PageDetection(1, detection))
                        .ToArray());
                }
            }
        }
        catch (OperationCanceledException)
        {
            return LocalFile.Cancelled();
        }
        catch (Exception exception) when (exception is ScanLimitException or OverflowException)
        {
            return LocalFile.Fail(ScanErrorCode.LimitExceeded);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return LocalFile.Fail(ScanErrorCode.ReadFailed);
        }
    }
}
