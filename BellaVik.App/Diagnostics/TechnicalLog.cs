/*
 * Appends one invariant-formatted line per event, built only from enum codes, a thread id and
 * elapsed milliseconds, to technical.txt in one directory. Writers in any process that use the
 * same directory are serialized by a global named mutex derived from that path. The file rotates
 * into technical.1.txt and technical.2.txt once the byte limit would be exceeded, so at most three
 * files exist. I/O and mutex failures are returned as status values, reported as FailedFirstTime
 * once and FailedPreviously afterwards.
 */
using System.Security.Cryptography;
using System.Text;

namespace BellaVik.App.Diagnostics;

public sealed class TechnicalLog
{
    private const int FileLimit = 1024 * 1024;
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly string directory;
    private readonly string mutexName;
    private readonly int maxFileBytes;
    /// <summary>
    /// Set to 1 by the first failed write and never reset.
    /// </summary>
    private int writeFailureReported;

    public TechnicalLog(string directory, int maxFileBytes = FileLimit)
    {
        // The per-file limit must lie between 256 bytes and 1 MiB.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFileBytes, 256);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxFileBytes, FileLimit);
        this.directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        this.maxFileBytes = maxFileBytes;
        // Scope to the resolved directory; one stable byte spelling avoids locale-dependent casing.
        byte[] digest = SHA256.HashData(Utf8.GetBytes(this.directory.ToUpperInvariant()));
        mutexName = "Global\\RentaFen-BellaVikLog-" + Convert.ToHexString(digest);
    }

    public static TechnicalLog CreateDefault()
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RentaFen", "BELMEZA QR Code Scan", "Logs");
        return new TechnicalLog(root, FileLimit);
    }

    public LogWriteStatus Write(LogModule module, LogState state, LogOutcome outcome, TimeSpan elapsed,
        LogErrorCode error = LogErrorCode.None)
    {
        ValidateCode(module, nameof(module));
        ValidateCode(state, nameof(state));
        ValidateCode(outcome, nameof(outcome));
        ValidateCode(error, nameof(error));
        ArgumentOutOfRangeException.ThrowIfLessThan(elapsed, TimeSpan.Zero);
        // Integer division truncates: 1.9 ms is logged as 1.
        long elapsedMs = elapsed.Ticks / TimeSpan.TicksPerMillisecond;
        int threadId = Environment.CurrentManagedThreadId;
        string line = FormattableString.Invariant($"{DateTimeOffset.UtcNow:O} thread={threadId} module={module} state={state} outcome={outcome} error={error} elapsedMs={elapsedMs}\r\n");
        try
        {
            using Mutex gate = new(false, mutexName);
            // Waits at most 250 ms; a busy lock counts as a failed write instead of blocking the
            // caller.
            if (!TryEnter(gate))
            {
                return ReportWriteFailure();
            }
            try { Append(line); } finally { gate.ReleaseMutex(); }
            return LogWriteStatus.Written;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            return ReportWriteFailure();
        }
    }

    private static bool TryEnter(Mutex mutex)
    {
        // An abandoned mutex still grants ownership, so a process that ended while holding it does
        // not block later logging.
        try { return mutex.WaitOne(TimeSpan.FromMilliseconds(250)); }
        catch (AbandonedMutexException) { return true; }
    }

    private void Append(string line)
    {
        // Compare bytes before this write; UTF-8 line content is bounded and never raw scanned text.
        Directory.CreateDirectory(directory);
        string active = Path.Combine(directory, "technical.txt");
        long current = File.Exists(active) ? new FileInfo(active).Length : 0;
        // Example: with a 256-byte limit, a 200-byte file and an 80-byte line, 280 > 256, so the
        // file rotates and the line starts a fresh technical.txt.
        if (current + Utf8.GetByteCount(line) > maxFileBytes)
        {
            string archive = Path.Combine(directory, "technical.1.txt");
            if (File.Exists(archive))
            {
                // The oldest archive is overwritten, keeping two archived generations.
                File.Move(archive, Path.Combine(directory, "technical.2.txt"), true);
            }
            File.Move(active, archive);
        }
        File.AppendAllText(active, line, Utf8);
    }

    private LogWriteStatus ReportWriteFailure()
    {
        // Exchange returns the previous value, so only one caller, even across threads, sees 0 and
        // gets FailedFirstTime.
        return Interlocked.Exchange(ref writeFailureReported, 1) == 0
            ? LogWriteStatus.FailedFirstTime
            : LogWriteStatus.FailedPreviously;
    }

    private static void ValidateCode<T>(T code, string parameter) where T : struct, Enum
    {
        if (!Enum.IsDefined(code))
        {
            throw new ArgumentOutOfRangeException(parameter);
        }
    }
}
