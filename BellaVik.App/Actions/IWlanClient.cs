/*
 * These are the abstractions WifiConnector drives: a client opens disposable sessions, and a
 * session's Register returns a wait that reports one connection outcome or a timeout.
 */
using System;

namespace BellaVik.App.Actions;

public enum WlanWaitResult { Success, Failed, Timeout, Ignored }
public interface IWlanClient { bool SupportsSae { get; } IWlanSession Open(); }
public interface IWlanSession : IDisposable
{
    Guid? PrimaryAdapter();
    bool AdapterSupportsSae(Guid adapter);
    BellaVik.Core.ActionErrorCode SetProfile(Guid adapter, string xml);
    bool Connect(Guid adapter, string profile);
    IWlanWait Register(Guid adapter, string ssid);
}
public interface IWlanWait : IDisposable { WlanWaitResult Wait(TimeSpan timeout); }
