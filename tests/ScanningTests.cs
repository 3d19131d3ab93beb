/*
 * Checks scanning: ZxingDecoder on rendered QR codes, the hit limits of DetectionMapper, the
 * working size from PixelBuffer, the file checks of ImageScanner, PdfScanner and LocalFile, and
 * cancellation.
 */
using BellaVik.App.Scanning;
using BellaVik.Core;
using ZXing;
using ZXing.Rendering;

public class ScanningTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("bellavik-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void DecoderFindsBothCodesTopOneFirst()
    {
        const int width = 500, height = 500;
        // The canvas uses four bytes per pixel, all set to 255, and the codes are copied into it.
        var pixels = Enumerable.Repeat((byte)255, width * height * 4).ToArray();
        Draw(pixels, width, "unten links", 20, 260);
        // The top code is drawn second, so the expected order comes from position and not from
        // drawing order.
        Draw(pixels, width, "oben rechts", 260, 20);

        var detections = new ZxingDecoder().Decode(new PixelFrame(width, height, pixels));

        Assert.Equal(["oben rechts", "unten links"], detections.Select(detection => detection.Text));
        Assert.All(detections, detection => Assert.NotEmpty(detection.Points));
    }

    [Fact]
    public void DetectionMapperEnforcesTheHitLimits()
    {
        PageDetection Hit(string text) => new(1, new Detection(text, []));

        // The limits are 128 hits and 4096 characters per text: 129 hits or a 4097-character text
        // give LimitExceeded, and no hits give Empty.
        Assert.Equal(ScanErrorCode.LimitExceeded, DetectionMapper.ToResult(Enumerable.Repeat(Hit("a"), 129).ToArray()).ErrorCode);
        Assert.Equal(ScanErrorCode.LimitExceeded, DetectionMapper.ToResult([Hit(new string('a', 4097))]).ErrorCode);
        Assert.Equal(ScanStatus.Empty, DetectionMapper.ToResult([]).Status);
        Assert.Equal(ScanStatus.Found, DetectionMapper.ToResult(Enumerable.Repeat(Hit("a"), 128).ToArray()).Status);
    }

    [Fact]
    public void WorkLimitFollowsTheWorkedExamples()
    {
        // 4000x3000 (12,000,000 pixels) becomes 3072x2304 (7,077,888), still 4:3. 6000x6000
        // becomes 2828x2828 (7,997,584), still square.
        Assert.Equal((3072, 2304), PixelBuffer.FitToWorkLimit(4000, 3000));
        Assert.Equal((2828, 2828), PixelBuffer.FitToWorkLimit(6000, 6000));
    }

    [Fact]
    public async Task FileChecksFailBeforeAnyWindowsApi()
    {
        var images = new ImageScanner(new ZxingDecoder());
        var pdfs = new PdfScanner(new ZxingDecoder());
        // The test files are an empty file, a text file with an image name, and a sparse file one
        // byte over the image limit.
        File.WriteAllBytes(Path.Combine(folder, "leer.png"), []);
        File.WriteAllText(Path.Combine(folder, "text.png"), "kein Bild");
        using (var big = File.Create(Path.Combine(folder, "gross.png")))
            big.SetLength(ScanLimits.MaxImageBytes + 1L);

        async Task<ScanErrorCode> Scan(IFileScanner scanner, string path)
        {
            var result = await scanner.ScanAsync(path, new Progress<int>(), CancellationToken.None);
            Assert.Equal(ScanStatus.Failed, result.Status);
            return result.ErrorCode;
        }

        // A relative path gives PathNotLocal and a folder gives AccessDenied. A missing PDF gives
        // ReadFailed, zero bytes give EmptyFile, too many bytes give LimitExceeded and a wrong
        // leading byte pattern gives InvalidSignature.
        Assert.Equal(ScanErrorCode.PathNotLocal, await Scan(images, "bild.png"));
        Assert.Equal(ScanErrorCode.AccessDenied, await Scan(images, folder));
        Assert.Equal(ScanErrorCode.ReadFailed, await Scan(pdfs, Path.Combine(folder, "fehlt.pdf")));
        Assert.Equal(ScanErrorCode.EmptyFile, await Scan(images, Path.Combine(folder, "leer.png")));
        Assert.Equal(ScanErrorCode.LimitExceeded, await Scan(images, Path.Combine(folder, "gross.png")));
        Assert.Equal(ScanErrorCode.InvalidSignature, await Scan(images, Path.Combine(folder, "text.png")));
    }

    [Fact]
    public void AcceptedFileIsOpenAtTheStart()
    {
        var path = Path.Combine(folder, "bild.png");
        File.WriteAllBytes(path, [.. LocalFile.Png, 1, 2, 3]);

        // TryOpen returns null on success. It hands back a stream rewound to position 0 after the
        // signature check, so decoders read the whole file.
        Assert.Null(LocalFile.TryOpen(path, ScanLimits.MaxImageBytes, [LocalFile.Jpeg, LocalFile.Png], out var stream));
        using (stream)
            Assert.Equal((0L, 11L, true), (stream.Position, stream.Length, stream.CanRead));
    }

    [Fact]
    public async Task CancelledScansReturnCancelled()
    {
        using var cancelled = new CancellationTokenSource();
        // The token is cancelled before the call, so even a path that does not exist yields
        // Cancelled and never a file error.
        cancelled.Cancel();

        foreach (IFileScanner scanner in new IFileScanner[] { new ImageScanner(new ZxingDecoder()), new PdfScanner(new ZxingDecoder()) })
            Assert.Equal(ScanStatus.Cancelled, (await scanner.ScanAsync("/fehlt.png", new Progress<int>(), cancelled.Token)).Status);
    }

    private static void Draw(byte[] canvas, int canvasWidth, string text, int left, int top)
    {
        // Each code is 200x200 pixels with a margin of 1.
        var writer = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new() { Width = 200, Height = 200, Margin = 1 } };
        PixelData code = writer.Write(text);
        // The code is narrower than the canvas, so each row is copied to its own offset in the
        // canvas.
        for (var row = 0; row < code.Height; row++)
            Array.Copy(code.Pixels, row * code.Width * 4, canvas, ((top + row) * canvasWidth + left) * 4, code.Width * 4);
    }
}
