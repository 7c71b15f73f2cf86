/*
 * Exercises the program's network clients end to end: GladiaClient turning tracks into timestamped
 * transcript lines, and AgentClient checking a team code, preparing a task through clarification
 * turns, launching it, and feeding TaskDetector. Each agent call builds a fresh client from the
 * site and team code, so only server-side state carries between requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ValsaLin.Tests
{
    /// <summary>The program's clients against the stand-in servers, started with Trello off.</summary>
    [Collection("Stand-ins")]
    public class ServiceTests
    {
        /// <summary>
        /// Defaults to the valid team code; passing another code is how the refusal path is
        /// reached.
        /// </summary>
        static AgentClient Agent(string code = Setup.AgentCode) => new AgentClient(AgentClient.ServerUri(Setup.Site.AbsoluteUri), code);

        [Fact]
        public async Task TranscribeMergesTheTracksInTimeOrder()
        {
            var tracks = new List<AudioTrack>
            {
                new AudioTrack(Setup.Speech("something"), Speaker.UserLabel),
                new AudioTrack(Setup.Speech("goforward"), "Audio de l’appel"),
                new AudioTrack(Setup.Wave("silence.wav", new short[16000])),
            };
            var text = await new GladiaClient().TranscribeAsync(tracks, Setup.GladiaKey, CancellationToken.None);
            // One line per track, in track order, each with its start time and label; the user
            // label prints as Moi, and the one-second silent track gives the no-speech sentence
            // instead of being dropped.
            Assert.Equal(string.Join(Environment.NewLine, "[00:00] Moi · go somewhere and do something", "[00:00] Audio de l’appel · go forward ten meters", "Aucune parole reconnue."), text);

            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => new GladiaClient().TranscribeAsync(tracks.Take(1), "mauvaise-cle", CancellationToken.None));
            Assert.StartsWith("Gladia a refusé la clé", refused.Message);
        }

        [Fact]
        public async Task TheTeamCodeGivesItsAccessAndAWrongOneIsRefused()
        {
            var access = await Agent().AccessAsync();
            // The Trello flag is off because the server runs with Trello disabled, while planning
            // and the Devin flag stay on.
            Assert.Equal((true, false, true), (access.Planning, access.Trello, access.Devin));
            var refused = await Assert.ThrowsAsync<AgentFailure>(() => Agent("faux").AccessAsync());
            Assert.Equal(401, refused.Status);
        }

        [Fact]
        public async Task ATaskIsPreparedAskedAboutAndLaunched()
        {
            var client = Agent();
            // With no clarification turns yet, the server answers with a question rather than a
            // ready task.
            var asked = await client.PrepareAsync("Corriger le bug de connexion", "[00:12] Moi · le bug de connexion revient", new List<AgentClarification>());
            Assert.True(asked.NeedsClarification);

            var turns = new List<AgentClarification> { new AgentClarification { Question = asked.Question, Answer = "https://github.com/equipe/app" } };
            var ready = await client.PrepareAsync("Corriger le bug de connexion", "[00:12] Moi · le bug de connexion revient", turns);
            Assert.True(ready.Ready);
            // The answer given to that question becomes the destination.
            Assert.Equal((AgentExecutor.Devin, "https://github.com/equipe/app"), (ready.Executor, ready.Destination));
            Assert.Equal(asked.Question, Assert.Single(ready.Turns).Question);

            var launched = await client.LaunchAsync(ready);
            Assert.StartsWith("https://app.devin.ai/", launched.Url);
            var again = await Assert.ThrowsAsync<AgentFailure>(() => client.LaunchAsync(ready));
            // Launching the same prepared task again gets 404, so a prepared task launches only
            // once.
            Assert.Equal(404, again.Status);
        }

        [Fact]
        public async Task ATrelloTaskWaitsForTheTeamToLinkTrello()
        {
            var ready = await Agent().PrepareAsync("Créer la fiche sur https://trello.com/b/equipe/sprint", "", new List<AgentClarification>());
            Assert.True(ready.UsesTrello);
            var refused = await Assert.ThrowsAsync<AgentFailure>(() => Agent().LaunchAsync(ready));
            // The task text names a Trello board, so it is marked as using Trello, and launching
            // fails with the trello_setup code while the team has none linked.
            Assert.Equal("trello_setup", refused.Code);
        }

        [Fact]
        public async Task TasksHeardInTheCallAreProposedThenLaunched()
        {
            var client = Agent();
            var text = "[00:00] Audio de l’appel · go forward ten meters\n[00:04] Moi · thank you";
            var proposals = new List<TaskProposal>();
            var detector = new TaskDetector(() => text, client.DetectAsync, new InlineContext());
            detector.NewProposal += proposals.Add;
            // Tick reads the transcript as it stands and the thank-you line yields nothing; the
            // line appended afterwards is only seen by FinishAsync, so two proposals arrive in
            // transcript order.
            await detector.Tick();
            text += "\n[00:09] Moi · go somewhere and do something";
            await detector.FinishAsync();

            Assert.Equal(new[] { "go forward ten meters", "go somewhere and do something" }, proposals.Select(p => p.Review.Title));
            var launched = await client.LaunchAsync(proposals[0].Review);
            Assert.Equal(AgentExecutor.Devin, launched.Executor);
        }
    }
}
