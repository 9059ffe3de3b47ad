/*
 * Keeps a per-scope, file-based cache of model-source mappings: the last confirmed server mapping,
 * a local draft, a conflict flag and a capability flag. A scope of organization, project and
 * federation decides the cache file through a hashed key, and Read rejects files whose stored
 * scope or confirmed mapping belongs elsewhere. Every change goes through Update, which reads the
 * entry, applies an edit and writes the file back by replacement, all under one process-wide lock.
 * Drafts carry the revision they were based on, and the conflict flag records when that base
 * differs from the confirmed revision.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LorleVan.Shared.Models;
using Newtonsoft.Json;

namespace LorleVan.Shared.Services;

public sealed class ModelSourceMappingScope
{
    public string OrganizationId { get; }
    public string ProjectId { get; }
    public string FederationIdentity { get; }

    /// <summary>
    /// All three values are trimmed and must be non-blank, or an ArgumentException is thrown; this
    /// also applies when Json.NET rebuilds a scope from a cache file.
    /// </summary>
    [JsonConstructor]
    public ModelSourceMappingScope(string organizationId, string projectId, string federationIdentity)
    {
        OrganizationId = Required(organizationId, nameof(organizationId));
        ProjectId = Required(projectId, nameof(projectId));
        FederationIdentity = Required(federationIdentity, nameof(federationIdentity));
    }

    private static string Required(string value, string name) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException("A confirmed organization, project and federation scope is required.", name)
            : value.Trim();

    /// <summary>
    /// Compares ordinally after trimming the mapping's values, so case differences make a mismatch.
    /// </summary>
    public bool Matches(ModelSourceMappingSet mapping) =>
        mapping is not null &&
        Same(OrganizationId, mapping.OrganizationId) &&
        Same(ProjectId, mapping.ProjectId) &&
        Same(FederationIdentity, mapping.FederationIdentity);

    /// <summary>
    /// Each part is prefixed with its length so different splits cannot collide: ("ab","c",…) gives
    /// "2:ab1:c…" while ("a","bc",…) gives "1:a2:bc…". The SHA-256 hash becomes 64 lowercase hex
    /// characters, used as the file name so the ids themselves never enter the path.
    /// </summary>
    internal string CacheKey()
    {
        var value = OrganizationId.Length + ":" + OrganizationId +
                    ProjectId.Length + ":" + ProjectId +
                    FederationIdentity.Length + ":" + FederationIdentity;
        using var digest = SHA256.Create();
        return BitConverter.ToString(digest.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant();
    }

    private static bool Same(string left, string? right) => string.Equals(left, right?.Trim(), StringComparison.Ordinal);
}

public sealed class ModelSourceMappingCacheEntry
{
    public ModelSourceMappingScope? Scope { get; set; }
    public ModelSourceMappingSet? Confirmed { get; set; }
    public SaveModelSourceMappingsRequest? Draft { get; set; }
    public bool HasConflict { get; set; }
    public bool CapabilityAcknowledged { get; set; }
}

public sealed class ModelSourceMappingCache
{
    /// <summary>
    /// Static, so one lock is shared by every cache instance in the process, whatever its root
    /// directory.
    /// </summary>
    private static readonly object Gate = new();
    private readonly string _root;
    public ModelSourceMappingCache(string? rootDirectory = null) =>
        _root = rootDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IxlaZo", "ModelSourceMappings");

    /// <summary>
    /// Returns a fresh entry holding only the scope when no file exists. A stored entry with no
    /// scope, a different scope key, or a confirmed mapping from another scope throws
    /// InvalidDataException. The lock is re-entrant, so Update can call this while already holding
    /// it.
    /// </summary>
    public ModelSourceMappingCacheEntry Read(ModelSourceMappingScope scope)
    {
        if (scope is null) throw new ArgumentNullException(nameof(scope));
        lock (Gate)
        {
            var path = PathFor(scope);
            if (!File.Exists(path)) return new ModelSourceMappingCacheEntry { Scope = scope };
            var entry = JsonConvert.DeserializeObject<ModelSourceMappingCacheEntry>(File.ReadAllText(path));
            if (entry?.Scope is null || entry.Scope.CacheKey() != scope.CacheKey() ||
                entry.Confirmed is not null && !scope.Matches(entry.Confirmed))
                throw new InvalidDataException("The mapping cache does not match the requested project/federation.");
            return entry;
        }
    }

    /// <summary>
    /// The draft is stored as a clone. When a draft already exists its ExpectedRevision is kept, so
    /// repeated saves stay based on the first revision, and the conflict flag never clears here.
    /// For example, confirmed revision 4 and an earlier draft expecting 3 keep 3 and set the
    /// conflict.
    /// </summary>
    public void SaveDraft(ModelSourceMappingScope scope, SaveModelSourceMappingsRequest draft)
    {
        if (draft is null) throw new ArgumentNullException(nameof(draft));
        Update(scope, entry =>
        {
            var clone = Clone(draft);
            if (entry.Draft is not null) clone.ExpectedRevision = entry.Draft.ExpectedRevision;
            entry.Draft = clone;
            entry.HasConflict = entry.HasConflict || clone.ExpectedRevision != (entry.Confirmed?.Revision ?? 0);
        });
    }

    /// <summary>
    /// Validation runs before the lock is taken, so an invalid mapping leaves the file untouched. A
    /// confirmed save drops the draft and clears the conflict.
    /// </summary>
    public void Confirm(ModelSourceMappingScope scope, ModelSourceMappingSet mapping)
    {
        ValidateScope(scope, mapping);
        Update(scope, entry =>
        {
            entry.Confirmed = Clone(mapping);
            entry.Draft = null;
            entry.HasConflict = false;
            entry.CapabilityAcknowledged = true;
        });
    }

    /// <summary>
    /// A null mapping records that the server has none: Confirmed becomes null and counts as
    /// revision 0. Unlike SaveDraft, the conflict flag is recomputed rather than kept, and the
    /// draft is left in place; a draft expecting 2 against remote revision 3 becomes a conflict.
    /// </summary>
    public void ObserveRemote(ModelSourceMappingScope scope, ModelSourceMappingSet? mapping)
    {
        if (mapping is not null) ValidateScope(scope, mapping);
        Update(scope, entry =>
        {
            entry.Confirmed = Clone(mapping);
            entry.CapabilityAcknowledged = true;
            entry.HasConflict = entry.Draft is not null && entry.Draft.ExpectedRevision != (mapping?.Revision ?? 0);
        });
    }

    public void InvalidateCapability(ModelSourceMappingScope scope) => Update(scope, entry => entry.CapabilityAcknowledged = false);
    public void MarkConflict(ModelSourceMappingScope scope) => Update(scope, entry => entry.HasConflict = true);
    public void DiscardDraft(ModelSourceMappingScope scope) => Update(scope, entry => { entry.Draft = null; entry.HasConflict = false; });

    /// <summary>
    /// Moves an existing draft's base to the current confirmed revision (0 when none) and clears
    /// the conflict; without a draft nothing changes, although the entry is still written back.
    /// </summary>
    public void RebaseDraft(ModelSourceMappingScope scope)
    {
        Update(scope, entry =>
        {
            if (entry.Draft is null) return;
            entry.Draft.ExpectedRevision = entry.Confirmed?.Revision ?? 0;
            entry.HasConflict = false;
        });
    }

    /// <summary>
    /// Deep copy by Json.NET round trip, so only what Json.NET serializes is carried over; null
    /// gives the default value.
    /// </summary>
    public static T Clone<T>(T value)
    {
        if (value is null) return default!;
        var json = JsonConvert.SerializeObject(value);
        return JsonConvert.DeserializeObject<T>(json)!;
    }

    private static void ValidateScope(ModelSourceMappingScope scope, ModelSourceMappingSet mapping)
    {
        if (!scope.Matches(mapping))
            throw new InvalidOperationException("The server mapping belongs to a different organization, project or federation.");
        // Only schema version 1, a revision of at least 1 and a non-blank id are accepted.
        if (mapping.SchemaVersion != 1 || mapping.Revision < 1 || string.IsNullOrWhiteSpace(mapping.Id))
            throw new InvalidOperationException("The server mapping schema or revision is unsupported.");
    }

    private string PathFor(ModelSourceMappingScope scope) => Path.Combine(_root, scope.CacheKey() + ".json");

    /// <summary>
    /// If Read throws, the edit and the write are skipped. The entry is written to a uniquely named
    /// temp file and then replaces or becomes the destination, so the cache file is never left
    /// half-written. The finally block only finds the temp file when the write or swap failed, and
    /// deletes it.
    /// </summary>
    private void Update(ModelSourceMappingScope scope, Action<ModelSourceMappingCacheEntry> edit)
    {
        lock (Gate)
        {
            var entry = Read(scope);
            edit(entry);
            Directory.CreateDirectory(_root);
            var destination = PathFor(scope);
            var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonConvert.SerializeObject(entry, Formatting.Indented));
                if (File.Exists(destination)) File.Replace(temp, destination, null);
                else File.Move(temp, destination);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
