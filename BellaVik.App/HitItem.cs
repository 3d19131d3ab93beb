/*
 * Wraps one committed hit for the hit list: its Id, the plan whose SafePreview the list shows, and
 * the action button's text for the plan's kind.
 */
using BellaVik.Core;

namespace BellaVik.App;

public sealed class HitItem(Hit hit, ActionPlan plan)
{
    public Guid Id { get; } = hit.Id;
    public ActionPlan Plan { get; } = plan;
    /// <summary>
    /// Contacts and calendar entries open a save dialog; Blocked gets no label, so the window shows
    /// "Keine Aktion möglich".
    /// </summary>
    public string ActionLabel => Plan.Kind switch
    {
        ActionKind.Web => "Adresse öffnen",
        ActionKind.Wifi => "WLAN verbinden",
        ActionKind.Contact => "Kontakt speichern",
        ActionKind.Calendar => "Termin speichern",
        ActionKind.Mail => "E-Mail vorbereiten",
        ActionKind.Sms => "SMS vorbereiten",
        ActionKind.Phone => "Telefon-App öffnen",
        ActionKind.Location => "Karte öffnen",
        ActionKind.Text => "Text kopieren",
        _ => ""
    };
}
