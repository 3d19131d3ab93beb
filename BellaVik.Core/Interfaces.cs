/*
 * Connects the parts through contracts: a camera source lists devices and pushes frames to a
 * callback, a decoder turns one frame into detections, a file scanner scans a path with integer
 * progress, and plans are confirmed and executed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BellaVik.Core;

public interface IActionExecutor { Task<ActionResult> ExecuteAsync(ActionPlan plan, CancellationToken token); }
public interface ICameraSource : IAsyncDisposable
{
    Task<IReadOnlyList<CameraDevice>> ListAsync(CancellationToken token);
    /// <summary>
    /// Frames arrive through receiveFrame rather than a return value, so delivery runs from
    /// StartAsync until StopAsync or disposal.
    /// </summary>
    Task StartAsync(string deviceId, System.Action<PixelFrame> receiveFrame, CancellationToken token);
    Task StopAsync();
}
public interface IFileScanner { Task<ScanResult> ScanAsync(string path, IProgress<int> page, CancellationToken token); }
public interface IQrDecoder { IReadOnlyList<Detection> Decode(PixelFrame frame); }
public interface IUserDecision { Task<bool> ConfirmAsync(ActionPlan plan, CancellationToken token); }
