/*
 * Holds per-area access flags with optional refusal messages and checks a publish plan against
 * them. It returns the first refusal message that applies, or null when the plan is allowed.
 */
using System;

namespace LorleVan.Shared.RunPublish
{
    /// <summary>
    /// Defines the access available to a RunPublish caller.
    /// </summary>
    public sealed class RunPublishCapabilities
    {
        public bool LocalOperations { get; set; }
        public bool Publishing { get; set; }
        public bool CloudCatalogue { get; set; }
        public bool MatrixAutomation { get; set; }
        public string LocalReason { get; set; }
        public string PublishReason { get; set; }
        public string CloudCatalogueReason { get; set; }
        public string MatrixReason { get; set; }

        public string Validate(RunPublishPlan plan)
        {
            if (plan == null)
                throw new ArgumentNullException(nameof(plan));
            // Local steps are checked before publishing, so a plan needing both reports only the
            // local reason. A LocalTestIds list that is null or empty counts as no local step.
            if ((plan.ApplyGrouping || plan.GenerateTitles || plan.ForceRerunAll || (plan.LocalTestIds?.Count > 0)) && !LocalOperations)
                return LocalReason ?? "Clash Naming access is required for the selected local steps.";
            // Only non-null, enabled destinations need publishing access, and a null Destinations
            // list counts as none.
            if ((plan.Destinations?.Exists(d => d != null && d.Enabled) ?? false) && !Publishing)
                return PublishReason ?? "Clash Management access and an online session are required to publish.";
            return null;
        }
    }
}
