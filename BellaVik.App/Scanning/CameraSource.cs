/*
 * Streams color frames from one chosen camera to a caller's callback, with at most one run at a
 * time. StartAsync picks a color stream from the device, opens it for exclusive capture in CPU
 * memory and connects its frame reader and failure event to a CameraRun. A SemaphoreSlim
 * serializes start, stop, dispose and failure shutdown, so current only changes while it is held.
 * Frames are copied on the reader's thread, throttled and one at a time. When a device or frame
 * fails, the run is released and Failed is raised with that run's callback.
 */
using System.Runtime.InteropServices;
using BellaVik.Core;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;

namespace BellaVik.App.Scanning;

public sealed class CameraSource : ICameraSource, IAsyncDisposable
{
    /// <summary>
    /// Held by every method that reads or replaces current, including the failure shutdown started
    /// from device threads.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private CameraRun? current;
    private bool disposed;

    /// <summary>
    /// Raised only for a run that was still current when it failed; runs already cleared by
    /// StopAsync or DisposeAsync are released without it.
    /// </summary>
    public event Action<Action<PixelFrame>>? Failed;

    public async Task<IReadOnlyList<CameraDevice>> ListAsync(CancellationToken token)
    {
        var groups = await MediaFrameSourceGroup.FindAllAsync().AsTask(token).ConfigureAwait(false);
        return groups
            .Where(group => group.SourceInfos.Any(IsColorVideo))
            .Select(group => new CameraDevice(group.Id, string.IsNullOrWhiteSpace(group.DisplayName) ? group.Id : group.DisplayName))
            .ToArray();
    }

