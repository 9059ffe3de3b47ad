/*
 * Checks model source mappings and builds stable document ids for them. SHA-256 hashes of the
 * trimmed scope values give deterministic ids. ValidateDefinition checks the shape of the source
 * assignments. ValidateEvidence runs those checks again, then resolves each element in the
 * operation scope against its source's assignment and merges repeated diagnostics through
 * Aggregate. FindUnconfirmedRebindings compares proposed assignments with existing ones and flags
 * any whose physical file changed without confirmation. The class holds no state, and callers may
 * run these checks in any order.
 */
using System.Security.Cryptography;
using System.Text;
using LorleVan.Shared.Models;

namespace LorleVan.Shared.Helpers;

public static class ModelSourceMappingSemantics
{
    /// <summary>
    /// Machine-readable diagnostic codes stored in the Code field of each definition-level
    /// diagnostic that this class creates.
    /// </summary>
    public const string MalformedDefinition = "malformed_definition";
    public const string SourceIdRequired = "source_id_required";
    public const string MalformedEvidence = "malformed_evidence";
    public const string IncompleteScope = "incomplete_scope";
    public const string SourceNotMapped = "source_not_mapped";
    public const string DuplicateSourceId = "duplicate_source_id";
    public const string AmbiguousPhysicalSource = "ambiguous_physical_source";
    public const string DuplicateLevelOverride = "duplicate_level_override";
    public const string SourceFileNameRequired = "source_file_name_required";
    public const string SchemaVersionUnsupported = "schema_version_unsupported";
    public const string SourceRebindingRequired = "source_rebinding_required";

