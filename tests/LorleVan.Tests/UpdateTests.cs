/*
 * Tests cover the startup update check and prompting. StartupUpdateCoordinator is wired with three
 * delegates: a scheduler given a delay and a callback, a subscriber, and a check. The log records
 * the order in which it calls them. UpdatePromptCoordinator shows each severity at most once.
 * UpdateFeed parses a feed item and compares it with the running version, and UpdateFeedPolicy
 * picks the feed address.
 */
using LorleVan.Shared.Services;

namespace LorleVan.Tests;

/// <summary>The startup update check: the feed, whether to prompt, and how often.</summary>
public class UpdateTests
{
    /// <summary>
    /// The leading byte-order mark and the padded version check that parsing is lenient.
    /// </summary>
    private const string Feed = "\uFEFF<item><version> 1.4 </version><url>https://example.test/LorleVan-1.4.msi</url><mandatory minVersion=\"1.2\">true</mandatory></item>";

    [Fact]
    public void A_newer_feed_is_checked_once_after_startup_and_prompted_once_per_severity()
    {
        var log = new List<string>();
        UpdatePromptCoordinator? prompts = null;
        var shown = new List<UpdatePrompt>();
        var startup = new StartupUpdateCoordinator(
            (delay, check) => { log.Add("after " + delay.TotalSeconds + " s"); check(); },
            () => { log.Add("subscribe"); prompts = new UpdatePromptCoordinator(show => show(), shown.Add); },
            () => { log.Add("check"); prompts!.TryPresent(UpdateFeed.Evaluate(UpdateFeed.Parse(Feed), new Version(1, 3, 9))); });

        startup.Start();
        // The second Start adds nothing to the log, so the check runs once.
        startup.Start();

        // The check waits 10 s, and the prompts subscription is made before the check runs.
        Assert.Equal(new[] { "after 10 s", "subscribe", "check" }, log);
        var prompt = Assert.Single(shown);
        // 1.3.9 is at or above minVersion 1.2, so the prompt is Optional even though the item is
        // marked mandatory.
        Assert.Equal((UpdatePromptSeverity.Optional, "1.4", "https://example.test/LorleVan-1.4.msi"), (prompt.Severity, prompt.Version, prompt.DownloadUrl));
        // Another optional prompt is not shown again; a required one still is.
        Assert.False(prompts!.TryPresent(prompt));
        // 1.1 is below minVersion 1.2, so the prompt is Required and is still shown.
        Assert.True(prompts.TryPresent(UpdateFeed.Evaluate(UpdateFeed.Parse(Feed), new Version(1, 1))));
        // A second optional prompt is refused even for another version; the once rule is per
        // severity.
        Assert.False(prompts.TryPresent(new UpdatePrompt(UpdatePromptSeverity.Optional, "2.0", null)));
        Assert.Equal(UpdatePromptSeverity.Required, shown[1].Severity);
    }

    [Fact]
    public void The_feed_is_read_leniently_and_its_address_only_overridden_outside_production()
    {
        // The running version equals the feed's 1.4, so no prompt is produced.
        Assert.Null(UpdateFeed.Evaluate(UpdateFeed.Parse(Feed), new Version(1, 4, 0, 0)));
        Assert.Null(UpdateFeed.Parse("<item><version>soon</version></item>"));
        // A version that is not a number, or XML that does not parse, gives null.
        Assert.Null(UpdateFeed.Parse("<item>"));
        var loose = UpdateFeed.Parse("<item><version>2.0</version><url>file:///c:/setup.msi</url><mandatory minVersion=\"x\"/></item>")!;
        // A non-http address and an invalid minVersion are both dropped to null, and the item
        // still parses.
        Assert.Equal((null, null), (loose.DownloadUrl, loose.MinimumVersion));
        Assert.Equal(UpdatePromptSeverity.Optional, UpdateFeed.Evaluate(loose, new Version(1, 0))!.Severity);

        // In production the override is ignored.
        Assert.Equal(UpdateFeedPolicy.ProductionFeedUrl, UpdateFeedPolicy.Resolve(true, "http://localhost:5200/feed.xml"));
        Assert.Equal("http://localhost:5200/feed.xml", UpdateFeedPolicy.Resolve(false, " http://localhost:5200/feed.xml "));
        // Outside production a trimmed http override is used, and any other scheme falls back to
        // the production address.
        Assert.Equal(UpdateFeedPolicy.ProductionFeedUrl, UpdateFeedPolicy.Resolve(false, "ftp://localhost/feed.xml"));
    }
}
