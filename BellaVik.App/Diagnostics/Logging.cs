/*
 * These enumerations classify diagnostic log entries by module, processing state, outcome and
 * error code, plus the status a log write reports.
 */
namespace BellaVik.App.Diagnostics;

public enum LogModule { App, Decoder, Camera, Image, Pdf, Session, Action }
public enum LogState { Startup, Shutdown, Enumerate, Acquire, Process, Release, Confirm, Transfer, Completed }
public enum LogOutcome { Started, Succeeded, Empty, Cancelled, Failed, Blocked }
public enum LogErrorCode { None, Denied, Unavailable, InvalidInput, LimitExceeded, ReadFailed, Timeout, Unexpected }
public enum LogWriteStatus { Written, FailedFirstTime, FailedPreviously }
