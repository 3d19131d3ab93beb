/*
 * Holds the data model for one scanning pass and decides which decoded code may run an action.
 * Each source starts with BeginSource, which issues a new generation. CommitDetections then turns
 * that source's page detections into numbered hits and, when exactly one hit is openable without
 * confirmation and not blocked, reserves it for an automatic start. ExecuteAsync checks
 * eligibility under the lock, asks the user outside it when confirmation is required, rechecks
 * validity, starts the executor and releases the phase through Finish. One lock object guards all
 * shared state, and work from an older generation cannot change the state of a newer one.
 */
namespace BellaVik.Core;

/// <summary>
/// Ein gemeinsamer Hit ist die einzige Quelle für Detailanzeige, Kopie,
/// Analyse und Sammelöffnung derselben QR-Codes.
/// </summary>
public sealed class Hit
{
    /// <summary>
    /// Page number and position are 1-based and checked. Text and points come from the detection,
    /// and Plan reclassifies RawText on every read instead of caching a result.
    /// </summary>
    public Hit(
        Guid sessionId,
        Guid id,
        int pageNumber,
        int position,
        Detection detection)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageNumber);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(position);
        ArgumentNullException.ThrowIfNull(detection);
        SessionId = sessionId;
        Id = id;
        PageNumber = pageNumber;
        Position = position;
        Points = detection.Points;
        RawText = detection.Text;
    }

    public Guid SessionId { get; }
    public Guid Id { get; }
    public int PageNumber { get; }
    public int Position { get; }
    public IReadOnlyList<ScanPoint> Points { get; }
    internal string RawText { get; }
    public ActionPlan Plan => QrClassifier.Classify(RawText);
}

public abstract class QrActionData
{
    /// <summary>
    /// Sealed, so every action data type prints only its type name and never field values such as a
    /// Wi-Fi password.
    /// </summary>
    public sealed override string ToString() => GetType().Name;
}

public sealed class ActionPlan
{
    public ActionPlan(
        ActionKind kind,
        QrActionData data,
        string safePreview,
        ActionConfirmation confirmation,
        ActionBlockReason blockReason = ActionBlockReason.None)
    {
        Kind = kind;
        Data = data;
        SafePreview = safePreview;
        Confirmation = confirmation;
        BlockReason = blockReason;
    }

    public ActionKind Kind { get; }
    public QrActionData Data { get; }
    public string SafePreview { get; }
    public ActionConfirmation Confirmation { get; }
    public ActionBlockReason BlockReason { get; }
}

public sealed record ActionResult(
    ActionStatus Status,
    ActionErrorCode ErrorCode = ActionErrorCode.None);

public sealed class WebActionData : QrActionData
{
    public WebActionData(Uri uri, string hostDisplay, bool autoOpen, bool secretsMasked)
    {
        Uri = uri;
        HostDisplay = hostDisplay;
        AutoOpen = autoOpen;
        SecretsMasked = secretsMasked;
    }

    public Uri Uri { get; }
    public string HostDisplay { get; }
    public bool AutoOpen { get; }
    public bool SecretsMasked { get; }
}

public sealed class WifiActionData : QrActionData
{
    public WifiActionData(
        string ssid,
        WifiSecurity security,
        string password,
        bool hidden)
    {
        Ssid = ssid;
        Security = security;
        Password = password;
        Hidden = hidden;
    }

    public string Ssid { get; }
    public WifiSecurity Security { get; }
    public string Password { get; }
    public bool Hidden { get; }
}

public sealed class ContactActionData : QrActionData
{
    public ContactActionData(
        string fullName,
        string familyName,
        string givenName,
        string phone,
        string email,
        string organization,
        string address,
        IReadOnlyList<string>? addressParts = null)
    {
        FullName = fullName;
        FamilyName = familyName;
        GivenName = givenName;
        Phone = phone;
        Email = email;
        Organization = organization;
        Address = address;
        // The parts are copied into a new array, so later changes to the caller's list do not show
        // through AddressParts.
        AddressParts = addressParts is null
            ? null
            : Array.AsReadOnly(addressParts.ToArray());
    }

    public string FullName { get; }
    public string FamilyName { get; }
    public string GivenName { get; }
    public string Phone { get; }
    public string Email { get; }
    public string Organization { get; }
    public string Address { get; }
    public IReadOnlyList<string>? AddressParts { get; }
}

public sealed class MailActionData : QrActionData
{
    public MailActionData(
        string recipient,
        string subject,
        string body,
        Uri mailtoUri)
    {
        Recipient = recipient;
        Subject = subject;
        Body = body;
        MailtoUri = mailtoUri;
    }

