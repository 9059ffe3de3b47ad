namespace IxlaZo.Shared.Assistant;

public enum TranscriptionEndReason
{
    UserStopped,
    EndOfSpeech,
    NoSpeechDetected,
    MaxDuration,
    Cancelled,
    Failed
}
