/*
 * Builds the rows, headline, impact text and counts shown for matrix readiness from readiness
 * rules, the materialized clash tests and search sets, the bound model sources and the publish
 * destinations. Build makes one row per readiness rule, then one per search-set repair item that
 * is not a removal, then one "Setup" row for each readiness issue not already explained by those
 * rows. The summary texts are derived after the rows, and Counts reads the finished rows. Filter
 * is then applied by the caller to the built Rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorleVan.Shared.Models;
using LorleVan.Shared.RunPublish;
namespace LorleVan.Shared.Services;

public sealed class MatrixReadinessPresentation
{
    public string Headline { get; private set; } = "";
    public string Impact { get; private set; } = "";
    public string Counts { get; private set; } = "";
    public List<MatrixReadinessRow> Rows { get; } = new();
    /// <summary>
    /// Filter 0 keeps only rows that need attention, and filter 1 keeps included rows plus "Setup"
    /// rows; any other value applies neither test. The trimmed query is matched case-insensitively
    /// as a substring of the row's kind, name, models, status, results and details joined with
    /// spaces, and an empty query matches every row.
    /// </summary>
    public IEnumerable<MatrixReadinessRow> Filter(int filter, string query)
    {
        var q = (query ?? "").Trim();
        return Rows.Where(r => (filter != 0 || r.NeedsAttention) && (filter != 1 || r.Included || r.Kind=="Setup") &&
            (q.Length==0 || string.Join(" ", r.Kind,r.Name,r.Models,r.Status,r.Results,r.Details).Contains(q, StringComparison.OrdinalIgnoreCase)));
    }
    public static MatrixReadinessPresentation Build(CoordinationReadinessResult readiness, CoordinationProfileBinding binding,
        CoordinationMaterializationPackage package, IEnumerable<RunPublishDestination>? destinations)
    {
        // Disabled destinations are ignored throughout. "unbound" holds the enabled destinations
        // that do not publish unbound, which are the ones the setup decision applies to.
        var dests = (destinations ?? Enumerable.Empty<RunPublishDestination>()).Where(d=>d.Enabled).ToList();
        var unbound = dests.Where(d=>!d.PublishUnbound).ToList();
        var p = new MatrixReadinessPresentation();
        // This is a pure presentation adapter over the exact objects the existing
        // readiness and materializer used. It deliberately has no filesystem, network
        // or model dependency, so the visible decision and setup contents stay aligned.
        var rules = readiness?.Rules ?? Array.Empty<CoordinationRuleReadiness>();
        var tests = package?.ClashTests ?? new List<CoordinationClashTestDefinition>();
        var sets = package?.SearchSets ?? new List<CoordinationSearchSetDefinition>();
        var sources = binding?.Sources ?? new List<CoordinationModelSourceDescriptor>();
        // Search-set keys referenced as side A or B by any clash test whose rule is included;
        // search-set rows use this set to show whether they are part of the run.
        var included = new HashSet<string>(tests.Where(d=>rules.Any(r=>r.RuleId==d.RuleId&&r.Included)).SelectMany(d=>new[]{d.SetAKey,d.SetBKey}));
        // Turns search-set keys into a "; " list of model names: the source ids of all groups in
        // the matching sets, blanks dropped, duplicates removed, each shown by its source's
        // display name or by the raw id when no source matches. For example, a set with groups
        // from sources s1 and s2, named Arch and MEP, gives "Arch; MEP".
        string Models(IEnumerable<string> keys) => string.Join("; ", sets.Where(s=>keys.Contains(s.Key)).SelectMany(s=>s.Groups).Select(g=>g.SourceId)
            .Where(id=>!string.IsNullOrWhiteSpace(id)).Distinct().Select(id=>sources.FirstOrDefault(s=>s.SourceId==id)?.DisplayName ?? id));
        foreach (var rule in rules)
        {
            var d = tests.FirstOrDefault(t=>t.RuleId==rule.RuleId);
            // Only these four states count as needing repair; Ready, Inactive, Skipped,
            // AbsentModelClass and any other state do not.
            var repair = rule.State is CoordinationRuleReadinessState.Missing or CoordinationRuleReadinessState.Modified
                or CoordinationRuleReadinessState.OutOfDate or CoordinationRuleReadinessState.Conflict;
            var row = new MatrixReadinessRow { Kind="Clash test", Name=rule.Name ?? rule.RuleId, Models=d==null?"":Models(new[]{d.SetAKey,d.SetBKey}),
                Included=rule.Included, NeedsRepair=repair, NeedsRun=rule.State==CoordinationRuleReadinessState.Ready&&!rule.ResultsCurrent,
                Status=rule.State switch { CoordinationRuleReadinessState.AbsentModelClass=>"Class absent", CoordinationRuleReadinessState.OutOfDate=>"Setup update needed",
                    CoordinationRuleReadinessState.Missing=>"Missing managed test", CoordinationRuleReadinessState.Ready=>"Matches setup", _=>rule.State.ToString() },
                Results = rule.State==CoordinationRuleReadinessState.Ready?(rule.ResultsCurrent?"Current":"Needs a run"):"—",
                Details = string.Join("; ", rule.Reasons) };
            // Strips " · <display name>" from the row name for every named source, but only when
            // the test resolved to models. Longer names go first so that with sources "Arch" and
            // "Arch Model" the name "Walls · Arch Model" becomes "Walls" rather than "Walls
            // Model".
            foreach (var m in sources.Where(s=>!string.IsNullOrWhiteSpace(row.Models)&&!string.IsNullOrWhiteSpace(s.DisplayName)).OrderByDescending(s=>s.DisplayName.Length))
                row.Name = row.Name?.Replace(" · "+m.DisplayName,"");
            // NeedsRun needs the Ready state, so this prefix and the two below cannot apply to the
            // same row.
            if (row.NeedsRun) row.Details = "Run and Publish can rerun this test when included. " + row.Details;
            if (rule.State==CoordinationRuleReadinessState.Missing) row.Details = "Review setup changes to resolve this required managed test. A similar manually created test may already exist. " + row.Details;
            if (rule.State==CoordinationRuleReadinessState.Inactive||rule.State==CoordinationRuleReadinessState.AbsentModelClass||rule.State==CoordinationRuleReadinessState.Skipped)
                row.Details = "Informational; this rule is not active in the generated setup. " + row.Details;
            p.Rows.Add(row);
        }
        var packageItems = readiness?.RepairPlan?.Items ?? new List<CoordinationReconcileItem>();
        foreach (var item in packageItems.Where(a=>a.Kind==CoordinationManagedArtifactKind.SearchSet&&a.Action!=CoordinationReconcileAction.Remove))
        {
            // Repair-plan keys may carry a "set:" prefix that the clash-test set keys lack, so
            // "set:walls" becomes "walls" before looking up models and inclusion.
            var key = item.Key?.StartsWith("set:",StringComparison.Ordinal)==true?item.Key.Substring(4):item.Key;
            p.Rows.Add(new MatrixReadinessRow{ Kind="Search set", Name=item.DisplayName??key, Models=Models(new[]{key}), Included=included.Contains(key!),
                Status=item.Action==CoordinationReconcileAction.Create?"Missing search set":item.Action==CoordinationReconcileAction.Unchanged?"Matches setup":item.Action==CoordinationReconcileAction.Update?"Setup update needed":"Conflict",
                Results="—", NeedsRepair=item.Action!=CoordinationReconcileAction.Unchanged, Details=item.Reason });
        }
        // Issue prefixes already represented by a row, such as "Walls vs Ducts: ". Search-set
        // items of every action, removals included, count here, so an issue about a removed set
        // gets no extra row.
        var covered = rules.Where(r=>r.Name!=null).Select(r=>r.Name + ": ")
            .Concat(packageItems.Where(a=>a.Kind==CoordinationManagedArtifactKind.SearchSet).Select(a=>(a.DisplayName??a.Key) + ": ")).ToList();
        foreach (var issue in readiness?.Issues ?? Array.Empty<string>())
            if (!covered.Any(p=>issue.StartsWith(p,StringComparison.Ordinal))) p.Rows.Add(new MatrixReadinessRow{ Kind="Setup", Name="Federation setup", Status="Needs attention", NeedsRepair=true, Results="—", Details=issue });
        // The checks run in order: no binding, then every enabled destination publishing unbound
        // (with at least one enabled), then whether the setup can be used.
        p.Headline = binding == null ? "No coordination setup connected" : dests.Count>0 && unbound.Count==0 ? "This batch skips the federation setup"
            : readiness?.CanUseSetup==true ? "Ready to use the coordination setup" : "Setup needs attention";
        // Same order as the headline, with an extra case for no enabled destinations. The blocking
        // message names only the destinations that do not publish unbound.
        p.Impact = binding == null ? "Select tests directly, or open Coordination Setup to connect a matrix."
            : dests.Count==0 ? "No cloud destinations are enabled. Local test execution remains available."
            : unbound.Count==0 ? "Selected tests can still run and publish. Context-model upload choices are unchanged."
            : readiness?.CanUseSetup!=true ? "Setup blocks: " + string.Join(", ", unbound.Select(d=>d.Name??"Unnamed clashset")) + ". Review setup changes, or explicitly skip applying the setup for those destinations."
            : "Matrix checks passed for " + unbound.Count + " destination(s). Other batch checks still apply.";
        // The modified / conflicting count covers clash-test and search-set rows that need repair,
        // excluding any status starting with "Missing" and excluding Setup rows. The "tests match"
        // and "tests included" counts come from the rules, not the rows.
        p.Counts = rules.Count(r=>r.State==CoordinationRuleReadinessState.Ready) + " tests match · " + p.Rows.Count(r=>r.Status=="Missing managed test") +
            " missing tests · " + p.Rows.Count(r=>r.Status=="Missing search set") + " missing search sets · " + p.Rows.Count(r=>r.NeedsRepair&&!r.Status.StartsWith("Missing")&&r.Kind!="Setup") +
            " modified / conflicting · " + p.Rows.Count(r=>r.NeedsRun) + " need a run · " + rules.Count(r=>r.Included) + " tests included";
        return p;
    }
}
