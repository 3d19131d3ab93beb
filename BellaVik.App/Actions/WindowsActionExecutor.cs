/*
 * Dispatches an ActionPlan to the component that performs it, choosing by both the plan's Kind and
 * the runtime type of its Data, and returns the result as a task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BellaVik.Core;

namespace BellaVik.App.Actions;

public sealed class WindowsActionExecutor : IActionExecutor
{
    private ChromeLauncher chrome; private WifiConnector wifi; private ContactExporter contacts; private CalendarExporter calendar; private ProtocolLauncher protocols; private TextClipboard clipboard;
    public WindowsActionExecutor(ChromeLauncher chrome, WifiConnector wifi, ContactExporter contacts, CalendarExporter calendar, ProtocolLauncher protocols, TextClipboard clipboard) { this.chrome = chrome; this.wifi = wifi; this.contacts = contacts; this.calendar = calendar; this.protocols = protocols; this.clipboard = clipboard; }
    /// <summary>
    /// Only Wi-Fi runs on the thread pool, because WifiConnector blocks for up to 30 seconds; all
    /// other actions run synchronously and return a completed task. The token is checked once
    /// before dispatch. A Kind with mismatched Data, or text whose Risk is Sensitive, yields
    /// Blocked.
    /// </summary>
    public Task<ActionResult> ExecuteAsync(ActionPlan plan, CancellationToken token)
    { ArgumentNullException.ThrowIfNull(plan); token.ThrowIfCancellationRequested(); if (plan.Kind == ActionKind.Wifi && plan.Data is WifiActionData wireless) return Task.Run(() => wifi.Connect(wireless), token); return Task.FromResult(plan.Kind switch { ActionKind.Web when plan.Data is WebActionData web => chrome.Open(web.Uri), ActionKind.Contact when plan.Data is ContactActionData contact => contacts.Save(contact), ActionKind.Calendar when plan.Data is CalendarActionData calendarData => calendar.Save(calendarData), ActionKind.Mail when plan.Data is MailActionData mail => protocols.Open(mail.MailtoUri), ActionKind.Sms when plan.Data is SmsActionData sms => protocols.Open(sms.SmsUri), ActionKind.Phone when plan.Data is PhoneActionData phone => protocols.Open(phone.TelUri), ActionKind.Location when plan.Data is LocationActionData location => chrome.Open(location.MapsUri), ActionKind.Text when plan.Data is TextActionData text && text.Risk != TextRisk.Sensitive => clipboard.Copy(text.Text), _ => new ActionResult(ActionStatus.Blocked, ActionErrorCode.None) }); }
}
