using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaLin;

internal enum LiveState { Connecting, Live, Reconnecting, Unauthorized, Failed, Ended }

/// <summary>
/// Streams each track to Gladia's live API while the call is recorded, one session per track,
/// and feeds what comes back into Transcript. The capture thread only queues audio; all network
/// work runs on each session's own task.
/// </summary>
internal sealed class LiveTranscription
{
    // How many times a dropped socket is reopened on the same url before the session gives up.
    private const int Reopens = 3;
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string key;
    private readonly HttpClient http;
    private readonly Dictionary<string, Session> sessions = [];
    private volatile LiveState state;
    private volatile bool incomplete;

    public LiveTranscription(string key, HttpClient? http = null)
    {
        this.key = key;
        this.http = http ?? SharedClient;
    }

    public LiveTranscript Transcript { get; } = new();
    public LiveState State => state;
    public bool IsIncomplete => incomplete;
    public event Action<string>? Problem;

    /// <summary>Called on the capture thread: copies the chunk and returns at once.</summary>
    public void Feed(string track, byte[] bytes, int count, double start)
    {
        Session? session;
        lock (sessions)
        {
            if (!sessions.TryGetValue(track, out session))
            {
                Transcript.NoteFirstAudio(track, start);
                sessions[track] = session = new Session(this, track);
            }
        }
        session.Enqueue(bytes, count);
    }

    /// <summary>Sends what is queued, ends each stream and waits, at most 30 s, for the last final utterances.</summary>
    public async Task FinishAsync()
    {
        Session[] all;
        lock (sessions) all = sessions.Values.ToArray();
        foreach (var session in all) session.End();
        await Task.WhenAny(Task.WhenAll(all.Select(session => session.Run)), Task.Delay(TimeSpan.FromSeconds(30))).ConfigureAwait(false);
        state = LiveState.Ended;
    }

    // A refused key or a dead stream stays the state shown until the end, whatever other sessions do.
    private void SetState(LiveState next)
    {
        if (state is not (LiveState.Unauthorized or LiveState.Failed or LiveState.Ended)) state = next;
    }

    private void Fail(LiveState next, string message)
    {
        incomplete = true;
        if (state is LiveState.Unauthorized or LiveState.Failed) return;
        state = next;
        Problem?.Invoke(message);
    }

    private async Task<Uri> OpenAsync()
    {
        using var body = new MemoryStream();
        new DataContractJsonSerializer(typeof(LiveRequest)).WriteObject(body, new LiveRequest());
        using var request = new HttpRequestMessage(HttpMethod.Post, GladiaClient.Api + "live") { Content = new ByteArrayContent(body.ToArray()) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Add("x-gladia-key", key);
        using var response = await http.SendAsync(request).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new UnauthorizedAccessException();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}");
        using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        var session = (LiveSession)new DataContractJsonSerializer(typeof(LiveSession)).ReadObject(stream);
        return new Uri(session.Url ?? throw new InvalidDataException("Gladia n’a pas renvoyé d’adresse de flux."));
    }

    /// <summary>One message from the socket; anything but a transcript is ignored.</summary>
    internal void Handle(string track, byte[] json)
    {
        LiveMessage? message;
        try
        {
            using var stream = new MemoryStream(json);
            message = new DataContractJsonSerializer(typeof(LiveMessage)).ReadObject(stream) as LiveMessage;
        }
        catch (SerializationException) { return; }
        if (message is not { Type: "transcript", Data.Utterance: { } utterance }) return;
        Transcript.Apply(new LiveUtterance(message.Data.Id ?? "", utterance.Text ?? "", utterance.Start, message.Data.IsFinal), track);
    }

    private sealed class Session
    {
        private readonly LiveTranscription owner;
        private readonly string track;
        private readonly ConcurrentQueue<byte[]> queue = new();
        private readonly SemaphoreSlim signal = new(0);
        private volatile bool ending;
        private volatile bool dead;

        public Session(LiveTranscription owner, string track)
        {
            this.owner = owner;
            this.track = track;
            Run = Task.Run(RunAsync);
        }

        public Task Run { get; }

        public void Enqueue(byte[] bytes, int count)
        {
            // A session that gave up keeps nothing: that audio never reaches Gladia.
            if (dead) { owner.incomplete = true; return; }
            var copy = new byte[count];
            Buffer.BlockCopy(bytes, 0, copy, 0, count);
            queue.Enqueue(copy);
            signal.Release();
        }

