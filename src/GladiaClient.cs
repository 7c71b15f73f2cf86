/*
 * Turns recorded audio tracks into one timestamped transcript through the Gladia v2 HTTP API.
 * TranscribeAsync runs FetchAsync for every track at once. Each FetchAsync uploads the file,
 * starts a diarized transcription job, then polls the job until it finishes. Every HTTP call goes
 * through RequestAsync, which adds the key header and turns failed statuses into exceptions. The
 * segments from all tracks are merged by start time, and tracks with no speech get a notice line
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaLin;

internal sealed class GladiaClient
{
    // GLADIA_API_URL points the client (and the live transcription) at another server, such as
    // the stand-in in stubs/Services.
    internal static readonly string Api = Environment.GetEnvironmentVariable("GLADIA_API_URL")?.Trim() is { Length: > 0 } url ? url : "https://api.gladia.io/v2/";
    /// <summary>
    /// Redirects are not followed, so a 3xx reply counts as a failed stage in RequestAsync. Every
    /// client built without its own HttpClient shares this instance and its four-minute per-request
    /// timeout.
    /// </summary>
    private static readonly HttpClient SharedClient = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
    })
    {
        Timeout = TimeSpan.FromMinutes(4),
    };
    private readonly HttpClient http;

    public GladiaClient(HttpClient? http = null)
    {
        this.http = http ?? SharedClient;
    }

    public async Task<string> TranscribeAsync(IEnumerable<AudioTrack> tracks, string key, CancellationToken token)
    {
        // Task.WhenAll keeps the results in input order, and awaiting it throws if any track
        // fails, so one failing track fails the whole transcript.
        var results = await Task.WhenAll(tracks.Select(async track =>
            (track, segments: await FetchAsync(track, key, token).ConfigureAwait(false))))
            .ConfigureAwait(false);

        // Start is clamped to 0..86400 seconds, and NaN or infinity becomes 0. The track label
        // wins over the speaker number. Speakers are numbered from zero, so speaker 0 shows as
        // "Voix 1". OrderBy is stable, so lines with equal times keep their track order.
        var lines = results
            .SelectMany(job => job.segments.Select(segment => new
            {
                Time = double.IsNaN(segment.Start) || double.IsInfinity(segment.Start)
                    ? 0
                    : Math.Min(86_400, Math.Max(0, segment.Start)),
                Label = job.track.Label ?? (segment.Speaker is not null
                    ? $"Voix {segment.Speaker + 1}"
                    : "Voix"),
                Text = segment.Text,
            }))
            .OrderBy(line => line.Time)
            .Select(line =>
                $"[{Clock((int)line.Time)}] {line.Label} · {line.Text}");
        // The notices come after every timed line; with no tracks at all the result is an empty
        // string.
        var empty = results
            .Where(job => job.segments.Length == 0)
            .Select(job => job.track.Label is null
                ? "Aucune parole reconnue."
                : $"{job.track.Label} · aucune parole reconnue.");
        return string.Join(Environment.NewLine, lines.Concat(empty));
    }

    /// <summary>
    /// Below one hour the format is mm:ss, e.g. 125 gives "02:05"; from one hour on it is hh:mm:ss,
    /// e.g. 3725 gives "01:02:05".
    /// </summary>
    private static string Clock(int seconds)
    {
        return seconds < 3_600
            ? string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}", seconds / 60, seconds % 60)
            : string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", seconds / 3_600, seconds / 60 % 60, seconds % 60);
    }

    private async Task<Segment[]> FetchAsync(AudioTrack track, string key, CancellationToken token)
    {
        Upload uploaded;
        // The file stays open only for the upload. The part is named "audio" with a fixed base
        // name plus the original extension, e.g. x.wav is sent as "reunion.wav".
        using (var file = File.OpenRead(track.Path))
        using (var form = new MultipartFormDataContent())
        {
            var content = new StreamContent(file);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            form.Add(content, "audio", "reunion" + Path.GetExtension(track.Path));

            uploaded = await RequestAsync<Upload>("upload", "envoi de l’audio", key, token, form).ConfigureAwait(false);
        }
        if (string.IsNullOrWhiteSpace(uploaded.AudioUrl))
            throw new InvalidDataException("Gladia n’a pas renvoyé de lien audio.");

        // Diarization defaults to true, so every job asks for speaker separation.
        using var body = new MemoryStream();
        new DataContractJsonSerializer(typeof(TranscriptionRequest)).WriteObject(body, new TranscriptionRequest
        {
            AudioUrl = uploaded.AudioUrl,
        });
        // Rewinding is needed because WriteObject leaves the position at the end, which would send
        // an empty body.
        body.Position = 0;
        using var payload = new StreamContent(body);
        payload.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        var created = await RequestAsync<Job>("pre-recorded", "lancement de la transcription", key, token, payload).ConfigureAwait(false);
        // Parsing the id and writing it back in "D" format means only canonical GUID text goes
        // into the polling URL.
        if (!Guid.TryParse(created.Id, out var id)) throw new InvalidDataException("Gladia n’a pas renvoyé d’identifiant de transcription valide.");

        // The poll is capped at four minutes on top of the caller's token; when time runs out, the
        // delay or request throws a cancellation exception.
        using var poll = CancellationTokenSource.CreateLinkedTokenSource(token);
        poll.CancelAfter(TimeSpan.FromMinutes(4));
        while (true)
        {
            var job = await RequestAsync<Job>("pre-recorded/" + id.ToString("D"), "lecture du résultat", key, poll.Token).ConfigureAwait(false);
            if (job.Status == "done")
            {
                var transcript = job.Result?.Transcription ?? throw new InvalidDataException("Gladia a terminé sans renvoyer de transcription.");
                // Blank utterances are dropped. If none remain but the full transcript has text,
                // that text becomes one segment at time 0 with no speaker. If both are empty, the
                // empty array leads to the "aucune parole" notice.
                var segments = (transcript.Utterances ?? Array.Empty<Segment>())
                    .Where(segment => !string.IsNullOrWhiteSpace(segment.Text))
                    .ToArray();
                return segments.Length > 0 || string.IsNullOrWhiteSpace(transcript.Text) ? segments : [new() { Text = transcript.Text }];
            }
            // Any other status, such as a queued one, polls again after two seconds.
            if (job.Status is "error" or "failed")
                throw new InvalidOperationException("La transcription a échoué chez Gladia.");
            await Task.Delay(TimeSpan.FromSeconds(2), poll.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The request is a POST when a body is given and a GET otherwise. The URL is Api plus path, so
    /// Api must end with a slash. A 401 or 403 gets the key message, and any other non-2xx status
    /// names the stage and code.
    /// </summary>
    private async Task<T> RequestAsync<T>(string path, string stage, string key, CancellationToken token, HttpContent? body = null)
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post, Api + path) { Content = body };
        request.Headers.Add("x-gladia-key", key);
        using var response = await http.SendAsync(request, token).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new InvalidOperationException("Gladia a refusé la clé. Vérifie-la dans Réglages, puis réessaie.");
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Gladia · {stage} impossible (HTTP {(int)response.StatusCode}).");
        using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // JSON fields with no matching DataMember are ignored, and a null result becomes an
        // InvalidDataException.
        return (T?)new DataContractJsonSerializer(typeof(T)).ReadObject(stream)
            ?? throw new InvalidDataException("Gladia · réponse vide pendant " + stage + ".");
    }

    [DataContract]
    private sealed class Upload
    {
        [DataMember(Name = "audio_url")] public string? AudioUrl { get; set; }
    }

    [DataContract]
    private sealed class TranscriptionRequest
    {
        [DataMember(Name = "audio_url")] public string? AudioUrl { get; set; }
        [DataMember(Name = "diarization")] public bool Diarization { get; set; } = true;
    }

    [DataContract]
    private sealed class Job
    {
        [DataMember(Name = "id")] public string? Id { get; set; }
        [DataMember(Name = "status")] public string? Status { get; set; }
        [DataMember(Name = "result")] public Details? Result { get; set; }
    }

    [DataContract]
    private sealed class Details
    {
        [DataMember(Name = "transcription")] public Transcript? Transcription { get; set; }
    }

    [DataContract]
    private sealed class Transcript
    {
        [DataMember(Name = "utterances")] public Segment[]? Utterances { get; set; }
        [DataMember(Name = "full_transcript")] public string? Text { get; set; }
    }

    [DataContract]
    private sealed class Segment
    {
        [DataMember(Name = "start")] public double Start { get; set; }
        [DataMember(Name = "speaker")] public int? Speaker { get; set; }
        [DataMember(Name = "text")] public string? Text { get; set; }
    }
}