    public string Recipient { get; }
    public string Subject { get; }
    public string Body { get; }
    public Uri MailtoUri { get; }
}

public sealed class SmsActionData : QrActionData
{
    public SmsActionData(string number, string body, Uri smsUri)
    {
        Number = number;
        Body = body;
        SmsUri = smsUri;
    }

    public string Number { get; }
    public string Body { get; }
    public Uri SmsUri { get; }
}

public sealed class PhoneActionData : QrActionData
{
    public PhoneActionData(string number, Uri telUri)
    {
        Number = number;
        TelUri = telUri;
    }

    public string Number { get; }
    public Uri TelUri { get; }
}

public sealed class LocationActionData : QrActionData
{
    public LocationActionData(double latitude, double longitude, Uri mapsUri)
    {
        Latitude = latitude;
        Longitude = longitude;
        MapsUri = mapsUri;
    }

    public double Latitude { get; }
    public double Longitude { get; }
    public Uri MapsUri { get; }
}

public sealed class CalendarActionData : QrActionData
{
    public CalendarActionData(
        string summary,
        string startRaw,
        string endRaw,
        bool allDay)
    {
        Summary = summary;
        StartRaw = startRaw;
        EndRaw = endRaw;
        AllDay = allDay;
    }

    public string Summary { get; }
    public string StartRaw { get; }
    public string EndRaw { get; }
    public bool AllDay { get; }
}

public sealed class TextActionData : QrActionData
{
    public TextActionData(string text, TextRisk risk)
    {
        Text = text;
        Risk = risk;
    }

    public string Text { get; }
    public TextRisk Risk { get; }
}

public sealed class PixelFrame
{
    public PixelFrame(int width, int height, ReadOnlyMemory<byte> pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Limiting the pixel count to int.MaxValue / 4 keeps the byte length, at four bytes per
        // pixel, within int range. Example: 1920 x 1080 gives 2,073,600 pixels and needs exactly
        // 8,294,400 bytes.
        var pixelCount = (long)width * height;
        if (pixelCount > int.MaxValue / 4)
        {
            throw new ArgumentOutOfRangeException(
                nameof(height),
                "Die Framegröße überschreitet die Puffergrenze.");
        }

        if (pixels.Length != pixelCount * 4)
        {
            throw new ArgumentException(
                "BGRA32 benötigt genau vier Bytes je Pixel.",
                nameof(pixels));
        }

        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }
    public ReadOnlyMemory<byte> Pixels { get; }
}

public readonly record struct ScanPoint(float X, float Y);

public sealed class Detection
{
    public Detection(string text, IEnumerable<ScanPoint> points)
    {
        Text = text;
        // Points are copied once, so the exposed list does not follow later changes to the source
        // sequence.
        Points = Array.AsReadOnly(points.ToArray());
    }

    public string Text { get; }
    public IReadOnlyList<ScanPoint> Points { get; }
}

public sealed record PageDetection(int PageNumber, Detection Detection);

public sealed record ScanResult(
    ScanStatus Status,
    IReadOnlyList<PageDetection> Detections,
    ScanErrorCode ErrorCode = ScanErrorCode.None);

public sealed class CameraDevice
{
    public CameraDevice(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }
}

/// <summary>
/// Koordiniert endliche Scan-Treffer und Direktstarts, ohne Medienframework
/// oder Systemboundary in <see cref="Core"/> zu ziehen.
/// </summary>
public sealed class ScanSession
{
    /// <summary>
    /// Free means nothing is running. Reserved means a hit is claimed for execution or an automatic
    /// start. Running means the executor has been called. Consumed means manual starts are refused
    /// until BeginSource or Finish sets Free again.
    /// </summary>
    private enum ExecutionPhase
    {
        Free,
        Reserved,
        Running,
        Consumed
    }

    private readonly object gate = new();
    private readonly List<Hit> hits = [];
    private IUserDecision decisions;
    private IActionExecutor executor;
    private Guid generation;
    private Guid? selectedId;
    private Guid? reservedDirectId;
    /// <summary>
    /// Finish sets this after any completed execution in the current generation, so an automatic
    /// start happens at most once per source.
    /// </summary>
    private bool autoConsumed;
    private ExecutionPhase phase = ExecutionPhase.Free;
    private bool cancelled;
    private bool closed;
    private bool sourceActive;

    public ScanSession(IUserDecision decisions, IActionExecutor executor)
    {
        this.decisions = decisions;
        this.executor = executor;
        generation = Guid.NewGuid();
    }

