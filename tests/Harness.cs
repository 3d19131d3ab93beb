using BellaVik.App.Actions;
using BellaVik.Core;

/// <summary>
/// Joins QrClassifier, ScanSession and WindowsActionExecutor as the program does, with the Windows
/// boundaries passed in through the services' own constructor arguments.
/// </summary>
internal sealed class Harness
{
    public List<(string Path, string[] Arguments)> Started { get; } = [];
    public List<Uri> Launched { get; } = [];
    public List<string> Copied { get; } = [];
    public string? BrowserPath { get; set; } = "/opt/browser/chrome";
    public string? SavePath { get; set; }
    public Func<string, bool>? SetText { get; set; }
    public Func<ActionPlan, CancellationToken, Task<bool>> Confirm { get; set; } = (_, _) => Task.FromResult(true);
    public FakeWlan Wlan { get; } = new();
    public int Asked { get; private set; }
    public ScanSession Session { get; }

    public Harness()
    {
        Session = new ScanSession(new Decision(this), new WindowsActionExecutor(
            new ChromeLauncher((path, arguments) => { Started.Add((path, arguments)); return true; }, () => BrowserPath),
            new WifiConnector(Wlan),
            new ContactExporter((_, _) => SavePath),
            new CalendarExporter((_, _) => SavePath),
            new ProtocolLauncher(uri => { Launched.Add(uri); return true; }),
            new TextClipboard(text => SetText?.Invoke(text) ?? Copy(text))));
    }

    private bool Copy(string text) { Copied.Add(text); return true; }

    public IReadOnlyList<Hit> Commit(params (int Page, string Text)[] detections)
    {
        var generation = Session.BeginSource();
        return Session.CommitDetections(generation, detections
            .Select(item => new PageDetection(item.Page, new Detection(item.Text, [new ScanPoint(0, 0)]))).ToArray());
    }

    /// <summary>
    /// Runs a single scanned text the way MainWindow.PresentAsync does: automatically when the
    /// session reserved it, otherwise as a manual start.
    /// </summary>
    public Task<ActionResult> RunAsync(string text)
    {
        var hit = Commit((1, text)).Single();
        return Session.ExecuteAsync(hit.Id, Session.ReservedDirectId == hit.Id, CancellationToken.None);
    }

    private sealed class Decision(Harness owner) : IUserDecision
    {
        public Task<bool> ConfirmAsync(ActionPlan plan, CancellationToken token)
        {
            owner.Asked++;
            return owner.Confirm(plan, token);
        }
    }
}

/// <summary>
/// A wireless service that records the profile and answers the connection with a set outcome.
/// </summary>
internal sealed class FakeWlan : IWlanClient, IWlanSession, IWlanWait
{
    public bool SupportsSae { get; set; } = true;
    public WlanWaitResult Outcome { get; set; } = WlanWaitResult.Success;
    public string? Profile { get; private set; }
    public TimeSpan Waited { get; private set; }
    public IWlanSession Open() => this;
    public Guid? PrimaryAdapter() => Guid.Empty;
    public bool AdapterSupportsSae(Guid adapter) => SupportsSae;
    public ActionErrorCode SetProfile(Guid adapter, string xml) { Profile = xml; return ActionErrorCode.None; }
    public bool Connect(Guid adapter, string profile) => true;
    public IWlanWait Register(Guid adapter, string ssid) => this;
    public WlanWaitResult Wait(TimeSpan timeout) { Waited = timeout; return Outcome; }
    public void Dispose() { }
}
