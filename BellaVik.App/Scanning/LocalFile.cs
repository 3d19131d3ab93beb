/*
 * Builds the Failed and Cancelled results the scanners return, both with an empty detection list,
 * holds the byte arrays they pass to TryOpen as accepted file kinds, and opens the chosen file
 * for them through TryOpen.
 */
using BellaVik.Core;

namespace BellaVik.App.Scanning;

internal static class LocalFile {
    internal static ScanResult Fail(ScanErrorCode code)
        => new(ScanStatus.Failed, Array.Empty<PageDetection>(), code);

    internal static ScanResult Cancelled()
        => new(ScanStatus.Cancelled, Array.Empty<PageDetection>(), ScanErrorCode.None);
    internal static readonly byte[] Png = [ 137, 80, 78, 71, 13, 10, 26, 10 ];
    internal static readonly byte[] Jpeg = [ 0xFF, 0xD8, 0xFF ];
    internal static readonly byte[] Bmp = [ (byte)'B', (byte)'M' ];
    internal static readonly byte[] Pdf = [ (byte)'%', (byte)'P', (byte)'D', (byte)'F', (byte)'-' ];

    /// <summary>
    /// Returns null with the file open for reading at position 0, or the failure to report. Size
    /// and signature are read from the opened stream, so the path is looked up only once; a
    /// network path starting with two backslashes is refused as AtomicFileExport refuses it.
    /// </summary>
    internal static ScanResult? TryOpen(string path, long maxBytes, byte[][] signatures, out Stream stream)
    {
        stream = Stream.Null;
        if (!Path.IsPathRooted(path) || Path.GetFullPath(path).StartsWith(@"\\", StringComparison.Ordinal))
        {
            return Fail(ScanErrorCode.PathNotLocal);
        }
        FileStream file;
        try
        {
            file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (UnauthorizedAccessException)
        {
            return Fail(ScanErrorCode.AccessDenied);
        }
        catch (IOException)
        {
            return Fail(ScanErrorCode.ReadFailed);
        }
        ScanResult? failure;
        try
        {
            var length = file.Length;
            var head = new byte[signatures.Max(signature => signature.Length)];
            var read = file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            failure = length == 0 ? Fail(ScanErrorCode.EmptyFile)
                : length > maxBytes ? Fail(ScanErrorCode.LimitExceeded)
                : !signatures.Any(signature => head.AsSpan(0, read).StartsWith(signature)) ? Fail(ScanErrorCode.InvalidSignature)
                : null;
            file.Position = 0;
        }
        catch (IOException)
        {
            failure = Fail(ScanErrorCode.ReadFailed);
        }
        if (failure is not null)
        {
            file.Dispose();
            return failure;
        }
        stream = file;
        return null;
    }
}
