/*
 * Carries out confirmed follow-up actions: writing vCard and iCalendar exports, opening mail, SMS
 * and phone URIs through the shell, placing text on the clipboard, and asking the user for
 * confirmation in a modal box. Exporters ask the injected choosePath callback for a destination,
 * check the extension, build UTF-8 content with VcardWriter and hand it to AtomicFileExport. That
 * class writes a temporary file beside the target and renames it into place only if no file exists
 * there. Expected I/O, launch and clipboard errors become ActionResult codes.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using BellaVik.Core;

namespace BellaVik.App.Actions;

internal static class AtomicFileExport
{
    public static ActionResult WriteNewFile(string destination, byte[] content)
    {
        string fullPath = Path.GetFullPath(destination);
        // Paths starting with two backslashes, such as network shares, are refused along with
        // results that are not rooted.
        if (!Path.IsPathRooted(fullPath) || fullPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return new(ActionStatus.Failed, ActionErrorCode.AccessDenied);
        }
        // Early check for the common case; the final move also refuses to overwrite, which covers
        // a file created in between.
        if (File.Exists(fullPath))
        {
            return new(ActionStatus.Failed, ActionErrorCode.Conflict);
        }
        string? directory = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrEmpty(directory))
        {
            return new(ActionStatus.Failed, ActionErrorCode.AccessDenied);
        }
        // In the same directory; do not reveal the selected filename.
        string temp = Path.Combine(directory, ".bellavik-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // CreateNew fails instead of reusing an existing temp file; Flush(true) pushes the
            // bytes to disk before the rename.
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(content);
                stream.Flush(true);
            }
            File.Move(temp, fullPath);
            return new(ActionStatus.Succeeded);
        }
        catch (IOException)
        {
            TryDeleteOwnTemp(temp);
            // An IOException while the target now exists means another file took the name first,
            // so it is reported as Conflict.
            return File.Exists(fullPath)
                ? new(ActionStatus.Failed, ActionErrorCode.Conflict)
                : new(ActionStatus.Failed, ActionErrorCode.TransferFailed);
        }
        catch (UnauthorizedAccessException)
        {
            TryDeleteOwnTemp(temp);
            return new(ActionStatus.Failed, ActionErrorCode.AccessDenied);
        }
    }

    private static void TryDeleteOwnTemp(string temp)
    {
        try
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

public sealed class CalendarExporter(Func<string, string, string?> choosePath)
{
    public ActionResult Save(CalendarActionData data)
    {
        // choosePath receives a suggested file name and a dialog filter and returns null when the
        // user cancels.
        string? path = choosePath("termin.ics", "iCalendar|*.ics");
        if (path is null)
        {
            return new(ActionStatus.Cancelled);
        }
        // A path without the .ics extension, compared case-insensitively, fails without anything
        // being written.
        if (!path.EndsWith(".ics", StringComparison.OrdinalIgnoreCase))
        {
            return new(ActionStatus.Failed, ActionErrorCode.TransferFailed);
        }
        return AtomicFileExport.WriteNewFile(path, VcardWriter.Calendar(data));
    }
}

public sealed class ChromeLauncher(
    Func<string, string[], bool>? startProcess = null,
    Func<string?>? locate = null)
{
    public ActionResult Open(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Only http and https reach the browser; every other scheme is Blocked, as in
        // ProtocolLauncher.
        if (uri.Scheme is not ("http" or "https"))
        {
            return new(ActionStatus.Blocked);
        }
        string? browser = (locate ?? LocateInstalledChrome)();
        if (browser is null)
        {
            return new(ActionStatus.Failed, ActionErrorCode.HandlerUnavailable);
        }
        try
        {
            // The address goes on as the single argument; a false result maps to
            // HandlerUnavailable.
            return (startProcess ?? Start)(browser, [uri.AbsoluteUri])
                ? new(ActionStatus.Succeeded)
                : new(ActionStatus.Failed, ActionErrorCode.HandlerUnavailable);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return new(ActionStatus.Failed, ActionErrorCode.HandlerUnavailable);
        }
    }

    /// <summary>
    /// Checks the program-files folder, the 32-bit program-files folder and per-user local app data
    /// in that order, and returns the first existing browser executable or null.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static string? LocateInstalledChrome()
    {
        // Fixed roots/file name; the native shell app-path store is intentionally left out.
        foreach (Environment.SpecialFolder folder in new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.LocalApplicationData
        })
        {
            string? root = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(root))
            {
                continue;
            }
            string candidate = Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    private static bool Start(string fileName, string[] arguments)
    {
        ProcessStartInfo startInfo = new()
        {
            FileName = fileName,
            UseShellExecute = false
        };
        // One URI argument; no shell expansion or user-controlled extra arguments.
        startInfo.ArgumentList.Add(arguments[0]);
        using Process? process = Process.Start(startInfo);
        // Reports only whether a process object was returned, not whether the browser accepted the
        // URI.
        return process is not null;
    }
}

public sealed class ContactExporter(Func<string, string, string?> choosePath)
{
    public ActionResult Save(ContactActionData data)
    {
        // Cancel yields Cancelled, a path without .vcf fails, and otherwise the file is written
        // only if it does not exist yet.
        string? path = choosePath("kontakt.vcf", "vCard|*.vcf");
        if (path is null)
        {
            return new(ActionStatus.Cancelled);
        }
        if (!path.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase))
        {
            return new(ActionStatus.Failed, ActionErrorCode.TransferFailed);
        }
        return AtomicFileExport.WriteNewFile(path, VcardWriter.Contact(data));
    }
}

public sealed class ProtocolLauncher(Func<Uri, bool>? start = null)
{
    public ActionResult Open(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Only mailto, sms and tel URIs are passed on; every other scheme, http included, is
        // Blocked.
        if (uri.Scheme is not ("mailto" or "sms" or "tel"))
        {
            return new(ActionStatus.Blocked);
        }
        try
        {
            // An injected start delegate replaces the shell launch when given; a false result maps
            // to HandlerUnavailable.
            return (start ?? Start)(uri)
                ? new(ActionStatus.Succeeded)
                : new(ActionStatus.Failed, ActionErrorCode.HandlerUnavailable);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return new(ActionStatus.Failed, ActionErrorCode.HandlerUnavailable);
        }
    }

    /// <summary>
    /// Hands the absolute URI to the shell, which opens the handler registered for its scheme; a
    /// launch failure surfaces as the Win32Exception caught in Open.
    /// </summary>
    private static bool Start(Uri uri)
    {
        ProcessStartInfo startInfo = new()
        {
            FileName = uri.AbsoluteUri,
            UseShellExecute = true
        };
        using Process? process = Process.Start(startInfo);
        return true;
    }
}

public sealed class TextClipboard(Func<string, bool>? setText = null)
{
    public ActionResult Copy(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        try
        {
            // A false return from the injected delegate and the caught clipboard exceptions both
            // map to AccessDenied.
            return (setText ?? Set)(text)
                ? new(ActionStatus.Succeeded)
                : new(ActionStatus.Failed, ActionErrorCode.AccessDenied);
        }
        catch (Exception exception) when (exception is ExternalException or InvalidOperationException)
        {
            return new(ActionStatus.Failed, ActionErrorCode.AccessDenied);
        }
    }

    private static bool Set(string text)
    {
        System.Windows.DataObject data = new();
        data.SetText(text, System.Windows.TextDataFormat.UnicodeText);
        // Ask Windows 11 cloud-history/Suggested Actions to ignore this sensitive plain-text clipboard item.
        using MemoryStream exclusion = new(new byte[] { 0, 0, 0, 0 });
        data.SetData("ExcludeClipboardContentFromMonitorProcessing", exclusion, false);
        // copy=true leaves text available after exit; there is no generic automatic clear.
        System.Windows.Clipboard.SetDataObject(data, true);
        return true;
    }
}

public sealed class UserDecision(Window owner) : IUserDecision
{
    /// <summary>
    /// Builds a German title and body from the plan kind and shows an OK/Cancel warning box,
    /// returning true only for OK.
    /// </summary>
    public Task<bool> ConfirmAsync(ActionPlan plan, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string title = plan.Kind switch
        {
            ActionKind.Web => "Adresse öffnen",
            ActionKind.Wifi => "WLAN verbinden",
            ActionKind.Mail => "E-Mail vorbereiten",
            ActionKind.Sms => "SMS vorbereiten",
            ActionKind.Phone => "Telefon-App öffnen",
            ActionKind.Location => "Karte öffnen",
            ActionKind.Text => "Text kopieren",
            _ => "Bestätigen"
        };
        string body = plan.Kind switch
        {
            ActionKind.Web => "Diese Adresse in Google Chrome öffnen? Der Browser erhält den vollständigen Link.\n\n" + plan.SafePreview,
            ActionKind.Phone => "Die Nummer wird an die Telefon-App übergeben. Ein Anruf kann folgen.\n\n" + plan.SafePreview,
            ActionKind.Location => "Die Koordinaten werden an Google Maps übermittelt.\n\n" + plan.SafePreview,
            ActionKind.Wifi when plan.Data is WifiActionData wifi =>
                $"Adapter: Standard\nSSID: {wifi.Ssid}\nSchutz: {wifi.Security}\nEin persönliches, manuelles Profil wird neu angelegt und bleibt auch bei einem Verbindungsfehler erhalten. Ein Netzwechsel ist möglich.\nKennwort: verborgen",
            _ => plan.SafePreview
        };
        // Dispatcher.Invoke runs the box synchronously on the owner's thread, so a background
        // caller blocks until the user answers; Cancel is the default button, so pressing Enter
        // alone does not confirm.
        bool confirmed = owner.Dispatcher.Invoke(() =>
            System.Windows.MessageBox.Show(owner, body, title, System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.Cancel)
            == System.Windows.MessageBoxResult.OK);
        return Task.FromResult(confirmed);
    }
}

internal static class VcardWriter
{
    public static byte[] Contact(ContactActionData data)
    {
        // N holds five components, family;given;;;, with additional names, prefixes and suffixes
        // left empty.
        string name = Escape(data.FamilyName ?? "") + ";" + Escape(data.GivenName ?? "") + ";;;";
        var lines = new List<string>
        {
            "BEGIN:VCARD",
            "VERSION:3.0",
            "N:" + name,
            "FN:" + Escape(data.FullName)
        };
        if (data.Phone is not null) lines.Add("TEL:" + Escape(data.Phone));
        if (data.Email is not null) lines.Add("EMAIL:" + Escape(data.Email));
        if (data.Organization is not null) lines.Add("ORG:" + Escape(data.Organization));
        if (data.AddressParts is not null)
        {
            // Exactly seven address components are written: missing ones become empty and any
            // beyond the seventh are dropped.
            lines.Add("ADR:" + string.Join(';', Enumerable.Range(0, 7).Select(i => Escape(data.AddressParts.ElementAtOrDefault(i) ?? ""))));
        }
        else if (data.Address is not null)
        {
            lines.Add("ADR:;;" + Escape(data.Address) + ";;;;");
        }
        lines.Add("END:VCARD");
        return Encode(lines);
    }

    public static byte[] Calendar(CalendarActionData data)
    {
        // UTC stamp in basic form with a Z suffix, taken at export time.
        string stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'");
        var lines = new List<string>
        {
            "BEGIN:VCALENDAR",
            "VERSION:2.0",
            "PRODID:-//RentaFen//BELMEZA QR Code Scan 1.0//DE",
            "BEGIN:VEVENT",
            "UID:" + Guid.NewGuid().ToString("N"),
            "DTSTAMP:" + stamp,
            "SUMMARY:" + Escape(data.Summary),
            data.AllDay ? "DTSTART;VALUE=DATE:" + data.StartRaw : "DTSTART:" + data.StartRaw
        };
        // The end line is optional and, like the start, copied verbatim, with VALUE=DATE when
        // AllDay is set.
        if (data.EndRaw is not null)
        {
            lines.Add(data.AllDay ? "DTEND;VALUE=DATE:" + data.EndRaw : "DTEND:" + data.EndRaw);
        }
        lines.Add("END:VEVENT");
        lines.Add("END:VCALENDAR");
        return Encode(lines);
    }

    /// <summary>
    /// Every physical line, fold continuations included, ends in CRLF, and the text is UTF-8
    /// without a byte-order mark.
    /// </summary>
    private static byte[] Encode(IEnumerable<string> lines)
    {
        UTF8Encoding utf8 = new(false);
        StringBuilder builder = new();
        foreach (string line in lines)
        {
            foreach (string folded in Fold(utf8, line))
            {
                builder.Append(folded);
                builder.Append("\r\n");
            }
        }
        return utf8.GetBytes(builder.ToString());
    }

    private static IEnumerable<string> Fold(Encoding utf8, string line)
    {
        // Lines of at most 75 UTF-8 bytes pass unchanged; longer ones are split between runes, so
        // no multi-byte character is cut.
        if (utf8.GetByteCount(line) <= 75) { yield return line; yield break; }
        StringBuilder chunk = new();
        int count = 0;
        foreach (Rune rune in line.EnumerateRunes())
        {
            // Continuation lines begin with a space that counts toward the 75: a 100-byte ASCII
            // line becomes 75 bytes, then a space plus the remaining 25.
            if (count + rune.Utf8SequenceLength > 75) { yield return chunk.ToString(); chunk.Clear().Append(' '); count = 1; }
            chunk.Append(rune.ToString());
            count += rune.Utf8SequenceLength;
        }
        yield return chunk.ToString();
    }

    /// <summary>
    /// Backslashes are doubled first so those added for ; and , are not doubled again, and CRLF is
    /// replaced before lone LF or CR so one break becomes a single \n; for example a;b becomes
    /// a\;b.
    /// </summary>
    private static string Escape(string value) =>
        value.Replace(@"\", @"\\", StringComparison.Ordinal)
            .Replace(";", @"\;", StringComparison.Ordinal)
            .Replace(",", @"\,", StringComparison.Ordinal)
            .Replace("\r\n", @"\n", StringComparison.Ordinal)
            .Replace("\n", @"\n", StringComparison.Ordinal)
            .Replace("\r", @"\n", StringComparison.Ordinal);
}