    public async Task StartAsync(string deviceId, Action<PixelFrame> receiveFrame, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        ArgumentNullException.ThrowIfNull(receiveFrame);
        // This wait sits outside the try, so if cancellation throws here, the finally never
        // releases a gate that was not taken.
        await gate.WaitAsync(token);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (current is not null)
            {
                throw new InvalidOperationException("Es läuft bereits eine Kameraquelle.");
            }

            var groups = await MediaFrameSourceGroup.FindAllAsync().AsTask(token);
            var group = groups.FirstOrDefault(item => item.Id == deviceId)
                        ?? throw new InvalidOperationException("Das Kameragerät ist nicht mehr verfügbar.");
            // The key is false for VideoPreview, so preview streams sort first and are preferred
            // over record streams.
            var sourceInfo = group.SourceInfos
                .Where(IsColorVideo)
                .OrderBy(info => info.MediaStreamType != MediaStreamType.VideoPreview)
                .FirstOrDefault()
                ?? throw new InvalidOperationException("Das Gerät liefert kein Farbvideo.");
            var run = new CameraRun(new MediaCapture(), receiveFrame);
            // current is set before initialization so that a Failed event during setup can still
            // find and release this run once the gate is free.
            current = run;
            run.FailedHandler = (_, _) => StopFailedRunAsync(run);
            run.Capture.Failed += run.FailedHandler;
            try
            {
                var settings = new MediaCaptureInitializationSettings
                {
                    SourceGroup = group,
                    SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                    StreamingCaptureMode = StreamingCaptureMode.Video,
                    MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                };
                await run.Capture.InitializeAsync(settings).AsTask(token);
                var source = run.Capture.FrameSources[sourceInfo.Id];
                var reader = await run.Capture.CreateFrameReaderAsync(
                    source, MediaEncodingSubtypes.Bgra8).AsTask(token);
                run.Reader = reader;
                run.FrameHandler = (sender, _) => OnFrame(run, sender);
                reader.FrameArrived += run.FrameHandler;
                if (await reader.StartAsync().AsTask(token)
                    != MediaFrameReaderStartStatus.Success)
                {
                    throw new InvalidOperationException("Die Kamera konnte nicht gestartet werden.");
                }
                token.ThrowIfCancellationRequested();
            }
            catch
            {
                // Any failure, cancellation included, clears current and releases the partly built
                // capture, so a later StartAsync is not refused.
                current = null;
                await ReleaseAsync(run);
                throw;
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await gate.WaitAsync();
        try
        {
            if (current is { } run)
            {
                current = null;
                await ReleaseAsync(run);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync();
        try
        {
            // Set under the gate so that a StartAsync queued behind it throws
            // ObjectDisposedException; StopAsync still works because the gate is not disposed.
            disposed = true;
            if (current is { } run)
            {
                current = null;
                await ReleaseAsync(run);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    private static bool IsColorVideo(MediaFrameSourceInfo info)
        => info.SourceKind == MediaFrameSourceKind.Color
           && info.MediaStreamType is MediaStreamType.VideoPreview or MediaStreamType.VideoRecord;

    /// <summary>
    /// Under FrameGate, a frame is dropped while the run is stopping, while another copy is in
    /// progress, or if less than a thirtieth of a second has passed since the last accepted frame;
    /// with a Frequency of 10,000,000 ticks, a frame 200,000 ticks after the last is skipped
    /// because the limit is 333,333.
    /// </summary>
    private void OnFrame(CameraRun run, MediaFrameReader sender)
    {
        TaskCompletionSource completion;
        lock (run.FrameGate)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (run.Stopping
                || run.Copying is not null
                || now - run.LastCopy < System.Diagnostics.Stopwatch.Frequency / 30)
            {
                return;
            }
            run.LastCopy = now;
            // Asynchronous continuations keep a waiting ReleaseAsync from running inline inside
            // the lock when the copy completes.
            completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            run.Copying = completion;
        }
        var failed = false;
        try
        {
            using var frame = sender.TryAcquireLatestFrame();
            using var bitmap = frame?.VideoMediaFrame?.SoftwareBitmap;
            if (bitmap is not null)
            {
                run.Receive(PixelBuffer.FromSoftwareBitmap(bitmap));
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            failed = true;
        }
        finally
        {
            lock (run.FrameGate)
            {
                run.Copying = null;
                completion.TrySetResult();
            }
        }
        // Shutdown starts only after Copying is cleared, because ReleaseAsync waits for the copy
        // in flight.
        if (failed)
        {
            _ = StopFailedRunAsync(run);
        }
    }

    /// <summary>
    /// Task.Yield frees the event thread before waiting on the gate. If current has meanwhile been
    /// cleared or replaced, the run was already released and no event is raised.
    /// </summary>
    private async Task StopFailedRunAsync(CameraRun run)
    {
        await Task.Yield();
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!ReferenceEquals(current, run))
            {
                return;
            }

            current = null;
            await ReleaseAsync(run).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }

        // Invoked after the gate is released, so a handler can call StartAsync without blocking on
        // it.
        Failed?.Invoke(run.Receive);
    }

    /// <summary>
    /// Stopping is set first so OnFrame drops new frames. Then the handler is detached and a copy
    /// in flight is awaited, and only then is the reader stopped and the capture disposed. Errors
    /// from a device that is already gone are swallowed on the way to Dispose.
    /// </summary>
    private static async Task ReleaseAsync(CameraRun run)
    {
        run.Stopping = true;
        if (run.Reader is { } reader)
        {
            IgnoreDeviceFailure(() => reader.FrameArrived -= run.FrameHandler!);
        }
        if (run.Copying is { } copying)
        {
            try
            {
                await copying.Task;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
            }
        }
        try
        {
            if (run.Reader is not null)
            {
                await run.Reader.StopAsync().AsTask();
            }
        }
        catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException or COMException)
        {
        }
        finally
        {
            IgnoreDeviceFailure(() => run.Capture.Failed -= run.FailedHandler!);
            IgnoreDeviceFailure(run.Capture.Dispose);
        }
    }

    private static void IgnoreDeviceFailure(Action cleanup)
    {
        try
        {
            cleanup();
        }
        catch (Exception exception) when (exception is ObjectDisposedException or InvalidOperationException or COMException)
        {
        }
    }

    private sealed class CameraRun(MediaCapture capture, Action<PixelFrame> receive)
    {
        public MediaCapture Capture { get; } = capture;
        public Action<PixelFrame> Receive { get; } = receive;
        public object FrameGate { get; } = new();
        public MediaFrameReader? Reader { get; set; }
        public MediaCaptureFailedEventHandler? FailedHandler { get; set; }
        public TypedEventHandler<MediaFrameReader, MediaFrameArrivedEventArgs>? FrameHandler { get; set; }
        public bool Stopping { get; set; }
        public long LastCopy { get; set; }
        public TaskCompletionSource? Copying { get; set; }
    }
}
