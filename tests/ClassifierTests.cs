/*
 * Checks QrClassifier.Classify, which turns decoded text into an ActionPlan with a kind, a
 * confirmation rule, a block reason and a SafePreview, and also checks WifiFields.TryParse. The
 * theory table holds one case per payload kind. The facts probe the guards that mark a plan
 * Invalid, Unsupported or Sensitive.
 */
using BellaVik.Core;

public class ClassifierTests
{
    /// <summary>
    /// Previews never show secrets. The web case drops the path and query and adds a mask marker,
    /// the WIFI case leaves out the password, and the mail case shows the subject but not the body.
    /// Contacts list the fields they lack.
    /// </summary>
    [Theory]
    [InlineData("https://example.org/path?x=1", ActionKind.Web, ActionConfirmation.Required, ActionBlockReason.None, "https://example.org/… [maskiert]")]
    [InlineData("WIFI:S:Home;T:WPA;P:secret123;H:true;;", ActionKind.Wifi, ActionConfirmation.Required, ActionBlockReason.None, "WLAN Home (WPA2-Personal, versteckt)")]
    [InlineData("BEGIN:VCARD\r\nVERSION:3.0\r\nN:Doe;Jane;;;\r\nTEL:+49 30 1234\r\nEND:VCARD", ActionKind.Contact, ActionConfirmation.SaveDialog, ActionBlockReason.None, "Jane Doe – ohne E-Mail, Organisation, Adresse")]
    [InlineData("MECARD:N:Jane Doe;EMAIL:jane@example.org;;", ActionKind.Contact, ActionConfirmation.SaveDialog, ActionBlockReason.None, "Jane Doe – ohne Telefon, Organisation, Adresse")]
    [InlineData("BEGIN:VEVENT\nSUMMARY:Treffen\nDTSTART:20270101T100000Z\nEND:VEVENT", ActionKind.Calendar, ActionConfirmation.SaveDialog, ActionBlockReason.None, "Treffen (20270101T100000Z)")]
    [InlineData("mailto:jane@example.org?subject=Hallo&body=Geheim", ActionKind.Mail, ActionConfirmation.Required, ActionBlockReason.None, "jane@example.org – Hallo")]
    [InlineData("jane@example.org", ActionKind.Mail, ActionConfirmation.Required, ActionBlockReason.None, "jane@example.org")]
    [InlineData("sms:+4930123?body=Hi", ActionKind.Sms, ActionConfirmation.Required, ActionBlockReason.None, "+4930123 – Hi")]
    [InlineData("SMSTO:+49 (30) 12:Hi:du", ActionKind.Sms, ActionConfirmation.Required, ActionBlockReason.None, "+493012 – Hi:du")]
    [InlineData("tel:+49301234", ActionKind.Phone, ActionConfirmation.Required, ActionBlockReason.None, "+49301234")]
    [InlineData("geo:52.52,13.405", ActionKind.Location, ActionConfirmation.Required, ActionBlockReason.None, "52.52, 13.405")]
    [InlineData("Hallo Welt", ActionKind.Text, ActionConfirmation.None, ActionBlockReason.None, "Hallo Welt")]
    [InlineData("Hinweis: mehr", ActionKind.Text, ActionConfirmation.Required, ActionBlockReason.None, "Unbekanntes Format. Nur als Text kopieren?")]
    [InlineData("login password=hunter2", ActionKind.Blocked, ActionConfirmation.None, ActionBlockReason.Sensitive, "Sensibler Inhalt")]
    public void ClassifiesEachPayloadKind(string text, ActionKind kind, ActionConfirmation confirmation, ActionBlockReason reason, string preview)
    {
        var plan = QrClassifier.Classify(text);

        // All four values are compared as one tuple, so a failing case reports all of them
        // together.
        Assert.Equal((kind, confirmation, reason, preview), (plan.Kind, plan.Confirmation, plan.BlockReason, plan.SafePreview));
    }