    public Guid Generation { get { lock (gate) { return generation; } } }
    /// <summary>
    /// Returns a copy, so callers can enumerate without holding the lock.
    /// </summary>
    public IReadOnlyList<Hit> Hits { get { lock (gate) { return hits.ToArray(); } } }
    public Guid? SelectedId { get { lock (gate) { return selectedId; } } }
    public Guid? ReservedDirectId { get { lock (gate) { return reservedDirectId; } } }

    /// <summary>
    /// Resets all per-source state and issues a new generation. It does not clear closed, so a
    /// closed session still rejects commits and executions.
    /// </summary>
    public Guid BeginSource()
    {
        lock (gate)
        {
            generation = Guid.NewGuid();
            hits.Clear();
            selectedId = null;
            reservedDirectId = null;
            autoConsumed = false;
            phase = ExecutionPhase.Free;
            cancelled = false;
            sourceActive = true;
            return generation;
        }
    }

    /// <summary>
    /// A reservation that has not started becomes Consumed. A Running execution is left alone and
    /// ends through the cancelled checks and Finish.
    /// </summary>
    public void Cancel()
    {
        lock (gate)
        {
            cancelled = true;
            reservedDirectId = null;
            if (phase is ExecutionPhase.Reserved)
            {
                phase = ExecutionPhase.Consumed;
            }
        }
    }

    /// <summary>
    /// Unlike Cancel, this forces Consumed even while an execution is running.
    /// </summary>
    public void CloseWindow()
    {
        lock (gate)
        {
            closed = true;
            cancelled = true;
            reservedDirectId = null;
            phase = ExecutionPhase.Consumed;
        }
    }

    public IReadOnlyList<Hit> CommitDetections(
        Guid expectedGeneration,
        IReadOnlyList<PageDetection> detections)
    {
        ArgumentNullException.ThrowIfNull(detections);
        lock (gate)
        {
            // Returns an empty result for detections from an old generation or arriving after
            // cancel or close. A second commit for the same source is also ignored, because the
            // first commit clears sourceActive at its end.
            if (expectedGeneration != generation ||
                cancelled ||
                closed ||
                !sourceActive)
            {
                return [];
            }

            // The limits are checked before hits.Clear, so an oversized batch throws and leaves
            // the previous hits in place.
            if (detections.Count > ScanLimits.MaxHits ||
                detections.Any(static item => item.Detection.Text.Length > ScanLimits.MaxTextUtf16))
            {
                throw new InvalidOperationException("Die Scan-Grenze wurde überschritten.");
            }

            hits.Clear();
            var position = 0;
            // Positions restart at 1 whenever the page number differs from the previous item.
            // Example: pages 1, 1, 2 give positions 1, 2, 1; interleaved pages 1, 2, 1 give 1, 1,
            // 1.
            var page = 0;
            foreach (var detection in detections)
            {
                if (detection.PageNumber != page)
                {
                    page = detection.PageNumber;
                    position = 0;
                }

                position++;
                hits.Add(new Hit(
                    generation,
                    Guid.NewGuid(),
                    detection.PageNumber,
                    position,
                    detection.Detection));
            }

            // Only a single hit is preselected and can be reserved for a direct start; with two or
            // more hits the user must choose.
            selectedId = hits.Count is 1 ? hits[0].Id : null;
            reservedDirectId = null;
            if (hits.Count is 1)
            {
                var plan = QrClassifier.Classify(hits[0].RawText);
                if (plan.Confirmation is ActionConfirmation.None &&
                    plan.BlockReason is ActionBlockReason.None)
                {
                    reservedDirectId = hits[0].Id;
                    phase = ExecutionPhase.Reserved;
                }
            }

            sourceActive = false;
            return hits.ToArray();
        }
    }

    public ActionPlan? Select(Guid hitId)
    {
        lock (gate)
        {
            // Selection is refused after cancel or close. Choosing another hit while a
            // confirmation is pending makes StillValid fail for that execution.
            var hit = hits.FirstOrDefault(item => item.Id == hitId);
            if (hit is null || cancelled || closed)
            {
                return null;
            }

            selectedId = hitId;
            return QrClassifier.Classify(hit.RawText);
        }
    }

