using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace ValsaLin
{
    /// <summary>One meeting, read back from its folder.</summary>
    internal sealed class MeetingRecord
    {
        public string Folder { get; set; }
        public string Title { get; set; }
        public DateTime Date { get; set; }
        public TimeSpan Duration { get; set; }
        public string Source { get; set; }
        public List<AudioTrack> Tracks { get; set; }
        public bool Transcribed { get; set; }
        public string NotesPath => Path.Combine(Folder, "notes.txt");
        public string TranscriptPath => Path.Combine(Folder, "transcription.txt");
    }

    /// <summary>
    /// Meetings and settings on disk, under the same LocalApplicationData\ValsaLin folder that
    /// AudioCapture records into: one folder per meeting, one small file per setting.
    /// </summary>
    internal static class MeetingStore
    {
        const string CallLabel = "Audio de l’appel";
        // The name AddImported gives the copied file; its extension stays the original one.
        const string ImportName = "import";
        static readonly CultureInfo French = new CultureInfo("fr-FR");

        // Read on every call rather than once, so the folder follows the environment it runs in.
        static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsaLin");
        static string Recordings => Path.Combine(Root, "Recordings");

        public static List<MeetingRecord> Load()
        {
            if (!Directory.Exists(Recordings)) return new List<MeetingRecord>();
            return Directory.GetDirectories(Recordings).Select(FromFolder).Where(m => m != null)
                .OrderByDescending(m => m.Date).ThenByDescending(m => m.Folder, StringComparer.Ordinal).ToList();
        }

        public static MeetingRecord FromFolder(string folder)
        {
            if (!Directory.Exists(folder)) return null;
            // The order AudioCapture records them in: the microphone, then the call.
            var tracks = new List<AudioTrack>();
            var micro = Path.Combine(folder, "micro.wav");
            if (File.Exists(micro)) tracks.Add(new AudioTrack(micro, Speaker.UserLabel));
            var call = Path.Combine(folder, "appel.wav");
            if (File.Exists(call)) tracks.Add(new AudioTrack(call, CallLabel));
            // An imported file has no label, so Gladia's speakers name its lines.
            tracks.AddRange(Directory.GetFiles(folder, ImportName + ".*").OrderBy(f => f, StringComparer.Ordinal).Select(f => new AudioTrack(f)));
            if (tracks.Count == 0) return null;

            var name = Path.GetFileName(folder);
            var date = name.Length >= 19 && DateTime.TryParseExact(name.Substring(0, 19), "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                ? parsed : Directory.GetCreationTime(folder);
            var source = ReadText(Path.Combine(folder, "source.txt")) ?? "Windows";
            var record = new MeetingRecord
            {
                Folder = folder, Date = date, Source = source, Tracks = tracks,
                Title = ReadText(Path.Combine(folder, "titre.txt")) ?? DefaultTitle(date, source == "Zoom"),
                Duration = tracks.Select(t => WaveLength(t.Path)).Max(),
            };
            record.Transcribed = ReadText(record.TranscriptPath) != null;
            return record;
        }

        /// <summary>Trimmed file text, or null when the file is missing or blank.</summary>
        static string ReadText(string path)
        {
            var text = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            return text.Length > 0 ? text : null;
        }

        static TimeSpan WaveLength(string path)
        {
            if (!path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) return TimeSpan.Zero;
            // A track still being written is locked or has no final header yet: it counts as empty.
            try { using (var reader = new WaveFileReader(path)) return reader.TotalTime; }
            catch (Exception) { return TimeSpan.Zero; }
        }

        public static bool Rename(MeetingRecord record, string title)
        {
            title = (title ?? "").Trim();
            if (title.Length == 0 || title == record.Title) return false;
            File.WriteAllText(Path.Combine(record.Folder, "titre.txt"), title);
            return true;
        }

        public static void Delete(MeetingRecord record)
        {
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(record.Folder,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
        }

        public static MeetingRecord AddImported(string path)
        {
            if (!File.Exists(path)) return null;
            // Named like AudioCapture's folders, so imports sort among recordings by date.
            var folder = Path.Combine(Recordings, DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            File.Copy(path, Path.Combine(folder, ImportName + Path.GetExtension(path).ToLowerInvariant()));
            File.WriteAllText(Path.Combine(folder, "titre.txt"), Path.GetFileNameWithoutExtension(path));
            File.WriteAllText(Path.Combine(folder, "source.txt"), "Import");
            return FromFolder(folder);
        }

        public static List<TaskProposal> LoadProposals(string folder)
        {
            var path = Path.Combine(folder, "propositions.json");
            if (!File.Exists(path)) return new List<TaskProposal>();
            using (var stream = File.OpenRead(path))
                return (List<TaskProposal>)new DataContractJsonSerializer(typeof(List<TaskProposal>)).ReadObject(stream);
        }

        public static void SaveProposals(string folder, List<TaskProposal> proposals)
        {
            using (var stream = File.Create(Path.Combine(folder, "propositions.json")))
                new DataContractJsonSerializer(typeof(List<TaskProposal>)).WriteObject(stream, proposals);
        }

        public static string LoadKey() => LoadSecret("cle-gladia.bin");
        public static void SaveKey(string key) => SaveSecret("cle-gladia.bin", key);
        public static string LoadAgentCode() => LoadSecret("code-agent.bin");
        public static void SaveAgentCode(string code) => SaveSecret("code-agent.bin", code);
        public static string LoadSite() => ReadText(Path.Combine(Root, "site.txt")) ?? "";
        public static void SaveSite(string address) => Save("site.txt", address);
        public static bool LoadLiveEnabled() => ReadText(Path.Combine(Root, "direct.txt")) != "0";
        public static void SaveLiveEnabled(bool enabled) => Save("direct.txt", enabled ? "1" : "0");
        public static bool LoadZoomEnabled() => ReadText(Path.Combine(Root, "zoom.txt")) == "1";
        public static void SaveZoomEnabled(bool enabled) => Save("zoom.txt", enabled ? "1" : "0");

        static void Save(string name, string text)
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, name), text);
        }

        // Secrets are encrypted for the current Windows user; empty text removes the file.
        static string LoadSecret(string name)
        {
            var path = Path.Combine(Root, name);
            if (!File.Exists(path)) return "";
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
        }

        static void SaveSecret(string name, string value)
        {
            var path = Path.Combine(Root, name);
            if (string.IsNullOrEmpty(value)) { File.Delete(path); return; }
            Directory.CreateDirectory(Root);
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }

        public static string DateLine() => DateTime.Now.ToString("dddd d MMMM", French).ToUpper(French);
        public static string Day(DateTime date)
        {
            var day = date.ToString("dddd d MMMM yyyy", French);
            return char.ToUpper(day[0], French) + day.Substring(1);
        }
        public static string Time(DateTime date) => date.ToString("HH:mm", CultureInfo.InvariantCulture);
        // Clock style, as in a player: 4:05 under an hour, 1:02:05 from an hour up.
        public static string DurationText(TimeSpan duration) => duration.TotalHours >= 1
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", (int)duration.TotalHours, duration.Minutes, duration.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", duration.Minutes, duration.Seconds);
        public static string DefaultTitle(DateTime date, bool zoom) =>
            (zoom ? "Réunion Zoom du " : "Réunion du ") + date.ToString("d MMMM", French) + " à " + Time(date);
    }
}
