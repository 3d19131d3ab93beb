/*
 * Scans every page of a PDF for barcodes and returns a ScanResult rather than throwing for
 * expected failures. After LocalFile.TryOpen checks the file, it is copied to a random-access
 * stream and loaded with the Windows PDF API using an empty password. Protected files, more than
 * 100 pages, or too many or too long hits end the scan with an error. Each page is rendered,
 * decoded to a BGRA frame by RenderPageAsync and passed to the IQrDecoder, with hits tagged by
 * their 1-based page number.
 */
using BellaVik.Core;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace BellaVik.App.Scanning;

public sealed class PdfScanner(IQrDecoder decoder) : IFileScanner
{
    /// <summary>
    /// Exceptions whose HResult equals either constant are reported as a ProtectedPdf error instead of
    /// DamagedFile.
    /// </summary>
    private const int WrongPassword = unchecked((int)0x80070056);
    private const int InvalidPassword = unchecked((int)0x8007052B);
    private readonly IQrDecoder decoder = decoder;

    public async Task<ScanResult> ScanAsync(string path, IProgress<int> page, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(page);
        if (token.IsCancellationRequested)
        {
            return LocalFile.Cancelled();
        }
        var failure = LocalFile.TryOpen(
            path,
            ScanLimits.MaxPdfBytes,
            [LocalFile.Pdf], out var stream);
        if (failure is not null)
        {
            return failure;
        }
        try
        {
            using (stream)
            {
                using var random = await StreamConversion.CopyAsync(stream, token).ConfigureAwait(false);
                Windows.Data.Pdf.PdfDocument document;
                try
                {
                    // An empty password is supplied, so encrypted documents either fail here or
                    // are caught by IsPasswordProtected below.
                    document = await PdfDocument.LoadFromStreamAsync(random, string.Empty).AsTask(token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();
                    if (document.IsPasswordProtected)
                    {
                        return LocalFile.Fail(ScanErrorCode.ProtectedPdf);
                    }
                    var pageCount = document.PageCount;
                    // Checked before any page is rendered, so a 101-page file fails at once
                    // without a progress report.
                    if (pageCount > ScanLimits.MaxPdfPages)
                    {
                        return LocalFile.Fail(ScanErrorCode.LimitExceeded);
                    }
                    var detections = new List<PageDetection>();
                    for (uint index = 0; index < pageCount; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        var pageNumber = checked((int)index + 1);
                        // Progress reports the 1-based page number before that page is rendered.
                        page.Report(pageNumber);
                        token.ThrowIfCancellationRequested();
                        using (var pdfPage = document.GetPage(index))
                        {
                            var frame = await RenderPageAsync(pdfPage, token).ConfigureAwait(false);
                            token.ThrowIfCancellationRequested();
                            IReadOnlyList<Detection> pageResults;
                            try
                            {
                                pageResults = decoder.Decode(frame);
                            }
                            catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
                            {
                                return LocalFile.Fail(ScanErrorCode.DecodeFailed);
                            }
                            token.ThrowIfCancellationRequested();
                            // Compares against the room left under 128: with 120 hits already
                            // collected, a page with 9 hits fails because 9 > 128 − 120 = 8, while
                            // a page with 8 would fit. Checking per page stops the scan before
                            // later pages are rendered; DetectionMapper checks the same limits
                            // again on the final list.
                            if (pageResults.Count > ScanLimits.MaxHits - detections.Count
                                || pageResults.Any(item => item.Text.Length > ScanLimits.MaxTextUtf16))
                            {
                                return LocalFile.Fail(ScanErrorCode.LimitExceeded);
                            }
                            detections.AddRange(pageResults.Select(hit => new PageDetection(pageNumber, hit)));
                        }
                    }
                    token.ThrowIfCancellationRequested();
                    return DetectionMapper.ToResult(detections.ToArray());
                }
                catch (Exception exception) when (exception.HResult is WrongPassword or InvalidPassword)
                {
                    return LocalFile.Fail(ScanErrorCode.ProtectedPdf);
                }
                catch (Exception exception) when (exception is not OperationCanceledException
                    and not ScanLimitException
                    and not OverflowException
                    and not OutOfMemoryException)
                {
                    return LocalFile.Fail(ScanErrorCode.DamagedFile);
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

    /// <summary>
    /// Renders the page at the size FitToWorkLimit picks from its page size with factor 2, then
    /// decodes the rendered bytes back into a bitmap. The decoded dimensions go through checked
    /// casts, so an over-large value throws OverflowException, which ScanAsync reports as LimitExceeded.
    /// </summary>
    private static async Task<PixelFrame> RenderPageAsync(
        PdfPage page,
        CancellationToken token)
    {
        var (width, height) = PixelBuffer.FitToWorkLimit(
            page.Size.Width,
            page.Size.Height,
            2d);
        using var output = new InMemoryRandomAccessStream();
        var options = new PdfPageRenderOptions
        {
            DestinationWidth = (uint)width,
            DestinationHeight = (uint)height,
        };
        await page.RenderToStreamAsync(output, options).AsTask(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        // The stream is rewound because rendering leaves its position at the end, and the decoder
        // reads from the current position.
        output.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(
            output).AsTask(token).ConfigureAwait(false);
        checked
        {
            PixelBuffer.EnsureSourceDimensions((int)decoder.PixelWidth, (int)decoder.PixelHeight);
        }
        using var bitmap = await decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore).AsTask(token).ConfigureAwait(false);
        token.ThrowIfCancellationRequested();
        return PixelBuffer.FromSoftwareBitmap(bitmap);
    }
}
