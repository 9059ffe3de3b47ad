using LorleVan.Shared.Models;

namespace LorleVan.Shared.Services;

/// <summary>
/// SaveAsync takes the ETag from an earlier read for a concurrency check. A stale ETag is expected
/// to fail the save rather than overwrite newer data.
/// </summary>
public interface IModelSourceMappingsApi
{
    Task<ModelSourceMappingCapabilities> GetCapabilitiesAsync(CancellationToken ct);
    Task<ModelSourceMappingSet> ReadAsync(ModelSourceMappingScope scope, CancellationToken ct);
    Task<ModelSourceMappingSet> SaveAsync(
        ModelSourceMappingScope scope,
        SaveModelSourceMappingsRequest request,
        string? expectedETag,
        CancellationToken ct);
}

public enum ModelSourceMappingOperationState
{
    Ready,
    Offline,
    Conflict,
    Unsupported,
    Failed
}
