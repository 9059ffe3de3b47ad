/*
 * Tests cover three parts of live session review: which clashes get marked reviewed, how a capture
 * is published into a session, and the activity timeline. SessionReviewCapture keeps an active
 * session id, an auto-mark flag and the set of clash ids already marked. The first two tests drive
 * it through SessionStarted, ShouldMark, ObserveActiveClash and SessionCleared in that order. The
 * timeline test builds one list with CoordinationSessionActivityPresenter.Build and then filters
 * it twice through Window. Every time is an offset from T0, so dwell thresholds and ordering can
 * be checked to the second.
 */
using IxlaZo.Shared.Assistant;
using IxlaZo.Shared.Models;
using IxlaZo.Shared.Services;

namespace LorleVan.Tests;

/// <summary>Reviewing a live coordination session: what gets marked reviewed, where captures land, and the activity timeline.</summary>
public class SessionReviewTests
{
    /// <summary>
    /// Fixed UTC base instant; tests use offsets from it so dwell and ordering checks stay exact.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 5, 4, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void A_clash_is_marked_reviewed_once_when_opened_or_dwelt_on()
    {
        var capture = new SessionReviewCapture();
        capture.SessionStarted("s-1", autoMark: true);

        // The first request marks G-1. The lower-case id then counts as the same clash, so ids are
        // matched without regard to case.
        Assert.True(capture.ShouldMark("G-1"));
        Assert.False(capture.ShouldMark("g-1"));
        // Dwell needs at least 4 s on the same clash: 0 s and 3.9 s give null, and exactly 4 s
        // returns the id. After that the clash is marked, so 9 s gives null again.
        Assert.Null(capture.ObserveActiveClash("g-2", T0));
        Assert.Null(capture.ObserveActiveClash("g-2", T0.AddSeconds(3.9)));
        Assert.Equal("g-2", capture.ObserveActiveClash("g-2", T0.AddSeconds(4)));
        Assert.Null(capture.ObserveActiveClash("g-2", T0.AddSeconds(9)));
        // An opened clash isn't marked again after a dwell on it.
        capture.ObserveActiveClash("g-1", T0);
        // g-1 was already marked as G-1 above. A 5 s dwell, past the 4 s threshold, still yields
        // null, so dwelling and opening share one marked set.
        Assert.Null(capture.ObserveActiveClash("g-1", T0.AddSeconds(5)));
    }

    [Fact]
    public void Marking_follows_the_session_and_its_auto_mark_setting()
    {
        var capture = new SessionReviewCapture();
        // Without a started session nothing is marked.
        Assert.False(capture.ShouldMark("g-1"));
        capture.SessionStarted("s-1", autoMark: false);
        Assert.False(capture.ShouldMark("g-1"));
        // With auto-mark off, neither opening nor dwelling marks anything.
        Assert.Null(capture.ObserveActiveClash("g-1", T0.AddSeconds(10)));

        // Starting the same session again with auto-mark on enables marking. g-1 was never marked
        // while auto-mark was off, so it is marked now.
        capture.SessionStarted("s-1", autoMark: true);
        Assert.True(capture.ShouldMark("g-1"));
        // Leaving the clash restarts its dwell.
        capture.ObserveActiveClash("g-2", T0);
        capture.ObserveActiveClash(null, T0.AddSeconds(2));
        // The dwell restarts at 5 s, not at 0 s. Without the restart, 5 − 0 = 5 s would pass the 4
        // s threshold and return g-2.
        Assert.Null(capture.ObserveActiveClash("g-2", T0.AddSeconds(5)));

        capture.SessionCleared();
        // Clearing drops the session id, and ShouldMark then refuses like it does before any
        // session.
        Assert.Null(capture.ActiveSessionId);
        Assert.False(capture.ShouldMark("g-3"));
        // The same session again keeps what it marked; a new one starts afresh.
        capture.SessionStarted("s-1", autoMark: true);
        // g-1 was marked earlier in s-1, so the marked set outlived SessionCleared for that same
        // id.
        Assert.False(capture.ShouldMark("g-1"));
        capture.SessionStarted("s-2", autoMark: true);
        Assert.True(capture.ShouldMark("g-1"));
    }

