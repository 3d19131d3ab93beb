/*
 * Turns raw scanned QR text into an ActionPlan. It first matches a case-insensitive prefix and
 * hands the text to one classifier per payload kind. If no prefix matches, it tries a bare e-mail
 * address, then falls back to plain-text risk checks. Each classifier either builds a typed
 * action-data record with a short preview, or returns a Blocked plan whose reason is Invalid,
 * Unsupported or Sensitive. Shared helpers do the low-level work: unfolding and unescaping
 * vCard/iCalendar lines, normalising phone numbers, spotting control and bidirectional characters,
 * and matching secret-like keys from the read-only SecretKeys set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;

namespace BellaVik.Core;

public static class QrClassifier
{
    /// <summary>
    /// The order of the prefix checks matters: WIFI: is tested before the text fallback, and the
    /// bare-address branch runs only after every scheme prefix has failed. Null throws, and an
    /// empty string gives an Invalid plan rather than an empty text plan.
    /// </summary>
    public static ActionPlan Classify(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) return Blocked("Leerer Inhalt", ActionBlockReason.Invalid);

        if (text.StartsWith("WIFI:", StringComparison.OrdinalIgnoreCase)) return ClassifyWifi(text);
        if (StartsWithInsensitive(text, "BEGIN:VCARD") || StartsWithInsensitive(text, "MECARD:")) return ClassifyContact(text);
        if (StartsWithInsensitive(text, "BEGIN:VCALENDAR") || StartsWithInsensitive(text, "BEGIN:VEVENT")) return ClassifyCalendar(text);
        if (StartsWithInsensitive(text, "mailto:")) return ClassifyMail(text);
        if (StartsWithInsensitive(text, "sms:") || StartsWithInsensitive(text, "SMSTO:")) return ClassifySms(text);
        if (StartsWithInsensitive(text, "tel:")) return ClassifyPhone(text);
        if (StartsWithInsensitive(text, "geo:")) return ClassifyGeo(text);
        if (StartsWithInsensitive(text, "http:") || StartsWithInsensitive(text, "https:")) return ClassifyWeb(text);
        // A bare address qualifies only if it has no whitespace, MailAddress returns it unchanged,
        // and it holds none of the URI delimiters. It is then rewritten as mailto: so ClassifyMail
        // runs every remaining check; EscapeDataString turns @ into %40, which is put back.
        if (text.Contains('@') && !text.Any(char.IsWhiteSpace) && MailAddress.TryCreate(text, out var bare) && bare.Address == text && text.IndexOfAny([':', '/', '?', '#', '&', ';', ',']) < 0)
            return ClassifyMail("mailto:" + Uri.EscapeDataString(text).Replace("%40", "@", StringComparison.Ordinal));
        // Anything without a recognised prefix ends up here, including schemes such as ftp:.
        return ClassifyText(text);
    }

    private static ActionPlan ClassifyWeb(string text)
    {
        // Backslashes and control or bidi characters are rejected on the raw text, before Uri
        // parsing can treat a backslash like a slash or otherwise rewrite the input.
        if (ContainsDisallowedUriChars(text)) return Blocked("Ungültige Adresse", ActionBlockReason.Invalid);
        // Requires an absolute http or https address with a host, no user-info part and a host
        // type that Uri recognises.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || string.IsNullOrEmpty(uri.Host) || uri.UserInfo.Length > 0 || uri.HostNameType == UriHostNameType.Unknown)
            return Blocked("Ungültige Adresse", ActionBlockReason.Invalid);
        // ExtractHost rereads the authority from the raw text as a second check independent of
        // Uri; only its null result is used here, not the host it returns.
        if (ExtractHost(text) is null) return Blocked("Ungültige Adresse", ActionBlockReason.Invalid);

        // IdnHost yields the ASCII (punycode) form, so a Unicode host is previewed in its xn--
        // spelling.
        var host = uri.IdnHost;
        // Brackets are added when missing, so an IPv6 authority with a port, such as [::1]:8080,
        // stays unambiguous.
        if (uri.HostNameType == UriHostNameType.IPv6 && !host.StartsWith('[')) host = "[" + host + "]";
        var authority = uri.IsDefaultPort ? host : $"{host}:{uri.Port}";
        var preview = uri.Scheme + "://" + authority;
        if (uri.AbsolutePath != "/" || uri.Query.Length != 0 || uri.Fragment.Length != 0) preview += "/… [maskiert]";

        // The last argument flags query or fragment keys listed in SecretKeys, e.g. ?token=abc.
        var data = new WebActionData(uri, authority, false, ContainsSecret(uri));
        return new ActionPlan(ActionKind.Web, data, preview, ActionConfirmation.Required, ActionBlockReason.None);
    }

    /// <summary>
    /// A Wi-Fi payload that cannot become a supported network is reported as Sensitive rather than
    /// Invalid, because it may still hold a password; the plan then carries only masked text.
    /// </summary>
    private static ActionPlan ClassifyWifi(string text)
    {
        if (!WifiFields.TryParse(text, out var fields, out var malformed)) return Sensitive("Unvollständiges WLAN");
        // Parse failure, the malformed flag, or a missing or empty S field all end here.
        if (malformed || !fields.TryGetValue("S", out var ssid) || ssid.Length == 0) return Sensitive("Unvollständiges WLAN");
        var ssidBytes = Encoding.UTF8.GetByteCount(ssid);
        // The SSID limit is counted in UTF-8 bytes, not characters: 32 ASCII letters pass, but 11
        // three-byte characters (33 bytes) fail. Control and bidi characters are refused so the
        // preview cannot be visually reordered.
        if (ssidBytes is < 1 or > 32 || ssid.Any(IsControlOrBidi)) return Sensitive("Unvollständiges WLAN");
        fields.TryGetValue("T", out var rawKind);
        fields.TryGetValue("P", out var password);
        var hidden = ParseHidden(fields);
        // A missing T field becomes the empty string, which is then treated as an open network.
        var kind = rawKind?.ToUpperInvariant() ?? "";

        // WEP, and any type containing EAP or ENTERPRISE, is refused as Unsupported with no data
        // attached.
        if (kind == "WEP" || kind.Contains("EAP", StringComparison.Ordinal) || kind.Contains("ENTERPRISE", StringComparison.Ordinal))
            return new ActionPlan(ActionKind.Blocked, null, "WLAN-Schutzart nicht unterstützt", ActionConfirmation.None, ActionBlockReason.Unsupported);
        // An open network must not carry a password; an open type with a non-empty P field is
        // rejected.
        if (kind is "NOPASS" or "" or "NONE")
            return string.IsNullOrEmpty(password) ? WifiPlan(ssid, WifiSecurity.Open, null, hidden) : Sensitive("Unvollständiges WLAN");
        // WPA2 and WPA3 passwords must be 8 to 63 printable ASCII characters, so a 64-character
        // value is rejected.
        if (kind is "SAE" or "WPA3")
            return IsPrintableAsciiPassword(password) ? WifiPlan(ssid, WifiSecurity.Wpa3Sae, password, hidden) : Sensitive("Unvollständiges WLAN");
        if (kind is "WPA" or "WPA2")
            return IsPrintableAsciiPassword(password) ? WifiPlan(ssid, WifiSecurity.Wpa2Personal, password, hidden) : Sensitive("Unvollständiges WLAN");
        return Sensitive("Unvollständiges WLAN");
    }

    /// <summary>
    /// Builds the confirmable Wi-Fi plan. The preview shows the SSID and security type but never
    /// the password, e.g. WLAN Home (WPA2-Personal, versteckt) for a hidden network.
    /// </summary>
    private static ActionPlan WifiPlan(string ssid, WifiSecurity security, string? password, bool hidden)
    {
        var descriptor = security switch
        {
            WifiSecurity.Open => "offen",
            WifiSecurity.Wpa2Personal => "WPA2-Personal",
            WifiSecurity.Wpa3Sae => "WPA3-Personal",
            _ => "unbekannt",
        };
        var preview = hidden ? $"WLAN {ssid} ({descriptor}, versteckt)" : $"WLAN {ssid} ({descriptor})";
        return new ActionPlan(ActionKind.Wifi, new WifiActionData(ssid, security, password, hidden), preview, ActionConfirmation.Required, ActionBlockReason.None);
    }

    /// <summary>
    /// Only MECARD: selects the MeCard parser; every other text arriving here started with
    /// BEGIN:VCARD.
    /// </summary>
    private static ActionPlan ClassifyContact(string text)
        => StartsWithInsensitive(text, "MECARD:") ? ClassifyMecard(text) : ClassifyVcard(text);

    private static ActionPlan ClassifyMecard(string text)
    {
        // Skips the seven characters of MECARD: and parses the rest with ';' and ':' as
        // separators. The malformed flag is ignored here, unlike in the Wi-Fi path.
        if (!WifiFields.TryParseTagged(text.AsSpan(7), ';', ':', out var fields, out _) || fields.Count == 0)
            return Blocked("Kontakt unvollständig", ActionBlockReason.Invalid);
        fields.TryGetValue("N", out var fullName);
        if (string.IsNullOrWhiteSpace(fullName)) return Blocked("Kontakt unvollständig", ActionBlockReason.Invalid);
        fields.TryGetValue("TEL", out var phone);
        fields.TryGetValue("EMAIL", out var email);
        fields.TryGetValue("ORG", out var organization);
        fields.TryGetValue("ADR", out var address);
        // MeCard yields no split name or address parts, so those stay null. Optional fields are
        // trimmed, and blank ones become null.
        var data = new ContactActionData(fullName.Trim(), null, null, EmptyToNull(phone), EmptyToNull(email), EmptyToNull(organization), EmptyToNull(address), null);
        // Contacts use SaveDialog rather than Required confirmation.
        return new ActionPlan(ActionKind.Contact, data, ContactPreview(data), ActionConfirmation.SaveDialog, ActionBlockReason.None);
    }

    private static ActionPlan ClassifyVcard(string text)
    {
        var lines = Unfold(text);
        // After unfolding, the first and last non-empty lines must be the BEGIN and END markers,
        // so any data after END:VCARD fails.
        if (lines.Count < 2 || !lines[0].Equals("BEGIN:VCARD", StringComparison.OrdinalIgnoreCase) || !lines[^1].Equals("END:VCARD", StringComparison.OrdinalIgnoreCase))
            return Blocked("Kontakt unvollständig", ActionBlockReason.Invalid);
        string? n = null, fn = null, tel = null, email = null, org = null, adr = null;
        string[]? nameParts = null, adrParts = null;
        foreach (var line in lines)
        {
            // For N and ADR, the raw text after the first colon is split again with
            // SplitStructured, keeping the components that UnescapeIcs would rejoin. N and FN keep
            // their last occurrence, while TEL, EMAIL, ORG and ADR keep their first through ??=.
            if (TryVcardValue(line, "N", out var v)) { n = v; nameParts = SplitStructured(line[(line.IndexOf(':') + 1)..]); continue; }
            if (TryVcardValue(line, "FN", out v)) { fn = v; continue; }
            if (TryVcardValue(line, "TEL", out v)) { tel ??= v; continue; }
            if (TryVcardValue(line, "EMAIL", out v)) { email ??= v; continue; }
            if (TryVcardValue(line, "ORG", out v)) { org ??= v; continue; }
            if (TryVcardValue(line, "ADR", out v))
            {
                adr ??= v;
                adrParts ??= SplitStructured(line[(line.IndexOf(':') + 1)..]);
                // An address with more than seven components blocks the contact. Only the first
                // ADR is ever split, because adrParts is kept once set.
                if (adrParts.Length > 7) return Blocked("Kontaktadresse ungültig", ActionBlockReason.Invalid);
            }
        }
        // FN wins when present. Otherwise FormatVcardName builds "given family" from N, e.g.
        // N:Doe;Jane;; gives Jane Doe.
        var fullName = !string.IsNullOrWhiteSpace(fn) ? fn.Trim() : FormatVcardName(n);
        if (string.IsNullOrWhiteSpace(fullName)) return Blocked("Kontakt unvollständig", ActionBlockReason.Invalid);

        string? last = null, first = null;
        if (!string.IsNullOrEmpty(n))
        {
            // nameParts is set together with n, so the escape-aware split normally supplies the
            // last name (component 0) and first name (component 1).
            var parts = nameParts ?? n.Split(';');
            last = EmptyToNull(parts.ElementAtOrDefault(0));
            first = EmptyToNull(parts.ElementAtOrDefault(1));
        }
        var data = new ContactActionData(fullName, last, first, EmptyToNull(tel), EmptyToNull(email), EmptyToNull(org), EmptyToNull(adr), adrParts);
        return new ActionPlan(ActionKind.Contact, data, ContactPreview(data), ActionConfirmation.SaveDialog, ActionBlockReason.None);
    }

    private static ActionPlan ClassifyMail(string text)
    {
        // Uri must accept the text as mailto before it is cut by hand; text[7..] removes the
        // seven-character prefix in whatever case it was written.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeMailto) return Blocked("E-Mail ungültig", ActionBlockReason.Invalid);
        var rest = text[7..];
        var q = rest.IndexOf('?');
        var recipientRaw = q < 0 ? rest : rest[..q];
        var queryRaw = q < 0 ? "" : rest[(q + 1)..];
        // The raw recipient must be a single address: an empty part, a comma-separated list or a
        // CR/LF is blocked before decoding.
        if (recipientRaw.Length == 0 || recipientRaw.Contains(',') || ContainsHeaderBreak(recipientRaw)) return Blocked("E-Mail ungültig", ActionBlockReason.Invalid);
        string? subject = null, body = null;
        if (queryRaw.Length > 0)
        {
            foreach (var pair in queryRaw.Split('&'))
            {
                var eq = pair.IndexOf('=');
                var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
                var value = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
                // Header breaks are checked after percent-decoding, so %0D%0A is caught too. Only
                // subject and body keys are allowed, and a repeated key keeps its last value.
                if (ContainsHeaderBreak(key) || ContainsHeaderBreak(value)) return Blocked("E-Mail ungültig", ActionBlockReason.Invalid);
                if (key.Equals("subject", StringComparison.OrdinalIgnoreCase)) subject = value;
                else if (key.Equals("body", StringComparison.OrdinalIgnoreCase)) body = value;
                else return Blocked("E-Mail ungültig", ActionBlockReason.Invalid);
            }
        }
        var recipient = Uri.UnescapeDataString(recipientRaw);
        if (recipient.Any(ch => IsControlOrBidi(ch) || char.IsWhiteSpace(ch)) || recipient.IndexOfAny([',', ';', '<', '>']) >= 0 || !MailAddress.TryCreate(recipient, out var parsedMail) || parsedMail.Address != recipient || !recipient.Contains('@'))
            return Blocked("E-Mail ungültig", ActionBlockReason.Invalid);
        // The mailto URI is rebuilt from the decoded values, so only recipient, subject and body,
        // in that order, reach the handler.
        var builder = new StringBuilder("mailto:").Append(Uri.EscapeDataString(recipient).Replace("%40", "@", StringComparison.Ordinal));
        var first = true;
        if (subject is not null) { builder.Append(first ? '?' : '&').Append("subject=").Append(Uri.EscapeDataString(subject)); first = false; }
        if (body is not null) builder.Append(first ? '?' : '&').Append("body=").Append(Uri.EscapeDataString(body));
        var canonical = new Uri(builder.ToString());
        // The preview shows the recipient and subject but never the body.
        var preview = subject is null ? recipient : recipient + " – " + subject;
        return new ActionPlan(ActionKind.Mail, new MailActionData(recipient, subject, body, canonical), preview, ActionConfirmation.Required, ActionBlockReason.None);
    }

    private static ActionPlan ClassifySms(string text)
    {
        string rawNumber;
        string? body = null;
        // SMSTO:number:body splits at the first colon after the prefix, so the body may itself
        // contain colons; without a second colon there is no body.
        if (StartsWithInsensitive(text, "SMSTO:"))
        {
            var rest = text[6..];
            var colon = rest.IndexOf(':');
            rawNumber = colon < 0 ? rest : rest[..colon];
            body = colon < 0 ? null : rest[(colon + 1)..];
        }
        else
        {
            // The sms: form goes through Uri. Its path is the number, and only body query keys are
            // accepted, the last one winning.
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !uri.Scheme.Equals("sms", StringComparison.OrdinalIgnoreCase))
                return Blocked("SMS ungültig", ActionBlockReason.Invalid);
            rawNumber = uri.LocalPath.TrimStart('/');
            var query = uri.Query.TrimStart('?');
            if (query.Length > 0)
                foreach (var pair in query.Split('&'))
                {
                    var eq = pair.IndexOf('=');
                    var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
                    var value = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..]);
                    if (!key.Equals("body", StringComparison.OrdinalIgnoreCase)) return Blocked("SMS ungültig", ActionBlockReason.Invalid);
                    body = value;
                }
        }
        // Both forms meet here. For example, SMSTO:+49 (30) 12:Hi yields number +493012 and body
        // Hi.
        if (!TryNormalizePhone(rawNumber, out var number)) return Blocked("SMS ungültig", ActionBlockReason.Invalid);
        // The outgoing URI is rebuilt from the normalised number, with the body percent-encoded.
        var smsUri = body is null ? new Uri("sms:" + number) : new Uri("sms:" + number + "?body=" + Uri.EscapeDataString(body));
        // Unlike the mail preview, the SMS preview includes the body.
        return new ActionPlan(ActionKind.Sms, new SmsActionData(number, body, smsUri), body is null ? number : number + " – " + body, ActionConfirmation.Required, ActionBlockReason.None);
    }

    private static ActionPlan ClassifyPhone(string text)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !uri.Scheme.Equals("tel", StringComparison.OrdinalIgnoreCase))
            return Blocked("Telefonnummer ungültig", ActionBlockReason.Invalid);
        // Extensions, post-dial parts and the characters * # , are all refused, so the plan only
        // ever holds a plain number.
        if (uri.Query.Length > 0 || text.Contains(";ext=", StringComparison.OrdinalIgnoreCase) || text.Contains(";postd", StringComparison.OrdinalIgnoreCase) || text.Contains("*", StringComparison.Ordinal) || text.Contains("#", StringComparison.Ordinal) || text.Contains(",", StringComparison.Ordinal))
            return Blocked("Telefonnummer ungültig", ActionBlockReason.Invalid);
        // LocalPath supplies the decoded number, which must pass the same normalisation as SMS
        // numbers.
        if (!TryNormalizePhone(uri.LocalPath, out var number)) return Blocked("Telefonnummer ungültig", ActionBlockReason.Invalid);
        var normalized = new Uri("tel:" + number);
        return new ActionPlan(ActionKind.Phone, new PhoneActionData(number, normalized), number, ActionConfirmation.Required, ActionBlockReason.None);
    }

    private static ActionPlan ClassifyGeo(string text)
    {
        if (!text.StartsWith("geo:", StringComparison.OrdinalIgnoreCase)) return Blocked("Standort ungültig", ActionBlockReason.Invalid);
        var payload = text[4..];
        // Only geo:lat,lon is accepted: parameters after ; or ?, or a third altitude value, are
        // blocked.
        if (payload.Contains('?', StringComparison.Ordinal) || payload.Contains(';', StringComparison.Ordinal)) return Blocked("Standort ungültig", ActionBlockReason.Invalid);
        var parts = payload.Split(',');
        if (parts.Length != 2) return Blocked("Standort ungültig", ActionBlockReason.Invalid);
        // Parsing uses the invariant culture, so a comma never acts as a decimal mark. NaN and
        // infinities are excluded, and the ranges are inclusive, so 90 and -180 pass.
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) ||
            !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon) ||
            !double.IsFinite(lat) || !double.IsFinite(lon) || lat is < -90 or > 90 || lon is < -180 or > 180)
            return Blocked("Standort ungültig", ActionBlockReason.Invalid);
        // The map link and preview format the numbers invariantly, e.g. geo:52.52,13.405 previews
        // as 52.52, 13.405.
        var map = new Uri(string.Create(CultureInfo.InvariantCulture, $"https://www.google.com/maps/search/?api=1&query={lat},{lon}"));
        var preview = string.Create(CultureInfo.InvariantCulture, $"{lat}, {lon}");
        return new ActionPlan(ActionKind.Location, new LocationActionData(lat, lon, map), preview, ActionConfirmation.Required, ActionBlockReason.None);
    }

    private static ActionPlan ClassifyCalendar(string text)
    {
        var lines = Unfold(text);
        var events = 0;
        // inside marks an open VEVENT and ended records that one has closed; together they allow
        // exactly one event.
        var inside = false;
        var ended = false;
        string? summary = null, start = null, end = null;
        foreach (var line in lines)
        {
            if (line.Equals("BEGIN:VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                // A nested BEGIN:VEVENT, or a second event after the first has ended, is
                // Unsupported.
                if (inside || ended) return Blocked("Mehrere Termine", ActionBlockReason.Unsupported);
                events++; inside = true;
                continue;
            }
            if (line.Equals("END:VEVENT", StringComparison.OrdinalIgnoreCase))
            {
                if (!inside) return Blocked("Termin unvollständig", ActionBlockReason.Invalid);
                inside = false; ended = true;
                continue;
            }
            // Lines outside the event, such as VCALENDAR header lines, are ignored.
            if (!inside) continue;
            if (TryVcardValue(line, "SUMMARY", out var v)) { summary = v; continue; }
            if (TryVcardValue(line, "DTSTART", out v)) { start = v; continue; }
            if (TryVcardValue(line, "DTEND", out v)) { end = v; continue; }
            // Attachments, alarms and attendees make the whole entry Unsupported instead of being
            // dropped.
            if (line.StartsWith("ATTACH", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("BEGIN:VALARM", StringComparison.OrdinalIgnoreCase) ||
                line.StartsWith("ATTENDEE", StringComparison.OrdinalIgnoreCase))
                return Blocked("Termin nicht unterstützt", ActionBlockReason.Unsupported);
        }
        // events != 1 also catches a calendar with no event, and an event never closed by
        // END:VEVENT fails through ended.
        if (events != 1 || !ended || string.IsNullOrWhiteSpace(summary) || string.IsNullOrWhiteSpace(start)) return Blocked("Termin unvollständig", ActionBlockReason.Invalid);
        if (!TryCalendarStamp(start, out var allDay)) return Blocked("Termin unvollständig", ActionBlockReason.Invalid);
        // DTEND is optional, but if present it must use the same form as DTSTART and sort after
        // it. Ordinal comparison works because both stamps are fixed-width digit strings in the
        // same layout.
        if (end is not null && (!TryCalendarStamp(end, out var endAllDay) || allDay != endAllDay || string.CompareOrdinal(end, start) <= 0))
            return Blocked("Termin unvollständig", ActionBlockReason.Invalid);
        var data = new CalendarActionData(summary, start, end, allDay);
        // The preview shows the summary and the raw start stamp.
        return new ActionPlan(ActionKind.Calendar, data, summary + " (" + start + ")", ActionConfirmation.SaveDialog, ActionBlockReason.None);
    }

    /// <summary>
    /// Secret-looking text is blocked before anything else. Risky-looking text needs confirmation
    /// and gets a generic preview that hides the content. Only ordinary text is shown in full
    /// without confirmation.
    /// </summary>
    private static ActionPlan ClassifyText(string text)
    {
        if (LooksSensitive(text)) return Sensitive("Sensibler Inhalt");
        if (LooksWarning(text))
        {
            var preview = "Unbekanntes Format. Nur als Text kopieren?";
            return new ActionPlan(ActionKind.Text, new TextActionData(text, TextRisk.Warning), preview, ActionConfirmation.Required, ActionBlockReason.None);
        }
        return new ActionPlan(ActionKind.Text, new TextActionData(text, TextRisk.Plain), text, ActionConfirmation.None, ActionBlockReason.None);
    }

    /// <summary>
    /// Shared by LooksSensitive and HasSecretKey; the comparer is case-insensitive, so Token and TOKEN
    /// match as well.
    /// </summary>
    private static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "password", "passwd", "pwd", "pass", "token", "access_token", "api_key", "secret", "session", "auth"
    };

    private static bool LooksSensitive(string text)
    {
        // OTP setup links, PEM private-key markers and any embedded WIFI: payload count as
        // sensitive wherever they appear.
        if (text.StartsWith("otpauth:", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("otpauth-migration:", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("PRIVATE KEY-----", StringComparison.OrdinalIgnoreCase) ||
            text.Contains("WIFI:", StringComparison.OrdinalIgnoreCase))
            return true;
        // A key counts only at the start of the text or after whitespace or ? & # ; /, and only
        // when followed by = or :. So password=x and ?pass: y match, but compass=x does not.
        foreach (var key in SecretKeys)
            if (Regex.IsMatch(text, @"(?:^|[\s?&#;/])" + Regex.Escape(key) + @"\s*[=:]", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                return true;
        return false;
    }

    private static bool LooksWarning(string text)
    {
        // NUL, control or bidi characters alone are enough to warn.
        if (text.Contains('\0') || text.Any(IsControlOrBidi)) return true;
        if (text.StartsWith("file:", StringComparison.OrdinalIgnoreCase) || text.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith("\\\\", StringComparison.Ordinal) || text.Contains("://", StringComparison.Ordinal)) return true;
        // Catches drive paths such as C:\, Unix-style paths starting with /, and shell names
        // anywhere in the text.
        if (Regex.IsMatch(text, @"^[A-Za-z]:\\") || text.StartsWith('/') || text.Contains("cmd.exe", StringComparison.OrdinalIgnoreCase) || text.Contains("powershell", StringComparison.OrdinalIgnoreCase)) return true;
        // Any leading word followed by a colon looks like a scheme, so even Hinweis: text is
        // treated as a warning.
        return Regex.IsMatch(text, @"^[A-Za-z][A-Za-z0-9+.-]*:");
    }

    private static bool ContainsSecret(Uri uri) => HasSecretKey(uri.Query) || HasSecretKey(uri.Fragment);

    /// <summary>
    /// Splits a query or fragment on &amp;, decodes each key and looks it up in SecretKeys;
    /// ?a=1&amp;Token=2 returns true. Values are never inspected.
    /// </summary>
    private static bool HasSecretKey(string part)
    {
        if (string.IsNullOrEmpty(part)) return false;
        foreach (var pair in part.TrimStart('?', '#').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            if (SecretKeys.Contains(key)) return true;
        }
        return false;
    }

    /// <summary>
    /// Reads the authority straight from the raw text, up to the first /, ? or #. Returns null when
    /// there is no ://, when the authority holds user info or a backslash, or when an opening [ is
    /// never closed.
    /// </summary>
    private static string? ExtractHost(string text)
    {
        var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0) return null;
        var start = schemeEnd + 3;
        var end = start;
        while (end < text.Length && text[end] is not ('/' or '?' or '#')) end++;
        var authority = text[start..end];
        if (authority.Contains('\\') || authority.Contains('@')) return null;
        if (authority.StartsWith('['))
        {
            var close = authority.IndexOf(']');
            if (close < 0) return null;
            return authority[..(close + 1)];
        }
        // LastIndexOf strips only the final :port, e.g. example.org:8080 gives example.org; a
        // bracketed IPv6 host is returned earlier with its brackets.
        var colon = authority.LastIndexOf(':');
        return colon < 0 ? authority : authority[..colon];
    }

    private static bool ContainsDisallowedUriChars(string text)
    {
        if (text.Contains('\\')) return true;
        return text.Any(IsControlOrBidi);
    }

    /// <summary>
    /// Besides Unicode control characters, rejects the directional marks, embeddings, overrides and
    /// isolates that can reorder displayed text.
    /// </summary>
    private static bool IsControlOrBidi(char ch)
        => char.IsControl(ch) || ch is '\u200E' or '\u200F' or '\u202A' or '\u202B' or '\u202C' or '\u202D' or '\u202E' or '\u2066' or '\u2067' or '\u2068' or '\u2069';

    private static bool ContainsHeaderBreak(string value)
        => value.Contains('\r', StringComparison.Ordinal) || value.Contains('\n', StringComparison.Ordinal);

    /// <summary>
    /// Keeps a leading + and ASCII digits, drops spaces, parentheses, hyphens, dots and slashes,
    /// and fails on any other character. The result needs 3 to 15 digits, so +49 (30) 12-34 gives
    /// +49301234 and 12 fails.
    /// </summary>
    private static bool TryNormalizePhone(string raw, out string digits)
    {
        digits = "";
        raw = raw.Trim();
        var hadPlus = raw.StartsWith('+');
        // Only one leading + is allowed; a + anywhere else fails the character check.
        if (hadPlus) raw = raw[1..];
        var builder = new StringBuilder(hadPlus ? "+" : "");
        foreach (var ch in raw)
        {
            if (char.IsAsciiDigit(ch)) builder.Append(ch);
            else if (ch is not (' ' or '(' or ')' or '-' or '.' or '/')) return false;
        }
        var candidate = builder.ToString();
        var count = candidate.Count(char.IsAsciiDigit);
        if (count is < 3 or > 15) return false;
        digits = candidate;
        return true;
    }

    private static bool IsPrintableAsciiPassword(string? password)
    {
        if (password is null) return false;
        var length = password.Length;
        // Length counts UTF-16 chars, which equal bytes for the 0x20–0x7E range allowed here.
        return length is >= 8 and <= 63 && password.All(ch => ch >= 0x20 && ch <= 0x7E);
    }

    /// <summary>
    /// Only H:true (in any case) or H:1 marks a hidden network.
    /// </summary>
    private static bool ParseHidden(Dictionary<string, string> fields)
        => fields.TryGetValue("H", out var value) && (value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1");

    private static bool TryCalendarStamp(string value, out bool allDay)
    {
        // An 8-character value is a date-only stamp. Anything else must be a UTC date-time in the
        // yyyyMMddTHHmmssZ layout, so a time without the trailing Z fails.
        allDay = value.Length == 8;
        return DateTime.TryParseExact(value, allDay ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    private static List<string> Unfold(string text)
    {
        // Normalises CRLF to LF and drops empty lines. A line starting with a space or tab is
        // joined onto the previous line, minus that one character.
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        var unfolded = new List<string>();
        foreach (var line in lines)
        {
            if (line.Length == 0) continue;
            // A continuation line that comes before any real line is kept as a line of its own.
            if (unfolded.Count > 0 && (line[0] == '\t' || line[0] == ' '))
                unfolded[^1] += line[1..];
            else
                unfolded.Add(line.TrimEnd('\r'));
        }
        return unfolded;
    }

    /// <summary>
    /// Compares only the name before any ;parameters, so TEL;TYPE=CELL:123 matches TEL; the value
    /// is returned unescaped.
    /// </summary>
    private static bool TryVcardValue(string line, string name, out string value)
    {
        value = "";
        var colon = line.IndexOf(':');
        if (colon < 0) return false;
        var property = line[..colon].Split(';', 2)[0];
        if (!property.Equals(name, StringComparison.OrdinalIgnoreCase)) return false;
        value = UnescapeIcs(line[(colon + 1)..]);
        return true;
    }

    /// <summary>
    /// Splits on unescaped semicolons and resolves escapes: \n or \N becomes a newline, and any
    /// other escaped character stands for itself. So a\;b;c gives [a;b, c], and a trailing lone
    /// backslash is kept.
    /// </summary>
    private static string[] SplitStructured(string raw)
    {
        var parts = new List<string>();
        var cur = new StringBuilder();
        var escaped = false;
        foreach (var ch in raw)
        {
            if (escaped)
            {
                cur.Append(ch is 'N' or 'n' ? '\n' : ch);
                escaped = false;
            }
            else if (ch == '\\') escaped = true;
            else if (ch == ';') { parts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        if (escaped) cur.Append('\\');
        parts.Add(cur.ToString());
        return parts.ToArray();
    }

    /// <summary>
    /// Rejoining the parts with ; leaves only the unescaping, so a\,b;c becomes a,b;c.
    /// </summary>
    private static string UnescapeIcs(string value) => string.Join(';', SplitStructured(value));

    /// <summary>
    /// Turns N's family;given order into "given family" and skips empty parts; this split does not
    /// unescape.
    /// </summary>
    private static string FormatVcardName(string? n)
    {
        if (string.IsNullOrWhiteSpace(n)) return "";
        var parts = n.Split(';');
        var last = parts.ElementAtOrDefault(0) ?? "";
        var first = parts.ElementAtOrDefault(1) ?? "";
        return string.Join(' ', new[] { first, last }.Where(part => part.Length > 0)).Trim();
    }

    /// <summary>
    /// Names the missing optional fields, e.g. Jane Doe – ohne E-Mail, Adresse.
    /// </summary>
    private static string ContactPreview(ContactActionData data)
    {
        var missing = new List<string>();
        if (data.Phone is null) missing.Add("Telefon");
        if (data.Email is null) missing.Add("E-Mail");
        if (data.Organization is null) missing.Add("Organisation");
        if (data.Address is null) missing.Add("Adresse");
        var suffix = missing.Count == 0 ? "" : " – ohne " + string.Join(", ", missing);
        return data.FullName + suffix;
    }

    /// <summary>
    /// Blocked plans never need confirmation and carry no data.
    /// </summary>
    private static ActionPlan Blocked(string preview, ActionBlockReason reason)
        => new(ActionKind.Blocked, null, preview, ActionConfirmation.None, reason);

    /// <summary>
    /// Sensitive plans carry only the masked *** text, so the scanned secret is never copied into
    /// the plan.
    /// </summary>
    private static ActionPlan Sensitive(string preview)
        => new(ActionKind.Blocked, new TextActionData("***", TextRisk.Sensitive), preview, ActionConfirmation.None, ActionBlockReason.Sensitive);

    private static bool StartsWithInsensitive(string text, string prefix)
        => text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null or blank strings become null; all others are trimmed.
    /// </summary>
    private static string? EmptyToNull(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
