/*
 * Turns page detections into a scan result: more than 128 items or any text over 4096 characters
 * gives LimitExceeded, none gives Empty, otherwise Found.
 */
using BellaVik.Core;

namespace BellaVik.App.Scanning;

internal static class DetectionMapper {
    public static ScanResult ToResult(IReadOnlyList<PageDetection> detections)
    {
        if (detections.Count > ScanLimits.MaxHits
            || detections.Any(item => item.Detection.Text.Length > ScanLimits.MaxTextUtf16))
        {
            return LocalFile.Fail(ScanErrorCode.LimitExceeded);
        }
        if (detections.Count == 0)
        {
            return new(ScanStatus.Empty, Array.Empty<PageDetection>(), ScanErrorCode.None);
        }
        return new(ScanStatus.Found, detections, ScanErrorCode.None);
    }
}
