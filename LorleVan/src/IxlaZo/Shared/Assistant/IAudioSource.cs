namespace IxlaZo.Shared.Assistant;

/// <summary>
/// Subscribe to FrameAvailable and Failed before calling Start, or early frames or failures can be
/// missed.
/// </summary>
public interface IAudioSource : IDisposable
{
    event EventHandler<PcmFrameEventArgs>? FrameAvailable;
    event EventHandler<AudioSourceFailedEventArgs>? Failed;
    void Start();
    Task StopAsync();
}
