/*
 * Runs scanned texts through the Harness, which classifies each one, commits it to a ScanSession
 * and executes it with WindowsActionExecutor. The browser, save path, protocol launcher, clipboard
 * and wireless service are all fakes that record what reaches them. Each test then checks the
 * ActionResult and what the fake received. Exported files go into a temporary folder created for
 * each test.
 */
using System.Runtime.InteropServices;
using System.Text;
using BellaVik.App.Actions;
using BellaVik.Core;

public class ActionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own folder, and Dispose
    /// deletes it with all its contents.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("bellavik-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task WebAddressOpensInTheBrowserWithOneArgument()
    {
        var harness = new Harness();

        // The space in the path must arrive percent-encoded, and the browser must get exactly one
        // argument holding the whole address.
        Assert.Equal(ActionStatus.Succeeded, (await harness.RunAsync("https://example.org/a b?x=1")).Status);
        var (path, arguments) = Assert.Single(harness.Started);
        Assert.Equal("/opt/browser/chrome", path);
        Assert.Equal(["https://example.org/a%20b?x=1"], arguments);
    }

    [Fact]
    public async Task LocationOpensGoogleMapsAndAMissingBrowserIsReported()
    {
        var harness = new Harness();
        Assert.Equal(ActionStatus.Succeeded, (await harness.RunAsync("geo:52.52,13.405")).Status);
        // The geo coordinates are not launched as a geo URI; they become the query of a maps
        // search address handed to the browser.
        Assert.Equal(["https://www.google.com/maps/search/?api=1&query=52.52,13.405"], Assert.Single(harness.Started).Arguments);

        // Once BrowserPath is null the executor answers HandlerUnavailable, and Started still
        // holds only the earlier launch, so nothing new was started.
        harness.BrowserPath = null;
        Assert.Equal(new ActionResult(ActionStatus.Failed, ActionErrorCode.HandlerUnavailable), await harness.RunAsync("https://example.org/"));
        Assert.Single(harness.Started);
    }

    [Fact]
    public async Task ContactIsSavedAsVcardAndAnExistingFileIsRefused()
    {
        var harness = new Harness { SavePath = Path.Combine(folder, "kontakt.vcf") };
        // The input uses bare LF line ends and has no VERSION line.
        const string card = "BEGIN:VCARD\nN:Doe;Jane;;;\nFN:Jane Doe\nTEL:+49 30 1234\nADR:;;Main St\\, 1;Berlin;;10115;DE\nEND:VCARD";

        Assert.Equal(ActionStatus.Succeeded, (await harness.RunAsync(card)).Status);
        // The export normalises to CRLF, inserts VERSION:3.0 after BEGIN, keeps the escaped comma
        // in ADR unchanged and ends with a final CRLF.
        Assert.Equal("BEGIN:VCARD\r\nVERSION:3.0\r\nN:Doe;Jane;;;\r\nFN:Jane Doe\r\nTEL:+49 30 1234\r\nADR:;;Main St\\, 1;Berlin;;10115;DE\r\nEND:VCARD\r\n",
            File.ReadAllText(harness.SavePath, Encoding.UTF8));
        // The second run gets the same SavePath, so the file already exists: the result is
        // Conflict, and the folder still holds only one file.
        Assert.Equal(new ActionResult(ActionStatus.Failed, ActionErrorCode.Conflict), await harness.RunAsync(card));
        Assert.Single(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task CalendarEntryIsSavedAsIcs()
    {
        var harness = new Harness { SavePath = Path.Combine(folder, "termin.ics") };

        // The summary holds a bare semicolon, and the start and end values are dates without a
        // time.
        Assert.Equal(ActionStatus.Succeeded, (await harness.RunAsync("BEGIN:VEVENT\nSUMMARY:Treffen; Raum 2\nDTSTART:20270101\nDTEND:20270102\nEND:VEVENT")).Status);
        var lines = File.ReadAllText(harness.SavePath).Split("\r\n");
        Assert.Equal(["BEGIN:VCALENDAR", "VERSION:2.0"], lines[..2]);
        // On export the semicolon is escaped, and the date-only values gain the VALUE=DATE
        // parameter.
        Assert.Contains("SUMMARY:Treffen\\; Raum 2", lines);
        Assert.Contains("DTSTART;VALUE=DATE:20270101", lines);
        Assert.Contains("DTEND;VALUE=DATE:20270102", lines);
        // The file ends in CRLF, so splitting on CRLF leaves an empty last element after
        // END:VCALENDAR.
        Assert.Equal(["END:VEVENT", "END:VCALENDAR", ""], lines[^3..]);
    }

    [Fact]
    public async Task MailSmsAndPhoneReachTheRegisteredHandlerAndHttpIsRefusedThere()
    {
        var harness = new Harness();

        foreach (var text in new[] { "mailto:jane@example.org?subject=Hallo Welt", "SMSTO:+49 30 12:Hi", "tel:+49301234" })
            Assert.Equal(ActionStatus.Succeeded, (await harness.RunAsync(text)).Status);
        // The subject's space is percent-encoded, the SMSTO number loses its spaces and its text
        // becomes the body, and the tel URI passes through unchanged.
        Assert.Equal(["mailto:jane@example.org?subject=Hallo%20Welt", "sms:+493012?body=Hi", "tel:+49301234"],
            harness.Launched.Select(uri => uri.AbsoluteUri));
        // Even with a launch delegate that accepts everything, ProtocolLauncher answers Blocked
        // for an http URI.
        Assert.Equal(ActionStatus.Blocked, new ProtocolLauncher(_ => true).Open(new Uri("http://example.org/")).Status);
    }

    [Fact]
    public async Task WifiWritesTheProfileAndWaitsForTheOutcome()
    {
        var harness = new Harness();

        // The connector waits 30 seconds for the outcome. H:true becomes nonBroadcast, T:WPA
        // becomes WPA2PSK, and the ampersand in the key is written as an XML entity.
        Assert.Equal(ActionStatus.Succeeded, (await harness.RunAsync("WIFI:S:Café;T:WPA;P:pass&word;H:true;;")).Status);
        Assert.Equal(TimeSpan.FromSeconds(30), harness.Wlan.Waited);
        var xml = harness.Wlan.Profile!;
        foreach (var part in new[] { "<name>Café</name>", "<hex>436166C3A9</hex>", "<nonBroadcast>true</nonBroadcast>",
            "<authentication>WPA2PSK</authentication>", "<keyMaterial>pass&amp;word</keyMaterial>" })
            Assert.Contains(part, xml);

        // The fake's wait outcome decides the result: Failed maps to TransferFailed and Timeout
        // maps to Timeout.
        harness.Wlan.Outcome = WlanWaitResult.Failed;
        Assert.Equal(new ActionResult(ActionStatus.Failed, ActionErrorCode.TransferFailed), await harness.RunAsync("WIFI:S:Home;T:nopass;;"));
        harness.Wlan.Outcome = WlanWaitResult.Timeout;
        Assert.Equal(new ActionResult(ActionStatus.Failed, ActionErrorCode.Timeout), await harness.RunAsync("WIFI:S:Home;T:nopass;;"));
        // An SAE network on an adapter that reports no SAE support ends as HandlerUnavailable.
        harness.Wlan.SupportsSae = false;
        Assert.Equal(new ActionResult(ActionStatus.Failed, ActionErrorCode.HandlerUnavailable), await harness.RunAsync("WIFI:S:Home;T:SAE;P:password1;;"));
    }

    [Fact]
    public async Task ClipboardFailureIsAccessDenied()
    {
        // The clipboard delegate throws instead of returning, and the executor turns that
        // exception into AccessDenied.
        var harness = new Harness { SetText = _ => throw new ExternalException("busy") };

        Assert.Equal(new ActionResult(ActionStatus.Failed, ActionErrorCode.AccessDenied), await harness.RunAsync("Hallo"));
    }

    [Fact]
    public void WlanNotificationsMatchOnlyTheirOwnConnection()
    {
        var adapter = Guid.NewGuid();
        byte[] cafe = [0x43, 0x61, 0x66, 0xC3, 0xA9];

        // With the same adapter, SSID text and SSID bytes, reason 0 gives Success and reason 7
        // gives Failed.
        Assert.Equal(WlanWaitResult.Success, NativeWlanWait.Match(adapter, "Café", 8, 10, adapter, "Café", cafe, 0));
        Assert.Equal(WlanWaitResult.Failed, NativeWlanWait.Match(adapter, "Café", 8, 10, adapter, "Café", cafe, 7));
        // A different adapter, or SSID bytes that differ from the expected ones, gives Ignored
        // even though the SSID string is equal.
        Assert.Equal(WlanWaitResult.Ignored, NativeWlanWait.Match(adapter, "Café", 8, 10, Guid.NewGuid(), "Café", cafe, 0));
        Assert.Equal(WlanWaitResult.Ignored, NativeWlanWait.Match(adapter, "Café", 8, 10, adapter, "Café", "Cafe"u8, 0));
    }
}