    [Fact]
    public void A_capture_joins_the_live_session_as_a_screenshot_or_markup()
    {
        // A null session id means the capture is not attached, whatever the other arguments are.
        Assert.False(SessionCapturePublisher.Decide(null, true, "c-1", "x").Attach);
        // With the second argument true, the capture is Markup. It keeps the clash id for its note
        // and trims the note text to "pipe too low".
        var markup = SessionCapturePublisher.Decide("s-1", true, "c-1", "  pipe too low ");
        Assert.Equal((true, "Markup", "c-1", "pipe too low"), (markup.Attach, markup.Kind, markup.NoteClashId, markup.NoteText));
        var screenshot = SessionCapturePublisher.Decide("s-1", false, "", null);
        // With the second argument false it is a Screenshot. The empty clash id becomes null, and
        // the null note falls back to the fixed text.
        Assert.Equal(("Screenshot", null, "Captured a marked-up view."), (screenshot.Kind, screenshot.NoteClashId, screenshot.NoteText));
    }

    [Fact]
    public void The_activity_timeline_orders_what_happened_in_a_session()
    {
        // One record holds one of each activity kind. The review and the note share T0+5 min, and
        // the decision and the action item share T0+9 min, so the tie order can be checked.
        var session = new CoordinationSessionDto
        {
            StartedAt = T0, StartedByName = "Ana", StartedSource = "Web",
            EndedAt = T0.AddMinutes(30), EndedByName = "Ana", EndedSource = "Web",
            ReviewedClashes = new() { new() { ReviewedAt = T0.AddMinutes(5), ReviewedByName = "Bo", Source = "Navisworks", ClashNumber = 7 } },
            ClashNotes = new() { new() { Id = "n1", CreatedAt = T0.AddMinutes(5), AuthorName = "Bo", Source = "Navisworks", ClashNumber = 7, Text = "Move it" } },
            AnnotationActivities = new()
            {
                new() { Id = "a1", Action = "Added", Title = "Cloud", PerformedAt = T0.AddMinutes(6), Source = "Web" },
                new() { Id = "a2", Action = "Moved", PerformedAt = T0.AddMinutes(7), Source = "Web" },
            },
            ClashChanges = new() { new() { Id = "ch1", ChangedAt = T0.AddMinutes(8), ChangedByName = "Cy", Source = "Web", Field = "status", FromLabel = "New", ToLabel = "Active" } },
            Decisions = new() { new() { Id = "d1", CreatedAt = T0.AddMinutes(9), AuthorName = "Ana", Source = "Guest", Text = "Reroute" } },
            ActionItems = new() { new() { Id = "ai1", CreatedAt = T0.AddMinutes(9), AuthorName = "Ana", Source = "Guest", Text = "Redraw", Owner = "Bo" } },
        };

        var entries = CoordinationSessionActivityPresenter.Build(session);

        // At one moment a review comes before its note, and a decision before an action item.
        Assert.Equal(new[] { "Started", "Review", "Note", "Annotation", "Change", "Decision", "ActionItem", "Ended" }, entries.Select(e => e.Kind));
        // The two annotation activities, at 6 and 7 min, yield a single Annotation entry; Single
        // would throw if there were two. That entry has IsFormerMember set.
        Assert.True(entries.Single(e => e.Kind == "Annotation").IsFormerMember);
        // Index 4 is the Change entry in the order above. Its FromLabel and ToLabel come out as
        // FromValue and ToValue.
        Assert.Equal(("status", "New", "Active"), (entries[4].Field, entries[4].FromValue, entries[4].ToValue));

        var lifecycle = CoordinationSessionActivityPresenter.Window(entries, kind: "Lifecycle");
        Assert.Equal(new[] { "Started", "Ended" }, lifecycle.Entries.Select(e => e.Kind));
        // Filtering by kind leaves only Started and Ended, both Web. ObservedSources still lists
        // all three distinct sources of the whole list, in order of first appearance.
        Assert.Equal(new[] { "Web", "Navisworks", "Guest" }, lifecycle.ObservedSources);
        var latest = CoordinationSessionActivityPresenter.Window(entries, source: "Web", visibleLimit: 2);
        // The Web entries are Started, Annotation, Change and Ended, so 4 match. A limit of 2
        // shows the latest two, and HasEarlier reports the two hidden ones.
        Assert.Equal((4, true), (latest.TotalMatching, latest.HasEarlier));
        Assert.Equal(new[] { "Change", "Ended" }, latest.Entries.Select(e => e.Kind));
    }
}
