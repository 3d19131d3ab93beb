/*
 * Builds the Error and Cancelled results the scanners return, both with an empty detection list,
 * and holds the byte arrays they pass to TryOpen as accepted file kinds.
 */
using BellaVik.Core;

namespace BellaVik.App.Scanning;

internal static class LocalFile {
    internal static ScanResult Fail(ScanErrorCode code)
        => new(ScanStatus.Error, Array.Empty<PageDetection>(), code);

    internal static ScanResult Cancelled()
        => new(ScanStatus.Cancelled, Array.Empty<PageDetection>(), ScanErrorCode.None);
    internal static readonly byte[] Png = [ 137, 80, 78, 71, 13, 10, 26, 10 ];
    internal static readonly byte[] Jpeg = [ 0xFF, 0xD8, 0xFF ];
    internal static readonly byte[] Bmp = [ (byte)'B', (byte)'M' ];
    internal static readonly byte[] Pdf = [ (byte)'%', (byte)'P', (byte)'D', (byte)'F', (byte)'-' ];
}