    [Fact]
    public void WebGuardsRefuseUserInfoAndBackslashAndFlagSecretKeys()
    {
        // Both user info before the host and a backslash before an @ make the address Invalid.
        Assert.Equal(ActionBlockReason.Invalid, QrClassifier.Classify("https://user@example.org/").BlockReason);
        Assert.Equal(ActionBlockReason.Invalid, QrClassifier.Classify("https://example.org\\@evil.test/").BlockReason);
        // The key Token is flagged despite its capital letter. The key compass is not flagged,
        // though it contains the letters of pass.
        Assert.True(Assert.IsType<WebActionData>(QrClassifier.Classify("https://example.org/?a=1&Token=2").Data).SecretsMasked);
        Assert.False(Assert.IsType<WebActionData>(QrClassifier.Classify("https://example.org/?compass=2").Data).SecretsMasked);
    }

    [Fact]
    public void WifiGuardsHideBadPasswordsAndRefuseWep()
    {
        // An open network that still carries a password is Sensitive, and its data text is
        // replaced by asterisks.
        var open = QrClassifier.Classify("WIFI:S:Cafe;T:nopass;P:geheim;;");
        // A 64-character WPA password is refused as Sensitive, while WEP becomes Blocked as
        // Unsupported.
        var tooLong = QrClassifier.Classify("WIFI:S:Cafe;T:WPA;P:" + new string('x', 64) + ";;");
        var wep = QrClassifier.Classify("WIFI:S:Cafe;T:WEP;P:12345;;");

        Assert.Equal(ActionBlockReason.Sensitive, open.BlockReason);
        Assert.Equal("***", Assert.IsType<TextActionData>(open.Data).Text);
        Assert.Equal(ActionBlockReason.Sensitive, tooLong.BlockReason);
        Assert.Equal((ActionKind.Blocked, ActionBlockReason.Unsupported), (wep.Kind, wep.BlockReason));
    }

    [Fact]
    public void MailWithEncodedHeaderBreakIsInvalid()
    {
        // A CR LF encoded in the subject could add another header line, so the plan is Invalid.
        Assert.Equal(ActionBlockReason.Invalid, QrClassifier.Classify("mailto:jane@example.org?subject=Hi%0D%0ABcc:x@example.org").BlockReason);
    }

    [Fact]
    public void ContactAndCalendarStructureGuards()
    {
        // The ADR line has eight components, which makes the contact Invalid with its own preview
        // text.
        var address = QrClassifier.Classify("BEGIN:VCARD\nFN:Jane\nADR:1;2;3;4;5;6;7;8\nEND:VCARD");
        // A calendar holding two VEVENT blocks is Unsupported rather than taking one of them.
        var twoEvents = QrClassifier.Classify("BEGIN:VCALENDAR\nBEGIN:VEVENT\nSUMMARY:A\nDTSTART:20270101\nEND:VEVENT\n" +
            "BEGIN:VEVENT\nSUMMARY:B\nDTSTART:20270102\nEND:VEVENT\nEND:VCALENDAR");

        Assert.Equal((ActionBlockReason.Invalid, "Kontaktadresse ungültig"), (address.BlockReason, address.SafePreview));
        Assert.Equal(ActionBlockReason.Unsupported, twoEvents.BlockReason);
    }

    [Fact]
    public void PhoneNumbersAreNormalisedAndNeedThreeDigits()
    {
        // Spaces, parentheses and hyphens are removed, while a number of only two digits is
        // Invalid.
        Assert.Equal("+49301234", Assert.IsType<PhoneActionData>(QrClassifier.Classify("tel:+49 (30) 12-34").Data).Number);
        Assert.Equal(ActionBlockReason.Invalid, QrClassifier.Classify("tel:12").BlockReason);
    }

    [Fact]
    public void WifiFieldsKeepEscapedSeparatorsAndFlagRepeatedKeys()
    {
        // The escaped semicolon stays inside the SSID, and keys are looked up without regard to
        // case (t finds T).
        Assert.True(WifiFields.TryParse("WIFI:S:Home\\;Net;T:WPA;;", out var fields, out var duplicate));
        Assert.Equal(("Home;Net", "WPA", false), (fields["S"], fields["t"], duplicate));

        // S and s count as the same key, the first value is kept and duplicate reports true.
        Assert.True(WifiFields.TryParse("WIFI:S:a;s:b;;", out fields, out duplicate));
        Assert.Equal(("a", true), (fields["S"], duplicate));
    }
}
