using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using IxlaZo.Shared.Assistant;

namespace LorleVan.Tests;

/// <summary>Dictation through the streaming session and the Whisper transcriber, against the Whisper stand-in.</summary>
public class DictationTests : IDisposable
{
    private const int Port = 5300;
    private readonly Process _whisper = StubServer.Start("Whisper", $"--urls http://127.0.0.1:{Port}", Port);

    [Fact]
    public async Task A_spoken_phrase_is_transcribed_and_the_session_ends_at_the_silence()
    {
        // One second of a 440 Hz tone, then four of silence, in 20 ms frames of 16 kHz mono PCM16.
        var frames = Enumerable.Range(0, 250).Select(i => Frame(i < 50 ? 0.3 : 0, i)).ToList();
        using var session = new StreamingTranscriptionSession(new RecordedAudio(frames), new WhisperSegmentTranscriber(Port));
        var committed = new List<string>();
        session.SegmentCommitted += (_, e) => committed.Add(e.Text);

        var ended = await session.RunAsync(CancellationToken.None);

        Assert.Equal(TranscriptionEndReason.EndOfSpeech, ended.Reason);
        Assert.Null(ended.Failure);
        // The segment is the tone and the 0.7 s of silence that closed it; its level is the tone's.
        Assert.Equal("1.7 seconds of sound at -16 dBFS", Assert.Single(committed));
    }

    [Fact]
    public async Task Transcription_failures_carry_their_cause()
    {
        var audio = Frame(0.3, 0);
        var unreachable = await Assert.ThrowsAsync<LocalTranscriptionException>(
            () => new WhisperSegmentTranscriber(FreePort()).TranscribeAsync(audio, audio.Length, CancellationToken.None));
        Assert.Equal(LocalTranscriptionFailure.WhisperServerUnavailable, unreachable.Failure);

        // A server that takes the request and never answers.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        // The listener is never accepted or read from, so the request goes unanswered until the
        // 300 ms timeout.
        silent.Start();
        try
        {
            var port = ((IPEndPoint)silent.LocalEndpoint).Port;
            var timedOut = await Assert.ThrowsAsync<LocalTranscriptionException>(() =>
                new WhisperSegmentTranscriber(port, timeout: TimeSpan.FromMilliseconds(300)).TranscribeAsync(audio, audio.Length, CancellationToken.None));
            Assert.Equal(LocalTranscriptionFailure.TranscriptionTimedOut, timedOut.Failure);
        }
        finally
        {
            silent.Stop();
        }

        // The count is zero even though the buffer holds a full frame.
        var nothing = await Assert.ThrowsAsync<LocalTranscriptionException>(
            () => new WhisperSegmentTranscriber(Port).TranscribeAsync(audio, 0, CancellationToken.None));
        Assert.Equal(LocalTranscriptionFailure.NothingRecorded, nothing.Failure);
    }

    private static byte[] Frame(double amplitude, int index)
    {
        var frame = new byte[640];
        for (var s = 0; s < 320; s++)
        {
            // The sine takes the absolute sample index, so the phase runs on across frames. Each
            // frame is 320 samples, 20 ms at 16 kHz.
            var value = (short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * 440 * (index * 320 + s) / 16000.0));
            // The low byte comes first, which is little-endian PCM16.
            frame[s * 2] = (byte)value;
            frame[s * 2 + 1] = (byte)(value >> 8);
        }
        return frame;
    }

    private static int FreePort()
    {
        // The port is released after Stop, so the connection should be refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        _whisper.Kill(true);
        _whisper.WaitForExit();
    }

    /// <summary>A microphone that plays back frames the test made, as fast as the session takes them.</summary>
    private sealed class RecordedAudio(IReadOnlyList<byte[]> frames) : IAudioSource
    {
        public event EventHandler<PcmFrameEventArgs>? FrameAvailable;
        public event EventHandler<AudioSourceFailedEventArgs>? Failed { add { } remove { } }

        public void Start()
        {
            // All frames are raised at once inside Start, so handlers added later receive none.
            foreach (var frame in frames) FrameAvailable?.Invoke(this, new PcmFrameEventArgs(frame, frame.Length));
        }

        public Task StopAsync() => Task.CompletedTask;

        public void Dispose() { }
    }
}
