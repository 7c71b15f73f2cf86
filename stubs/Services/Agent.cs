// Stand-in for the team's agent server (/api/agent-*), a planning service that hands tasks to
// Devin or H Computer Use. It plans by plain rules: a task goes to the first link it is given,
// and a transcript line with an action word becomes a proposed task.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace ValsaLin.Services;

public record AgentOptions(string Code, bool Planning, bool Trello, bool Devin, string Destination);

public static partial class Agent
{
    public record Clarification(string question, string answer);
    public record PrepareRequest(string? task, string? transcript, List<Clarification>? clarifications);
    public record KnownTask(string? @ref, string? title, string? task);
    public record DetectRequest(string? transcript, List<KnownTask>? known);
    public record ExecuteRequest(string? approval, bool confirmed);
    record Review(string Executor, string Destination);

    [GeneratedRegex(@"https?://[^\s""'<>«»]+")]
    private static partial Regex Link();
    [GeneratedRegex(@"\b(faire|fais|créer|crée|envoyer|envoie|préparer|prépare|corriger|corrige|ajouter|ajoute|vérifier|vérifie|appeler|appelle|go|do|send|create|make|fix|prepare|add|check|call|write)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ActionWord();

    static readonly ConcurrentDictionary<string, Review> Approvals = new();

    public static void Map(WebApplication app, AgentOptions options)
    {
        var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization == "Bearer " + options.Code
                ? await next(context)
                : Results.Json(new { error = "Code d’accès refusé par le serveur de l’équipe.", code = "invalid_code" }, statusCode: 401));

        api.MapPost("/agent-access", () => Results.Json(new { planning = options.Planning, trello = options.Trello, devin = options.Devin }));

        api.MapPost("/agent-prepare", (PrepareRequest request) =>
        {
            var task = (request.task ?? "").Trim();
            var transcript = (request.transcript ?? "").Trim();
            var turns = request.clarifications ?? [];
            var link = new[] { task }.Concat(turns.Select(t => t.answer)).Append(transcript)
                .Select(text => Link().Match(text ?? "")).FirstOrDefault(match => match.Success)?.Value.TrimEnd('.', ',', ';', ':', ')');
            if (link == null)
                return Results.Json(new { status = "needs_clarification", question = "Où faut-il créer cette tâche ? Donne le lien du tableau Trello ou du dépôt." });
            var what = Link().Replace(task.Length > 0 ? task : FirstLine(transcript), "").Trim();
            return Results.Json(Ready(link, what, FirstLine(transcript), turns));
        });

        api.MapPost("/agent-detect", (DetectRequest request) =>
        {
            var known = request.known ?? [];
            var tasks = new List<object>();
            var seen = new HashSet<string>(known.Select(k => k.task ?? ""));
            foreach (var line in (request.transcript ?? "").Split('\n'))
            {
                // A transcript line reads "[00:05] Speaker · what was said".
                var said = line.Contains(" · ") ? line[(line.IndexOf(" · ") + 3)..].Trim() : line.Trim();
                if (!ActionWord().IsMatch(said) || !seen.Add(said)) continue;
                tasks.Add(Ready(options.Destination, said, said, []));
            }
            return Results.Json(new { tasks });
        });

        api.MapPost("/agent-execute", (ExecuteRequest request) =>
        {
            if (request.approval == null || !Approvals.TryGetValue(request.approval, out var review))
                return Results.Json(new { error = "Cette validation est inconnue ou a expiré. Prépare la tâche à nouveau.", code = "unknown_approval" }, statusCode: 404);
            if (review.Executor == "computer_use" && IsTrello(review.Destination) && !options.Trello)
                return Results.Json(new { error = "Ton équipe doit relier Trello avant de lancer cette tâche.", code = "trello_setup" }, statusCode: 409);
            if (review.Executor == "devin" && !options.Devin)
                return Results.Json(new { error = "Devin n’est pas activé pour ton équipe.", code = "devin_disabled" }, statusCode: 403);
            Approvals.TryRemove(request.approval, out _);
            // No session is opened here. The url is made up from a fresh Guid, while the server
            // this imitates hands the approved task to its executor.
            var host = review.Executor == "devin" ? "app.devin.ai" : "platform.hcompany.ai";
            return Results.Json(new { executor = review.Executor, url = $"https://{host}/sessions/{Guid.NewGuid():N}" });
        });
    }

    static bool IsTrello(string destination) =>
        Uri.TryCreate(destination, UriKind.Absolute, out var uri) && uri.Host is "trello.com" or "www.trello.com";

    static string FirstLine(string text) => text.Split('\n')[0].Trim();

    /// <summary>A review ready to launch, remembered under a fresh approval token.</summary>
    static object Ready(string destination, string what, string quote, List<Clarification> turns)
    {
        var executor = IsTrello(destination) ? "computer_use" : "devin";
        var approval = Guid.NewGuid().ToString("N");
        Approvals[approval] = new Review(executor, destination);
        var title = what.Length == 0 ? "Tâche de la réunion" : what.Length > 60 ? what[..60].TrimEnd() + "…" : what;
        return new
        {
            status = "ready", id = "t-" + approval[..8], executor, destination, title,
            task = what.Length > 0 ? what : title, quote, clarifications = turns, approval,
        };
    }
}
