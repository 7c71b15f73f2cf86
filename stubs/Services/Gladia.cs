// Stand-in for Gladia's API (v2): upload, pre-recorded jobs and live sessions over a WebSocket.
// The speech itself is recognised by Debian's pocketsphinx (English), after ffmpeg has turned
// the audio into 16 kHz mono PCM.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ValsaLin.Services;

public record Utterance(double start, double end, int speaker, string text);

public static class Gladia
{
    static readonly string Folder = Path.Combine(Path.GetTempPath(), "valsalin-gladia");
    static readonly ConcurrentDictionary<string, Job> Jobs = new();
    static readonly ConcurrentDictionary<string, LiveSession> Sessions = new();

    sealed class Job
    {
        public string Status = "queued";
        public List<Utterance> Utterances = [];
    }

    public static void Map(WebApplication app, string key)
    {
        Directory.CreateDirectory(Folder);
        var api = app.MapGroup("/v2").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers["x-gladia-key"] == key
                ? await next(context)
                : Results.Json(new { message = "Invalid or missing x-gladia-key" }, statusCode: 401));

        api.MapPost("/upload", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form.Files["audio"] is not { } audio) return Results.BadRequest(new { message = "audio is missing" });
            var id = Guid.NewGuid().ToString("N");
            await using (var file = File.Create(Path.Combine(Folder, id))) await audio.CopyToAsync(file);
            return Results.Json(new { audio_url = $"{request.Scheme}://{request.Host}/v2/files/{id}" });
        }).DisableAntiforgery();

        api.MapPost("/pre-recorded", (PreRecorded body) =>
        {
            var file = Path.Combine(Folder, Path.GetFileName(new Uri(body.audio_url ?? "about:blank").AbsolutePath));
            if (!File.Exists(file)) return Results.BadRequest(new { message = "unknown audio_url" });
            var id = Guid.NewGuid().ToString();
            var job = Jobs[id] = new Job();
            _ = Task.Run(async () =>
            {
                job.Status = "processing";
                try
                {
                    var raw = file + ".raw";
                    await RunAsync("ffmpeg", ["-nostdin", "-loglevel", "error", "-y", "-i", file, "-f", "s16le", "-ac", "1", "-ar", "16000", raw]);
                    using var recognizer = Recognizer(raw, redirectInput: false);
                    await foreach (var utterance in ReadUtterancesAsync(recognizer)) job.Utterances.Add(utterance);
                    job.Status = "done";
                }
                catch (Exception) { job.Status = "error"; }
            });
            return Results.Json(new { id });
        });

        api.MapGet("/pre-recorded/{id}", (string id) => Jobs.TryGetValue(id, out var job)
            ? Results.Json(new
            {
                id, status = job.Status,
                result = job.Status != "done" ? null : new
                {
                    transcription = new { utterances = job.Utterances, full_transcript = string.Join(" ", job.Utterances.Select(u => u.text)) },
                },
            })
            : Results.NotFound(new { message = "unknown id" }));

        // The request body is never read, so any encoding, sample rate or channel count the client
        // asks for is ignored and the bytes go to the recogniser as they come. Gladia reads that
        // configuration from this request.
        api.MapPost("/live", (HttpRequest request) =>
        {
            var session = new LiveSession();
            Sessions[session.Id] = session;
            var scheme = request.Scheme == "https" ? "wss" : "ws";
            return Results.Json(new { id = session.Id, url = $"{scheme}://{request.Host}/live/{session.Id}" });
        });

        // The socket address carries the session id, as Gladia's does, and no key.
        app.Map("/live/{id}", async (HttpContext context, string id) =>
        {
            if (!context.WebSockets.IsWebSocketRequest || !Sessions.TryGetValue(id, out var session))
            {
                context.Response.StatusCode = 404;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await session.AttachAsync(socket);
        });
    }

    public record PreRecorded(string? audio_url, bool diarization);

    static Process Recognizer(string input, bool redirectInput)
    {
        // stdbuf keeps pocketsphinx's output line by line, so each utterance is read as soon as it is printed.
        var start = new ProcessStartInfo("stdbuf")
        {
            RedirectStandardOutput = true, RedirectStandardInput = redirectInput, UseShellExecute = false,
            ArgumentList = { "-oL", "pocketsphinx_continuous", "-infile", input, "-time", "yes", "-logfn", "/dev/null" },
        };
        return Process.Start(start) ?? throw new InvalidOperationException("pocketsphinx_continuous did not start");
    }

    static async Task RunAsync(string program, string[] arguments)
    {
        var start = new ProcessStartInfo(program) { UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException(program + " did not start");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new InvalidOperationException(program + " failed");
    }

    /// <summary>
    /// pocketsphinx prints each utterance's text on a line, then one line per word: the word, its
    /// start and end in seconds, and a score; the utterance ends with the word &lt;/s&gt;.
    /// </summary>
    static async IAsyncEnumerable<Utterance> ReadUtterancesAsync(Process recognizer)
    {
        string? text = null;
        double start = -1, end = 0;
        while (await recognizer.StandardOutput.ReadLineAsync() is { } line)
        {
            var fields = line.Split(' ');
            if (fields.Length != 4 || !double.TryParse(fields[1], CultureInfo.InvariantCulture, out var from) || !double.TryParse(fields[2], CultureInfo.InvariantCulture, out var to))
            {
                text = line.Trim();
                start = -1;
                continue;
            }
            if (fields[0] == "</s>")
            {
                // Every utterance gets speaker 0 and the diarization flag of the request is never
                // read. Gladia, with diarization on, numbers the speakers it tells apart.
                if (!string.IsNullOrEmpty(text)) yield return new Utterance(Math.Max(0, start), end, 0, text);
                text = null;
            }
            else if (fields[0] is not ("<s>" or "<sil>") && !fields[0].StartsWith("[") && !fields[0].StartsWith("++"))
            {
                if (start < 0) start = from;
                end = to;
            }
        }
        await recognizer.WaitForExitAsync();
    }

    /// <summary>
    /// One live session: PCM from the socket goes into a running recogniser, whose utterances go
    /// back as transcript messages. A dropped socket can be reopened on the same url; messages
    /// made meanwhile wait for it.
    /// </summary>
    sealed class LiveSession
    {
        public readonly string Id = Guid.NewGuid().ToString();
        readonly SemaphoreSlim gate = new(1, 1);
        readonly List<string> outbox = [];
        Process? recognizer;
        Task? reading;
        WebSocket? socket;
        int count;

        public async Task AttachAsync(WebSocket next)
        {
            await gate.WaitAsync();
            try
            {
                socket = next;
                if (recognizer == null)
                {
                    recognizer = Recognizer("/dev/stdin", redirectInput: true);
                    reading = ReadAsync(recognizer);
                }
            }
            finally { gate.Release(); }
            await FlushAsync();
            var buffer = new byte[65536];
            using var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var received = await next.ReceiveAsync(buffer, CancellationToken.None);
                    if (received.MessageType == WebSocketMessageType.Close) return;
                    if (received.MessageType == WebSocketMessageType.Binary)
                    {
                        await recognizer.StandardInput.BaseStream.WriteAsync(buffer.AsMemory(0, received.Count));
                        await recognizer.StandardInput.BaseStream.FlushAsync();
                        continue;
                    }
                    text.Write(buffer, 0, received.Count);
                    if (!received.EndOfMessage) continue;
                    var type = JsonDocument.Parse(text.ToArray()).RootElement.GetProperty("type").GetString();
                    text.SetLength(0);
                    if (type != "stop_recording") continue;
                    // The end of the audio: the recogniser finishes, its last utterances are sent, then the socket closes.
                    recognizer.StandardInput.Close();
                    await reading!;
                    await FlushAsync();
                    await next.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
                    Sessions.TryRemove(Id, out _);
                    return;
                }
            }
            catch (Exception) when (next.State != WebSocketState.Open) { }
        }

        async Task ReadAsync(Process process)
        {
            await foreach (var utterance in ReadUtterancesAsync(process))
            {
                var message = JsonSerializer.Serialize(new
                {
                    type = "transcript",
                    data = new { id = $"{Id}-{count++}", is_final = true, utterance = new { utterance.text, utterance.start, utterance.end } },
                });
                lock (outbox) outbox.Add(message);
                await FlushAsync();
            }
        }

        async Task FlushAsync()
        {
            await gate.WaitAsync();
            try
            {
                while (socket is { State: WebSocketState.Open })
                {
                    string message;
                    lock (outbox)
                    {
                        if (outbox.Count == 0) return;
                        message = outbox[0];
                    }
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
                    lock (outbox) outbox.RemoveAt(0);
                }
            }
            catch (Exception) { }
            finally { gate.Release(); }
        }
    }
}
