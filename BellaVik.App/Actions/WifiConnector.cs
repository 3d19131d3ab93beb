/*
 * Joins a wireless network described by WifiActionData through the native WLAN API. WifiConnector
 * checks SAE support, opens a session, takes the first adapter and registers for connection
 * notifications. It then writes a generated XML profile named after the SSID and asks the service
 * to connect with it. The native session owns the client handle and the one wait it created, and
 * the wait turns the matching completion notification into Success or Failed, or gives Timeout
 * after 30 seconds. The session must outlive the wait, because the wait borrows the session's
 * handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using BellaVik.Core;

namespace BellaVik.App.Actions;

public sealed class WifiConnector
{
    private readonly IWlanClient client;
    /// <summary>
    /// Without an injected client, the shared NativeWlanClient singleton is used, which calls
    /// wlanapi.dll directly.
    /// </summary>
    public WifiConnector(IWlanClient? client = null) { this.client = client ?? NativeWlanClient.Instance; }
    public ActionResult Connect(WifiActionData data)
    {
        // This OS-level check runs before any native handle is opened.
        if (data.Security == WifiSecurity.Wpa3Sae && !client.SupportsSae) return new(ActionStatus.Failed, ActionErrorCode.HandlerUnavailable);
        using var session = client.Open();
        var adapter = session.PrimaryAdapter();
        // A missing adapter ends with HandlerUnavailable. So does an adapter without SAE support when
        // the network is WPA3.
        if (adapter is null || (data.Security == WifiSecurity.Wpa3Sae && !session.AdapterSupportsSae(adapter.Value))) return new(ActionStatus.Failed, ActionErrorCode.HandlerUnavailable);
        // Registering before the profile is set and the connection started means a completion
        // notification that arrives quickly is still caught.
        var wait = session.Register(adapter.Value, data.Ssid);
        // The wait is disposed in the finally block and again by the session's Dispose, and its
        // disposed flag makes the second call do nothing.
        try
        {
            var xml = BuildProfile(data);
            var setError = session.SetProfile(adapter.Value, xml);
            if (setError != ActionErrorCode.None) return new(ActionStatus.Failed, setError);
            if (!session.Connect(adapter.Value, data.Ssid)) return new(ActionStatus.Failed, ActionErrorCode.TransferFailed);
            // Blocks the calling thread for up to 30 seconds. Anything other than a reported
            // Success or Failed, including no matching notification at all, becomes a Failed
            // result with the Timeout code.
            return wait.Wait(TimeSpan.FromSeconds(30)) switch { WlanWaitResult.Success => new(ActionStatus.Succeeded, ActionErrorCode.None), WlanWaitResult.Failed => new(ActionStatus.Failed, ActionErrorCode.TransferFailed), _ => new(ActionStatus.Failed, ActionErrorCode.Timeout) };
        }
        finally { wait.Dispose(); }
    }
    /// <summary>
    /// Builds the profile XML, with the profile name, SSID and key all taken from the QR data.
    /// Example: a hidden WPA2 network with SSID "Café" and password "pw" gives name Café, hex
    /// 436166C3A9, nonBroadcast true, authentication WPA2PSK, encryption AES and keyMaterial pw as
    /// plain text with protected false.
    /// </summary>
    internal static string BuildProfile(WifiActionData data)
    {
        var doc = new XmlDocument();
        doc.AppendChild(doc.CreateXmlDeclaration("1.0", "UTF-8", null));
        const string namespaceUri = "http://www.microsoft.com/networking/WLAN/profile/v1";
        var root = doc.CreateElement("WLANProfile", namespaceUri);
        doc.AppendChild(root);
        Append(root, "name", data.Ssid);
        var ssidConfig = doc.CreateElement("SSIDConfig", namespaceUri);
        root.AppendChild(ssidConfig);
        var ssidNode = doc.CreateElement("SSID", namespaceUri);
        ssidConfig.AppendChild(ssidNode);
        // The hex form carries the SSID's exact UTF-8 bytes, the same bytes Match later compares
        // against the SSID a notification reports.
        Append(ssidNode, "hex", Convert.ToHexString(Encoding.UTF8.GetBytes(data.Ssid)));
        Append(ssidNode, "name", data.Ssid);
        Append(ssidConfig, "nonBroadcast", data.Hidden ? "true" : "false");
        Append(root, "connectionType", "ESS");
        Append(root, "connectionMode", "manual");
        var msm = doc.CreateElement("MSM", namespaceUri); root.AppendChild(msm);
        var security = doc.CreateElement("security", namespaceUri); msm.AppendChild(security);
        var auth = doc.CreateElement("authEncryption", namespaceUri); security.AppendChild(auth);
        // Open networks get no sharedKey element, so any password in the data is ignored.
        if (data.Security == WifiSecurity.Open)
        {
            Append(auth, "authentication", "open"); Append(auth, "encryption", "none"); Append(auth, "useOneX", "false");
        }
        else
        {
            Append(auth, "authentication", data.Security == WifiSecurity.Wpa3Sae ? "WPA3SAE" : "WPA2PSK");
            Append(auth, "encryption", "AES"); Append(auth, "useOneX", "false");
            var shared = doc.CreateElement("sharedKey", namespaceUri); security.AppendChild(shared);
            Append(shared, "keyType", "passPhrase"); Append(shared, "protected", "false");
            // A null password becomes an empty keyMaterial element rather than a missing one.
            Append(shared, "keyMaterial", data.Password ?? string.Empty);
        }
        return doc.OuterXml;
    }
    private static void Append(XmlElement parent, string name, string value)
    {
        // Children take the parent's namespace URI, so every element stays in the profile
        // namespace. InnerText escapes characters such as & and <, so any SSID or password yields
        // well-formed XML.
        var node = parent.OwnerDocument!.CreateElement(name, parent.NamespaceURI); node.InnerText = value; parent.AppendChild(node);
    }
}

internal sealed class NativeWlanClient : IWlanClient
{
    /// <summary>
    /// A process-wide check by OS build number, made without touching the wireless service; each
    /// adapter is checked separately by AdapterSupportsSae.
    /// </summary>
    public bool SupportsSae => Environment.OSVersion.Version >= new Version(10, 0, 22000);
    public IWlanSession Open() => new NativeWlanSession();
    internal static NativeWlanClient Instance { get; } = new();
}

internal sealed class NativeWlanSession : IWlanSession
{
    /// <summary>
    /// The handle is opened in the constructor and closed in Dispose, which zeroes it so a repeated
    /// Dispose does not close it twice.
    /// </summary>
    private nint handle;
    /// <summary>
    /// Dispose disposes this wait before closing the handle, because unregistering needs the handle
    /// still open.
    /// </summary>
    private NativeWlanWait? wait;
    [DllImport("wlanapi.dll", SetLastError = false, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WlanQueryInterface(nint handle, in Guid adapter, int opcode, nint reserved, out uint dataSize, out nint data, nint opcodeValueType);
    [DllImport("wlanapi.dll", SetLastError = false, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WlanOpenHandle(uint clientVersion, nint reserved, out uint negotiated, out nint handle);
    [DllImport("wlanapi.dll", SetLastError = false, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WlanCloseHandle(nint handle, nint reserved);
    [DllImport("wlanapi.dll", SetLastError = false, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WlanEnumInterfaces(nint handle, nint reserved, out nint list);
    [DllImport("wlanapi.dll", SetLastError = false, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern void WlanFreeMemory(nint memory);
    [DllImport("wlanapi.dll", SetLastError = false, ExactSpelling = true, CharSet = CharSet.Unicode)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WlanSetProfile(nint handle, in Guid adapter, uint flags, string xml, string? security, bool overwrite, nint reserved, out int reason);
    [DllImport("wlanapi.dll", SetLastError = false, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WlanConnect(nint handle, in Guid adapter, in WlanConnectionParameters parameters, nint reserved);
    /// <summary>
    /// A non-zero result throws, so every constructed session holds an open handle.
    /// </summary>
    public NativeWlanSession() { if (WlanOpenHandle(2, 0, out _, out handle) != 0) throw new InvalidOperationException("WLAN-Dienst nicht verfügbar."); }
    public Guid? PrimaryAdapter()
    {
        // Returns null when enumeration fails or lists no adapters; otherwise the first listed
        // adapter is used.
        if (WlanEnumInterfaces(handle, 0, out var list) != 0) return null;
        // The list starts with a four-byte count and a four-byte index, so the first entry's GUID
        // sits at offset 8. The buffer is freed on every path.
        try { if (Marshal.ReadInt32(list) <= 0) return null; return Marshal.PtrToStructure<Guid>(list + 8); }
        finally { WlanFreeMemory(list); }
    }
    /// <summary>
    /// Looks for an entry whose two four-byte fields equal dot11Capability and dot11TypeInt. Any
    /// query failure or undersized buffer counts as unsupported.
    /// </summary>
    public bool AdapterSupportsSae(Guid adapter)
    {
        const int dot11Capability = 9; const int dot11TypeInt = 4;
        if (WlanQueryInterface(handle, adapter, dot11Capability, 0, out var size, out var data, 0) != 0) return false;
        try
        {
            if (data == 0 || size < sizeof(uint)) return false;
            var count = Marshal.ReadInt32(data);
            // Each entry takes 8 bytes after the 4-byte count, so a count of 3 needs at least 28
            // bytes. Counts that are negative, above 4096 or larger than the buffer are rejected
            // before any entry is read.
            if (count < 0 || count > 4096 || 4L + (long)count * 8L > size) return false;
            for (var i = 0; i < count; i++)
            {
                var offset = 4 + i * 8;
                if (Marshal.ReadInt32(data, offset) == dot11Capability && Marshal.ReadInt32(data, offset + 4) == dot11TypeInt)
                    return true;
            }
            return false;
        }
        finally { if (data != 0) WlanFreeMemory(data); }
    }
    public ActionErrorCode SetProfile(Guid adapter, string xml)
    {
        // Writes a per-user profile with overwrite off, so an existing profile with the same name
        // returns 183 and becomes Conflict instead of being replaced. A result of 5 maps to
        // AccessDenied, and any other non-zero code maps to TransferFailed.
        const uint userProfile = 0x00000002;
        var result = WlanSetProfile(handle, adapter, userProfile, xml, null, false, 0, out _);
        return result switch { 0 => ActionErrorCode.None, 183 => ActionErrorCode.Conflict, 5 => ActionErrorCode.AccessDenied, _ => ActionErrorCode.TransferFailed };
    }
    /// <summary>
    /// The profile name passed here is the SSID, matching the name element BuildProfile wrote. A
    /// true result only means the request was accepted; the outcome arrives through the wait.
    /// </summary>
    public bool Connect(Guid adapter, string profile) => WlanConnect(handle, adapter, new() { ConnectionMode = 0, Profile = profile, Dot11BssType = 1, Flags = 0 }, 0) == 0;
    public IWlanWait Register(Guid adapter, string ssid) => wait = new NativeWlanWait(handle, adapter, ssid);
    public void Dispose() { wait?.Dispose(); if (handle != 0) { WlanCloseHandle(handle, 0); handle = 0; } }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct WlanConnectionParameters { public uint ConnectionMode; [MarshalAs(UnmanagedType.LPWStr)] public string? Profile; public nint Ssid; public nint Bssid; public uint Dot11BssType; public uint Flags; }
}

internal sealed class NativeWlanWait : IWlanWait
{
    private readonly nint handle;
    private readonly Guid adapter;
    private readonly string ssid;
    /// <summary>
    /// The delegate is held in a field so it stays alive for as long as the native side may call
    /// it.
    /// </summary>
    private readonly WlanNotificationCallback callback;
    /// <summary>
    /// OnNotify completes this once with the first relevant outcome. Continuations run
    /// asynchronously, so they never execute on the native callback thread.
    /// </summary>
    private readonly TaskCompletionSource<WlanWaitResult> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool disposed;

    [DllImport("wlanapi.dll", SetLastError = false, ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint WlanRegisterNotification(nint handle, uint sources, bool ignoreDuplicates, WlanNotificationCallback? callback, nint context, nint reserved, out uint previous);
    public NativeWlanWait(nint handle, Guid adapter, string ssid)
    {
        this.handle = handle; this.adapter = adapter; this.ssid = ssid;
        callback = OnNotify;
        const uint acmSource = 0x00000008;
        if (WlanRegisterNotification(handle, acmSource, false, callback, 0, 0, out _) != 0) throw new InvalidOperationException("WLAN-Benachrichtigungen nicht verfügbar.");
    }
    public WlanWaitResult Wait(TimeSpan timeout) => done.Task.Wait(timeout) ? done.Task.Result : WlanWaitResult.Timeout;
    public void Dispose()
    {
        if (disposed) return; disposed = true;
        // A zero source with a null callback unregisters the notification.
        WlanRegisterNotification(handle, 0, true, null, 0, 0, out _);
        // Keeps the delegate reachable until unregistration has returned.
        GC.KeepAlive(callback);
    }
    /// <summary>
    /// Receives every notification from the registered source, for all adapters and connections.
    /// Notifications with the wrong source, adapter or code, no payload, or a payload smaller than
    /// ConnectionPrefix are dropped before the payload is read.
    /// </summary>
    private void OnNotify(nint data, nint context)
    {
        if (data == 0) return;
        var notification = Marshal.PtrToStructure<WlanNotification>(data);
        if (notification.Source != 0x00000008 || notification.Adapter != adapter || notification.Code != 10 || notification.Data == 0 || notification.DataSize < (uint)Marshal.SizeOf<ConnectionPrefix>()) return;
        var prefix = Marshal.PtrToStructure<ConnectionPrefix>(notification.Data);
        // Only mode 0 with an SSID length from 1 to 32 passes, which also keeps the span below
        // inside the 32-byte Ssid array.
        if (prefix.Mode != 0 || prefix.SsidLength is < 1 or > 32) return;
        var result = Match(adapter, ssid, notification.Source, notification.Code, notification.Adapter, prefix.Profile, prefix.Ssid.AsSpan(0, (int)prefix.SsidLength), prefix.Reason);
        // TrySetResult keeps the first outcome, and later matching notifications cannot change it.
        if (result != WlanWaitResult.Ignored) done.TrySetResult(result);
    }
    /// <summary>
    /// Every field must match: the source and code, the adapter, a profile name equal to the SSID
    /// by ordinal comparison, and reported bytes equal to the SSID's UTF-8 bytes. Example: "Café"
    /// matches 43 61 66 C3 A9. A zero reason is Success, and any other reason is Failed.
    /// </summary>
    internal static WlanWaitResult Match(Guid adapter, string ssid, uint source, uint code, Guid reportedAdapter, string? profile, ReadOnlySpan<byte> reportedSsid, uint reason)
    {
        if (source != 0x00000008 || code != 10 || adapter != reportedAdapter || !string.Equals(ssid, profile, StringComparison.Ordinal) || !reportedSsid.SequenceEqual(Encoding.UTF8.GetBytes(ssid))) return WlanWaitResult.Ignored;
        return reason == 0 ? WlanWaitResult.Success : WlanWaitResult.Failed;
    }
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void WlanNotificationCallback(nint data, nint context);
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ConnectionPrefix { public uint Mode; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string? Profile; public uint SsidLength; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[]? Ssid; public uint BssType; public int SecurityEnabled; public uint Reason; }
    private struct WlanNotification { public uint Source; public uint Code; public Guid Adapter; public uint DataSize; public nint Data; }
}
