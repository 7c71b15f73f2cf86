/*
 * Talks to a remote agent service over JSON HTTP POST. Every public call serializes a small
 * request contract, sends it to /api/<operation> with the stored bearer code, and reads the reply
 * into a data contract. A task review carries an executor string, destination, title, task text,
 * quote, clarification turns and an approval token, and the preparation and detection results
 * extend it. LaunchAsync takes such a review, sends back only its approval, and validates the
 * session link it gets in return. Transport, timeout, HTTP and parse failures all surface as
 * AgentFailure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace ValsaLin {
  internal static class AgentExecutors {
    /// <summary>
    /// Only the exact string computer_use selects ComputerUse; null, empty or any other value falls
    /// back to the other executor.
    /// </summary>
    public static AgentExecutor Parse(string raw) {
      return raw == "computer_use" ? AgentExecutor.ComputerUse : AgentExecutor.Devin;
    }
    public static string Name(this AgentExecutor executor) { return executor == AgentExecutor.Devin ? "Devin" : "H Computer Use"; }
    /// <summary>
    /// The host returned here is the only one LaunchAsync accepts in a session link for that
    /// executor.
    /// </summary>
    public static string SessionHost(this AgentExecutor executor) { return executor == AgentExecutor.Devin ? "app.devin.ai" : "platform.hcompany.ai"; }
  }

  // Questions and answers may contain untrusted call content. They are always sent as data only.
  [DataContract]
  internal sealed class AgentClarification {
    [DataMember(Name = "question", Order = 0)] public string Question { get; set; } = "";
    [DataMember(Name = "answer", Order = 1)] public string Answer { get; set; } = "";
  }

  [DataContract]
  [KnownType(typeof(AgentPreparation))]
  [KnownType(typeof(DetectedTask))]
  internal class AgentReview {
    [DataMember(Name = "executor", Order = 0)] public string ExecutorRaw { get; set; }
    [DataMember(Name = "destination", Order = 1)] public string Destination { get; set; } = "";
    [DataMember(Name = "title", Order = 2)] public string Title { get; set; } = "";
    [DataMember(Name = "task", Order = 3)] public string Task { get; set; } = "";
    [DataMember(Name = "quote", Order = 4)] public string Quote { get; set; } = "";
    [DataMember(Name = "clarifications", Order = 5)] public List<AgentClarification> Clarifications { get; set; }
    [DataMember(Name = "approval", Order = 6)] public string Approval { get; set; } = "";

    /// <summary>
    /// Derived from ExecutorRaw on each read, so a missing or unknown value maps the same way Parse
    /// maps it.
    /// </summary>
    public AgentExecutor Executor { get { return AgentExecutors.Parse(ExecutorRaw); } }
    /// <summary>
    /// Null-safe view of Clarifications. When that list is null, a fresh empty list is returned on
    /// each read, so items added to it are not kept.
    /// </summary>
    public List<AgentClarification> Turns { get { return Clarifications ?? new List<AgentClarification>(); } }
    public bool UsesTrello {
      // True only for the ComputerUse executor with an absolute Destination whose host is exactly
      // one of the two listed names; a relative or unparsable destination yields false.
      get { Uri destination; return Executor == AgentExecutor.ComputerUse && Uri.TryCreate(Destination, UriKind.Absolute, out destination) && (destination.Host == "trello.com" || destination.Host == "www.trello.com"); }
    }
  }

  [DataContract]
  internal sealed class AgentPreparation : AgentReview {
    [DataMember(Name = "status")] public string Status { get; set; }
    [DataMember(Name = "question")] public string Question { get; set; }
    /// <summary>
    /// Status is compared exactly, so any other value, including null, leaves both flags false.
    /// </summary>
    public bool NeedsClarification { get { return Status == "needs_clarification"; } }
    public bool Ready { get { return Status == "ready"; } }
  }

  // A detected task includes the service-minted quote needed to delegate it without another model call.
  [DataContract]
  internal sealed class DetectedTask : AgentReview {
    [DataMember(Name = "id")] public string Id { get; set; } = "";
    [DataMember(Name = "replaces")] public string Replaces { get; set; }
  }

  [DataContract]
  internal sealed class KnownTask {
    [DataMember(Name = "ref", Order = 0)] public string Ref { get; set; } = "";
    [DataMember(Name = "title", Order = 1)] public string Title { get; set; } = "";
    [DataMember(Name = "task", Order = 2)] public string Task { get; set; } = "";
  }

  [DataContract]
  internal sealed class AgentExecution {
    [DataMember(Name = "executor")] public string ExecutorRaw { get; set; }
    [DataMember(Name = "url")] public string Url { get; set; }
    public AgentExecutor Executor { get { return AgentExecutors.Parse(ExecutorRaw); } }
  }

  [DataContract]
  internal sealed class AgentAccess {
    [DataMember(Name = "planning")] public bool Planning { get; set; }
    [DataMember(Name = "trello")] public bool Trello { get; set; }
    [DataMember(Name = "devin")] public bool Devin { get; set; }
  }

  internal sealed class AgentFailure : Exception {
    /// <summary>
    /// Status stays null for timeouts, unreachable hosts and unreadable replies; PostAsync sets it,
    /// with Code taken from the error body, only for non-success HTTP responses.
    /// </summary>
    public AgentFailure(string message, int? status = null, string code = null) : base(message) { Status = status; Code = code; }
    public int? Status { get; }
    public string Code { get; }
  }

  // Downstream code, Trello credentials, Devin credentials and the planning key stay on the VPS.
  // This Windows client only sends one personal bearer code and transcript text to that service.
  internal sealed class AgentClient {
    private static readonly HttpClient Shared;
    private readonly HttpClient http;

    static AgentClient() {
      // Redirects are not followed, so a 3xx reply counts as non-success and becomes an
      // AgentFailure. The 35-second timeout surfaces as TaskCanceledException, which PostAsync
      // maps to a timeout failure.
      Shared = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(35) };
    }

    /// <summary>
    /// An injected HttpClient replaces the shared one, and the shared client's redirect and timeout
    /// settings then no longer apply.
    /// </summary>
    public AgentClient(Uri baseUri, string accessCode, HttpClient http = null) { BaseUri = baseUri; AccessCode = accessCode; this.http = http ?? Shared; }
    public Uri BaseUri { get; }
    public string AccessCode { get; }

    public static Uri ServerUri(string address) {
      Uri uri;
      if (!Uri.TryCreate((address ?? "").Trim(), UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host)) return null;
      if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return null;
      if (uri.AbsolutePath != "/" && uri.AbsolutePath.Length > 0) return null;
      if (uri.Scheme == Uri.UriSchemeHttps) return uri;
      return uri.Scheme == Uri.UriSchemeHttp && (uri.Host == "localhost" || uri.Host == "127.0.0.1") ? uri : null;
    }

    [DataContract]
    private sealed class Empty { }
    /// <summary>
    /// Sends an empty JSON object; the reply is read into three boolean flags.
    /// </summary>
    public Task<AgentAccess> AccessAsync() { return PostAsync<AgentAccess>("agent-access", new Empty()); }

    [DataContract]
    private sealed class PrepareRequest {
      [DataMember(Name = "task", Order = 0)] public string Task { get; set; } = "";
      [DataMember(Name = "transcript", Order = 1)] public string Transcript { get; set; } = "";
      [DataMember(Name = "clarifications", Order = 2)] public List<AgentClarification> Clarifications { get; set; } = new List<AgentClarification>();
    }
    public Task<AgentPreparation> PrepareAsync(string task, string transcript, List<AgentClarification> clarifications) {
      // The clarification turns gathered so far go with the transcript; the reply's Status says
      // whether another question is needed or the task is ready.
      return PostAsync<AgentPreparation>("agent-prepare", new PrepareRequest { Task = task, Transcript = transcript, Clarifications = clarifications });
    }

    [DataContract]
    private sealed class DetectRequest {
      [DataMember(Name = "transcript", Order = 0)] public string Transcript { get; set; } = "";
      [DataMember(Name = "known", Order = 1)] public List<KnownTask> Known { get; set; } = new List<KnownTask>();
    }
    [DataContract]
    private sealed class DetectResponse {
      [DataMember(Name = "tasks")] public List<DetectedTask> Tasks { get; set; }
    }
    public async Task<List<DetectedTask>> DetectAsync(string transcript, List<KnownTask> known) {
      // A reply without a tasks array yields an empty list rather than null.
      DetectResponse response = await PostAsync<DetectResponse>("agent-detect", new DetectRequest { Transcript = transcript, Known = known }).ConfigureAwait(false);
      return response.Tasks ?? new List<DetectedTask>();
    }

    [DataContract]
    private sealed class ConfirmRequest {
      [DataMember(Name = "approval", Order = 0)] public string Approval { get; set; } = "";
      [DataMember(Name = "confirmed", Order = 1)] public bool Confirmed { get; set; } = true;
    }
    public async Task<AgentExecution> LaunchAsync(AgentReview review) {
      // Only the approval token travels back, with confirmed always true; title, task and
      // destination are not resent.
      AgentExecution execution = await PostAsync<AgentExecution>("agent-execute", new ConfirmRequest { Approval = review.Approval }).ConfigureAwait(false);
      Uri session;
      // The link is accepted only if the executor matches the review, the link is absolute https,
      // its host equals SessionHost for that executor, it has no user info, and its port is 443 or
      // unspecified. Anything else throws before a caller can use the link.
      if (execution.Executor != review.Executor || !Uri.TryCreate(execution.Url, UriKind.Absolute, out session) || session.Scheme != Uri.UriSchemeHttps || session.Host != execution.Executor.SessionHost() || !string.IsNullOrEmpty(session.UserInfo) || (session.Port != 443 && session.Port != -1))
        throw new AgentFailure("Le service n’a pas renvoyé de lien de session valide.");
      return execution;
    }

    [DataContract]
    private sealed class ErrorResponse {
      [DataMember(Name = "error")] public string Error { get; set; }
      [DataMember(Name = "code")] public string Code { get; set; }
    }

    private async Task<T> PostAsync<T>(string operation, object body) where T : class {
      byte[] json;
      using (MemoryStream stream = new MemoryStream()) {
        // The body's runtime type picks the serializer, so each private request contract writes
        // its own members in their declared Order.
        new DataContractJsonSerializer(body.GetType()).WriteObject(stream, body); json = stream.ToArray();
      }
      // The leading slash makes the path absolute: the operation agent-detect resolves to
      // /api/agent-detect at the root of BaseUri.
      Uri uri = new Uri(BaseUri, "/api/" + operation);
      using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uri)) {
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessCode);
        request.Content = new ByteArrayContent(json);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        HttpResponseMessage response;
        // A timeout surfaces as TaskCanceledException and a network error as HttpRequestException.
        // Both become an AgentFailure without a status, and the inner exception's message is
        // preferred when there is one.
        try { response = await http.SendAsync(request).ConfigureAwait(false); }
        catch (TaskCanceledException) { throw new AgentFailure("L’agent n’a pas répondu dans le délai imparti."); }
        catch (HttpRequestException error) { throw new AgentFailure("Agent injoignable : " + (error.InnerException?.Message ?? error.Message)); }
        using (response) {
          byte[] data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
          if (!response.IsSuccessStatusCode) {
            ErrorResponse error = TryRead<ErrorResponse>(data);
            // The server's error text wins when the body parses; otherwise the message embeds the
            // numeric status, for example HTTP 503.
            throw new AgentFailure(error?.Error ?? "L’agent n’a pas confirmé la requête (HTTP " + (int)response.StatusCode + ").", (int)response.StatusCode, error?.Code);
          }
          T result = TryRead<T>(data);
          // TryRead returns null both for malformed JSON and for a reply that does not cast to T,
          // so an unreadable success body also throws.
          if (result == null) throw new AgentFailure("Réponse de l’agent illisible.");
          return result;
        }
      }
    }

    private static T TryRead<T>(byte[] bytes) where T : class {
      try {
        // Any deserialization exception is swallowed and reported as null, and each caller decides
        // whether that is fatal.
        using (MemoryStream stream = new MemoryStream(bytes)) return new DataContractJsonSerializer(typeof(T)).ReadObject(stream) as T;
      } catch { return null; }
    }
  }
}
