/*
 * Checks ScanSession through the Harness: source generations, hit numbering per page, selection,
 * the automatic reservation of a single direct hit, and execution under confirmation, refusal and
 * cancellation.
 */
using BellaVik.Core;

public class SessionTests
{
    [Fact]
    public void PositionsRestartPerPageAndSeveralHitsWaitForAChoice()
    {
        var session = new Harness().Session;
        var generation = session.BeginSource();
        // Positions start again at 1 on each page. With three hits nothing is selected or
        // reserved, so the user must choose.
        var hits = session.CommitDetections(generation, [Page(1, "a"), Page(1, "b"), Page(2, "c")]);

        Assert.Equal([(1, 1), (1, 2), (2, 1)], hits.Select(hit => (hit.PageNumber, hit.Position)));
        Assert.Null(session.SelectedId);
        Assert.Null(session.ReservedDirectId);
        // Select returns the hit's plan and records it as SelectedId.
        var plan = session.Select(hits[1].Id)!;
        Assert.Equal((ActionKind.Text, "b"), (plan.Kind, plan.SafePreview));
        Assert.Equal(hits[1].Id, session.SelectedId);
    }

    [Fact]
    public async Task SinglePlainTextIsReservedAndCopiedAutomatically()
    {
        var harness = new Harness();
        var hit = harness.Commit((1, "Hallo Welt")).Single();

        Assert.Equal(hit.Id, harness.Session.ReservedDirectId);
        // The reserved hit runs automatically without asking (Asked stays 0), and its text lands
        // on the clipboard.
        Assert.Equal(new ActionResult(ActionStatus.Succeeded), await harness.Session.ExecuteAsync(hit.Id, true, CancellationToken.None));
        Assert.Equal(["Hallo Welt"], harness.Copied);
        Assert.Equal(0, harness.Asked);
        // An automatic start happens at most once per source.
        Assert.Equal(ActionStatus.Cancelled, (await harness.Session.ExecuteAsync(hit.Id, true, CancellationToken.None)).Status);
    }

    [Fact]
    public async Task DeclinedConfirmationEndsCancelledWithoutAction()
    {
        var harness = new Harness { Confirm = (_, _) => Task.FromResult(false) };

        // A declined confirmation ends Cancelled after one question, and the browser is never
        // started.
        Assert.Equal(ActionStatus.Cancelled, (await harness.RunAsync("https://example.org/")).Status);
        Assert.Equal(1, harness.Asked);
        Assert.Empty(harness.Started);
    }

    [Fact]
    public async Task BlockedHitRunManuallyAnswersBlocked()
    {
        var harness = new Harness();

        // A hit classified as Blocked answers Blocked even when started manually.
        Assert.Equal(ActionStatus.Blocked, (await harness.RunAsync("otpauth://totp/x?secret=ABC")).Status);
    }

    [Fact]
    public void CommitsFromAnOldGenerationAreIgnored()
    {
        var session = new Harness().Session;
        var old = session.BeginSource();
        // The second BeginSource makes the first generation stale, so its commit returns nothing
        // and stores nothing.
        session.BeginSource();

        Assert.Empty(session.CommitDetections(old, [Page(1, "a")]));
        Assert.Empty(session.Hits);
    }

    [Fact]
    public void OverLimitBatchThrowsAndTheSourceStaysOpen()
    {
        var session = new Harness().Session;
        var generation = session.BeginSource();

        // A batch of 129 hits or a text of 4097 characters throws and stores nothing. The same
        // generation still accepts a valid batch afterwards.
        Assert.Throws<InvalidOperationException>(() => session.CommitDetections(generation, Enumerable.Range(0, 129).Select(_ => Page(1, "a")).ToArray()));
        Assert.Throws<InvalidOperationException>(() => session.CommitDetections(generation, [Page(1, new string('a', 4097))]));
        Assert.Empty(session.Hits);
        Assert.Single(session.CommitDetections(generation, [Page(1, "a")]));
    }

    [Fact]
    public async Task CancelWhileConfirmationIsPendingEndsCancelled()
    {
        // The TaskCompletionSource holds the confirmation open, so Cancel arrives while
        // ExecuteAsync waits. A later true answer still ends Cancelled, with nothing launched.
        var answer = new TaskCompletionSource<bool>();
        var harness = new Harness { Confirm = (_, _) => answer.Task };
        var hit = harness.Commit((1, "tel:+49301234")).Single();

        var running = harness.Session.ExecuteAsync(hit.Id, false, CancellationToken.None);
        harness.Session.Cancel();
        answer.SetResult(true);

        Assert.Equal(ActionStatus.Cancelled, (await running).Status);
        Assert.Empty(harness.Launched);
    }

    [Fact]
    public async Task SecondManualStartWhileTheFirstAwaitsConfirmationIsRefused()
    {
        var answer = new TaskCompletionSource<bool>();
        var harness = new Harness { Confirm = (_, _) => answer.Task };
        var hit = harness.Commit((1, "tel:+49301234")).Single();

        // The second start is refused as Cancelled while the first waits, and the first still
        // succeeds with exactly one launch.
        var first = harness.Session.ExecuteAsync(hit.Id, false, CancellationToken.None);
        var second = harness.Session.ExecuteAsync(hit.Id, false, CancellationToken.None);
        answer.SetResult(true);

        Assert.Equal(ActionStatus.Cancelled, (await second).Status);
        Assert.Equal(ActionStatus.Succeeded, (await first).Status);
        Assert.Single(harness.Launched);
    }

    /// <summary>
    /// Every detection gets one point at the origin.
    /// </summary>
    private static PageDetection Page(int page, string text) => new(page, new Detection(text, [new ScanPoint(0, 0)]));
}
