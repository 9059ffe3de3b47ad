namespace LorleVan.Shared.Services;

public interface ITitleHistoryProvider
{
    Task<TitleHistorySnapshot> GetHistoryAsync(Guid guid);
}
