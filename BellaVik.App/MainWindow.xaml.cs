/*
 * Runs the main window. It lists cameras, runs either a live camera stream or a one-off image or
 * PDF scan, and passes decoded hits to the ScanSession. Each hit's plan is shown with a single
 * action button. Camera frames are handed into a FrameSlot, and a 100 ms UI timer moves the newest
 * one to the preview and decodes at most every 0.2 s on the thread pool. Each new source cancels
 * the previous one through sourceCts and starts a new session generation; after every await the
 * code re-checks closing, the current slot and the generation, so late results of an old source
 * are dropped. Boolean flags keep camera, file, refresh and action work from overlapping, and
 * Controls derives every button's state from them.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BellaVik.App.Diagnostics;
using BellaVik.App.Scanning;
using BellaVik.Core;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;

namespace BellaVik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Collaborators come from the constructor; the parameterless constructor below supplies a
    /// default set.
    /// </summary>
    private readonly ICameraSource camera;
    private readonly IFileScanner images;
    private readonly IFileScanner pdfs;
    private readonly IQrDecoder decoder;
    private readonly ScanSession session;
    private readonly TechnicalLog log;
    /// <summary>
    /// UI-thread timer that pulls camera frames; started once a camera run is confirmed and stopped
    /// whenever the run ends.
    /// </summary>
    private readonly DispatcherTimer frames = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Hides the clipboard toast three seconds after it was last shown.
    /// </summary>
    private readonly DispatcherTimer toastTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Cancelled once when the window closes; every sourceCts is linked to it, so closing also
    /// cancels the current source.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Token source for the current camera run or file scan; NewSource replaces it, and stopping,
    /// cancelling or closing cancels it.
    /// </summary>
    private CancellationTokenSource? sourceCts;
    /// <summary>
    /// FrameSlot of the current camera run, or null; continuations compare it by reference to
    /// notice that the camera was stopped or restarted while they waited.
    /// </summary>
    private FrameSlot? stream;
    /// <summary>
    /// switching covers a camera start or stop and a file scan, selecting an open file dialog,
    /// frozen a preview held on a hit until Rescan, busyFile a running file scan, and acting a
    /// running action; closing and released drive the two-pass close.
    /// </summary>
    private bool switching, refreshing, selecting, cameraRunning, frozen, decoding, busyFile, acting, closing, released;
    /// <summary>
    /// Stopwatch timestamp of the last decode start, used to space decodes at least 0.2 s apart.
    /// </summary>
    private long lastDecode;

    /// <summary>
    /// Hand-off between the camera callback and the timer. Latest is swapped atomically, so only
    /// the newest undelivered frame survives. ForDecode is used only by the timer and holds the
    /// frame waiting for the throttled decoder.
    /// </summary>
    private sealed class FrameSlot
    {
        public PixelFrame? Latest, ForDecode;
        /// <summary>
        /// Overwrites any frame not yet picked up, so a slow UI drops frames instead of queuing
        /// them.
        /// </summary>
        public void Receive(PixelFrame f) => Interlocked.Exchange(ref Latest, f);
    }

    /// <summary>
    /// Clamps the default size to the screen's work area so the window fits small screens. Camera
    /// failures are subscribed only for the concrete CameraSource, and the device list loads once
    /// the window is shown.
    /// </summary>
    public MainWindow(ICameraSource camera, IFileScanner images, IFileScanner pdfs,
        IQrDecoder decoder, ScanSession session, TechnicalLog log)
    {
        this.camera = camera; this.images = images; this.pdfs = pdfs;
        this.decoder = decoder; this.session = session; this.log = log;
        InitializeComponent();
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        frames.Tick += OnFrameTick;
        toastTimer.Tick += (_, _) => { toastTimer.Stop(); Toast.Visibility = Visibility.Collapsed; };
        if (camera is CameraSource source)
            source.Failed += CameraFailed;
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Default wiring: the session receives the always-declining DenyDecision and the do-nothing
    /// InertExecutor defined below.
    /// </summary>
    public MainWindow()
        : this(new CameraSource(), new ImageScanner(new ZxingDecoder()),
            new PdfScanner(new ZxingDecoder()), new ZxingDecoder(), new ScanSession(
                new DenyDecision(), new InertExecutor()), TechnicalLog.CreateDefault()) { }

    /// <summary>
    /// Answers every confirmation request with false.
    /// </summary>
    private sealed class DenyDecision : IUserDecision
    {
        public Task<bool> ConfirmAsync(ActionPlan plan, CancellationToken token) => Task.FromResult(false);
    }

    /// <summary>
    /// Reports Cancelled with no error for every plan and performs nothing.
    /// </summary>
    private sealed class InertExecutor : IActionExecutor
    {
        public Task<ActionResult> ExecuteAsync(ActionPlan plan, CancellationToken token) =>
            Task.FromResult(new ActionResult(ActionStatus.Cancelled, ActionErrorCode.None));
    }

    /// <summary>
    /// Only updates the status line; callable from outside the window.
    /// </summary>
    internal void ShowLogUnavailable() => Status("Das technische Protokoll ist nicht verfügbar.");
    /// <summary>
    /// Below 570 px body width the second column collapses to zero and the results panel moves
    /// under the preview into the Auto row; for example, 560 px gives one column and 600 px
    /// restores two.
    /// </summary>
    private void OnBodySize(object sender, SizeChangedEventArgs e)
    {
        var compact = e.NewSize.Width < 570;
        SecondCol.Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(ResultsPanel, compact ? 0 : 1);
        Grid.SetRow(ResultsPanel, compact ? 1 : 0);
        ResultsPanel.Margin = compact ? new Thickness(0, 10, 0, 0) : new Thickness(12, 0, 0, 0);
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshAsync();
    /// <summary>
    /// Reloads the camera list and keeps the previous selection by Id when that device is still
    /// listed, otherwise selecting the first device. It is skipped while a refresh, file scan,
    /// camera run or switch is active.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (refreshing || busyFile || cameraRunning || switching || closing) return;
        refreshing = true; Controls();
        try
        {
            var selected = (DeviceList.SelectedItem as CameraDevice)?.Id;
            // Uses the window lifetime token, so closing cancels the listing and the resulting
            // OperationCanceledException is swallowed.
            var devices = await camera.ListAsync(lifetime.Token);
            // The window may have started closing while the list was loading.
            if (closing) return;
            DeviceList.ItemsSource = devices;
            DeviceList.SelectedItem = devices.FirstOrDefault(x => x.Id == selected) ?? devices.FirstOrDefault();
            // The status is overwritten only when nothing else is on screen: no camera stream,
            // scan, action or hits.
            if (stream is null && !busyFile && !acting && HitList.Items.Count == 0)
                Status(devices.Count == 0 ? "Keine Kamera gefunden. Bild- und PDF-Scan sind weiterhin verfügbar." : "Bereit");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { if (!closing) Status(CameraError(ex)); }
        finally { refreshing = false; if (!closing) Controls(); }
    }

    /// <summary>
    /// Cancels and disposes the previous token source, links a fresh one to the window lifetime,
    /// starts a new session generation and clears results and toast. Callers read
    /// session.Generation and sourceCts.Token right after this call to tag their work.
    /// </summary>
    private void NewSource(string label)
    {
        sourceCts?.Cancel(); sourceCts?.Dispose(); sourceCts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        session.BeginSource(); ClearResults(); SourceLabel.Text = label;
        toastTimer.Stop(); Toast.Visibility = Visibility.Collapsed;
    }

    private void ClearResults()
    {
        HitList.ItemsSource = null; PreviewDetail.Text = "Wähle einen Treffer aus, um sein Ziel zu prüfen.";
        ResultsHint.Text = "Noch keine Treffer."; ActionButton.Content = "Aktion ausführen"; ActionButton.IsEnabled = false;
    }

    /// <summary>
    /// Each run gets a fresh FrameSlot whose Receive method is the frame callback, so CameraFailed
    /// can later tell which run failed from that delegate's Target.
    /// </summary>
    private async void OnStartCamera(object sender, RoutedEventArgs e)
    {
        if (switching || closing || cameraRunning || busyFile || acting || DeviceList.SelectedItem is not CameraDevice device) return;
        switching = true; NewSource("Quelle: Kamera"); var slot = stream = new FrameSlot(); var token = sourceCts!.Token;
        ShowPlaceholder("Kamera wird gestartet …"); Status("Kamera wird gestartet …"); Controls();
        try
        {
            await camera.StartAsync(device.Id, slot.Receive, token);
            // A stop, a close or another source may have come in while StartAsync ran; the run is
            // then abandoned without being marked as running.
            if (closing || token.IsCancellationRequested || !ReferenceEquals(stream, slot)) return;
            cameraRunning = true; frozen = false; ShowPlaceholder("Warte auf das erste Kamerabild …");
            frames.Start(); Status("Kamera aktiv. Halte einen QR-Code ins Bild.");
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // An exception from an outdated start must not clear the state of a newer run.
            if (!closing && ReferenceEquals(stream, slot))
            {
                stream = null; session.Cancel(); ShowPlaceholder("Kein Kamerabild.");
                Status(CameraError(ex));
            }
        }
        finally { switching = false; if (!closing) { Controls(); if (cameraRunning) StopButton.Focus(); } }
    }

    /// <summary>
    /// Access denial points to the Windows camera privacy settings; every other exception gets the
    /// generic not-reachable text.
    /// </summary>
    private static string CameraError(Exception ex) => ex is UnauthorizedAccessException
        ? "Kamerazugriff verweigert. Prüfe in Windows: Einstellungen › Datenschutz und Sicherheit › Kamera."
        : "Kamera nicht erreichbar. Schließe andere Kamera-Apps, suche erneut oder wähle eine Datei.";

    private async void OnStopCamera(object sender, RoutedEventArgs e) => await StopUserAsync();
    /// <summary>
    /// Allowed only while the camera runs and no action is pending; switching blocks re-entry until
    /// the stop finishes.
    /// </summary>
    private async Task StopUserAsync()
    {
        if (closing || switching || !cameraRunning || acting) return;
        switching = true; Controls();
        try { await StopStreamAsync(); if (!closing) Status("Kamera gestoppt."); }
        finally { switching = false; if (!closing) { Controls(); StartButton.Focus(); } }
    }

    /// <summary>
    /// Cancels the token and session and stops the timer first, so no further tick or decode result
    /// is accepted. It then resets state and UI, and only afterwards awaits the device stop.
    /// PickAsync also calls it; without a stream, StopAsync is skipped.
    /// </summary>
    private async Task StopStreamAsync()
    {
        // Read before stream is cleared below, so StopAsync runs only when a camera run existed.
        var hadCamera = stream is not null;
        sourceCts?.Cancel(); session.Cancel(); frames.Stop();
        stream = null; frozen = cameraRunning = false;
        ClearResults(); ShowPlaceholder("Die Kamera ist aus."); SourceLabel.Text = "Quelle: noch nicht gewählt";
        if (hadCamera)
        {
            // A failed stop is reported but not rethrown, and the caller continues with the
            // cleared state.
            try { await camera.StopAsync(); }
            catch { if (!closing) Status("Kamera konnte nicht regulär gestoppt werden."); }
        }
    }

    /// <summary>
    /// CameraSource passes the frame callback of the failed run, whose Target is that run's
    /// FrameSlot. This lets failures of already-replaced runs be ignored. BeginInvoke moves the
    /// state change onto the UI thread.
    /// </summary>
    private void CameraFailed(Action<PixelFrame> sender)
    {
        if (sender.Target is not FrameSlot old || Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(() =>
        {
            // Checked again on the UI thread, because the camera may have been stopped or
            // restarted before this runs.
            if (closing || !ReferenceEquals(stream, old)) return;
            frames.Stop(); stream = null; session.Cancel(); sourceCts?.Cancel();
            cameraRunning = frozen = false; ClearResults();
            ShowPlaceholder("Die Verbindung zur Kamera wurde unterbrochen.");
            Status("Kamera getrennt. Suche erneut nach Kameras oder wähle eine Datei."); Controls();
        });
    }

    /// <summary>
    /// Unfreezes after a hit. It starts a new session generation, clears results and drops both
    /// pending frames, so the frame that produced the last hit is not decoded again. Resetting
    /// lastDecode removes the wait left over from the previous decode.
    /// </summary>
    private void OnRescan(object sender, RoutedEventArgs e)
    {
        if (!cameraRunning || stream is null || !frozen || acting || closing) return;
        session.BeginSource(); ClearResults();
        Interlocked.Exchange(ref stream.Latest, null); stream.ForDecode = null; lastDecode = 0; frozen = false;
        ShowPlaceholder("Warte auf das nächste Bild …"); Status("Kamera aktiv. Halte den nächsten QR-Code ins Bild."); Controls();
        StopButton.Focus();
    }

    /// <summary>
    /// Each tick shows the newest frame and keeps it as ForDecode. A decode starts only if none is
    /// running and at least 0.2 s have passed, so at most one decode is in flight. For example,
    /// with ticks every 100 ms and a 30 fps camera, the preview updates about ten times a second
    /// and about five frames per second reach the decoder.
    /// </summary>
    private async void OnFrameTick(object? sender, EventArgs e)
    {
        var slot = stream; if (closing || switching || selecting || !cameraRunning || frozen || slot is null) return;
        // Takes and clears Latest in one atomic step, so a frame arriving at the same moment is
        // neither lost nor shown twice.
        var frame = Interlocked.Exchange(ref slot.Latest, null);
        try
        {
            if (frame is not null) { slot.ForDecode = frame; PreviewImage.Source = PixelBuffer.ToBitmapSource(frame); ProgressText.Visibility = Visibility.Collapsed; }
            if (decoding || Stopwatch.GetElapsedTime(lastDecode) < TimeSpan.FromSeconds(0.2)) return;
            frame = slot.ForDecode; if (frame is null) return;
            // The generation is captured before the await, so a Rescan, a stop or a new source
            // during decoding invalidates the result.
            slot.ForDecode = null; lastDecode = Stopwatch.GetTimestamp(); decoding = true; var gen = session.Generation;
            IReadOnlyList<Detection> hits;
            // Decoding runs on the thread pool, and decoding is reset in finally so an exception
            // doesn't block later decodes.
            try { hits = await Task.Run(() => decoder.Decode(frame)); }
            finally { decoding = false; }
            // Hits are kept only if nothing changed during the decode; an empty result just lets a
            // later tick try again.
            if (closing || selecting || switching || !ReferenceEquals(stream, slot) || gen != session.Generation || frozen || hits.Count == 0) return;
            // Freezes on the decoded frame rather than the newest preview, so the image shown is
            // the one the hits came from.
            frozen = true; PreviewImage.Source = PixelBuffer.ToBitmapSource(frame); Controls();
            // Camera hits are wrapped as page 1.
            await PresentAsync(gen, hits.Select(h => new PageDetection(1, h)).ToArray());
        }
        catch (Exception)
        {
            // Errors are reported only for the current run.
            if (!closing && ReferenceEquals(stream, slot)) Status("Das Kamerabild konnte nicht gelesen werden. Versuche ein weiteres Bild.");
        }
    }

    private async void OnOpenImage(object sender, RoutedEventArgs e) =>
        await PickAsync(images, "Bilder|*.png;*.jpg;*.jpeg;*.bmp", false);

    private async void OnOpenPdf(object sender, RoutedEventArgs e) =>
        await PickAsync(pdfs, "PDF-Dateien|*.pdf", true);

    /// <summary>
    /// Shared path for image and PDF scans. While the dialog is open, selecting pauses camera
    /// ticks. After a file is chosen, the camera is stopped, a new source begins and the scanner
    /// runs with a progress callback and the source token. Status and error code are mapped to
    /// status text, and detections go to PresentAsync.
    /// </summary>
    private async Task PickAsync(IFileScanner scanner, string filter, bool pdf)
    {
        if (closing || acting || busyFile || switching || selecting) return; selecting = true;
        var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true, Title = pdf ? "PDF zum Scannen auswählen" : "QR-Code-Bild auswählen" };
        // Dialog errors are reported; finally clears selecting on every exit, including the return
        // inside catch.
        bool? opened; try { opened = dialog.ShowDialog(this); }
        catch { Status("Dateiauswahl konnte nicht geöffnet werden."); return; }
        finally { selecting = false; }
        // Setting both busyFile and switching makes Controls disable all other work and show the
        // cancel button.
        if (closing || opened != true) return; busyFile = switching = true; Controls();
        try
        {
            // StopStreamAsync awaits the device stop, during which the window may start closing.
            await StopStreamAsync(); if (closing) return; NewSource(pdf ? "Quelle: PDF" : "Quelle: Bild");
            var gen = session.Generation; var token = sourceCts!.Token;
            ShowPlaceholder(pdf ? "PDF wird seitenweise geprüft …" : "Bild wird geprüft …");
            Status("Scan läuft. Mit Esc kannst du abbrechen."); Controls(); CancelScanButton.Focus();
            // The guard drops progress updates that arrive after cancellation, after a newer
            // source has begun, or after the scan has ended.
            var progress = new Progress<int>(p =>
            {
                if (!closing && busyFile && !token.IsCancellationRequested && session.Generation == gen)
                    ProgressText.Text = pdf ? $"PDF: Seite {p} wird geprüft …" : "Bild wird geprüft …";
            });
            var result = await scanner.ScanAsync(dialog.FileName, progress, token);
            // The result belongs to an outdated source.
            if (closing || gen != session.Generation) return;
            // Cancellation is checked before Empty and Failed, so a cancelled scan is always
            // reported as cancelled.
            if (token.IsCancellationRequested || result.Status == ScanStatus.Cancelled)
            { Status("Scan abgebrochen."); ShowPlaceholder("Scan abgebrochen."); return; }
            if (result.Status == ScanStatus.Empty) { Status("Kein QR-Code gefunden."); ShowPlaceholder("Kein QR-Code gefunden."); return; }
            if (result.Status == ScanStatus.Failed)
            {
                // Unlisted error codes fall back to the generic read-failure text.
                string message = result.ErrorCode switch
                {
                    ScanErrorCode.AccessDenied => "Kein Lesezugriff auf diese Datei.",
                    ScanErrorCode.PathNotLocal => "Bitte wähle eine lokale Datei.",
                    ScanErrorCode.InvalidSignature or ScanErrorCode.UnsupportedFormat => "Das Dateiformat wird nicht unterstützt oder passt nicht zur Endung.",
                    ScanErrorCode.ProtectedPdf => "Die PDF ist passwortgeschützt und kann nicht gelesen werden.",
                    ScanErrorCode.LimitExceeded => "Datei, Seitenzahl oder QR-Inhalt überschreitet das Scanlimit. Die Hilfe nennt die Grenzen.",
                    ScanErrorCode.EmptyFile => "Die Datei ist leer.",
                    _ => "Die Datei konnte nicht gelesen werden. Prüfe, ob sie beschädigt oder gesperrt ist."
                };
                Status(message); ShowPlaceholder("Scan nicht möglich."); return;
            }
            ShowPlaceholder(pdf ? "PDF-Scan abgeschlossen." : "Bildscan abgeschlossen.");
            // Cleared before presenting, so Controls enables the hit list and action button while
            // PresentAsync may run an automatic action.
            busyFile = switching = false; Controls();
            await PresentAsync(gen, result.Detections);
        }
        catch (OperationCanceledException) { if (!closing) { Status("Scan abgebrochen."); ShowPlaceholder("Scan abgebrochen."); } }
        catch { if (!closing) { Status("Datei konnte nicht verarbeitet werden."); ShowPlaceholder("Scan nicht möglich."); } }
        finally { busyFile = switching = false; if (!closing) { Controls(); if (HitList.Items.Count == 0) (pdf ? OpenPdfButton : OpenImageButton).Focus(); } }
    }

    /// <summary>
    /// Cancels through the source token and the session; the scan path then reports the
    /// cancellation. Disabling the button makes a second press a no-op.
    /// </summary>
    private void OnCancelScan(object sender, RoutedEventArgs e)
    {
        if (!busyFile) return; sourceCts?.Cancel(); session.Cancel(); Status("Scan wird abgebrochen …"); CancelScanButton.IsEnabled = false;
    }

    /// <summary>
    /// Commits the detections for the given generation. An InvalidOperationException from the
    /// session is shown as a limit message and nothing is executed. A single hit is selected and
    /// may run automatically; several hits wait for the user's choice.
    /// </summary>
    private async Task PresentAsync(Guid generation, IReadOnlyList<PageDetection> detections)
    {
        IReadOnlyList<Hit> hits;
        try { hits = session.CommitDetections(generation, detections); }
        catch (InvalidOperationException) { Status("Zu viele Treffer oder zu langer QR-Inhalt. Kein Treffer wurde ausgeführt."); Controls(); return; }
        // An empty result or an outdated generation leaves the UI untouched.
        if (hits.Count == 0 || closing || session.Generation != generation) { return; }
        var items = hits.Select(h => new HitItem(h, h.Plan)).ToArray();
        // Selecting index 0 raises OnHitSelected, which fills the detail text for a single hit.
        HitList.ItemsSource = items; HitList.SelectedIndex = items.Length == 1 ? 0 : -1;
        ResultsHint.Text = items.Length == 1 ? "Ein QR-Code erkannt." : $"{items.Length} QR-Codes erkannt. Wähle einen Treffer aus.";
        Status(ResultsHint.Text); Controls();
        // Only a single hit that is not of kind Blocked and has no block reason is considered for an
        // automatic run.
        if (items.Length == 1 && items[0].Plan.Kind != ActionKind.Blocked && items[0].Plan.BlockReason == ActionBlockReason.None)
        {
            var plan = items[0].Plan;
            // direct means the session reserved this hit's Id for running without a button press.
            bool direct = session.ReservedDirectId == items[0].Id;
            // Runs when the plan has any confirmation step, or when it is reserved as direct and
            // is text with TextRisk.Plain; other single hits wait for the action button.
            if (plan.Confirmation != ActionConfirmation.None || (direct && plan.Data is TextActionData { Risk: TextRisk.Plain }))
                await RunActionAsync(items[0], direct);
        }
        else if (items.Length == 1) Status(items[0].Plan.SafePreview);
        // With a frozen camera and one hit, focus goes to Rescan; otherwise it goes to the hit
        // list.
        if (!closing && session.Generation == generation) (frozen && items.Length == 1 ? RescanButton : (UIElement)HitList).Focus();
    }

    /// <summary>
    /// The preview and action label appear only if the session accepts the selection; a null from
    /// Select resets the panel to its default texts.
    /// </summary>
    private void OnHitSelected(object sender, SelectionChangedEventArgs e)
    {
        var item = HitList.SelectedItem as HitItem;
        if (item is not null && session.Select(item.Id) is not null)
        { PreviewDetail.Text = item.Plan.SafePreview; ActionButton.Content = string.IsNullOrEmpty(item.ActionLabel) ? "Keine Aktion möglich" : item.ActionLabel; }
        else { PreviewDetail.Text = "Wähle einen Treffer aus, um sein Ziel zu prüfen."; ActionButton.Content = "Aktion ausführen"; }
        Controls();
    }

    private async void OnAction(object sender, RoutedEventArgs e)
    {
        if (closing || busyFile || switching) return;
        // Manual runs are passed as non-automatic.
        if (HitList.SelectedItem is HitItem item) await RunActionAsync(item, automatic: false);
    }

    /// <summary>
    /// Uses the current source token, so stopping the camera or starting a new source cancels the
    /// action; acting blocks a second action and most controls until it returns.
    /// </summary>
    private async Task RunActionAsync(HitItem item, bool automatic)
    {
        // No action runs without a live source token.
        if (acting || closing || sourceCts is null || sourceCts.IsCancellationRequested) return;
        acting = true; Controls(); var generation = session.Generation;
        try
        {
            var result = await session.ExecuteAsync(item.Id, automatic, sourceCts.Token);
            // The result is shown only while source and selection are unchanged; otherwise it
            // would describe a hit no longer on screen.
            if (closing || session.Generation != generation || (HitList.SelectedItem as HitItem)?.Id != item.Id) return;
            bool copied = item.Plan.Kind == ActionKind.Text;
            // The status decides first, then the error code; the AccessDenied and Conflict texts also
            // depend on whether the plan copies to the clipboard or joins Wi-Fi.
            var text = result.Status switch
            {
                ActionStatus.Succeeded => copied ? "Text kopiert. Mit Strg+V kannst du ihn einfügen."
                    : item.Plan.Kind == ActionKind.Wifi ? "WLAN-Verbindung bestätigt."
                    : item.Plan.Kind is ActionKind.Contact or ActionKind.Calendar ? "Datei gespeichert." : "Zielanwendung geöffnet.",
                ActionStatus.Cancelled => "Aktion abgebrochen.",
                ActionStatus.Blocked => "Diese Aktion ist gesperrt.",
                _ when result.ErrorCode == ActionErrorCode.HandlerUnavailable => "Die passende Anwendung ist nicht verfügbar.",
                _ when result.ErrorCode == ActionErrorCode.AccessDenied && copied => "Zwischenablage belegt. Versuche es noch einmal.",
                _ when result.ErrorCode == ActionErrorCode.AccessDenied => "Windows hat den Zugriff verweigert.",
                _ when result.ErrorCode == ActionErrorCode.Timeout => "Verbindung nicht bestätigt. Ein späterer Netzwechsel ist möglich; prüfe die Windows-WLAN-Einstellungen.",
                _ when result.ErrorCode == ActionErrorCode.Conflict && item.Plan.Kind == ActionKind.Wifi => "Das WLAN-Profil ist bereits vorhanden. Verwende die WLAN-Einstellungen von Windows.",
                _ when result.ErrorCode == ActionErrorCode.Conflict => "Die Zieldatei existiert bereits. Wähle einen anderen Namen.",
                _ when item.Plan.Kind == ActionKind.Wifi => "Verbindung fehlgeschlagen. Prüfe gespeicherte Profile in den Windows-WLAN-Einstellungen.",
                _ => "Aktion nicht abgeschlossen. Du kannst sie erneut versuchen."
            };
            Status(text);
            // Restarting the timer gives a repeated copy another full three seconds of toast.
            if (copied && result.Status == ActionStatus.Succeeded) { Toast.Visibility = Visibility.Visible; toastTimer.Stop(); toastTimer.Start(); }
        }
        finally { acting = false; if (!closing) Controls(); }
    }

    /// <summary>
    /// The device choice only affects whether Start is enabled.
    /// </summary>
    private void OnDeviceChanged(object sender, SelectionChangedEventArgs e) => Controls();

    /// <summary>
    /// Esc cancels a running file scan first, otherwise it stops a running camera; it is ignored
    /// while the device drop-down is open, leaving the key to the ComboBox.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DeviceList.IsDropDownOpen) return;
        if (busyFile) { OnCancelScan(sender, e); e.Handled = true; return; }
        // Not awaited; StopUserAsync applies its own guards.
        if (cameraRunning && !acting) { _ = StopUserAsync(); e.Handled = true; }
    }

    /// <summary>
    /// Two-pass close. The first Closing is cancelled and cleanup runs asynchronously, then Close
    /// is called again with released set so the second pass goes through. Close requests during
    /// cleanup are cancelled as well.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (released) return;
        e.Cancel = true;
        if (closing) return;
        // closing is set first so every pending continuation returns early; session, lifetime and
        // source are cancelled before the camera is released.
        closing = true; IsEnabled = false; session.CloseWindow(); lifetime.Cancel(); sourceCts?.Cancel();
        frames.Stop(); toastTimer.Stop(); stream = null;
        // Unsubscribed so no failure callback reaches the closing window.
        if (camera is CameraSource source) source.Failed -= CameraFailed;
        // Lets queued dispatcher work, such as a pending failure handler or tick, run against the
        // closing flag before the camera is disposed.
        await Dispatcher.Yield(DispatcherPriority.Background);
        // A disposal failure is only logged; finally always disposes the token sources and
        // completes the close.
        try { await camera.DisposeAsync(); }
        catch { log.Write(LogModule.Camera, LogState.Release, LogOutcome.Failed, TimeSpan.Zero, LogErrorCode.None); }
        finally { sourceCts?.Dispose(); lifetime.Dispose(); released = true; Close(); }
    }

    /// <summary>
    /// Computes every control's enabled state from the flags and should run after any flag change.
    /// It returns before the controls exist and once closing has started.
    /// </summary>
    private void Controls()
    {
        if (ActionButton is null || closing) return;
        bool workIdle = !acting && !busyFile && !switching;
        OpenImageButton.IsEnabled = OpenPdfButton.IsEnabled = workIdle;
        DeviceList.IsEnabled = RefreshButton.IsEnabled = workIdle && !refreshing && !cameraRunning;
        // Start also requires a selected camera device.
        StartButton.IsEnabled = workIdle && !refreshing && !cameraRunning && DeviceList.SelectedItem is CameraDevice;
        StopButton.IsEnabled = workIdle && cameraRunning;
        RescanButton.IsEnabled = workIdle && cameraRunning && frozen;
        CancelScanButton.Visibility = busyFile ? Visibility.Visible : Visibility.Collapsed;
        CancelScanButton.IsEnabled = busyFile && sourceCts is { IsCancellationRequested: false };
        HitList.IsEnabled = workIdle;
        // The action button needs a selected hit that is not of kind Blocked and has no block reason.
        ActionButton.IsEnabled = workIdle && HitList.SelectedItem is HitItem item &&
            item.Plan.Kind != ActionKind.Blocked && item.Plan.BlockReason == ActionBlockReason.None;
    }

    /// <summary>
    /// Clears the preview image so the placeholder text is visible on the dark background.
    /// </summary>
    private void ShowPlaceholder(string text) { PreviewImage.Source = null; ProgressText.Text = text; ProgressText.Visibility = Visibility.Visible; }
    /// <summary>
    /// Raises a live-region event for screen readers only when a listener exists, creating the
    /// automation peer if none exists yet.
    /// </summary>
    private void Status(string text)
    {
        if (closing) return;
        StatusText.Text = text;
        if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            (UIElementAutomationPeer.FromElement(StatusText) ?? UIElementAutomationPeer.CreatePeerForElement(StatusText))?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>
    /// Modal help box owned by this window.
    /// </summary>
    private void OnHelp(object sender, RoutedEventArgs e) => MessageBox.Show(this,
        "Kamera starten und QR-Code vor die Linse halten. Nach einem Treffer bleibt das Bild stehen; mit „Weiter scannen“ beginnt der nächste Scan.\n\n" +
        "Oder wähle ein Bild (PNG, JPEG, BMP; bis 32 MiB) beziehungsweise eine PDF (bis 64 MiB und 100 Seiten). " +
        "Bei mehreren Codes wählst du den gewünschten Treffer.\n\n" +
        "Einfacher Text wird in die Zwischenablage kopiert. Vor dem Öffnen eines Ziels oder dem Verbinden mit WLAN prüfst du die Aktion. " +
        "Kontakte und Termine speicherst du in einem Dateidialog. Unbekannte oder sensible Aktionen werden nicht ungeprüft ausgeführt.\n\n" +
        "Esc: Dateiscan abbrechen oder Kamera stoppen. Die Erkennung erfolgt lokal.", "Hilfe · BELMEZA QR Code Scan", MessageBoxButton.OK, MessageBoxImage.Information);
}