        public void End()
        {
            ending = true;
            signal.Release();
        }

        private async Task RunAsync()
        {
            Uri url;
            try { url = await owner.OpenAsync().ConfigureAwait(false); }
            catch (UnauthorizedAccessException)
            {
                dead = true;
                owner.Fail(LiveState.Unauthorized, "Gladia a refusé la clé pour le direct. L’enregistrement continue ; vérifie la clé dans Paramètres.");
                return;
            }
            catch (Exception error)
            {
                dead = true;
                owner.Fail(LiveState.Failed, "Transcription en direct indisponible (" + (error.InnerException?.Message ?? error.Message) + "). L’enregistrement continue.");
                return;
            }
            for (int reopens = 0; ; reopens++)
            {
                using (var socket = new ClientWebSocket())
                {
                    try
                    {
                        await socket.ConnectAsync(url, CancellationToken.None).ConfigureAwait(false);
                        owner.SetState(LiveState.Live);
                        var receiving = ReceiveAsync(socket);
                        if (await SendAsync(socket).ConfigureAwait(false))
                        {
                            // Gladia sends the last final utterances, then closes the socket.
                            await Task.WhenAny(receiving, Task.Delay(TimeSpan.FromSeconds(20))).ConfigureAwait(false);
                            return;
                        }
                    }
                    catch (Exception) { }
                }
                if (reopens == Reopens)
                {
                    dead = true;
                    owner.Fail(LiveState.Failed, "Transcription en direct interrompue : la connexion à Gladia est perdue. L’enregistrement continue.");
                    return;
                }
                owner.SetState(LiveState.Reconnecting);
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }
        }

        /// <summary>True once the audio and the stop message are sent; false when the socket drops.</summary>
        private async Task<bool> SendAsync(ClientWebSocket socket)
        {
            while (true)
            {
                await signal.WaitAsync().ConfigureAwait(false);
                // Everything queued since the last send goes out as one frame.
                using var batch = new MemoryStream();
                while (queue.TryDequeue(out var chunk)) batch.Write(chunk, 0, chunk.Length);
                try
                {
                    if (batch.Length > 0)
                        await socket.SendAsync(new ArraySegment<byte>(batch.ToArray()), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    owner.incomplete = true;
                    return false;
                }
                if (ending && queue.IsEmpty)
                {
                    var stop = Encoding.UTF8.GetBytes("{\"type\":\"stop_recording\"}");
                    await socket.SendAsync(new ArraySegment<byte>(stop), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
                    return true;
                }
            }
        }

        private async Task ReceiveAsync(ClientWebSocket socket)
        {
            var buffer = new byte[16384];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    if (result.MessageType == WebSocketMessageType.Text) owner.Handle(track, message.ToArray());
                    message.SetLength(0);
                }
            }
            // A dropped socket ends the loop; the sender notices on its next send and reopens it.
            catch (Exception) { }
        }
    }

    [DataContract]
    private sealed class LiveRequest
    {
        [DataMember(Name = "encoding", Order = 0)] public string Encoding { get; set; } = "wav/pcm";
        [DataMember(Name = "sample_rate", Order = 1)] public int SampleRate { get; set; } = 16000;
        [DataMember(Name = "bit_depth", Order = 2)] public int BitDepth { get; set; } = 16;
        [DataMember(Name = "channels", Order = 3)] public int Channels { get; set; } = 1;
    }

    [DataContract]
    private sealed class LiveSession
    {
        [DataMember(Name = "url")] public string? Url { get; set; }
    }

    [DataContract]
    private sealed class LiveMessage
    {
        [DataMember(Name = "type")] public string? Type { get; set; }
        [DataMember(Name = "data")] public LiveData? Data { get; set; }
    }

    [DataContract]
    private sealed class LiveData
    {
        [DataMember(Name = "id")] public string? Id { get; set; }
        [DataMember(Name = "is_final")] public bool IsFinal { get; set; }
        [DataMember(Name = "utterance")] public LiveText? Utterance { get; set; }
    }

    [DataContract]
    private sealed class LiveText
    {
        [DataMember(Name = "text")] public string? Text { get; set; }
        [DataMember(Name = "start")] public double Start { get; set; }
    }
}