    public static string CreateDocumentId(string organizationId, string projectId, string federationIdentity)
    {
        // Each part becomes "<trimmed length>:<trimmed value>", so part boundaries cannot shift.
        // For example, ("ab","c","") gives "2:ab1:c0:", while ("a","bc","") gives "1:a2:bc0:". A
        // null part and a blank part both become "0:".
        var raw = string.Concat(new[] { organizationId, projectId, federationIdentity }
            .Select(x => $"{x?.Trim().Length ?? 0}:{x?.Trim()}"));
        using var sha = SHA256.Create();
        // The result is the fixed prefix followed by the 64-character lowercase hex form of the
        // 32-byte hash.
        return "model-source-mapping-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").ToLowerInvariant();
    }

    public static string CreateProjectlessDocumentId(string organizationId, string ownerUserId, string federationIdentity)
    {
        // The "projectless-owner" literal is hashed as a first part, so ids for owner-scoped
        // mappings cannot equal project-scoped ids built from the same values.
        var raw = string.Concat(new[] { "projectless-owner", organizationId, ownerUserId, federationIdentity }
            .Select(x => $"{x?.Trim().Length ?? 0}:{x?.Trim()}"));
        using var sha = SHA256.Create();
        return "model-source-mapping-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").ToLowerInvariant();
    }

    public static string CreateDocumentId(string projectId, string federationIdentity)
    {
        // This form is case-insensitive and joins parts with a newline instead of length prefixes.
        // A null part concatenates as an empty string, so ("P1","Fed") and ("p1"," fed ") give the
        // same id.
        var raw = projectId?.Trim().ToLowerInvariant() + "\n" + federationIdentity?.Trim().ToLowerInvariant();
        using var sha = SHA256.Create();
        return "model-source-mapping-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Changes the given assignments in place. Only null, empty or whitespace ids get a fresh GUID
    /// string, and existing ids are kept as they are. The collection is only enumerated, never
    /// added to.
    /// </summary>
    public static void AllocateMissingSourceIds(ICollection<ModelSourceAssignment> sources)
    {
        foreach (var source in sources.Where(x => x != null))
        {
            if (string.IsNullOrWhiteSpace(source.SourceId)) source.SourceId = Guid.NewGuid().ToString();
        }
    }

    /// <summary>
    /// Gathers every problem instead of stopping at the first one, so one call reports all
    /// definition errors. Schema version 1 is the only version accepted.
    /// </summary>
    public static List<ModelSourceMappingDiagnostic> ValidateDefinition(int schemaVersion, IReadOnlyCollection<ModelSourceAssignment> sources)
    {
        var diagnostics = new List<ModelSourceMappingDiagnostic>();
        if (schemaVersion != 1) diagnostics.Add(DefinitionError(SchemaVersionUnsupported, $"Schema version {schemaVersion} is not supported."));
        if (sources == null || sources.Any(x => x == null)) diagnostics.Add(DefinitionError(MalformedDefinition, "Sources must be an array containing non-null assignments."));
        var assignments = sources?.Where(x => x != null).ToList() ?? new List<ModelSourceAssignment>();
        // Ids are compared trimmed and case-insensitively, so "A" and " a " form one group and
        // produce one diagnostic with count 2. Blank ids are left to the per-source
        // SourceIdRequired check.
        foreach (var duplicate in assignments.Where(x => !string.IsNullOrWhiteSpace(x.SourceId)).GroupBy(x => x.SourceId.Trim(), StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1))
            diagnostics.Add(DefinitionError(DuplicateSourceId, "Source id '" + duplicate.Key + "' is used more than once.", duplicate.Key, duplicate.Count()));
        foreach (var source in assignments)
        {
            if (string.IsNullOrWhiteSpace(source.SourceId)) diagnostics.Add(DefinitionError(SourceIdRequired, "Each source requires a stable identity."));
            if (source.LevelOverrides == null || source.LevelOverrides.Any(x => x == null)) diagnostics.Add(DefinitionError(MalformedDefinition, "Level overrides must be an array containing non-null overrides.", source.SourceId));
            if (string.IsNullOrWhiteSpace(source.SourceFileName)) diagnostics.Add(DefinitionError(SourceFileNameRequired, "Each source requires its physical file name.", source.SourceId));
            // Top-level label and discipline bindings are always validated, so a missing one is
            // reported as binding_required.
            ValidateBinding(source.SourceLabelBinding, ModelAssignmentField.SourceLabel, source.SourceId, null, diagnostics);
            ValidateBinding(source.DisciplineBinding, ModelAssignmentField.Discipline, source.SourceId, null, diagnostics);
            // Level identities are grouped trimmed and case-insensitively within one source only.
            // The same level may appear under different sources.
            foreach (var duplicate in (source.LevelOverrides ?? new List<ModelSourceLevelOverride>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.LevelIdentity)).GroupBy(x => x.LevelIdentity.Trim(), StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1))
                diagnostics.Add(DefinitionError(DuplicateLevelOverride, "Level '" + duplicate.Key + "' has more than one override.", source.SourceId, duplicate.Count(), duplicate.Key));
            foreach (var level in (source.LevelOverrides ?? new List<ModelSourceLevelOverride>()).Where(x => x != null))
            {
                if (string.IsNullOrWhiteSpace(level.LevelIdentity)) diagnostics.Add(DefinitionError(DuplicateLevelOverride, "A level override requires a stable level identity.", source.SourceId));
                else
                {
                    // Level bindings are optional, so only those that are present are validated,
                    // tagged with the level identity.
                    if (level.SourceLabelBinding != null) ValidateBinding(level.SourceLabelBinding, ModelAssignmentField.SourceLabel, source.SourceId, level.LevelIdentity, diagnostics);
                    if (level.DisciplineBinding != null) ValidateBinding(level.DisciplineBinding, ModelAssignmentField.Discipline, source.SourceId, level.LevelIdentity, diagnostics);
                }
            }
        }
        // A file-name group is ambiguous when fewer distinct normalized paths exist than members,
        // meaning at least two members share a path. For example, two "M.ifc" sources with paths
        // "a\b" and "a/b", or with both paths null, normalize to one value, and 1 < 2 triggers the
        // diagnostic.
        foreach (var file in assignments.Where(x => !string.IsNullOrWhiteSpace(x.SourceFileName)).GroupBy(x => x.SourceFileName.Trim(), StringComparer.OrdinalIgnoreCase)
                     .Where(x => x.Count() > 1 && x.Select(y => NormalizePath(y.RelativePath)).Distinct(StringComparer.OrdinalIgnoreCase).Count() < x.Count()))
            diagnostics.Add(DefinitionError(AmbiguousPhysicalSource, "More than one source named '" + file.Key + "' has the same or missing relative path.", null, file.Count()));
        return diagnostics;
    }

    /// <summary>
    /// Valid is true only when the scope is complete and no diagnostic has error severity.
    /// mappingId and mappingRevision are only passed through to the resolver.
    /// </summary>
    public static ModelSourceMappingValidationResult ValidateEvidence(IReadOnlyCollection<ModelSourceAssignment> sources, IReadOnlyCollection<ModelSourceMappingValidationElement> elements, bool scopeComplete, string mappingId = null, long mappingRevision = 0)
    {
        // Runs the definition checks against schema version 1, so evidence validation never
        // reports SchemaVersionUnsupported.
        var diagnostics = ValidateDefinition(1, sources);
        if (!scopeComplete) diagnostics.Add(DefinitionError(IncompleteScope, "Validation requires every element in the operation scope; a preview sample is not sufficient."));
        // When source ids repeat, the first assignment wins the lookup. The duplicate has already
        // been reported as DuplicateSourceId by ValidateDefinition.
        var assignments = sources?.Where(x => x != null && !string.IsNullOrWhiteSpace(x.SourceId)).GroupBy(x => x.SourceId.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, ModelSourceAssignment>(StringComparer.OrdinalIgnoreCase);
        if (elements == null) diagnostics.Add(DefinitionError(MalformedEvidence, "Complete-scope element evidence is required."));
        foreach (var element in elements ?? Array.Empty<ModelSourceMappingValidationElement>())
        {
            // A malformed element is reported and skipped, so it is never looked up or resolved.
            if (element == null || string.IsNullOrWhiteSpace(element.ElementId) || element.Properties == null || element.Properties.Any(x => x == null || !ModelSourceAssignmentResolver.ValidProperty(x.Property))) diagnostics.Add(DefinitionError(MalformedEvidence, "Evidence requires an element identity and a non-null property array with valid property references.", element?.SourceId));
            else if (!assignments.TryGetValue(element.SourceId?.Trim() ?? string.Empty, out var source)) diagnostics.Add(DefinitionError(SourceNotMapped, "The element's source has no reviewed mapping.", element.SourceId, 1, null, element.ElementId));
            else
            {
                var result = ModelSourceAssignmentResolver.Resolve(source, element.LevelIdentity, element.Properties, mappingId, mappingRevision);
                foreach (var diagnostic in result.Diagnostics)
                {
                    // Each resolver diagnostic is tagged with the element id, so Aggregate can
                    // merge repeats across elements and keep a few examples.
                    if (!string.IsNullOrWhiteSpace(element.ElementId)) diagnostic.Examples.Add(element.ElementId.Trim());
                    diagnostics.Add(diagnostic);
                }
            }
        }
        diagnostics = Aggregate(diagnostics);
        // EvaluatedElementCount counts every supplied element, including null or malformed ones.
        return new ModelSourceMappingValidationResult { ScopeComplete = scopeComplete, EvaluatedElementCount = elements?.Count ?? 0, Diagnostics = diagnostics, Valid = scopeComplete && diagnostics.All(x => x.Severity != ModelMappingDiagnosticSeverity.Error) };
    }

    /// <summary>
    /// Only sources that already exist and have not been confirmed are checked. New ids, blank ids
    /// and confirmed ids are skipped. Confirmation matches ids case-insensitively.
    /// </summary>
    public static List<ModelSourceMappingDiagnostic> FindUnconfirmedRebindings(IReadOnlyCollection<ModelSourceAssignment> existing, IReadOnlyCollection<ModelSourceAssignment> proposed, IReadOnlyCollection<string> confirmedSourceIds)
    {
        var confirmed = new HashSet<string>(confirmedSourceIds ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        // When existing ids repeat, the first assignment is the baseline for comparison.
        var oldById = (existing ?? Array.Empty<ModelSourceAssignment>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.SourceId))
            .GroupBy(x => x.SourceId.Trim(), StringComparer.OrdinalIgnoreCase).Select(x => x.First()).ToDictionary(x => x.SourceId.Trim(), StringComparer.OrdinalIgnoreCase);
        var diagnostics = new List<ModelSourceMappingDiagnostic>();
        foreach (var source in (proposed ?? Array.Empty<ModelSourceAssignment>()).Where(x => x != null))
        {
            var key = source.SourceId?.Trim();
            if (string.IsNullOrEmpty(key) || confirmed.Contains(key) || !oldById.TryGetValue(key, out var old)) continue;
            // File names and paths are compared case-insensitively, with paths normalized first.
            // The fingerprint comparison is ordinal and case-sensitive, so a change only in
            // fingerprint letter case still needs confirmation.
            var renamed = !string.Equals(old.SourceFileName?.Trim(), source.SourceFileName?.Trim(), StringComparison.OrdinalIgnoreCase);
            var moved = !string.Equals(NormalizePath(old.RelativePath), NormalizePath(source.RelativePath), StringComparison.OrdinalIgnoreCase);
            var fingerprintChanged = !string.Equals(old.Fingerprint?.Trim(), source.Fingerprint?.Trim(), StringComparison.Ordinal);
            if (renamed || moved || fingerprintChanged) diagnostics.Add(DefinitionError(SourceRebindingRequired, "Source '" + key + "' changed its physical name or path and requires explicit rebinding confirmation.", key));
        }
        return diagnostics;
    }

    /// <summary>
    /// The checks form an else-if chain, so at most one diagnostic per binding is added: the first
    /// failing rule wins. Enum.IsDefined catches integer values cast to the mode enum that have no
    /// named member.
    /// </summary>
    private static void ValidateBinding(ModelLabelBinding binding, ModelAssignmentField field, string sourceId, string levelIdentity, ICollection<ModelSourceMappingDiagnostic> diagnostics)
    {
        if (binding == null || binding.Mode == ModelLabelBindingMode.Unspecified) diagnostics.Add(FieldError("binding_required", field, "Choose a binding mode.", sourceId, levelIdentity));
        else if (!Enum.IsDefined(typeof(ModelLabelBindingMode), binding.Mode)) diagnostics.Add(FieldError("invalid_binding_mode", field, "The binding mode is not supported.", sourceId, levelIdentity));
        else if (binding.Mode == ModelLabelBindingMode.TypedValue && string.IsNullOrWhiteSpace(binding.Value)) diagnostics.Add(FieldError("typed_value_required", field, "Typed bindings require a non-blank value.", sourceId, levelIdentity));
        else if (binding.Mode == ModelLabelBindingMode.ModelProperty && !ModelSourceAssignmentResolver.ValidProperty(binding.Property)) diagnostics.Add(FieldError("property_required", field, "Property bindings require a property reference.", sourceId, levelIdentity));
    }

    /// <summary>
    /// Diagnostics that share code, severity, field, source, level and message merge into one.
    /// AffectedCount adds each member's count, treating values below 1 as 1. Examples keep at most
    /// five distinct non-blank ids, in the order first seen. For example, two SourceNotMapped
    /// entries for source "s" with examples "e1" and "e2" become one entry with count 2 and
    /// examples [e1, e2].
    /// </summary>
    private static List<ModelSourceMappingDiagnostic> Aggregate(IEnumerable<ModelSourceMappingDiagnostic> diagnostics)
        => diagnostics.GroupBy(x => new { x.Code, x.Severity, x.Field, x.SourceId, x.LevelIdentity, x.Message })
            .Select(x => new ModelSourceMappingDiagnostic { Code = x.Key.Code, Severity = x.Key.Severity, Field = x.Key.Field, SourceId = x.Key.SourceId, LevelIdentity = x.Key.LevelIdentity, Message = x.Key.Message, AffectedCount = x.Sum(y => Math.Max(1, y.AffectedCount)), Examples = x.SelectMany(y => y.Examples ?? new()).Where(y => !string.IsNullOrWhiteSpace(y)).Distinct(StringComparer.Ordinal).Take(5).ToList() })
            .OrderBy(x => x.SourceId, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Field).ThenBy(x => x.Code, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Blank source and level ids are stored as null, so Aggregate's grouping and sorting treat
    /// them as one value.
    /// </summary>
    private static ModelSourceMappingDiagnostic DefinitionError(string code, string message, string sourceId = null, int affectedCount = 1, string levelIdentity = null, string example = null)
        => new() { Code = code, Field = ModelAssignmentField.Definition, SourceId = string.IsNullOrWhiteSpace(sourceId) ? null : sourceId.Trim(), LevelIdentity = string.IsNullOrWhiteSpace(levelIdentity) ? null : levelIdentity.Trim(), AffectedCount = affectedCount, Examples = string.IsNullOrWhiteSpace(example) ? new() : new() { example.Trim() }, Message = message };

    /// <summary>
    /// Field-level diagnostics always carry a count of 1 and set no examples of their own.
    /// Aggregate treats missing examples as an empty list.
    /// </summary>
    private static ModelSourceMappingDiagnostic FieldError(string code, ModelAssignmentField field, string message, string sourceId, string levelIdentity)
        => new() { Code = code, Field = field, SourceId = string.IsNullOrWhiteSpace(sourceId) ? null : sourceId.Trim(), LevelIdentity = string.IsNullOrWhiteSpace(levelIdentity) ? null : levelIdentity.Trim(), AffectedCount = 1, Message = message };
    /// <summary>
    /// Only trims and converts backslashes to forward slashes. Null becomes an empty string, so a
    /// missing path equals a blank one.
    /// </summary>
    private static string NormalizePath(string path) => (path ?? string.Empty).Trim().Replace('\\', '/');
}
