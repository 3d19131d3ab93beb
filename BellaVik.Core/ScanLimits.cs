/*
 * Lists the reasons a file scan can fail and the fixed caps on file size, image dimensions, PDF
 * pages, hits, text length and decode rate.
 */
namespace BellaVik.Core;

public enum ScanErrorCode
{
    None,
    PathNotLocal,
    AccessDenied,
    ReadFailed,
    EmptyFile,
    UnsupportedFormat,
    InvalidSignature,
    DamagedFile,
    ProtectedPdf,
    LimitExceeded,
    DecodeFailed
}

public static class ScanLimits
{
    public const int MaxImageBytes = 32 * 1024 * 1024;
    public const int MaxPdfBytes = 64 * 1024 * 1024;
    /// <summary>
    /// 8192 squared is about 67 million, so this cap binds first: an image 8192 pixels wide may be
    /// at most 2929 tall.
    /// </summary>
    public const int MaxSourcePixels = 24_000_000;
    public const int MaxSourceEdge = 8192;
    public const int MaxWorkEdge = 3072;
    /// <summary>
    /// 3072 squared is 9,437,184, so a square image at the full work edge still exceeds this cap.
    /// </summary>
    public const int MaxWorkPixels = 8_000_000;
    public const int MaxPdfPages = 100;
    public const int MaxHits = 128;
    public const int MaxTextUtf16 = 4096;
    public const int MaxDecodesPerSecond = 5;
}
