/*
 * Drives the Notebook window through its private members, reached by name with Setup.Field and
 * Setup.Call. Renaming a field such as pageByName or a method such as ShowPage therefore breaks
 * these tests at run time, not at compile time. Most tests create a meeting with
 * MeetingStore.AddImported from a generated WAV, open the window and pump its messages with
 * Application.DoEvents. They then check the visible page, a control's text or what MeetingStore
 * keeps on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ValsaLin.Tests
{
    public class NotebookTests
    {
        /// <summary>
        /// Shows the window and then processes the messages queued by Show, so the pages exist and
        /// the start page is visible before a test reads controls.
        /// </summary>
        static Notebook Open()
        {
            var notebook = new Notebook();
            notebook.Show();
            Application.DoEvents();
            return notebook;
        }

        /// <summary>
        /// Depth first: each child comes before its own descendants, and the parent itself is not
        /// included.
        /// </summary>
        static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

        static Control Page(Notebook notebook, string name) => Setup.Field<Dictionary<string, Control>>(notebook, "pageByName")[name];

        [Fact]
        public void EveryPageShows()
        {
            using var notebook = Open();
            Assert.True(Page(notebook, "Accueil").Visible);
            // Accueil comes last, so the loop also shows that returning to the start page works
            // after the others.
            foreach (var name in new[] { "Réunions", "Détail", "Agent", "Paramètres", "Compte", "Accueil" })
            {
                Setup.Call(notebook, "ShowPage", name);
                Application.DoEvents();
                Assert.True(Page(notebook, name).Visible, name);
            }
        }

        [Fact]
        public void ARowOpensItsMeetingAndTypedNotesAreSaved()
        {
            // 16000 zero samples, which the detail line is expected to show as 0:01 and one track.
            var imported = MeetingStore.AddImported(Setup.Wave("Point hebdo.wav", new short[16000]));
            using var notebook = Open();
            Setup.Call(notebook, "ShowPage", "Réunions");
            // The row is found by AccessibleName, expected to be the file name without its .wav.
            var row = All(Page(notebook, "Réunions")).OfType<MeetingRow>().First(r => r.AccessibleName == "Point hebdo");
            // Calls the protected handler directly with a left click at 10,10, since no real mouse
            // input reaches the window.
            Setup.Call(row, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));

            Assert.True(Page(notebook, "Détail").Visible);
            Assert.Equal("Point hebdo", Setup.Field<TextBox>(notebook, "detailTitle").Text);
            Assert.Contains("0:01 · 1 piste", Setup.Field<Label>(notebook, "detailMeta").Text);
            Setup.Field<TextBox>(notebook, "notes").Text = "Relancer le client";
            // Setting the text alone is expected to write the notes file, with no save step.
            Assert.Equal("Relancer le client", File.ReadAllText(imported.NotesPath));
        }

        [Fact]
        public void TheDetailTitleRenamesTheMeeting()
        {
            var imported = MeetingStore.AddImported(Setup.Wave("Avant.wav", new short[1600]));
            using var notebook = Open();
            Setup.Call(notebook, "OpenMeeting", imported, false);
            Setup.Field<TextBox>(notebook, "detailTitle").Text = "  Après  ";
            // The padded title is expected to be trimmed and saved, both in the meeting folder and
            // in the list MeetingStore.Load returns.
            Setup.Call(notebook, "CommitTitle");
            Assert.Equal("Après", MeetingStore.FromFolder(imported.Folder).Title);
            Assert.Contains(MeetingStore.Load(), m => m.Title == "Après");
        }

        [Fact]
        public void TheTranscriptIsCopied()
        {
            var imported = MeetingStore.AddImported(Setup.Wave("Copie.wav", new short[1600]));
            File.WriteAllText(imported.TranscriptPath, "[00:00] Voix 1 · bonjour");
            using var notebook = Open();
            Setup.Call(notebook, "OpenMeeting", MeetingStore.FromFolder(imported.Folder), false);
            Setup.Field<Capsule>(notebook, "copy").PerformClick();
            // The copy capsule is expected to put the transcript file's text on the clipboard
            // unchanged.
            Assert.Equal("[00:00] Voix 1 · bonjour", Clipboard.GetText());
        }

        [Fact]
        public void TypingTheAnswerToTheAgentsQuestionEnablesSendingIt()
        {
            using var notebook = Open();
            Setup.Call(notebook, "ShowPage", "Agent");
            // A link typed as the answer is expected to enable the send capsule.
            Setup.Field<TextBox>(notebook, "answerField").Text = "https://github.com/equipe/app";
            Assert.True(Setup.Field<Capsule>(notebook, "addAnswer").Enabled);
        }

        [Fact]
        public void IgnoringAProposalWhileRecordingLeavesTheOpenMeetingsProposals()
        {
            var imported = MeetingStore.AddImported(Setup.Wave("Revue.wav", new short[1600]));
            var launched = new DetectedTask { Id = "t1", Title = "Envoyer le devis", ExecutorRaw = "devin" };
            // The opened meeting starts with one launched proposal. Its saved file text is kept to
            // prove later that ignoring another proposal leaves it as it was.
            MeetingStore.SaveProposals(imported.Folder, new List<TaskProposal> { new TaskProposal { Review = launched, State = ProposalState.Launched, SessionUrl = "https://app.devin.ai/sessions/1" } });
            var file = Path.Combine(imported.Folder, "propositions.json");
            var saved = File.ReadAllText(file);
            Environment.SetEnvironmentVariable("VALSALIN_LOOPBACK_WAV", Setup.Wave("appel-source.wav", new short[16000]));
            using var notebook = Open();
            Setup.Call(notebook, "OpenMeeting", imported, false);
            // RecordAsync returns its Task, which the test waits on below while pumping messages.
            var recording = (Task)Setup.Call(notebook, "RecordAsync");
            // The recording's own proposals replace the meeting's once its devices are open.
            while (Setup.Field<List<TaskProposal>>(notebook, "proposals").Count > 0) Application.DoEvents();
            // A pending proposal added to the recording's list gives the Ignorer capsule something
            // to act on.
            Setup.Field<List<TaskProposal>>(notebook, "proposals").Add(new TaskProposal { Review = new DetectedTask { Id = "t2", Title = "Relancer le client", ExecutorRaw = "devin" } });
            Setup.Call(notebook, "ShowPage", "Agent");
            // t2 is the only proposal on the Agent page at this point, so the first Ignorer
            // capsule is its own.
            Setup.Call(All(notebook).OfType<Capsule>().First(c => c.Text == "Ignorer"), "OnClick", EventArgs.Empty);
            // Ignoring during the recording must not rewrite the opened meeting's proposals file.
            Assert.Equal(saved, File.ReadAllText(file));

            Setup.Field<AudioCapture>(notebook, "capture").Stop();
            while (!recording.IsCompleted) Application.DoEvents();
            var recorded = Setup.Field<MeetingRecord>(notebook, "current");
            Assert.NotEqual(imported.Folder, recorded.Folder);
            // The recording's own folder is expected to hold exactly the proposal that was
            // ignored, with that state.
            Assert.Equal(ProposalState.Ignored, Assert.Single(MeetingStore.LoadProposals(recorded.Folder)).State);
        }

        [Fact]
        public void ATrayNoticeBringsItsPage()
        {
            using var notebook = Open();
            // The third argument, Agent, is the page a click on this notice is expected to open.
            Setup.Call(notebook, "Notify", "À valider : tâche", "Devin", "Agent", ToolTipIcon.None);
            Setup.Call(notebook, "OpenFromNotification");
            Assert.True(Page(notebook, "Agent").Visible);
            // The target is used once: a later click only restores the window.
            Setup.Call(notebook, "ShowPage", "Compte");
            Setup.Call(notebook, "OpenFromNotification");
            Assert.True(Page(notebook, "Compte").Visible);
        }
    }
}