    public async Task<ActionResult> ExecuteAsync(
        Guid hitId,
        bool automatic,
        CancellationToken token)
    {
        Hit hit;
        ActionPlan plan;
        Guid currentGeneration;
        lock (gate)
        {
            // When the start is refused, an automatic call always reports Cancelled. A manual call
            // reports Blocked only if the hit exists and classifies as Blocked.
            if (!TryBeginExecution(hitId, automatic, out hit!, out plan!, out currentGeneration))
            {
                return automatic
                    ? new(ActionStatus.Cancelled)
                    : (hits.FirstOrDefault(item => item.Id == hitId) is { } blocked &&
                       QrClassifier.Classify(blocked.RawText).Kind is ActionKind.Blocked)
                        ? new(ActionStatus.Blocked)
                        : new(ActionStatus.Cancelled);
            }
        }

        // Every exit after a successful start goes through Finish, so the phase never stays
        // Reserved or Running. Cancellation ends as Cancelled, and any other exception, including
        // one from ConfirmAsync, ends as Failed with TransferFailed.
        try
        {
            token.ThrowIfCancellationRequested();
            // The confirmation is awaited outside the lock, so Cancel, Select or BeginSource can
            // change state while the user decides.
            var approved = plan.Confirmation is not ActionConfirmation.Required ||
                           await decisions.ConfirmAsync(plan, token);
            Task<ActionResult> pending;
            lock (gate)
            {
                // Rechecks under the lock because the generation, selection or cancel flags may
                // have changed during the confirmation.
                if (!approved || !StillValid(currentGeneration, hitId) || token.IsCancellationRequested)
                {
                    Finish(currentGeneration);
                    return new ActionResult(ActionStatus.Cancelled);
                }

                phase = ExecutionPhase.Running;
                // The executor starts inside the lock so that switching to Running and starting
                // the action cannot interleave with Cancel or CloseWindow; its result is awaited
                // outside the lock.
                pending = executor.ExecuteAsync(plan, token);
            }

            var result = await pending.ConfigureAwait(false);
            lock (gate)
            {
                Finish(currentGeneration);
            }

            return result;
        }
        catch (OperationCanceledException)
        {
            lock (gate)
            {
                Finish(currentGeneration);
            }

            return new ActionResult(ActionStatus.Cancelled);
        }
        catch (Exception)
        {
            lock (gate)
            {
                Finish(currentGeneration);
            }

            return new ActionResult(ActionStatus.Failed, ActionErrorCode.TransferFailed);
        }
    }

    /// <summary>
    /// Must be called with the lock held. It refuses closed or cancelled sessions, unknown ids and
    /// Blocked plans. An automatic start also needs the unconsumed reservation for exactly this
    /// hit, while a manual start needs the phase Free or still holding the direct reservation. On
    /// success it selects the hit, takes the direct reservation and marks the phase Reserved.
    /// </summary>
    private bool TryBeginExecution(
        Guid hitId,
        bool automatic,
        out Hit hit,
        out ActionPlan plan,
        out Guid currentGeneration)
    {
        hit = null!;
        plan = null!;
        currentGeneration = generation;
        if (closed || cancelled)
        {
            return false;
        }

        var candidate = hits.FirstOrDefault(item => item.Id == hitId);
        if (candidate is null)
        {
            return false;
        }

        plan = QrClassifier.Classify(candidate.RawText);
        if (plan.Kind is ActionKind.Blocked)
        {
            return false;
        }

        if (automatic)
        {
            if (autoConsumed || reservedDirectId != hitId || phase is not ExecutionPhase.Reserved)
            {
                return false;
            }
        }
        else if (phase is ExecutionPhase.Running or ExecutionPhase.Consumed ||
                 (phase is ExecutionPhase.Reserved && reservedDirectId is null))
        {
            return false;
        }

        hit = candidate;
        selectedId = hitId;
        reservedDirectId = null;
        phase = ExecutionPhase.Reserved;
        return true;
    }

    /// <summary>
    /// Also requires the hit to still be selected, so selecting another hit before the executor
    /// starts cancels this run.
    /// </summary>
    private bool StillValid(Guid expectedGeneration, Guid hitId) =>
        expectedGeneration == generation &&
        !cancelled &&
        !closed &&
        selectedId == hitId &&
        hits.Any(item => item.Id == hitId);

    /// <summary>
    /// A completion from an older generation returns without touching state, so it cannot free or
    /// consume a newer source's reservation. Otherwise the phase returns to Free, and autoConsumed
    /// is set even after a manual run.
    /// </summary>
    private void Finish(Guid completedGeneration)
    {
        if (generation != completedGeneration)
        {
            return;
        }

        phase = ExecutionPhase.Free;
        autoConsumed = true;
        reservedDirectId = null;
    }
}
