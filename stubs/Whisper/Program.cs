// Stand-in for the local Whisper speech server the dictation sends its audio to, which can't run
// here (no speech model can be had). It takes the same request, a WAV file posted to /inference, and
// answers with text computed from that audio: how long it lasts and how loud it is. No words are
// recognised. Start it with: dotnet run --project stubs/Whisper -- --urls http://127.0.0.1:5300
using System.Buffers.Binary;
using System.Globalization;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/inference", async (HttpRequest request) =>
{
    var file = (await request.ReadFormAsync()).Files["file"];
    if (file is null) return Results.BadRequest(new { error = "No audio file." });
    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    var wav = buffer.ToArray();
    // A canonical PCM16 WAV: the sample rate at byte 24, the channel count at 22, the data after 44.
    if (wav.Length < 44 || wav[0] != 'R' || wav[8] != 'W') return Results.BadRequest(new { error = "Not a WAV file." });
    var rate = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24));
    var channels = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(22));
    var samples = (wav.Length - 44) / 2;
    double sum = 0;
    for (var i = 0; i < samples; i++)
    {
        double sample = BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(44 + i * 2)) / 32768.0;
        sum += sample * sample;
    }
    var seconds = samples / (double)(rate * channels);
    var rms = samples == 0 ? 0 : Math.Sqrt(sum / samples);
    var level = rms > 0 ? (20 * Math.Log10(rms)).ToString("0", CultureInfo.InvariantCulture) + " dBFS" : "silence";
    return Results.Json(new { text = seconds.ToString("0.0", CultureInfo.InvariantCulture) + " seconds of sound at " + level });
});

app.Run();
