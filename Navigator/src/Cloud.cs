/*
 * Sends captured frames to the chosen vision provider and tip text to a speech service over one
 * shared HttpClient, logging usage for each call. Non-success status codes throw, so callers get
 * an HttpRequestException that carries the status.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using Navigator.Core;
namespace Navigator;
public static class Cloud
{
    /// <summary>
    /// Redirects are not followed, and each call times out after 35 seconds.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(35) };

    public static async Task<Advice> Analyze(Settings options, Frame frame, CancellationToken ct)
    {
        Vendor vendor = options.Provider;
        using var req = Vision.Create(vendor, options.Key, frame.Jpeg(), options.English);
        using var response = await Client.SendAsync(req, ct); response.EnsureSuccessStatusCode();
        string content = await response.Content.ReadAsStringAsync(ct);
        var (body, usage) = Vision.Read(vendor, content);
        // Usage is logged before parsing, so it is recorded even when the advice fails to parse.
        Settings.Meter(usage);
        return Advice.Parse(body);
    }

    // ElevenLabs returns raw 24 kHz PCM; we wrap the 16-bit mono samples in a WAV header for SoundPlayer.
    public static async Task<byte[]> Speak(Settings options, string text, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.elevenlabs.io/v1/text-to-speech/JBFqnCBsd6RMkjVDRZzb?output_format=pcm_24000");
        req.Headers.Add("xi-api-key", options.VoiceKey);
        req.Content = JsonContent.Create(new { text, model_id = "eleven_multilingual_v2" });
        using var response = await Client.SendAsync(req, ct); response.EnsureSuccessStatusCode();
        Settings.Meter(new { vendor = "ElevenLabs", characters = text.Length });
        byte[] pcm = await response.Content.ReadAsByteArrayAsync(ct);
        using var wav = new MemoryStream(); using var writer = new BinaryWriter(wav);
        // The RIFF size counts the 36 header bytes that follow it plus the samples.
        writer.Write("RIFF"u8); writer.Write(36 + pcm.Length); writer.Write("WAVEfmt "u8); writer.Write(16);
        // PCM format, one channel, 24000 samples per second, 48000 bytes per second, and 2-byte
        // frames of 16 bits.
        writer.Write((short)1); writer.Write((short)1); writer.Write(24000); writer.Write(48000); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(pcm.Length); writer.Write(pcm); return wav.ToArray();
    }
}
