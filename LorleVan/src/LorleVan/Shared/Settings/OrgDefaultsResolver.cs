namespace LorleVan.Shared.Settings;

public enum ExecutionMode { Server, Local }
/// <summary>
/// Unknown is first, so a default value is never read as a paid tier.
/// </summary>
public enum SubscriptionTier { Unknown, TitleUpdatesOnly, FullLorleVan, Trial }
