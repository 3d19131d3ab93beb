/*
 * Declares the fixed value sets shared by the tool: how decoded content is classified and rated,
 * why an action is blocked, what confirmation it needs, and how actions and scans end.
 */
namespace BellaVik.Core;

public enum ActionBlockReason { None, Invalid, Sensitive, Unsupported }
public enum ActionConfirmation { None, Required, SaveDialog }
public enum ActionErrorCode { None, HandlerUnavailable, AccessDenied, Conflict, Timeout, TransferFailed }
public enum ActionKind { Web, Wifi, Contact, Mail, Sms, Phone, Location, Calendar, Text, Blocked }
public enum ActionStatus { Succeeded, Cancelled, Failed, Blocked, Unknown }
public enum ScanStatus { Found, Empty, Cancelled, Failed }
public enum TextRisk { Plain, Warning, Sensitive }
public enum WifiSecurity { Open, Wpa2Personal, Wpa3Sae }
