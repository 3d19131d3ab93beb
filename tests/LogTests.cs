/*
 * Checks TechnicalLog: the format of a line in technical.txt, how a write failure is reported,
 * rotation by size and refusal of undefined codes.
 */
using BellaVik.App.Diagnostics;

public class LogTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("bellavik-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void StartupLineIsWritten()
    {
        var log = new TechnicalLog(folder);

        Assert.Equal(LogWriteStatus.Written, log.Write(LogModule.App, LogState.Startup, LogOutcome.Started, TimeSpan.FromMilliseconds(1.9)));
        // An elapsed time of 1.9 ms is written as 1, so the value is cut off rather than rounded.
        // Each line ends in CRLF.
        Assert.Matches(@"^\S+ thread=\d+ module=App state=Startup outcome=Started error=None elapsedMs=1\r\n$", File.ReadAllText(Path.Combine(folder, "technical.txt")));
    }

    [Fact]
    public void UnwritableLogIsReportedOnceAsFirstFailure()
    {
        // A plain file named datei sits where the log folder's parent must be, so the folder
        // cannot be created.
        var blocker = Path.Combine(folder, "datei");
        File.WriteAllText(blocker, "");
        var log = new TechnicalLog(Path.Combine(blocker, "Logs"));

        // Only the first failure is reported as FailedFirstTime; later writes answer
        // FailedPreviously.
        Assert.Equal(LogWriteStatus.FailedFirstTime, log.Write(LogModule.App, LogState.Startup, LogOutcome.Started, TimeSpan.Zero));
        Assert.Equal(LogWriteStatus.FailedPreviously, log.Write(LogModule.App, LogState.Startup, LogOutcome.Started, TimeSpan.Zero));
    }

    [Fact]
    public void FullFilesRotateIntoTwoArchives()
    {
        // With a limit of 256 bytes, one line per LogState is enough to fill two archives. Every
        // file stays between 1 and 256 bytes.
        var log = new TechnicalLog(folder, 256);

        foreach (var state in Enum.GetValues<LogState>())
            log.Write(LogModule.Session, state, LogOutcome.Succeeded, TimeSpan.Zero);

        Assert.Equal(["technical.1.txt", "technical.2.txt", "technical.txt"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Contains("state=Completed", File.ReadAllText(Path.Combine(folder, "technical.txt")));
        Assert.Contains("state=Process", File.ReadAllText(Path.Combine(folder, "technical.2.txt")));
        Assert.All(Directory.GetFiles(folder), file => Assert.InRange(new FileInfo(file).Length, 1, 256));
    }

    [Fact]
    public void UndefinedCodesAreRefused()
    {
        // 99 is not a defined LogModule, so Write throws instead of writing a line.
        Assert.Throws<ArgumentOutOfRangeException>(() => new TechnicalLog(folder).Write((LogModule)99, LogState.Startup, LogOutcome.Started, TimeSpan.Zero));
    }
}
