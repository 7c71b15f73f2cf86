/*
 * Collects live utterances per track, lines the tracks up on a shared clock, and hides microphone
 * lines that echo the call audio. Apply adds, replaces or removes an utterance keyed by track and
 * id. NoteFirstAudio records when each track first had audio. Lines builds a sorted snapshot from
 * both, shifting times by each track's offset and dropping echoes. All state is guarded by one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ValsaLin;

internal sealed class LiveUtterance
{
    public LiveUtterance(string id, string text, double start, bool isFinal)
    {
        Id = id;
        Text = text;
        Start = start;
        IsFinal = isFinal;
    }

    public string Id { get; }
    public string Text { get; }
    public double Start { get; }
    public bool IsFinal { get; }
}

internal sealed class LiveLine
{
    public LiveLine(string id, double time, string track, string text, bool isFinal)
    {
        Id = id;
        Time = time;
        Track = track;
        Text = text;
        IsFinal = isFinal;
    }

    public string Id { get; }
    public double Time { get; }
    public string Track { get; }
    public string Text { get; }
    public bool IsFinal { get; }
    /// <summary>
    /// The "Micro" track is shown under the user's label, and any other track under its own name.
    /// </summary>
    public string Formatted => LiveTranscript.Line(Time, Track == "Micro" ? Speaker.UserLabel : Track, Text);
}

internal sealed class LiveTranscript
{
    private readonly object gate = new();
    private readonly Dictionary<string, LiveUtterance> utterances = [];
    private readonly Dictionary<string, double> firstAudio = [];

    /// <summary>
    /// The format is always minutes:seconds, so minutes can pass 59, e.g. 3725 gives "[62:05]".
    /// </summary>
    public static string Line(double start, string label, string text)
    {
        var seconds = (int)(double.IsNaN(start) || double.IsInfinity(start)
            ? 0
            : Math.Min(Math.Max(0, start), 86_400));
        return $"[{seconds / 60:00}:{seconds % 60:00}] {label} · {text}";
    }

    public void NoteFirstAudio(string track, double seconds)
    {
        // Only the first value per track is kept, and later calls are ignored.
        lock (gate)
            if (!firstAudio.ContainsKey(track)) firstAudio[track] = seconds;
    }

    public void Apply(LiveUtterance utterance, string track)
    {
        lock (gate)
        {
            // The newline joins track and id so the same id on two tracks never collides; Lines
            // recovers the track by cutting at the first newline. Blank text removes the
            // utterance.
            var key = track + "\n" + utterance.Id;
            if (string.IsNullOrWhiteSpace(utterance.Text))
                utterances.Remove(key);
            else
                utterances[key] = utterance;
        }
    }

    public List<LiveLine> Lines
    {
        get
        {
            lock (gate)
            {
                // Each track is shifted by its first-audio time minus the earliest one. E.g. Micro
                // at 3.0 and call at 1.0 give an origin of 1, so a Micro utterance at 5 lands at
                // 7. A track with no recorded first audio is not shifted.
                var origin = firstAudio.Count == 0 ? 0 : firstAudio.Values.Min();
                var all = utterances
                    .Select(pair => {
                        var track = pair.Key.Substring(0, pair.Key.IndexOf('\n'));
                        var offset = firstAudio.TryGetValue(track, out var start) ? start - origin : 0;
                        return new LiveLine(
                            track + "-" + pair.Value.Id,
                            pair.Value.Start + offset,
                            track,
                            pair.Value.Text,
                            pair.Value.IsFinal);
                    })
                    .OrderBy(line => line.Time)
                    .ThenBy(line => line.Id, StringComparer.Ordinal)
                    .ToList();
                var call = all.Where(line => line.Track != "Micro").ToList();
                return all.Where(line => !IsEcho(line, call)).ToList();
            }
        }
    }

    /// <summary>
    /// A Micro line of at least three words is an echo when at least 70% of its words appear in
    /// call lines within 10 seconds, e.g. 7 of 10 words gives 0.7 and the line is dropped.
    /// </summary>
    private static bool IsEcho(LiveLine line, List<LiveLine> call)
    {
        if (line.Track != "Micro") return false;
        var microphone = Words(line.Text);
        if (microphone.Count < 3) return false;
        var nearby = new HashSet<string>(call
            .Where(candidate => Math.Abs(candidate.Time - line.Time) <= 10)
            .SelectMany(candidate => Words(candidate.Text)));
        if (nearby.Count == 0) return false;
        var matches = microphone.Count(nearby.Contains);
        return matches / (double)microphone.Count >= 0.7;
    }

    private static List<string> Words(string text)
    {
        // FormD splits accents off, and the dropped nonspacing marks make "Été" compare as "ete".
        var normalized = text.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) != UnicodeCategory.NonSpacingMark)
                builder.Append(char.ToLowerInvariant(character));
        }
        return builder.ToString()
            .Split([' ', '\n', '\t', ',', '.', ';', ':', '!', '?', '’', '\'', '"', '(', ')', '-'], StringSplitOptions.RemoveEmptyEntries)
            .ToList();
    }

    /// <summary>
    /// ConfirmedText keeps only final lines, while FinalText includes interim ones too. Each
    /// rebuilds Lines on every read.
    /// </summary>
    public string ConfirmedText => string.Join("\n", Lines.Where(line => line.IsFinal).Select(line => line.Formatted));
    public string FinalText => string.Join("\n", Lines.Select(line => line.Formatted));
}
