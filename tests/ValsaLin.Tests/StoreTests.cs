/*
 * Checks MeetingStore, which keeps each meeting as a folder of WAV tracks plus small text files
 * for transcript, source and title, and rebuilds records by reading those folders back. Tests
 * share the same directories, so each uses its own folder names and filters listings. Keys,
 * settings and task proposals go through the same store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ValsaLin.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// Copies one 8000-sample file under each given name; at 16000 samples per second that is
        /// half a second per track.
        /// </summary>
        static string Meeting(string name, params string[] files)
        {
            var folder = Path.Combine(Setup.Recordings, name);
            Directory.CreateDirectory(folder);
            foreach (var file in files) File.Copy(Setup.Wave("piste.wav", new short[8000]), Path.Combine(folder, file), true);
            return folder;
        }

        [Fact]
        public void MeetingsAreListedNewestFirstAndRebuiltAsRecorded()
        {
            var older = Meeting("2025-03-01_09-00-00_aaaaaaaa", "micro.wav", "appel.wav");
            var newer = Meeting("2025-03-02_09-00-00_bbbbbbbb", "appel.wav");
            File.WriteAllText(Path.Combine(older, "transcription.txt"), "[00:00] Moi · bonjour");
            File.WriteAllText(Path.Combine(newer, "source.txt"), "Zoom");
            // A folder with no tracks is not a meeting: FromFolder returns null for it.
            Directory.CreateDirectory(Path.Combine(Setup.Recordings, "2025-03-03_09-00-00_cccccccc"));

            var listed = MeetingStore.Load().Where(m => m.Folder == older || m.Folder == newer).ToList();
            Assert.Equal(new[] { newer, older }, listed.Select(m => m.Folder));
            // micro.wav gives the user label and appel.wav the call label, in that order.
            Assert.Equal(new[] { Speaker.UserLabel, "Audio de l’appel" }, listed[1].Tracks.Select(t => t.Label));
            // A transcription.txt file is what marks a meeting as transcribed.
            Assert.True(listed[1].Transcribed);
            Assert.False(listed[0].Transcribed);
            // With no source.txt the source reads as Windows.
            Assert.Equal("Windows", listed[1].Source);
            // Without a titre.txt the title is derived from the time parsed from the folder name.
            Assert.Equal(MeetingStore.DefaultTitle(new DateTime(2025, 3, 2, 9, 0, 0), true), listed[0].Title);
            Assert.Equal(TimeSpan.FromSeconds(0.5), listed[0].Duration);
            Assert.Null(MeetingStore.FromFolder(Path.Combine(Setup.Recordings, "2025-03-03_09-00-00_cccccccc")));
        }

        [Fact]
        public void RenameRefusesABlankOrUnchangedTitle()
        {
            var record = MeetingStore.FromFolder(Meeting("2025-04-01_10-00-00_dddddddd", "appel.wav"));
            // A blank title, or one equal to the current title, returns false and writes nothing.
            Assert.False(MeetingStore.Rename(record, "   "));
            Assert.False(MeetingStore.Rename(record, record.Title));
            Assert.False(File.Exists(Path.Combine(record.Folder, "titre.txt")));
            // Surrounding spaces are trimmed before the title is saved and read back.
            Assert.True(MeetingStore.Rename(record, " Revue produit "));
            Assert.Equal("Revue produit", MeetingStore.FromFolder(record.Folder).Title);
        }

        [Fact]
        public void AnImportedFileBecomesAMeetingAndCanBeDeleted()
        {
            Assert.Null(MeetingStore.AddImported(Path.Combine(Setup.Data, "absent.wav")));
            var imported = MeetingStore.AddImported(Setup.Wave("Entretien.wav", new short[32000]));

            // The title is the file name without its extension, and 32000 samples give two
            // seconds.
            Assert.Equal("Entretien", imported.Title);
            Assert.Equal("Import", imported.Source);
            Assert.Null(Assert.Single(imported.Tracks).Label);
            Assert.Equal(TimeSpan.FromSeconds(2), imported.Duration);
            Assert.Contains(MeetingStore.Load(), m => m.Folder == imported.Folder);

            MeetingStore.Delete(imported);
            Assert.False(Directory.Exists(imported.Folder));
            Assert.DoesNotContain(MeetingStore.Load(), m => m.Folder == imported.Folder);
        }

        [Fact]
        public void ProposalsRoundTripWithoutTheLaunchInFlight()
        {
            var folder = Meeting("2025-05-01_10-00-00_eeeeeeee", "appel.wav");
            Assert.Empty(MeetingStore.LoadProposals(folder));
            var task = new DetectedTask { Id = "t1", Title = "Envoyer le devis", Task = "Envoyer le devis au client", ExecutorRaw = "devin", Approval = "a1" };
            MeetingStore.SaveProposals(folder, new List<TaskProposal>
            {
                new TaskProposal { Review = task, State = ProposalState.Launched, SessionUrl = "https://app.devin.ai/sessions/1", Launching = true },
            });

            var loaded = Assert.Single(MeetingStore.LoadProposals(folder));
            var review = Assert.IsType<DetectedTask>(loaded.Review);
            Assert.Equal(("t1", "Envoyer le devis au client", "a1"), (review.Id, review.Task, review.Approval));
            Assert.Equal(ProposalState.Launched, loaded.State);
            Assert.Equal("https://app.devin.ai/sessions/1", loaded.SessionUrl);
            // Launching is saved as true but comes back false, so the in-flight flag is not
            // persisted, while the review fields, state and session address are.
            Assert.False(loaded.Launching);
        }

        [Fact]
        public void SettingsSurviveAndSecretsAreNotStoredInPlainText()
        {
            MeetingStore.SaveKey("gl-secret-123");
            MeetingStore.SaveAgentCode("equipe-456");
            MeetingStore.SaveSite("https://valsalin.example");
            MeetingStore.SaveLiveEnabled(false);
            MeetingStore.SaveZoomEnabled(true);

            Assert.Equal("gl-secret-123", MeetingStore.LoadKey());
            Assert.Equal("equipe-456", MeetingStore.LoadAgentCode());
            Assert.Equal("https://valsalin.example", MeetingStore.LoadSite());
            Assert.False(MeetingStore.LoadLiveEnabled());
            Assert.True(MeetingStore.LoadZoomEnabled());
            foreach (var file in Directory.GetFiles(Path.Combine(Setup.Data, "ValsaLin")))
                Assert.DoesNotContain("gl-secret-123", Encoding.UTF8.GetString(File.ReadAllBytes(file)));

            MeetingStore.SaveKey("");
            MeetingStore.SaveAgentCode("");
            MeetingStore.SaveLiveEnabled(true);
            MeetingStore.SaveZoomEnabled(false);
            // Saving an empty key or code clears it, and loading then gives an empty string rather
            // than null.
            Assert.Equal("", MeetingStore.LoadKey());
            Assert.Equal("", MeetingStore.LoadAgentCode());
        }
    }
}
