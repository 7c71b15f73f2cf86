/*
 * Runs the main desktop window of a meeting recorder. It records microphone and call audio, can
 * stream a live transcript, sends finished tracks to Gladia for transcription, stores each meeting
 * in its own folder through MeetingStore, and lets the user prepare and launch agent tasks through
 * AgentClient. The constructor loads saved settings, builds one control per page into pageByName,
 * and wires events; ShowPage then switches which page is visible, and reparents the shared Agent
 * and Integrations panels where needed. RecordAsync drives a recording from capture start, through
 * the meeting window, live finish and file writes, to OpenMeeting on the new folder. The flags
 * busy, capture and agentBusy gate meeting switching, while current, tracks, audioFolder and
 * proposals describe the open meeting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ValsaLin
{
    /// <summary>The main window: records, transcribes and reviews meetings.</summary>
    internal sealed class Notebook : Form
    {
        /// <summary>
        /// Buttons live in fields so the constructor's event wiring, the page builders' layout and
        /// RefreshActions all reach the same instances. RefreshActions recomputes their Enabled and
        /// Visible state from busy, capture and the open meeting.
        /// </summary>
        readonly Capsule record = new Capsule("Commencer à enregistrer", CapsuleKind.Record);
        readonly Capsule import = new Capsule("Ouvrir un enregistrement", CapsuleKind.Ghost, "\uE8B7");
        readonly Capsule transcribe = new Capsule("Transcrire", CapsuleKind.Primary, "\uE8A4");
        readonly Capsule folder = new Capsule("Voir les pistes", CapsuleKind.Ghost, "\uE8B7");
        readonly Capsule copy = new Capsule("Copier la transcription", CapsuleKind.Ghost, "\uE8C8");
        readonly Capsule saveKey = new Capsule("Enregistrer la clé", CapsuleKind.Primary);
        readonly Capsule removeKey = new Capsule("Retirer", CapsuleKind.Ghost);
        readonly Capsule saveSite = new Capsule("Enregistrer l’adresse", CapsuleKind.Ghost);
        readonly Capsule agentButton = new Capsule("Agent", CapsuleKind.Ghost, "\uE99A");
        readonly Capsule newRecording = new Capsule("Nouvel enregistrement", CapsuleKind.Ghost, "\uE710");
        /// <summary>
        /// Starts hidden. RefreshActions shows it only while a capture runs and the meeting window
        /// still exists, so it can bring that window back after the user hides it.
        /// </summary>
        readonly Capsule showMeeting = new Capsule("Afficher la réunion", CapsuleKind.Ghost, "\uE7C4") { Visible = false };
        readonly Capsule renameMeeting = new Capsule("Renommer", CapsuleKind.Ghost, "\uE70F");
        readonly Capsule deleteMeeting = new Capsule("Supprimer", CapsuleKind.Ghost, "\uE74D");
        /// <summary>
        /// Hidden until OpenMeeting finds the incomplete marker file in the meeting folder. A
        /// successful TranscribeAsync or a DeleteMeeting of the open meeting hides it again.
        /// </summary>
        readonly Pill incompletePill = new Pill("Incomplète", PillKind.Run) { Visible = false, Margin = new Padding(0, 5, 0, 0) };
        /// <summary>
        /// Every edit is written to the open meeting's notes file through SaveNotes. Programmatic
        /// loads set suppressNotesSave first so that filling the box does not write it straight
        /// back.
        /// </summary>
        readonly TextBox notes = Editor("Notes de réunion");
        /// <summary>
        /// Read-only. OpenMeeting fills it from the meeting's transcript file and TranscribeAsync
        /// fills it from Gladia. Its text also feeds the copy button and the agent page's insert
        /// button.
        /// </summary>
        readonly TextBox transcript = Editor("Transcription", true);
        /// <summary>
        /// Masked input for the Gladia key. SaveKey trims it and stores the result, so an empty box
        /// removes the key.
        /// </summary>
        readonly TextBox keyField = Field("Clé API Gladia", true);
        readonly TextBox siteField = Field("Adresse du site ValsaLin");
        /// <summary>
        /// Shows whether a key is stored. RefreshKeyPill sets it from apiKey, never from the
        /// unsaved text in keyField.
        /// </summary>
        readonly Pill keyPill = new Pill("Aucune clé", PillKind.Wait);
        /// <summary>
        /// Shared status line on the home action bar. SetStatus hides it whenever it holds the idle
        /// text. A MaximumSize height of 0 with a fixed width lets long messages wrap instead of
        /// widening the bar.
        /// </summary>
        readonly Label status = new Label { AutoSize = true, ForeColor = Night.Ink2, Margin = new Padding(0, 0, 0, 8), MaximumSize = new Size(900, 0) };
        readonly Label keyMessage = new Label { AutoSize = true, ForeColor = Night.Ink2, Font = Night.Sans(9.5f), Margin = new Padding(0, 6, 0, 0) };
        /// <summary>
        /// Editable meeting title. CommitTitle saves it when the box loses focus or Enter is
        /// pressed.
        /// </summary>
        readonly TextBox detailTitle = new TextBox { BorderStyle = BorderStyle.None, Font = Night.Serif(25.5f), ForeColor = Night.Ink,
            BackColor = Night.Canvas, Margin = new Padding(0, 4, 0, 4) };
        readonly Label detailStatus = new Label { AutoSize = true, ForeColor = Night.Ink2, Font = Night.Sans(9.5f),
            Margin = new Padding(4, 0, 0, 0), Text = "Enregistrement prêt" };
        /// <summary>
        /// These two labels act as a segmented control. SelectDetailTab paints the selected one in
        /// Olive and the other in the surface colour.
        /// </summary>
        readonly Label tabTranscript = SegmentLabel("Transcription");
        readonly Label tabAgent = SegmentLabel("Agent");
        readonly Capsule listen = new Capsule("Écouter", CapsuleKind.Ghost, "\uE768");
        readonly Label detailMeta = new Label { AutoSize = true, ForeColor = Night.Ink2, Margin = new Padding(0, 0, 0, 18) };
        /// <summary>
        /// Assigned inside DetailPage, so SelectDetailTab checks it for null in case it runs before
        /// the pages exist.
        /// </summary>
        Panel detailBody;
        /// <summary>
        /// The notes and transcript split view. It shares detailBody with the reparented Agent
        /// page, and only one of the two is visible at a time.
        /// </summary>
        Control detailTranscriptView;
        /// <summary>
        /// Readiness indicators on the home page. RefreshReadiness rewrites their text and colour.
        /// </summary>
        readonly Label micDot = Dot();
        readonly Label audioDot = Dot();
        /// <summary>
        /// Clicking it jumps to settings and focuses the key box. RefreshReadiness swaps its text,
        /// colour and underline once a key exists.
        /// </summary>
        readonly LinkLabel keyDot = new LinkLabel { AutoSize = true, Font = Night.Sans(9.5f), LinkColor = Night.Ink,
            ActiveLinkColor = Night.Accent, LinkBehavior = LinkBehavior.AlwaysUnderline,
            Text = "●  Ajouter la clé Gladia", Margin = new Padding(0, 0, 18, 0) };
        /// <summary>
        /// Host for every page. Each page is docked to fill it, and ShowPage keeps exactly one page
        /// visible.
        /// </summary>
        readonly Panel pages = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        /// <summary>
        /// Keyed by the exact page names passed to AddPage. TryGetValue lookups quietly skip a
        /// missing name, but the indexer lookups in StartDetection would throw.
        /// </summary>
        readonly Dictionary<string, Control> pageByName = new();
        /// <summary>
        /// Filled by Nav, so only sidebar entries built through Nav can be highlighted by ShowPage.
        /// </summary>
        readonly Dictionary<string, Capsule> navByName = new();
        /// <summary>
        /// Rebuilt wholesale by Fill on each RefreshMeetings. recentHost holds the first five
        /// meetings and allHost holds all of them.
        /// </summary>
        readonly Panel recentHost = new Panel { Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0) };
        readonly Panel allHost = new Panel { Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0) };
        /// <summary>
        /// Assigned in the constructor rather than inline, because Card needs the notes and
        /// transcript editors that field initializers create first.
        /// </summary>
        readonly Glass notesCard;
        readonly Glass transcriptCard;
        readonly GladiaClient gladia = new GladiaClient();
        /// <summary>
        /// Drives PollZoom every 2 s. It runs only while the saved Zoom setting is on, and the
        /// settings toggle switches it.
        /// </summary>
        readonly System.Windows.Forms.Timer zoomTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        /// <summary>
        /// One level source is shared by the home bar and each meeting window's stop bar, so both
        /// show the same running meter.
        /// </summary>
        readonly RecordingLevel recordingLevel = new RecordingLevel();
        /// <summary>
        /// Tray icon used for balloon reminders. Its click handlers route through
        /// notificationTarget.
        /// </summary>
        readonly NotifyIcon tray = new NotifyIcon { Text = "ValsaLin" };
        /// <summary>
        /// Holds the proposal cards. AgentPage's resize handler raises its MinimumSize to keep the
        /// cards at page width.
        /// </summary>
        readonly Panel proposalsHost = new Panel { Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0), Width = 700 };
        /// <summary>
        /// Shown only while the live task detector reports an error, through the Changed handler
        /// set up in StartDetection.
        /// </summary>
        readonly Label detectorError = new Label { AutoSize = true, ForeColor = Night.Warn, Visible = false, MaximumSize = new Size(620, 0), Margin = new Padding(0, 0, 0, 10) };
        readonly TextBox requestField = Field("Demande");
        readonly TextBox excerptField = Editor("Extrait de réunion");
        readonly TextBox answerField = Field("Votre précision");
        readonly Label questionLabel = new Label { AutoSize = true, Font = Night.Sans(10.5f, true), ForeColor = Night.Ink, MaximumSize = new Size(600, 0), Margin = new Padding(0, 10, 0, 6) };
        readonly Label agentError = new Label { AutoSize = true, ForeColor = Night.Warn, Visible = false, MaximumSize = new Size(600, 0), Margin = new Padding(0, 8, 0, 0) };
        readonly Label agentHint = new Label { AutoSize = true, ForeColor = Night.Ink2, MaximumSize = new Size(600, 0), Margin = new Padding(0, 0, 0, 12) };
        readonly Capsule prepare = new Capsule("Préparer la tâche", CapsuleKind.Primary);
        readonly Capsule addAnswer = new Capsule("Ajouter cette précision", CapsuleKind.Primary);
        readonly Capsule insertTranscript = new Capsule("Insérer la transcription", CapsuleKind.Ghost);
        readonly Capsule connectAgent = new Capsule("Connecter l’agent", CapsuleKind.Ghost);
        /// <summary>
        /// Holds the single confirmation card for a manual preparation. RenderReview hides it
        /// unless the preparation is ready.
        /// </summary>
        readonly Panel reviewHost = new Panel { Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0, 12, 0, 0), Width = 620 };
        readonly LinkLabel executionLink = new LinkLabel { AutoSize = true, LinkColor = Night.Accent, ActiveLinkColor = Night.AccentHover, Visible = false, Margin = new Padding(0, 10, 0, 0) };
        /// <summary>
        /// Question and answer controls, visible only while the current preparation asks for
        /// clarification.
        /// </summary>
        readonly FlowLayoutPanel questionBlock = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, Margin = new Padding(0) };
        readonly TextBox serverField = Field("Adresse du site de l’équipe");
        readonly TextBox codeField = Field("Code d’accès de l’équipe", true);
        readonly Label integrationsIntro = new Label { AutoSize = true, ForeColor = Night.Ink2, MaximumSize = new Size(600, 0), Margin = new Padding(0, 0, 0, 14) };
        readonly Label integrationsIssue = new Label { AutoSize = true, ForeColor = Night.Warn, Visible = false, MaximumSize = new Size(600, 0), Margin = new Padding(0, 8, 0, 0) };
        readonly Pill gladiaPill = new Pill("Facultatif", PillKind.Wait);
        readonly Pill trelloPill = new Pill("Non connecté", PillKind.Wait);
        readonly Pill devinPill = new Pill("Non connecté", PillKind.Wait);
        readonly Capsule connect = new Capsule("Connecter", CapsuleKind.Primary);
        /// <summary>
        /// Together with disconnect, visible only once agentAccess is known. connect shows in the
        /// opposite case (see RefreshIntegrationsPage).
        /// </summary>
        readonly Capsule verifyAccess = new Capsule("Vérifier les accès", CapsuleKind.Primary) { Visible = false };
        readonly Capsule disconnect = new Capsule("Déconnecter", CapsuleKind.Ghost) { Visible = false };
        /// <summary>
        /// Reloaded from MeetingStore on every RefreshMeetings, so on-disk changes such as renames
        /// and deletes show up on the next list refresh.
        /// </summary>
        List<MeetingRecord> meetings = new();
        /// <summary>
        /// Tracks of the open meeting. Transcribing is enabled only when this list is non-empty,
        /// and listen opens the first entry.
        /// </summary>
        List<AudioTrack> tracks = new();
        /// <summary>
        /// Replaced with a fresh instance whenever the Zoom toggle changes, so any state the
        /// previous detector had built up is dropped.
        /// </summary>
        ZoomMeetingDetector zoomDetector = new();
        /// <summary>
        /// The open meeting, or null. During a recording it stays the meeting that was open before
        /// the call, which is why PersistProposals avoids saving into it then.
        /// </summary>
        MeetingRecord current;
        /// <summary>
        /// Non-null only while TranscribeAsync runs. FormClosing cancels it, and PersistProposals
        /// uses it to tell a transcription apart from a recording, since both set busy.
        /// </summary>
        CancellationTokenSource transcriptionCancellation;
        /// <summary>
        /// Non-null exactly while a recording is in progress. Ctrl+R, FormClosing, RefreshActions
        /// and the meeting-switch guards all test it.
        /// </summary>
        AudioCapture capture;
        string audioFolder;
        string apiKey;
        Uri agentSite;
        /// <summary>
        /// True for the whole of RecordAsync and TranscribeAsync, including the device-opening
        /// phase before capture has started.
        /// </summary>
        bool busy;
        /// <summary>
        /// Tri-state readiness flag. True once any meeting has a track ending in the call-audio
        /// file name, null means unverified, and this class never assigns false.
        /// </summary>
        bool? systemAudioOk;
        /// <summary>
        /// Set around programmatic writes to notes so the TextChanged handler does not persist
        /// half-loaded or cleared text.
        /// </summary>
        bool suppressNotesSave;
        /// <summary>
        /// Live transcription session for the running recording, or null when live is off or no key
        /// is stored. FinishLiveAsync clears it.
        /// </summary>
        LiveTranscription live;
        /// <summary>
        /// Task detector reading the live transcript. It is created by StartDetection and cleared
        /// by FinishLiveAsync after it finishes.
        /// </summary>
        TaskDetector detector;
        /// <summary>
        /// Proposals for the open meeting, or for the running recording. RecordAsync resets the
        /// list at start and saves it into the new folder at the end.
        /// </summary>
        List<TaskProposal> proposals = new();
        /// <summary>
        /// Team access reported by the server. It stays null until RefreshAccessAsync succeeds, and
        /// goes back to null on a 401, a failed check or disconnect.
        /// </summary>
        AgentAccess agentAccess;
        /// <summary>
        /// Saved team code. Code here calls .Length on it directly, so an empty string, not null,
        /// means no code.
        /// </summary>
        string agentCode;
        bool liveEnabled;
        bool zoomEnabled;
        /// <summary>
        /// Captured when the recording starts so that a Zoom source marker and default title are
        /// written for that meeting even if the call ends first.
        /// </summary>
        bool startedInZoom;
        readonly RecordingBar homeBar;
        /// <summary>
        /// The running recording's window. It is kept so showMeeting can reopen it and
        /// RefreshActions can tell whether it still exists.
        /// </summary>
        Form meetingWindow;
        /// <summary>
        /// Page to show when the user clicks the next balloon or the tray icon.
        /// OpenFromNotification consumes it once.
        /// </summary>
        string notificationTarget;
        /// <summary>
        /// Set from the live session's IsIncomplete in FinishLiveAsync, and decides whether
        /// RecordAsync writes the incomplete marker beside the transcript.
        /// </summary>
        bool transcriptIncomplete;
        /// <summary>
        /// Non-null only while the modal Integrations sheet is open, so the Gladia row's button can
        /// close it before navigating.
        /// </summary>
        Form integrationsSheet;
        /// <summary>
        /// Latest manual agent preparation. InvalidateReview discards it whenever the request or
        /// excerpt changes.
        /// </summary>
        AgentPreparation preparation;
        /// <summary>
        /// Result of the last manual launch. It is reset when a new preparation or edit starts.
        /// </summary>
        AgentExecution execution;
        /// <summary>
        /// Question and answer turns already sent for the current preparation. PrepareAsync only
        /// replaces them after a successful call.
        /// </summary>
        List<AgentClarification> clarifications = new();
        /// <summary>
        /// True while a prepare or manual launch call is awaited. It disables agent actions and
        /// blocks meeting switching.
        /// </summary>
        bool agentBusy;
        Label agentPageTitle;
        FlowLayoutPanel agentPageContent;
        /// <summary>
        /// Link target of the last manual launch, opened by executionLink.
        /// </summary>
        string executionUrl;

        /// <summary>
        /// Backgrounds are painted by Mist rather than by a solid BackColor fill, which is why most
        /// containers here use Color.Transparent.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) => Mist.PaintForm(this, e.Graphics);
        /// <summary>
        /// Fill colour of the selected segment in both the detail tabs and the meeting window's
        /// tabs.
        /// </summary>
        static readonly Color Olive = ColorTranslator.FromHtml("#5C6B0F");

        /// <summary>
        /// Loads settings, builds the sidebar and every page, then wires events. Building comes
        /// first because handlers such as ShowPage look up pages by name.
        /// </summary>
        public Notebook()
        {
            // An environment key wins over the stored one. A blank or whitespace-only variable
            // trims to empty and falls back to the store.
            var key = Environment.GetEnvironmentVariable("GLADIA_API_KEY")?.Trim();
            apiKey = string.IsNullOrEmpty(key) ? MeetingStore.LoadKey() : key;
            // Site lookup order is environment, then stored value, then a loopback default.
            // SiteUri returns null for anything other than HTTPS or loopback HTTP, so an invalid
            // value falls through to the next source.
            agentSite = SiteUri(Environment.GetEnvironmentVariable("WELMETIX_WEB_URL"))
                ?? SiteUri(MeetingStore.LoadSite())
                ?? new Uri("http://localhost:3000");
            agentCode = MeetingStore.LoadAgentCode();
            liveEnabled = MeetingStore.LoadLiveEnabled();
            zoomEnabled = MeetingStore.LoadZoomEnabled();
            // The timer always has its handler attached; only Enabled follows the setting, and
            // PollZoom also checks the flag itself.
            zoomTimer.Tick += (_, _) => PollZoom();
            zoomTimer.Enabled = zoomEnabled;
            Text = "ValsaLin";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            tray.Icon = Icon;
            tray.Visible = true;
            // Both a balloon click and a plain tray click go through OpenFromNotification, which
            // restores the window and shows any pending target page.
            tray.BalloonTipClicked += (_, _) => OpenFromNotification();
            tray.Click += (_, _) => OpenFromNotification();
            homeBar = new RecordingBar(recordingLevel) { Visible = false };
            // The null-conditional stop covers a click when no capture exists. RecordAsync adds
            // its own stop handler to this bar for each recording.
            homeBar.StopRequested += () => capture?.Stop();
            KeyPreview = true;
            StartPosition = FormStartPosition.CenterScreen;
            var area = Screen.PrimaryScreen.WorkingArea;
            // Sized to 80 % of the primary working area, with 940 by 620 as a floor. A 1920 by
            // 1040 area gives 1536 by 832; a 1024 by 700 area gives 940 by 620.
            ClientSize = new Size(Math.Max(940, (int)(area.Width * 0.8)), Math.Max(620, (int)(area.Height * 0.8)));
            MinimumSize = new Size(940, 620);
            Font = Night.Sans();
            BackColor = Night.Canvas; ForeColor = Night.Ink;
            AutoScaleMode = AutoScaleMode.Dpi;
            DoubleBuffered = true; Mist.Follow(this);
            // Cards are built here because they need the editor fields and must be assigned in the
            // constructor to stay readonly.
            notesCard = Card("Notes", notes);
            transcriptCard = Card("Transcription", transcript);

            // Two columns: a fixed 250-pixel sidebar and a page area that takes the remaining
            // width.
            var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent };
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            shell.Controls.Add(Sidebar(), 0, 0);
            shell.Controls.Add(pages, 1, 0);
            Controls.Add(shell);
            // Sidebar() runs before the pages are added, and Nav registers its entries in
            // navByName there, so ShowPage can highlight them later.
            AddPage("Accueil", HomePage()); AddPage("Réunions", MeetingsPage());
            AddPage("Détail", DetailPage());
            AddPage("Agent", AgentPage());
            AddPage("Intégrations", IntegrationsPage());
            AddPage("Paramètres", SettingsPage()); AddPage("Compte", AccountPage());
            // Fire-and-forget access check for a saved team code. Its finally block refreshes the
            // integrations and agent pages once the result arrives.
            if (agentCode.Length > 0) _ = RefreshAccessAsync();
            meetings = MeetingStore.Load();
            // A stored meeting with a call-audio track proves system audio capture has worked
            // before. Otherwise the flag stays null, meaning unverified.
            systemAudioOk = meetings.Any(m => m.Tracks.Any(t => t.Path.EndsWith("appel.wav",
                StringComparison.OrdinalIgnoreCase))) ? true : null;
            // Showing the home page calls RefreshMeetings, which fills both meeting lists before
            // the window appears.
            ShowPage("Accueil");
            record.Click += async (_, _) => await RecordAsync();
            import.Click += (_, _) => ImportAudio();
            transcribe.Click += async (_, _) => await TranscribeAsync();
            // The folder button only acts once a meeting with a folder is open.
            folder.Click += (_, _) => { if (audioFolder != null) Open(audioFolder); };
            // Clipboard.SetText rejects an empty string, hence the length check.
            copy.Click += (_, _) => { if (transcript.TextLength > 0) Clipboard.SetText(transcript.Text); };
            saveKey.Click += (_, _) => SaveKey();
            // Removing clears the box and saves through the same path, so the store, pills and
            // actions all update as for an empty key.
            removeKey.Click += (_, _) => { keyField.Text = ""; SaveKey(); };
            saveSite.Click += (_, _) => SaveSite();
            agentButton.Click += (_, _) => ShowPage("Agent");
            // Starts a new recording from the detail page only when no recording, transcription or
            // agent call is running.
            newRecording.Click += async (_, _) => { if (CanSwitchMeeting) await RecordAsync(); };
            // Re-shows the recording window if the user hid it. A disposed window is ignored.
            showMeeting.Click += (_, _) =>
            {
                if (meetingWindow is { IsDisposed: false })
                {
                    meetingWindow.Show();
                    meetingWindow.Activate();
                }
            };
            renameMeeting.Click += (_, _) => { if (current != null) RenameMeeting(current); };
            deleteMeeting.Click += (_, _) => { if (current != null) DeleteMeeting(current); };
            keyDot.LinkClicked += (_, _) => { ShowPage("Paramètres"); keyField.Focus(); };
            // Notes are saved on every keystroke; SaveNotes itself skips loads and the case with
            // no open meeting.
            notes.TextChanged += (_, _) => SaveNotes();
            // While recording, closing is cancelled and the capture is told to stop; the user has
            // to close again once RecordAsync has finalised. A running transcription is cancelled,
            // and TranscribeAsync checks IsDisposed after its await.
            FormClosing += (_, args) =>
            {
                if (capture != null)
                {
                    args.Cancel = true;
                    capture.Stop();
                    status.Text = "Finalisation de l’enregistrement…";
                    return;
                }
                transcriptionCancellation?.Cancel();
            };
            // The idle text hides the status line (see SetStatus). RefreshActions and
            // RefreshReadiness then set the initial button and indicator state.
            SetStatus("Prêt à enregistrer");
            RefreshActions(); RefreshReadiness();
        }

        /// <summary>
        /// Five rows: brand, main navigation, a 100 % spacer, the account caption and the tools
        /// list. The spacer row pushes the account section to the bottom.
        /// </summary>
        Control Sidebar()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = SidebarPanel.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(12, 18, 12, 16), Margin = new Padding(0) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var brand = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(10, 0, 0, 20), WrapContents = false };
            var logo = new PictureBox { Size = new Size(28, 28), SizeMode = PictureBoxSizeMode.Zoom,
                Margin = new Padding(0, 2, 10, 0), Image = Icon.ToBitmap() };
            brand.Controls.Add(logo);
            brand.Controls.Add(new Label { Text = "ValsaLin", Font = Night.Serif(16.5f), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0) });
            layout.Controls.Add(brand, 0, 0);
            var products = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown,
                WrapContents = false, Margin = new Padding(0) };
            products.Controls.Add(Nav("Accueil", "\uE80F")); products.Controls.Add(Nav("Réunions", "\uE7C3"));
            layout.Controls.Add(products, 0, 1);
            var account = new Label { Text = "COMPTE", Font = Night.Sans(8, true), ForeColor = Night.Ink2, AutoSize = true, Margin = new Padding(10, 0, 0, 6) };
            layout.Controls.Add(account, 0, 3);
            var tools = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            tools.Controls.Add(Nav("Intégrations", "\uE71B"));
            tools.Controls.Add(Nav("Paramètres", "\uE713")); tools.Controls.Add(Nav("Compte", "\uE77B"));
            // The billing button opens a path under agentSite. It is not registered through Nav,
            // so it is never highlighted as selected.
            var billing = new Capsule("Facturation et abonnement", CapsuleKind.Nav, "\uE8C7") { Width = 210 };
            billing.Click += (_, _) => Open(new Uri(agentSite, "/abonnement").AbsoluteUri);
            tools.Controls.Add(billing);
            layout.Controls.Add(tools, 0, 4);
            // The layout goes into SidebarPanel's Inner container, and SidebarPanel.Fill supplies
            // the layout's background colour.
            return new SidebarPanel { Dock = DockStyle.Fill, Inner = { Controls = { layout } } };
        }

        /// <summary>
        /// The label text doubles as the page key, so it must match a name passed to AddPage for
        /// the click to show a page.
        /// </summary>
        Capsule Nav(string name, string glyph)
        {
            var item = new Capsule(name, CapsuleKind.Nav, glyph) { Width = 210 };
            item.Click += (_, _) => ShowPage(name);
            navByName[name] = item;
            return item;
        }

        /// <summary>
        /// Three rows: the scrolling content fills, a 1-pixel row draws the separator, and an
        /// auto-sized action bar holds the status and record controls.
        /// </summary>
        Control HomePage()
        {
            var scroll = ScrollPane();
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent,
                RowStyles = { new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.Absolute, 1), new RowStyle(SizeType.AutoSize) } };

            // The scrollable region holds the readable content; the bottom row below holds the action.
            var content = Column(48, 32, 48, 20);
            content.Controls.Add(new Label { Text = MeetingStore.DateLine(), Font = Night.Sans(8.5f, true), ForeColor = Night.Accent, AutoSize = true, Margin = new Padding(0, 0, 0, 16) });
            // FirstName may return null, for example for an empty user name; Hero receives that
            // value as is.
            var hero = new Hero(FirstName()) { Width = 700 };
            content.Controls.Add(hero);
            // PageWidth also rewrites the content's side padding, so each resize recentres the
            // column as well as resizing the hero.
            Action sizeContent = () =>
            {
                int width = PageWidth(scroll, content);
                hero.Width = width;
            };
            scroll.Resize += (_, _) => sizeContent();
            scroll.VisibleChanged += (_, _) => sizeContent();
            content.Controls.Add(new Label { Text = "Lance l’enregistrement quand l’appel commence. ValsaLin garde tes notes et la transcription, et t’aide à préparer les tâches à valider.",
                Font = Night.Sans(11), ForeColor = Night.Ink2, AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 0, 0, 20) });
            // Holds the readiness indicators. WrapContents lets them fall onto a second line in
            // narrow windows.
            var readiness = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 34) };
            readiness.Controls.Add(micDot); readiness.Controls.Add(audioDot); readiness.Controls.Add(keyDot); content.Controls.Add(readiness);
            var recentHeader = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 14), Width = 700 };
            recentHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); recentHeader.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            recentHeader.Controls.Add(new Label { Text = "Réunions récentes", Font = Night.Serif(18), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0, 4, 0, 0) }, 0, 0);
            var all = new Capsule("Voir tout  →", CapsuleKind.Ghost) { Height = 30, Margin = new Padding(0) }; all.Click += (_, _) => ShowPage("Réunions");
            recentHeader.Controls.Add(all, 1, 0);
            content.Controls.Add(recentHeader);
            // Starts at 700 until the first resize. sizeRecent then widens the header and list to
            // the computed page width, so the "see all" button sits at the right edge.
            recentHost.Width = 700;
            Action sizeRecent = () =>
            {
                int width = PageWidth(scroll, content);
                hero.Width = width;
                recentHeader.MinimumSize = new Size(width, 0);
                recentHost.MinimumSize = new Size(width, 0);
            };
            scroll.Resize += (_, _) => sizeRecent();
            scroll.VisibleChanged += (_, _) => sizeRecent();
            content.Controls.Add(recentHost);
            scroll.Controls.Add(content);
            layout.Controls.Add(scroll, 0, 0);

            // A hairline separates reading from doing.
            layout.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Night.Line, Margin = new Padding(0) }, 0, 1);
            // Children are positioned by CenterHomeBar, not by docking. MinimumSize keeps the bar
            // at least 96 pixels tall even when the status line is hidden.
            var bar = new Panel { Dock = DockStyle.Fill, AutoSize = true, Padding = new Padding(24, 14, 24, 18), BackColor = Color.Transparent, MinimumSize = new Size(0, 96) };
            bar.Controls.Add(status);
            bar.Controls.Add(record);
            bar.Controls.Add(homeBar);
            // Any change in bar size, status size or visibility, or in the sizes of the two
            // controls, recentres the three children.
            homeBar.SizeChanged += (_, _) => CenterHomeBar(bar);
            bar.Resize += (_, _) => CenterHomeBar(bar);
            status.SizeChanged += (_, _) => CenterHomeBar(bar);
            status.VisibleChanged += (_, _) => CenterHomeBar(bar);
            record.SizeChanged += (_, _) => CenterHomeBar(bar);
            layout.Controls.Add(bar, 0, 2);
            return layout;
        }

        /// <summary>Centres the status line above the record button (or the running recording bar).</summary>
        void CenterHomeBar(Panel bar)
        {
            // Centres each child horizontally. With an 800-pixel bar and a 200-pixel status line,
            // the status sits at x 300. The button row starts 8 pixels under a visible status
            // line, or at 24 when it is hidden. The record button and running bar share that
            // position because only one is visible at a time, and the bar height follows the lower
            // of them plus 18.
            status.Location = new Point((bar.ClientSize.Width - status.Width) / 2, 12);
            int top = status.Visible ? status.Bottom + 8 : 24;
            record.Location = new Point((bar.ClientSize.Width - record.Width) / 2, top);
            homeBar.Location = new Point((bar.ClientSize.Width - homeBar.Width) / 2, top);
            bar.Height = Math.Max(record.Bottom, homeBar.Bottom) + 18;
        }

        /// <summary>
        /// Lists every meeting under a header that holds the import button. sizeAll keeps the
        /// header and list at page width.
        /// </summary>
        Control MeetingsPage()
        {
            var scroll = ScrollPane();
            var content = Column(48, 40, 48, 40);
            var header = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 20), Width = 700 };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // "Ouvrir un enregistrement" lives here rather than on the detail page, where it doesn't belong.
            header.Controls.Add(new Label { Text = "Réunions", Font = Night.Serif(30), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0) }, 0, 0);
            import.Margin = new Padding(0, 10, 0, 0); header.Controls.Add(import, 1, 0);
            content.Controls.Add(header);
            // Starts at 700 until sizeAll widens the list's MinimumSize on the first resize or
            // visibility change.
            allHost.Width = 700;
            Action sizeAll = () =>
            {
                int width = PageWidth(scroll, content);
                header.MinimumSize = new Size(width, 0);
                allHost.MinimumSize = new Size(width, 0);
            };
            scroll.Resize += (_, _) => sizeAll();
            scroll.VisibleChanged += (_, _) => sizeAll();
            content.Controls.Add(allHost);
            scroll.Controls.Add(content);
            return scroll;
        }

        /// <summary>Back link, the editable title, the Transcription/Agent tabs, and below them either the
        /// transcript split view or the Agent page embedded in the same slot, above the action bar.</summary>
        Control DetailPage()
        {
            // Same three-row frame as the home page: content, a 1-pixel separator, then an
            // auto-sized action bar.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Color.Transparent,
                Margin = new Padding(0), Padding = new Padding(0),
                RowStyles = { new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.Absolute, 1), new RowStyle(SizeType.AutoSize) } };
            var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = new Padding(0) };
            // Not docked: sizeDetail sets its bounds by hand to keep a centred column. Four auto
            // rows hold the top links, title, meta line and tabs, and the last row stretches for
            // the body.
            var col = new TableLayoutPanel { ColumnCount = 1, RowCount = 5, BackColor = Color.Transparent, Margin = new Padding(0) };
            for (int i = 0; i < 4; i++) col.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            col.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 6) };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var back = new LinkLabel { Text = "‹  Réunions", AutoSize = true, LinkColor = Night.Ink2,
                ActiveLinkColor = Night.Accent, LinkBehavior = LinkBehavior.HoverUnderline, Font = Night.Sans(9.5f),
                Margin = new Padding(0, 8, 0, 0) };
            // Commits the title before leaving, so an unsaved edit is kept even if focus handling
            // does not trigger Leave first.
            back.LinkClicked += (_, _) => { CommitTitle(); ShowPage("Réunions"); };
            top.Controls.Add(back, 0, 0);
            var utility = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            utility.Controls.Add(showMeeting); utility.Controls.Add(newRecording);
            top.Controls.Add(utility, 1, 0);
            col.Controls.Add(top, 0, 0);

            // Editable title: Enter or leaving the field saves it.
            detailTitle.Dock = DockStyle.Top;
            detailTitle.Leave += (_, _) => CommitTitle();
            // Enter saves, then moves focus to the host so the caret leaves the box.
            // SuppressKeyPress keeps the key from reaching the single-line TextBox.
            detailTitle.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Return) return;
                e.SuppressKeyPress = true; CommitTitle(); host.Focus();
            };
            col.Controls.Add(detailTitle, 0, 1);

            var info = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            detailMeta.Margin = new Padding(0, 4, 10, 0);
            info.Controls.Add(detailMeta);
            info.Controls.Add(incompletePill);
            col.Controls.Add(info, 0, 2);

            var tabs = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Top,
                Margin = new Padding(0, 14, 0, 18), BackColor = Night.Surface, Padding = new Padding(2) };
            tabs.Controls.Add(tabTranscript); tabs.Controls.Add(tabAgent);
            tabTranscript.Click += (_, _) => SelectDetailTab(false);
            tabAgent.Click += (_, _) => SelectDetailTab(true);
            col.Controls.Add(tabs, 0, 3);

            // One slot shared by the transcript split view and the Agent page, which
            // SelectDetailTab reparents into it.
            detailBody = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = new Padding(0) };
            // Notes take a fixed 170 pixels and the transcript card takes the rest of the height.
            var splitView = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.Transparent,
                Margin = new Padding(0), RowStyles = { new RowStyle(SizeType.Absolute, 170), new RowStyle(SizeType.Percent, 100) } };
            notesCard.Margin = new Padding(0, 0, 0, 14);
            transcriptCard.Margin = new Padding(0, 0, 0, 12);
            splitView.Controls.Add(notesCard, 0, 0);
            splitView.Controls.Add(transcriptCard, 0, 1);
            detailTranscriptView = splitView; detailBody.Controls.Add(splitView);
            col.Controls.Add(detailBody, 0, 4);
            host.Controls.Add(col);
            // Width is min(620·s, max(300, host − 56·s)) with s = DPI / 96. At 96 DPI in a
            // 1000-pixel host, that is 620 pixels starting at x 190 with a 28-pixel top pad. At
            // 144 DPI the cap rises to 930 and the pad to 42.
            void sizeDetail()
            {
                float scale = Dpi() / 96f; int width = (int)Math.Min(620 * scale, Math.Max(300, host.ClientSize.Width - 56 * scale));
                int pad = (int)(28 * scale);
                col.Bounds = new Rectangle((host.ClientSize.Width - width) / 2, pad, width, Math.Max(100, host.ClientSize.Height - pad));
            }
            host.Resize += (_, _) => sizeDetail(); host.VisibleChanged += (_, _) => sizeDetail();

            layout.Controls.Add(host, 0, 0);
            layout.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Night.Line, Margin = new Padding(0) }, 0, 1);
            var bar = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 2, Padding = new Padding(22, 12, 22, 14), Margin = new Padding(0), BackColor = Color.Transparent };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var state = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            state.Controls.Add(new Label { Text = "●", AutoSize = true, ForeColor = Night.Ink2, Font = Night.Sans(7), Margin = new Padding(0, 3, 0, 0) });
            state.Controls.Add(detailStatus);
            bar.Controls.Add(state, 0, 0);
            bar.SetColumnSpan(state, 2);
            var tools = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            // Opens the first track with the shell's default handler; with no tracks the click
            // does nothing.
            listen.Click += (_, _) => { if (tracks.Count > 0) Open(tracks[0].Path); };
            tools.Controls.Add(listen); tools.Controls.Add(folder); tools.Controls.Add(copy); tools.Controls.Add(deleteMeeting);
            bar.Controls.Add(tools, 0, 1);
            transcribe.Margin = new Padding(0);
            bar.Controls.Add(transcribe, 1, 1);
            layout.Controls.Add(bar, 0, 2);
            return layout;
        }

        /// <summary>
        /// Fixed 124 by 28 cells with centred text. SelectDetailTab and RecordAsync set the
        /// selection colour on them.
        /// </summary>
        static Label SegmentLabel(string text) => new Label
        {
            Text = text, AutoSize = false, Size = new Size(124, 28), TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Night.Ink, BackColor = Night.Surface, Font = Night.Sans(9.5f, true), Margin = new Padding(0),
            Cursor = Cursors.Hand
        };

        /// <summary>
        /// The one Agent page control is moved between the page host and detailBody instead of
        /// being duplicated. ShowPage("Agent") moves it back. Nothing happens until the detail body
        /// and Agent page both exist.
        /// </summary>
        void SelectDetailTab(bool agent)
        {
            if (detailBody == null || detailTranscriptView == null || !pageByName.TryGetValue("Agent", out var agentPage)) return;
            tabTranscript.BackColor = agent ? Night.Surface : Olive; tabAgent.BackColor = agent ? Olive : Night.Surface;
            if (agent)
            {
                RefreshAgentPage();
                // Reparenting only when needed avoids re-docking a control that is already in
                // place.
                if (agentPage.Parent != detailBody) { agentPage.Parent = detailBody; agentPage.Dock = DockStyle.Fill; }
                EmbedAgentPage(true);
                agentPage.Visible = true; agentPage.BringToFront(); detailTranscriptView.Visible = false;
            }
            else
            {
                detailTranscriptView.Visible = true;
                if (agentPage.Parent == detailBody) agentPage.Visible = false;
            }
        }

        /// <summary>Opens Intégrations as a sheet over the current window, so stepping away to connect a
        /// tool or the agent never costs the recording, its transcript, or which meeting was open.</summary>
        void OpenIntegrationsSheet()
        {
            if (!pageByName.TryGetValue("Intégrations", out var view)) return;
            // The sheet is owned by another visible active window when there is one, such as the
            // meeting window, so it opens over whatever the user is looking at.
            var parent = Form.ActiveForm is { } active && !ReferenceEquals(active, this) && active.Visible ? active : this;
            RefreshIntegrationsPage();
            // The sheet is disposed at the end of the method, after the view has been moved back,
            // so the shared integrations page survives its disposal.
            using var sheet = new MistForm
            {
                Text = "Intégrations", Icon = Icon, ClientSize = new Size(740, 660), MinimumSize = new Size(600, 420),
                StartPosition = FormStartPosition.CenterParent, BackColor = Night.Canvas, ForeColor = Night.Ink, Font = Font,
                ShowInTaskbar = false, MinimizeBox = false, MaximizeBox = false
            };
            var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(16, 10, 16, 14), BackColor = Color.Transparent };
            var close = new Capsule("Fermer", CapsuleKind.Ghost);
            close.Click += (_, _) => sheet.Close();
            footer.Controls.Add(close);
            // The previous parent is remembered so the page returns to the page host when the
            // dialog ends.
            var originalParent = view.Parent;
            view.Parent = sheet; view.Dock = DockStyle.Fill; view.Visible = true;
            sheet.Controls.Add(footer);
            view.BringToFront();
            integrationsSheet = sheet;
            // ShowDialog blocks until the sheet closes. integrationsSheet is set only for that
            // span.
            sheet.ShowDialog(parent);
            integrationsSheet = null;
            view.Visible = false; view.Parent = originalParent;
        }

        /// <summary>Saves the editable title.</summary>
        void CommitTitle()
        {
            // No open meeting, or an unchanged trimmed title, means there is nothing to save. An
            // empty title or a refused rename restores the stored title. An exception also
            // restores it, after reporting the error.
            if (current == null) return;
            var title = detailTitle.Text.Trim();
            if (title == current.Title) return;
            try
            {
                if (title.Length == 0 || !MeetingStore.Rename(current, title))
                {
                    detailTitle.Text = current.Title;
                    return;
                }
            }
            catch (Exception exc)
            {
                SetStatus("Titre non enregistré : " + exc.Message);
                detailTitle.Text = current.Title;
                return;
            }
            // Reloads the record from its folder after the rename. If that returns null, the old
            // object is kept instead of losing the open meeting.
            current = MeetingStore.FromFolder(current.Folder) ?? current;
            RefreshMeetings();
        }

        /// <summary>
        /// Builds the transcription, audio permission, Zoom detection and web address sections,
        /// then fills the fields from the values loaded in the constructor.
        /// </summary>
        Control SettingsPage()
        {
            var scroll = ScrollPane();
            var content = Column(48, 40, 48, 40);
            content.Controls.Add(new Label { Text = "Paramètres", Font = Night.Serif(30), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0, 0, 0, 18) });
            var transcription = Section("Transcription", out var transcriptionStack);
            var keyRow = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Margin = new Padding(0, 0, 0, 10), Width = 560 };
            keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); keyRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            keyRow.Controls.Add(new Label { Text = "Clé API Gladia", Font = Night.Sans(10.5f, true), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0, 3, 0, 0) }, 0, 0);
            keyRow.Controls.Add(keyPill, 1, 0);
            transcriptionStack.Controls.Add(keyRow);
            transcriptionStack.Controls.Add(Muted("ValsaLin utilise Gladia pour transcrire l’audio. La clé est gardée sur ce PC, chiffrée pour ta session Windows."));
            keyField.Width = 560; keyField.Margin = new Padding(0, 10, 0, 12); transcriptionStack.Controls.Add(keyField);
            var keyButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
            keyButtons.Controls.Add(saveKey); keyButtons.Controls.Add(removeKey);
            var getKey = new LinkLabel { Text = "Obtenir une clé", AutoSize = true, LinkColor = Night.Ink, ActiveLinkColor = Night.Accent, Font = Night.Sans(9.5f), Margin = new Padding(4, 8, 0, 0) };
            getKey.LinkClicked += (_, _) => Open("https://app.gladia.io/apikeys");
            keyButtons.Controls.Add(getKey);
            transcriptionStack.Controls.Add(keyButtons);
            transcriptionStack.Controls.Add(keyMessage);
            var liveToggle = new CheckBox
            {
                Text = "Transcription en direct pendant l’enregistrement", Checked = liveEnabled, AutoSize = true,
                ForeColor = Night.Ink, Margin = new Padding(0, 14, 0, 4)
            };
            // The choice is saved immediately but only read by StartLive, so it applies from the
            // next recording.
            liveToggle.CheckedChanged += (_, _) =>
            {
                liveEnabled = liveToggle.Checked;
                MeetingStore.SaveLiveEnabled(liveEnabled);
            };
            transcriptionStack.Controls.Add(liveToggle);
            transcriptionStack.Controls.Add(Muted("L’audio est envoyé en continu à Gladia pendant l’enregistrement. Si l’agent est connecté, le texte part aussi chez Holo (H Company) toutes les 15 s pour proposer des tâches. Rien n’est lancé sans ta validation."));
            content.Controls.Add(transcription);

            var permissions = Section("Autorisations audio", out var permissionStack);
            permissionStack.Controls.Add(Muted("Windows ne demande rien au premier enregistrement : si le micro est refusé dans Confidentialité, seul l’audio de l’appel est gardé."));
            var shortcuts = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 12, 0, 0) };
            var microphone = new Capsule("Microphone", CapsuleKind.Ghost);
            microphone.Click += (_, _) => Open("ms-settings:privacy-microphone");
            var sound = new Capsule("Audio du système", CapsuleKind.Ghost);
            sound.Click += (_, _) => Open("ms-settings:sound");
            shortcuts.Controls.Add(microphone); shortcuts.Controls.Add(sound);
            permissionStack.Controls.Add(shortcuts);
            content.Controls.Add(permissions);

            var zoom = Section("Détection Zoom", out var zoomStack);
            var zoomToggle = new CheckBox
            {
                Text = "Me prévenir quand je rejoins une réunion Zoom", Checked = zoomEnabled, AutoSize = true,
                ForeColor = Night.Ink, Margin = new Padding(0, 4, 0, 4)
            };
            // Besides saving, this replaces the detector and switches the polling timer, so a
            // re-enable starts detection from a clean state.
            zoomToggle.CheckedChanged += (_, _) =>
            {
                zoomEnabled = zoomToggle.Checked;
                MeetingStore.SaveZoomEnabled(zoomEnabled);
                zoomDetector = new ZoomMeetingDetector();
                zoomTimer.Enabled = zoomEnabled;
            };
            zoomStack.Controls.Add(zoomToggle);
            zoomStack.Controls.Add(Muted("ValsaLin surveille les fenêtres de Zoom toutes les 2 s et propose de lancer l’enregistrement. L’enregistrement se lance manuellement."));
            content.Controls.Add(zoom);

            var web = Section("Espace web", out var webStack);
            webStack.Controls.Add(Muted("Adresse du site ValsaLin utilisée pour l’agent, les intégrations et l’abonnement."));
            siteField.Width = 560; siteField.Margin = new Padding(0, 10, 0, 12);
            webStack.Controls.Add(siteField); webStack.Controls.Add(saveSite);
            content.Controls.Add(web);

            // Fields are filled after the controls are built. The site box shows only the scheme,
            // host and port, so any path in agentSite is not displayed.
            keyField.Text = apiKey;
            siteField.Text = agentSite.GetLeftPart(UriPartial.Authority);
            RefreshKeyPill();
            scroll.Controls.Add(content);
            // Keeps a 660-wide reading column centred, with at least 48 scaled pixels on each
            // side.
            CenterColumn(scroll, content, 660);
            return scroll;
        }

        Control AccountPage()
        {
            var scroll = ScrollPane();
            var content = Column(48, 40, 48, 40);
            content.Controls.Add(new Label { Text = "Compte", Font = Night.Serif(30), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0, 0, 0, 18) });
            var panel = Section(Environment.UserName, out var stack);
            stack.Controls.Add(Muted("Le compte, l’abonnement et l’agent se gèrent dans l’espace web ValsaLin. Cette version Windows enregistre et transcrit en local."));
            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 12, 0, 0) };
            var web = new Capsule("Ouvrir l’espace agent", CapsuleKind.Primary); web.Click += (_, _) => Open(new Uri(agentSite, "/agent").AbsoluteUri);
            var account = new Capsule("Mon compte", CapsuleKind.Ghost); account.Click += (_, _) => Open(new Uri(agentSite, "/compte").AbsoluteUri);
            actions.Controls.Add(web); actions.Controls.Add(account); stack.Controls.Add(actions);
            content.Controls.Add(panel);
            // Splitting on '+' drops any build-metadata suffix from the product version shown to
            // the user.
            content.Controls.Add(new Label { Text = "ValsaLin pour Windows · " + Application.ProductVersion.Split('+')[0], ForeColor = Night.Ink2, AutoSize = true, Margin = new Padding(0, 18, 0, 0) });
            scroll.Controls.Add(content); CenterColumn(scroll, content, 660);
            return scroll;
        }

        /// <summary>
        /// Pages start hidden and fill the host; ShowPage decides visibility.
        /// </summary>
        void AddPage(string name, Control page)
        {
            page.Visible = false; page.Dock = DockStyle.Fill;
            pageByName[name] = page; pages.Controls.Add(page);
        }

        /// <summary>
        /// Routes page changes. Agent with an open meeting goes to the detail page's Agent tab.
        /// Agent on its own takes its panel back into the page host. Home and Meetings reload the
        /// lists. Integrations opens as a modal sheet without changing the visible page or the
        /// sidebar highlight.
        /// </summary>
        void ShowPage(string name)
        {
            // The inner ShowPage("Détail") first selects the transcript tab; the following
            // SelectDetailTab(true) then switches to Agent.
            if (name == "Agent" && current != null) { ShowPage("Détail"); SelectDetailTab(true); return; }
            // Move the shared agent panel back into the page host when it is shown on its own.
            if (name == "Agent" && pageByName.TryGetValue("Agent", out var agentPage) && agentPage.Parent != pages)
            {
                agentPage.Parent = pages; agentPage.Dock = DockStyle.Fill; EmbedAgentPage(false);
            }
            // Both meeting lists are rebuilt from disk whenever either list page is shown.
            if (name is "Accueil" or "Réunions")
            {
                RefreshMeetings();
            }

            if (name == "Agent")
            {
                RefreshAgentPage();
            }

            // Returns before the visibility loop, so the page underneath stays on screen behind
            // the sheet.
            if (name == "Intégrations")
            {
                OpenIntegrationsSheet();
                return;
            }

            // Exactly one page ends up visible: the one whose key equals name.
            foreach (var item in pageByName) item.Value.Visible = item.Key == name;
            if (name == "Détail") SelectDetailTab(false);
            foreach (var item in navByName)
            {
                // The detail page counts as part of Meetings for sidebar highlighting. Invalidate
                // repaints each entry with its new state.
                item.Value.Selected = item.Key == name || name == "Détail" && item.Key == "Réunions";
                item.Value.Invalidate();
            }
        }

        /// <summary>
        /// Reloads meetings, rebuilds the recent list with the first five entries in store order
        /// and the full list, then refreshes the readiness indicators.
        /// </summary>
        void RefreshMeetings()
        {
            meetings = MeetingStore.Load();
            Fill(recentHost, meetings.Take(5).ToList(), "Aucune réunion pour l’instant. Ton premier enregistrement apparaîtra ici.");
            Fill(allHost, meetings, "Aucune réunion enregistrée sur ce PC.");
            RefreshReadiness();
        }

        /// <summary>
        /// Clear alone does not dispose the removed rows, so they are disposed first. Controls
        /// docked to the top stack with the last-added one at the top, which is why the loop runs
        /// backwards to show records[0] first. Each row also receives whether it is not the first
        /// record.
        /// </summary>
        void Fill(Panel host, List<MeetingRecord> records, string empty)
        {
            host.SuspendLayout();
            foreach (Control item in host.Controls.Cast<Control>().ToList()) item.Dispose();
            host.Controls.Clear();
            var container = new Glass { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0) };
            // An empty list shows the given message inside a padded card instead of rows.
            if (records.Count == 0) { container.Padding = new Padding(18);
                container.Controls.Add(new Label { Text = empty, ForeColor = Night.Ink2, AutoSize = true, Dock = DockStyle.Top, Font = Night.Sans() }); }
            else for (int i = records.Count - 1; i >= 0; i--)
                {
                    // Each row gets its own context menu and an open handler bound to its record.
                    var item = records[i]; var row = new MeetingRow(item, i > 0);
                    row.Actions = MeetingMenu(item);
                    row.Open += () => OpenMeeting(item);
                    container.Controls.Add(row);
                }
            host.Controls.Add(container); host.ResumeLayout();
        }

        /// <summary>
        /// Loads a meeting into the detail page: fields, notes, transcript, proposals and the
        /// incomplete marker. It is refused while work is running, except when RecordAsync calls it
        /// with afterRecording, because busy is still true at that point.
        /// </summary>
        void OpenMeeting(MeetingRecord item, bool afterRecording = false)
        {
            // The message names the recording case separately because that is the one the user can
            // end directly.
            if (!afterRecording && !CanSwitchMeeting)
            {
                SetStatus(capture != null
                    ? "Enregistrement en cours. Arrête-le pour rouvrir une réunion."
                    : "Attends la fin de l’opération en cours pour changer de réunion.");
                return;
            }

            current = item; tracks = item.Tracks; audioFolder = item.Folder;
            // Suppression covers the notes load only. Writing the transcript box triggers no save
            // handler.
            suppressNotesSave = true;
            notes.Text = File.Exists(item.NotesPath) ? File.ReadAllText(item.NotesPath) : "";
            suppressNotesSave = false;
            transcript.Text = File.Exists(item.TranscriptPath) ? File.ReadAllText(item.TranscriptPath) : "";
            proposals = MeetingStore.LoadProposals(item.Folder);
            // The marker file's presence alone decides the incomplete flag; its content is not
            // read.
            transcriptIncomplete = File.Exists(Path.Combine(item.Folder, "incomplete.txt"));
            incompletePill.Visible = transcriptIncomplete;
            detailTitle.Text = item.Title;
            detailStatus.Text = transcript.TextLength > 0 ? "Transcription prête" : "Enregistrement prêt";
            // Joins day, time, duration and track count, with the plural suffix from two tracks
            // up, such as "… · 2 pistes".
            detailMeta.Text = MeetingStore.Day(item.Date) + " · " + MeetingStore.Time(item.Date) + " · " + MeetingStore.DurationText(item.Duration) +
                " · " + item.Tracks.Count + (item.Tracks.Count > 1 ? " pistes" : " piste");
            ShowPage("Détail"); RefreshActions();
        }
        /// <summary>
        /// Meeting switching needs no recording, no transcription and no agent call in flight.
        /// </summary>
        bool CanSwitchMeeting => !busy && capture == null && !agentBusy;
        /// <summary>
        /// Deletion follows the same rule, so a meeting cannot vanish while work is writing into
        /// it.
        /// </summary>
        bool CanDeleteMeetings => CanSwitchMeeting;

        /// <summary>
        /// One menu per row. Its delete entry is re-enabled or disabled each time the menu opens,
        /// from the state at that moment.
        /// </summary>
        ContextMenuStrip MeetingMenu(MeetingRecord item)
        {
            var menu = new ContextMenuStrip { ShowImageMargin = false };
            menu.Items.Add("Renommer…", null, (_, _) => RenameMeeting(item));
            var delete = menu.Items.Add("Supprimer…", null, (_, _) => DeleteMeeting(item));
            // A meeting with a recording or transcription running must not disappear mid-flight; the
            // item stays in the menu but is disabled until that work is done.
            menu.Opening += (_, _) => delete.Enabled = CanDeleteMeetings;
            return menu;
        }

        /// <summary>
        /// Asks for a new title and renames it in the store. The detail title is refreshed when the
        /// renamed meeting is the open one, then the lists are reloaded.
        /// </summary>
        void RenameMeeting(MeetingRecord item)
        {
            // Prompt returns null on cancel, which ends the rename with no change.
            var title = Prompt("Renommer la réunion", "Le nouveau titre est enregistré sur ce PC.", item.Title);
            if (title == null) return;
            // A false result from the store ends quietly; an exception is reported in the status
            // line.
            try { if (!MeetingStore.Rename(item, title)) return; }
            catch (Exception exc) { SetStatus("Titre non enregistré : " + exc.Message); return; }
            // Folders identify meetings, so the open meeting is matched by folder rather than by
            // object identity.
            if (current != null && current.Folder == item.Folder)
            {
                current = MeetingStore.FromFolder(item.Folder) ?? current;
                detailTitle.Text = current.Title;
            }
            RefreshMeetings();
        }

        /// <summary>
        /// Deletion is refused while work is running and needs explicit confirmation; Cancel is the
        /// default button. When the deleted meeting was open, all meeting state is reset and the
        /// Meetings page is shown.
        /// </summary>
        void DeleteMeeting(MeetingRecord item)
        {
            if (!CanDeleteMeetings)
            {
                SetStatus("Attends la fin de l’enregistrement ou de la transcription pour supprimer.");
                return;
            }
            // Button2, the cancel button, is the default, so pressing Enter does not delete.
            if (MessageBox.Show(this,
                    "« " + item.Title + " » : l’audio, les notes et la transcription seront effacés. " +
                        "Le dossier part dans la Corbeille de Windows, d’où tu peux encore le récupérer.",
                    "Supprimer cette réunion ?", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2)
                != DialogResult.OK)
                return;
            try { MeetingStore.Delete(item); }
            catch (Exception exc)
            {
                SetStatus("Réunion non supprimée : le dossier n’a pas pu aller à la Corbeille (" + exc.Message + ").");
                return;
            }
            // If the deleted meeting was the one showing, fall back to a blank view rather than a dead page.
            bool wasCurrent = current != null && current.Folder == item.Folder;
            // Notes are cleared under suppressNotesSave, so the clear is not written anywhere;
            // current is already null at that point too.
            if (wasCurrent)
            {
                current = null;
                tracks = new List<AudioTrack>(); audioFolder = null;
                suppressNotesSave = true; notes.Text = ""; suppressNotesSave = false;
                transcript.Text = "";
                proposals = new List<TaskProposal>(); transcriptIncomplete = false; incompletePill.Visible = false;
                SetStatus("Prêt à enregistrer");
            }
            RefreshMeetings();
            if (wasCurrent) ShowPage("Réunions");
            RefreshActions();
        }

        /// <summary>Themeable one-line text prompt, since InputBox has a fixed gray-on-white look.</summary>
        string Prompt(string title, string message, string value)
        {
            // Fixed 440 by 170 dialog laid out with absolute bounds, themed like the rest of the
            // app.
            using var dialog = new Form
            {
                Text = title, Icon = Icon, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                StartPosition = FormStartPosition.CenterParent, BackColor = Night.Surface, ForeColor = Night.Ink,
                AutoScaleMode = AutoScaleMode.Dpi, ClientSize = new Size(440, 170), Font = Night.Sans(), ShowInTaskbar = false
            };
            // Pre-filled with the current title and fully selected, so typing replaces it.
            var note = new Label { Text = message, AutoSize = false, Bounds = new Rectangle(20, 18, 400, 22), ForeColor = Night.Ink2 };
            var field = new TextBox { Text = value, Bounds = new Rectangle(20, 50, 400, 28), BackColor = Night.Well,
                ForeColor = Night.Ink, BorderStyle = BorderStyle.FixedSingle };
            var ok = new Capsule("Renommer", CapsuleKind.Primary) { DialogResult = DialogResult.OK, Location = new Point(20, 104) };
            var cancel = new Capsule("Annuler", CapsuleKind.Ghost) { DialogResult = DialogResult.Cancel, Location = new Point(150, 104) };
            // The rename button is enabled only while the trimmed text is non-empty.
            field.TextChanged += (_, _) => ok.Enabled = field.Text.Trim().Length > 0;
            dialog.Controls.AddRange(new Control[] { note, field, ok, cancel });
            dialog.AcceptButton = ok; dialog.CancelButton = cancel;
            field.SelectAll();
            // Returns the trimmed text on OK and null on cancel or close.
            return dialog.ShowDialog(this) == DialogResult.OK ? field.Text.Trim() : null;
        }

        /// <summary>
        /// Writes the whole notes text to the open meeting's notes file.
        /// </summary>
        void SaveNotes()
        {
            if (suppressNotesSave || current == null) return;
            // Write errors are swallowed so typing is never interrupted.
            try { File.WriteAllText(current.NotesPath, notes.Text); }
            catch { }
        }

        /// <summary>
        /// Each tick reads window titles and lets the detector decide whether to prompt. Any error
        /// reading titles skips that tick, and nothing happens while recording or busy.
        /// </summary>
        void PollZoom()
        {
            if (!zoomEnabled) return;
            List<string> titles;
            try { titles = ZoomMeetingDetector.WindowTitles(); }
            catch { return; }
            // Proceeds only when Observe returns true and no recording or transcription is in
            // progress.
            if (!zoomDetector.Observe(titles) || busy || capture != null) return;
            // When another application has focus, also raise a tray balloon.
            if (ActiveForm == null)
            {
                Notify("Tu es en appel Zoom", "Lancer l’enregistrement dans ValsaLin ?", "Accueil");
            }

            // Restores and activates the window on the home page before asking, so the question
            // appears over the app.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate(); ShowPage("Accueil");
            SetStatus("Réunion Zoom détectée.");
            // busy and capture are checked again after the modal question, since a recording may
            // have started while it was open.
            if (MessageBox.Show(this, "Une réunion Zoom vient de commencer. Lancer l’enregistrement ?", "ValsaLin",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes && !busy && capture == null)
            {
                _ = RecordAsync();
            }
        }

        /// <summary>
        /// Records one meeting: opens the devices, starts live transcription and task detection,
        /// shows the meeting window, waits for the capture to finish, then writes notes, markers,
        /// transcript and proposals into the new folder and opens it. The finally block always
        /// restores the home controls.
        /// </summary>
        async Task RecordAsync()
        {
            // busy is set before the devices open, so every action is disabled during the
            // device-opening wait.
            busy = true; AudioCapture recording = null; RefreshActions();
            try
            {
                SetStatus("Ouverture du micro et de la sortie audio…");
                // capture is the shared flag; recording is a local alias that stays valid after
                // capture is cleared and that the window's closing handler compares against.
                capture = recording = new AudioCapture();
                startedInZoom = zoomDetector.InMeeting;
                // StartLive may set recording.LiveTap to the live feed, and the wrapper below then
                // chains onto whatever it set.
                live = StartLive(recording);
                var meter = new AudioLevelMeter();
                var liveTap = recording.LiveTap;
                // Every buffer feeds the level meter first, then any live tap, so the meter works
                // whether or not live transcription is on.
                recording.LiveTap = (track, bytes, count, time) =>
                {
                    meter.Feed(bytes, count);
                    liveTap?.Invoke(track, bytes, count, time);
                };
                // The recording UI appears only once the capture reports it has started. A start
                // failure goes to the catch block.
                await recording.Started;
                recordingLevel.Start(meter, DateTime.Now);
                record.Visible = false; homeBar.Visible = true;
                SetStatus("Enregistrement en cours");
                // Proposals restart empty so that proposals from the previously open meeting are
                // not saved into the new folder.
                proposals = new();
                // Detection needs the live session, so it starts only after StartLive.
                detector = StartDetection();

                // Meeting window: notes and the live transcript while the call runs.
                using var meeting = new MistForm
                {
                    Text = "Réunion ValsaLin",
                    Icon = Icon,
                    ClientSize = new Size(720, 520),
                    MinimumSize = new Size(560, 360),
                    StartPosition = FormStartPosition.CenterParent,
                    BackColor = Night.Canvas,
                    ForeColor = Night.Ink,
                    Font = Font,
                    ShowInTaskbar = false
                };
                // The window edits a copy of the current notes. That copy is written to the new
                // folder at the end, and the main notes box is left unchanged.
                var meetingNotes = Editor("Notes pendant la réunion");
                meetingNotes.Text = notes.Text;
                // The window's own stop bar shares recordingLevel with the home bar.
                var stop = new RecordingBar(recordingLevel) { Margin = new Padding(0, 0, 14, 0) };
                var indicator = new Pill("Finalisation…", PillKind.Wait) { Margin = new Padding(0, 14, 14, 0), Visible = false };
                // Disables the stop bar and shows the finalising pill before stopping, so a second
                // click cannot stop twice through this bar.
                Action stopRecording = () =>
                {
                    stop.Enabled = false;
                    indicator.Visible = true;
                    recording.Stop();
                };
                stop.StopRequested += stopRecording;
                // The home bar gets the same handler and is unsubscribed after the capture
                // finishes. The window bar's handler goes away with the window.
                homeBar.StopRequested += stopRecording;
                meetingWindow = meeting;
                // Closing the window while its own recording runs is turned into a stop request.
                meeting.FormClosing += (_, args) =>
                {
                    // Closing the window while this recording runs stops the recording instead.
                    if (!ReferenceEquals(capture, recording)) return;
                    args.Cancel = true;
                    recording.Stop();
                };

                // Six rows: header, separator, tabs, body, separator and the recording bar.
                var frame = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6, BackColor = Color.Transparent,
                    Margin = new Padding(0), Padding = new Padding(0) };
                frame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
                frame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                frame.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                frame.RowStyles.Add(new RowStyle(SizeType.Absolute, 1));
                frame.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                var header = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2,
                    Padding = new Padding(22, 10, 22, 10), Margin = new Padding(0), BackColor = Color.Transparent };
                header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                var brand = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                brand.Controls.Add(new PictureBox { Size = new Size(24, 24), SizeMode = PictureBoxSizeMode.Zoom, Image = Icon.ToBitmap(),
                    Margin = new Padding(0, 2, 10, 0) });
                brand.Controls.Add(new Label { Text = "ValsaLin", Font = Night.Sans(12, true), ForeColor = Night.Ink,
                    AutoSize = true, Margin = new Padding(0, 3, 8, 0) });
                brand.Controls.Add(new Label { Text = "Réunion", Font = Night.Sans(9), ForeColor = Night.Ink2,
                    AutoSize = true, Margin = new Padding(0, 7, 0, 0) });
                header.Controls.Add(brand, 0, 0);
                var links = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                var integrations = new LinkLabel { Text = "Intégrations", AutoSize = true, LinkColor = Night.Ink, ActiveLinkColor = Night.Accent,
                    LinkBehavior = LinkBehavior.HoverUnderline, Font = Night.Sans(10.5f), Margin = new Padding(0, 4, 14, 0) };
                integrations.LinkClicked += (_, _) => { Activate(); ShowPage("Intégrations"); };
                var settings = new LinkLabel { Text = "\uE713", AutoSize = true, LinkColor = Night.Ink, ActiveLinkColor = Night.Accent,
                    LinkBehavior = LinkBehavior.NeverUnderline, Font = Night.Icons(11), Margin = new Padding(0, 6, 0, 0) };
                settings.LinkClicked += (_, _) => { Activate(); ShowPage("Paramètres"); };
                links.Controls.Add(integrations); links.Controls.Add(settings);
                header.Controls.Add(links, 1, 0);
                frame.Controls.Add(header, 0, 0);
                frame.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Night.Line, Margin = new Padding(0) }, 0, 1);
                var meetingTabs = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Top,
                    Margin = new Padding(0, 12, 0, 6), BackColor = Night.Surface, Padding = new Padding(2) };
                var transcriptTab = SegmentLabel("Transcription");
                transcriptTab.BackColor = Olive;
                var agentTab = SegmentLabel("Agent");
                agentTab.Click += (_, _) => { Activate(); ShowPage("Agent"); };
                meetingTabs.Controls.Add(transcriptTab); meetingTabs.Controls.Add(agentTab);
                frame.Controls.Add(meetingTabs, 0, 2);

                var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = new Padding(0) };
                var col = new TableLayoutPanel { ColumnCount = 1, RowCount = 6, BackColor = Color.Transparent, Margin = new Padding(0) };
                for (int i = 0; i < 4; i++) col.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                // Notes take 150 pixels and the live transcript card takes the rest.
                col.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
                col.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                col.Controls.Add(new Label { Text = "PENDANT ET APRÈS L’APPEL", Font = Night.Sans(8.5f, true), ForeColor = Night.Accent,
                    AutoSize = true, Margin = new Padding(0, 10, 0, 10) }, 0, 0);
                col.Controls.Add(new Label { Text = "Le fil de la réunion.", Font = Night.Serif(31), ForeColor = Night.Ink,
                    AutoSize = true, Margin = new Padding(0, 0, 0, 10) }, 0, 1);
                col.Controls.Add(new Label { Text = "Prenez des notes pendant l’appel, puis retrouvez la transcription ici.",
                    Font = Night.Sans(10), ForeColor = Night.Ink2, AutoSize = true, Margin = new Padding(0, 0, 0, 12) }, 0, 2);
                col.Controls.Add(new Label { Text = "Notes", Font = Night.Sans(10, true), ForeColor = Night.Ink,
                    AutoSize = true, Margin = new Padding(0, 0, 0, 6) }, 0, 3);
                var notesField = Card("", meetingNotes); notesField.Margin = new Padding(0, 0, 0, 14); col.Controls.Add(notesField, 0, 4);
                var liveText = Editor("Transcription en direct", true);
                // Without a live session the box explains when a transcript will come; with one it
                // waits for the first final text.
                liveText.Text = live == null ? LiveWaitingMessage() : "En attente du premier passage…";
                var liveCard = Card("Transcription", liveText); liveCard.Margin = new Padding(0, 0, 0, 12);
                col.Controls.Add(liveCard, 0, 5);
                body.Controls.Add(col);
                void sizeBody()
                {
                    // Same centring rule as the detail page, with a 280-pixel floor and no top
                    // padding.
                    float scale = Dpi() / 96f; int width = (int)Math.Min(620 * scale, Math.Max(280, body.ClientSize.Width - 56 * scale));
                    col.Bounds = new Rectangle((body.ClientSize.Width - width) / 2, 0, width, body.ClientSize.Height);
                }
                body.Resize += (_, _) => sizeBody(); meeting.Shown += (_, _) => sizeBody();
                frame.Controls.Add(body, 0, 3);

                frame.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Night.Line, Margin = new Padding(0) }, 0, 4);
                var recordingBar = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 2,
                    Padding = new Padding(22, 10, 22, 12), Margin = new Padding(0), BackColor = Color.Transparent };
                recordingBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                recordingBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                var status = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
                status.Controls.Add(new Label { Text = "●", AutoSize = true, ForeColor = Night.Rec, Font = Night.Sans(7), Margin = new Padding(0, 3, 0, 0) });
                status.Controls.Add(new Label { Text = "Enregistrement en cours", AutoSize = true, ForeColor = Night.Ink2, Font = Night.Sans(9.5f), Margin = new Padding(4, 0, 0, 0) });
                recordingBar.Controls.Add(status, 0, 0);
                recordingBar.SetColumnSpan(status, 2);
                var tools = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                var livePill = new Pill(LiveLabel(), LivePillKind()) { Margin = new Padding(0, 14, 10, 0) };
                tools.Controls.Add(livePill);
                var taskPill = new Pill("0 tâche proposée", PillKind.Wait) { Margin = new Padding(0, 14, 10, 0), Visible = false };
                tools.Controls.Add(taskPill);
                tools.Controls.Add(indicator);
                recordingBar.Controls.Add(tools, 0, 1);
                stop.Margin = new Padding(0);
                recordingBar.Controls.Add(stop, 1, 1);
                frame.Controls.Add(recordingBar, 0, 5);
                meeting.Controls.Add(frame);

                // Shown non-modally and owned by the main window, so the main window stays usable
                // during the call.
                meeting.Show(this);
                // Refreshes the live pill, the confirmed transcript and the pending-task pill
                // every 700 ms. Disposed with the using block when RecordAsync leaves this scope.
                using var liveTimer = new System.Windows.Forms.Timer { Interval = 700 };
                liveTimer.Tick += (_, _) =>
                {
                    livePill.Set(LiveLabel(), LivePillKind());
                    if (live != null)
                    {
                        var confirmed = live.Transcript.FinalText;
                        // The box is rewritten only when non-empty final text has changed, which
                        // keeps the caret and scroll from jumping on each tick.
                        if (confirmed.Length > 0 && confirmed != liveText.Text)
                        {
                            liveText.Text = confirmed;
                            liveText.SelectionStart = liveText.TextLength;
                            liveText.ScrollToCaret();
                        }
                    }
                    // Counts pending proposals only. One gives "1 tâche proposée", three gives "3
                    // tâches proposées", and zero hides the pill.
                    int pending = proposals.Count(p => p.State == ProposalState.Pending);
                    taskPill.Visible = pending > 0;
                    if (pending > 0) taskPill.Set(pending + (pending > 1 ? " tâches proposées" : " tâche proposée"), PillKind.Run);
                };
                liveTimer.Start();
                // The rest of the method resumes only after the capture has finished writing.
                var result = await recording.Finished;
                // capture is cleared before closing so the window's closing handler sees a
                // different capture and lets the close go through.
                capture = null;
                homeBar.StopRequested -= stopRecording;
                recordingLevel.Stop();
                meetingWindow = null;
                meeting.Close();

                // Ends the live stream and detector and returns the final live text, or null when
                // there is none.
                var text = await FinishLiveAsync();
                // Files are written only when at least one track was saved. Otherwise only the
                // warnings are reported.
                if (result.Tracks.Count > 0)
                {
                    // Makes sure the folder exists before the text files are written into it.
                    Directory.CreateDirectory(recording.Folder);
                    File.WriteAllText(Path.Combine(recording.Folder, "notes.txt"), meetingNotes.Text);
                    // Marks Zoom-started meetings with a source file and a Zoom-style default
                    // title.
                    if (startedInZoom)
                    {
                        File.WriteAllText(Path.Combine(recording.Folder, "source.txt"), "Zoom");
                        File.WriteAllText(Path.Combine(recording.Folder, "titre.txt"), MeetingStore.DefaultTitle(DateTime.Now, true));
                    }
                    // The live text becomes the saved transcript. When the stream reported gaps,
                    // the incomplete marker is written beside it.
                    if (text != null)
                    {
                        File.WriteAllText(Path.Combine(recording.Folder, "transcription.txt"), text);
                        if (transcriptIncomplete)
                            File.WriteAllText(Path.Combine(recording.Folder, "incomplete.txt"), "Le direct a pu manquer une partie de l’appel.");
                    }
                    // Proposals detected during the call are saved into the new folder, not the
                    // previously open meeting.
                    MeetingStore.SaveProposals(recording.Folder, proposals);
                    // A saved call-audio track confirms system audio. Without one, the previous
                    // value is kept.
                    systemAudioOk = result.Tracks.Any(t => t.Path.EndsWith("appel.wav", StringComparison.OrdinalIgnoreCase)) ? true : systemAudioOk;
                    var saved = MeetingStore.FromFolder(recording.Folder);
                    // Exactly two tracks gets its own message; any other count is reported with
                    // the number.
                    SetStatus(result.Tracks.Count == 2 ? "Deux pistes enregistrées." : "Pistes disponibles : " + result.Tracks.Count + ".", result.Warnings);
                    if (saved != null)
                    {
                        // Bypasses the switch guard because busy is still true until the finally
                        // block.
                        OpenMeeting(saved, afterRecording: true);
                    }
                }
                else SetStatus("Aucune piste enregistrée.", result.Warnings);
                // Passes the capture's microphone result directly, so the indicator does not
                // depend on a registry read.
                RefreshReadiness(result.MicrophoneDenied);
                if (result.MicrophoneDenied) OfferMicrophoneSettings();
            }
            catch (Exception exc)
            {
                // A failure after StartLive still ends the live stream and the detector, so neither
                // keeps running into the next recording.
                await FinishLiveAsync();
                SetStatus(exc.Message);
            }
            finally
            {
                // Runs after success or failure: stops the recording again, clears capture and the
                // meter, and puts the record button back.
                recording?.Stop(); capture = null; recordingLevel.Stop();
                meetingWindow = null;
                homeBar.Visible = false;
                record.Visible = true; busy = false; RefreshActions();
            }
        }

        /// <summary>
        /// Ctrl+R stops a running capture, or starts one when recording is allowed. Returning true
        /// consumes the key.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.R | Keys.Control))
            {
                // Ctrl+R stops a running recording, or starts one.
                if (capture != null) capture.Stop();
                else if (record.Enabled && !busy) _ = RecordAsync();
                // Consumed even when nothing could be started, so the key does not reach the
                // focused control.
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Balloon reminders routed to the surface the user should act on; clicking one brings ValsaLin there.</summary>
        void Notify(string title, string message, string page, ToolTipIcon icon = ToolTipIcon.None)
        {
            // The target is stored before showing, so a click on this balloon goes to that page. A
            // later Notify replaces it.
            notificationTarget = page;
            try { tray.ShowBalloonTip(8000, title, message, icon); }
            catch (Exception)
            {
                // Notifications are additive; losing one must never interrupt recording or transcription.
            }
        }

        /// <summary>
        /// Restores and activates the window, then shows the pending page once. A tray click with
        /// no pending target only restores.
        /// </summary>
        void OpenFromNotification()
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            var page = notificationTarget;
            if (page == null) return;
            notificationTarget = null;
            ShowPage(page);
        }

        /// <summary>
        /// Hiding and disposing the tray icon when the form closes removes it from the notification
        /// area.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            tray.Visible = false; tray.Dispose(); base.OnFormClosed(e);
        }

        /// <summary>
        /// Copies a chosen audio file into a new meeting through the store, then opens it. This is
        /// refused while recording, transcribing or preparing with the agent.
        /// </summary>
        void ImportAudio()
        {
            if (!CanSwitchMeeting) return;
            using var dialog = new OpenFileDialog
            { Title = "Ouvrir un enregistrement", Filter = "Audio|*.wav;*.mp3;*.m4a;*.ogg;*.flac;*.webm" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            MeetingRecord imported;
            try
            {
                // A null result means the store could not find the file; exceptions carry the
                // store's reason.
                imported = MeetingStore.AddImported(dialog.FileName);
            }
            catch (Exception exc)
            {
                SetStatus("Fichier non ajouté : " + exc.Message);
                return;
            }
            if (imported == null)
            {
                SetStatus("Fichier audio introuvable : " + dialog.FileName);
                return;
            }
            RefreshMeetings();
            OpenMeeting(imported);
            SetStatus("Fichier audio prêt : " + Path.GetFileName(dialog.FileName));
        }

        /// <summary>
        /// Sends the open meeting's tracks to Gladia and stores the returned text. On success it
        /// also marks the meeting transcribed and removes the incomplete marker. Without a key the
        /// user is taken to the settings page.
        /// </summary>
        async Task TranscribeAsync()
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                SetStatus("Ajoute ta clé Gladia dans Paramètres pour transcrire.");
                ShowPage("Paramètres"); keyField.Focus(); return;
            }
            // The source lives only for this call. FormClosing reaches it through
            // transcriptionCancellation to cancel the request.
            using var cancellation = new CancellationTokenSource();
            transcriptionCancellation = cancellation;
            busy = true;
            RefreshActions();
            // The placeholder text is detected by RefreshActions, which keeps the copy button off
            // until a real transcript arrives.
            SetStatus("Envoi de l’audio à Gladia et attente de la transcription…"); transcript.Text = "Transcription en cours…";
            try
            {
                var text = await gladia.TranscribeAsync(tracks, apiKey, cancellation.Token);
                // The form may have closed during the await, in which case its controls must not
                // be touched.
                if (IsDisposed) return;
                transcript.Text = text;
                if (current != null)
                {
                    // The transcript is saved only when a meeting is open. Otherwise it stays in
                    // the box.
                    File.WriteAllText(current.TranscriptPath, text);
                    current.Transcribed = true;
                    var incomplete = Path.Combine(current.Folder, "incomplete.txt");
                    // A full transcription replaces the live one, so the incomplete marker no
                    // longer applies.
                    if (File.Exists(incomplete)) File.Delete(incomplete);
                    transcriptIncomplete = false;
                    incompletePill.Visible = false;
                }
                SetStatus("Transcription terminée.");
            }
            catch (OperationCanceledException)
            {
                // Cancellation is reported as a timeout and the placeholder is cleared.
                if (IsDisposed) return;
                transcript.Text = "";
                SetStatus("Gladia n’a pas répondu dans le délai imparti. Tu peux réessayer.");
            }
            catch (Exception exc)
            {
                if (IsDisposed) return;
                transcript.Text = "";
                SetStatus(exc.Message);
            }
            finally
            {
                transcriptionCancellation = null;
                busy = false;
                if (!IsDisposed) RefreshActions();
            }
        }

        /// <summary>
        /// Stores the trimmed key, or removes it when empty, and reports the outcome under the
        /// field. A store error shows its message instead. Then it refreshes the key pill, the
        /// readiness indicators and the actions.
        /// </summary>
        void SaveKey()
        {
            apiKey = keyField.Text.Trim();
            try { MeetingStore.SaveKey(apiKey); keyMessage.Text = apiKey.Length > 0 ? "Clé enregistrée sur ce PC." : "Clé retirée."; }
            catch (Exception exc) { keyMessage.Text = exc.Message; }
            RefreshKeyPill(); RefreshReadiness(); RefreshActions();
        }

        /// <summary>
        /// Saves the web address. Invalid input is refused with a message and leaves the current
        /// site unchanged.
        /// </summary>
        void SaveSite()
        {
            // Same rule as at startup: HTTPS, or HTTP on a loopback host.
            var parsed = SiteUri(siteField.Text.Trim());
            if (parsed == null)
            {
                MessageBox.Show(this, "Indique une adresse HTTPS ou une adresse locale HTTP.", "Adresse invalide");
                return;
            }

            // The full parsed address is used in memory, while only scheme, host and port are
            // stored.
            agentSite = parsed;
            // A failure to store the address is ignored; it is still used for this session.
            try { MeetingStore.SaveSite(parsed.GetLeftPart(UriPartial.Authority)); }
            catch { }
            SetStatus("Adresse du site enregistrée.");
        }

        /// <summary>
        /// Pill text and kind follow whether a non-blank key is stored, and the remove button only
        /// shows when there is something to remove.
        /// </summary>
        void RefreshKeyPill()
        {
            keyPill.Set(string.IsNullOrWhiteSpace(apiKey) ? "Aucune clé" : "Clé enregistrée", string.IsNullOrWhiteSpace(apiKey) ? PillKind.Wait : PillKind.Ok);
            removeKey.Visible = !string.IsNullOrWhiteSpace(apiKey);
        }

        /// <summary>
        /// Rewrites the three readiness indicators. A microphone result from a finished recording
        /// overrides the registry reading.
        /// </summary>
        void RefreshReadiness(bool? microphoneDenied = null)
        {
            // Lifted negation keeps null as null: passing true gives false (refused), false gives
            // true, and null falls back to MicrophoneAllowed.
            var micAllowed = !microphoneDenied ?? MicrophoneAllowed();
            micDot.Text = micAllowed ? "●  Micro autorisé" : "●  Micro refusé";
            micDot.ForeColor = micAllowed ? Night.Accent : Night.Rec;
            audioDot.Text = systemAudioOk == true ? "●  Audio système autorisé" : "●  Audio système non vérifié";
            audioDot.ForeColor = systemAudioOk == true ? Night.Accent : Night.Warn;
            var keyAvailable = !string.IsNullOrWhiteSpace(apiKey);
            keyDot.Text = keyAvailable ? "●  Clé Gladia enregistrée" : "●  Ajouter la clé Gladia";
            keyDot.LinkColor = keyAvailable ? Night.Accent : Night.Ink;
            keyDot.LinkBehavior = keyAvailable ? LinkBehavior.NeverUnderline : LinkBehavior.AlwaysUnderline;
        }

        /// <summary>Reads the Windows privacy consent for the microphone; an unreadable registry counts as allowed.</summary>
        static bool MicrophoneAllowed()
        {
            // Reads the current user's consent, the machine-wide consent and the desktop-app
            // consent for the microphone.
            try
            {
                using var current = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone");
                using var global = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone");
                using var desktop = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged");
                // All three must read "Allow". A missing key or value counts as allowed, and only
                // an explicit other value counts as refused.
                return (current?.GetValue("Value") as string ?? "Allow") == "Allow" &&
                    (global?.GetValue("Value") as string ?? "Allow") == "Allow" &&
                    (desktop?.GetValue("Value") as string ?? "Allow") == "Allow";
            }
            catch (Exception)
            {
                // An unreadable registry counts as allowed, as documented above.
                return true;
            }
        }

        /// <summary>
        /// Parses a site address. Null is returned for input that is not absolute, includes user
        /// info, has no host, or uses HTTP on a non-loopback host.
        /// </summary>
        static Uri SiteUri(string address)
        {
            // Null or empty input fails TryCreate and returns null, so callers can chain fallbacks
            // with ??.
            if (!Uri.TryCreate(address, UriKind.Absolute, out var parsed)
                || !string.IsNullOrEmpty(parsed.UserInfo)
                || string.IsNullOrEmpty(parsed.Host)
                || (parsed.Scheme != Uri.UriSchemeHttps
                    && (parsed.Scheme != Uri.UriSchemeHttp || !parsed.IsLoopback)))
                return null;
            return parsed;
        }

        /// <summary>
        /// Explains which track is missing and offers the Windows microphone privacy settings.
        /// </summary>
        void OfferMicrophoneSettings()
        {
            if (MessageBox.Show(this,
                    "Windows bloque l’accès au micro pour les applications de bureau : micro.wav n’a pas été enregistré, seul appel.wav l’est.\n\nDans Paramètres > Confidentialité > Microphone, active « Autoriser l’accès au microphone sur cet appareil » et « Autoriser les applications de bureau à accéder à votre microphone », puis relance l’enregistrement.\n\nOuvrir ces paramètres maintenant ?",
                    "Micro refusé par Windows", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                Open("ms-settings:privacy-microphone");
        }

        /// <summary>
        /// Opens files, folders, web addresses and settings URIs through the shell. A launch error
        /// is shown in the status line instead of thrown.
        /// </summary>
        void Open(string path)
        {
            try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception exc) { SetStatus(exc.Message); }
        }

        /// <summary>
        /// Appends any warnings after the text, separated by spaces.
        /// </summary>
        void SetStatus(string text, List<string> warnings = null)
        {
            status.Text = warnings is { Count: > 0 } ? text + " " + string.Join(" ", warnings) : text;
            // Hidden exactly when the whole text equals the idle message. Any warning appended to
            // it keeps the line visible.
            status.Visible = status.Text != "Prêt à enregistrer";
        }

        /// <summary>
        /// Recomputes every action button from busy, capture, agentBusy, the open meeting and the
        /// transcript.
        /// </summary>
        void RefreshActions()
        {
            record.Enabled = import.Enabled = !busy;
            // The "in progress" caption shows only while busy with an active capture, not during a
            // transcription.
            record.Text = busy && capture != null ? "Enregistrement en cours…" : "Commencer à enregistrer";
            transcribe.Enabled = !busy && tracks.Count > 0;
            folder.Enabled = !busy && audioFolder != null;
            copy.Enabled = !busy && transcript.TextLength > 0 && transcript.Text != "Transcription en cours…";
            saveKey.Enabled = !busy;
            newRecording.Enabled = CanSwitchMeeting;
            // The show-meeting button appears only while a capture runs and its window has not
            // been disposed.
            var meetingWindowOpen = capture != null && meetingWindow is { IsDisposed: false };
            showMeeting.Visible = meetingWindowOpen;
            renameMeeting.Enabled = current != null;
            deleteMeeting.Enabled = current != null && CanDeleteMeetings;
        }

        /// <summary>
        /// Takes the part of the user name before the first space, dot, underscore or hyphen and
        /// capitalises its first letter, so "alex_m" becomes "Alex". A blank name, or one starting
        /// with a separator, gives null.
        /// </summary>
        static string FirstName()
        {
            var name = Environment.UserName;
            if (string.IsNullOrWhiteSpace(name)) return null;
            var part = name.Split(new[] { ' ', '.', '_', '-' })[0];
            return part.Length == 0 ? null : char.ToUpper(part[0]) + part.Substring(1);
        }

        /// <summary>Centres a fixed-width reading column, keeping at least 48 dp on each side.</summary>
        static void CenterColumn(Panel scroll, FlowLayoutPanel content, int width)
        {
            // At 96 DPI, with a 1017-pixel client and a 17-pixel scroll bar, the viewport is 1000.
            // Side padding is max(48, (1000 − 660) / 2) = 170. Padding is only rewritten when it
            // changes, which avoids needless relayout.
            Action place = () =>
            {
                float scale = Dpi() / 96f;
                int viewport = scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
                int side = Math.Max((int)(48 * scale), (viewport - (int)(width * scale)) / 2);
                if (content.Padding.Left != side)
                    content.Padding = new Padding(side, content.Padding.Top, side, content.Padding.Bottom);
            };
            scroll.Resize += (_, _) => place();
            scroll.VisibleChanged += (_, _) => place();
        }

        /// <summary>The screen's dots per inch. Mono's WinForms has no Control.DeviceDpi, and a control's own
        /// Graphics, made while the control is being shown, leaves its window unmapped there.</summary>
        static float Dpi()
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return graphics.DpiX;
        }

        /// <summary>A transparent scrolling page that repaints while it scrolls.</summary>
        static Panel ScrollPane()
        {
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.Transparent };
            scroll.Scroll += (_, _) => scroll.Invalidate(true);
            scroll.MouseWheel += (_, _) => scroll.Invalidate(true);
            return scroll;
        }

        /// <summary>
        /// Returns a reading width and recentres the content by setting its side padding. Width is
        /// min(800·s, max(300, viewport − 96·s)). At 96 DPI, a 1217-pixel client with a 17-pixel
        /// scroll bar gives viewport 1200, width 800 and 200 pixels per side.
        /// </summary>
        static int PageWidth(Panel scroll, FlowLayoutPanel content)
        {
            float scale = Dpi() / 96f;
            int viewport = scroll.ClientSize.Width - SystemInformation.VerticalScrollBarWidth;
            int width = (int)Math.Min(800 * scale, Math.Max(300, viewport - 96 * scale));
            int side = Math.Max((int)(48 * scale), (viewport - width) / 2);
            if (content.Padding.Left != side || content.Padding.Right != side)
                content.Padding = new Padding(side, content.Padding.Top, side, content.Padding.Bottom);
            return width;
        }

        /// <summary>
        /// Vertical, non-wrapping stack that grows and shrinks with its content and docks to the
        /// top of its scroll pane.
        /// </summary>
        static FlowLayoutPanel Column(int left, int top, int right, int bottom) => new FlowLayoutPanel
        { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
          FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(left, top, right, bottom), BackColor = Color.Transparent };

        /// <summary>
        /// Returns the padded card and, through the out parameter, the stack inside it, which
        /// already holds the section title.
        /// </summary>
        static Glass Section(string title, out FlowLayoutPanel stack)
        {
            var panel = new Glass { AutoSize = true, Padding = new Padding(20), Margin = new Padding(0, 0, 0, 18), MinimumSize = new Size(620, 0) };
            stack = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0), BackColor = Night.Surface };
            stack.Controls.Add(new Label { Text = title, Font = Night.Serif(16.5f), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0, 0, 0, 12) });
            panel.Controls.Add(stack);
            return panel;
        }

        static Label FieldLabel(string text) => new Label { Text = text, AutoSize = true, Font = Night.Sans(10, true), ForeColor = Night.Ink, Margin = new Padding(0, 0, 0, 6) };
        static Label Muted(string text) => new Label { Text = text, ForeColor = Night.Ink2, AutoSize = true, MaximumSize = new Size(560, 0),
            Font = Night.Sans(10), Margin = new Padding(0) };
        static Label Dot() => new Label { AutoSize = true, Font = Night.Sans(9.5f), ForeColor = Night.Ink2, Margin = new Padding(0, 0, 18, 0) };

        /// <summary>
        /// Two rows: an auto-sized title and a body that fills the rest. The meeting window passes
        /// an empty title for its notes card.
        /// </summary>
        static Glass Card(string title, Control body)
        {
            var card = new Glass { Dock = DockStyle.Fill, Padding = new Padding(16) };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Night.Surface };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(new Label { Text = title, Font = Night.Sans(10.5f, true), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0, 0, 0, 10) }, 0, 0);
            layout.Controls.Add(body, 0, 1); card.Controls.Add(layout); return card;
        }

        /// <summary>
        /// Multiline, borderless editors that fill their parent. Field builds single-line boxes,
        /// masked when secret is set.
        /// </summary>
        static TextBox Editor(string label, bool readOnly = false) => new TextBox
        { AccessibleName = label, Multiline = true, Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical,
          ReadOnly = readOnly, BackColor = Night.Surface, ForeColor = Night.Ink, Font = Night.Sans(10.5f) };
        static TextBox Field(string label, bool secret = false) => new TextBox
        { AccessibleName = label, UseSystemPasswordChar = secret, BackColor = Night.Well, ForeColor = Night.Ink,
          BorderStyle = BorderStyle.FixedSingle, Font = Night.Sans(10.5f) };

        /// <summary>The same "Agent" panel serves the detail route (no title of its own, it's the tab bar's
        /// own answer) and the standalone route (title shown), toggled rather than duplicated.</summary>
        void EmbedAgentPage(bool embedded)
        {
            if (agentPageTitle != null) agentPageTitle.Visible = !embedded;
            // Embedded, the page drops its own side padding and keeps 20 pixels at the bottom.
            // Standalone, it gets the same 48/40 margins as the other pages.
            if (agentPageContent != null)
                agentPageContent.Padding = embedded ? new Padding(0, 0, 0, 20) : new Padding(48, 40, 48, 40);
        }

        /// <summary>An agent client once the team's access is confirmed and a code is saved; otherwise null.</summary>
        AgentClient Client => agentAccess != null && agentCode.Length > 0 && AgentClient.ServerUri(agentSite.AbsoluteUri) is { } server
            ? new AgentClient(server, agentCode) : null;

        /// <summary>Live speech stream: only while a recording is running and a Gladia key is saved.
        /// Any failure merely disables the live indicator; the WAV capture continues.</summary>
        LiveTranscription StartLive(AudioCapture recording)
        {
            // Returns null when live is off or no key is stored, which leaves the capture without
            // a live tap.
            if (!liveEnabled || string.IsNullOrWhiteSpace(apiKey)) return null;
            var created = new LiveTranscription(apiKey);
            // BeginInvoke runs the handler on the UI thread whichever thread raises Problem. The
            // balloon appears only when no app window is active.
            created.Problem += message => BeginInvoke(new Action(() =>
            {
                SetStatus(message);
                if (Form.ActiveForm == null) Notify("Transcription en direct interrompue", message, "Accueil", ToolTipIcon.Warning);
            }));
            // This assignment replaces any earlier tap; RecordAsync then wraps it to feed the
            // level meter too.
            recording.LiveTap = created.Feed;
            // Reset for the new session. FinishLiveAsync sets it from the session at the end.
            transcriptIncomplete = false;
            return created;
        }

        /// <summary>
        /// Without a session it separates two cases: live enabled but no key, and live disabled.
        /// With a session the label follows its state.
        /// </summary>
        string LiveLabel()
        {
            // Any state not listed falls through to the "connecting" label.
            if (live == null) return liveEnabled && string.IsNullOrWhiteSpace(apiKey) ? "Direct : clé Gladia manquante" : "Direct désactivé";
            return live.State switch
            {
                LiveState.Live => "Direct Gladia",
                LiveState.Reconnecting => "Direct : reconnexion…",
                LiveState.Unauthorized => "Direct : clé refusée",
                LiveState.Ended => "Direct arrêté",
                LiveState.Failed => "Direct indisponible",
                _ => "Direct : connexion…",
            };
        }

        /// <summary>
        /// Live is green, reconnecting is running, a refused key, end or failure shows as a
        /// recording-style alert, and anything else waits.
        /// </summary>
        PillKind LivePillKind() => live == null
            ? PillKind.Wait
            : live.State switch
            {
                LiveState.Live => PillKind.Ok,
                LiveState.Reconnecting => PillKind.Run,
                LiveState.Unauthorized or LiveState.Ended or LiveState.Failed => PillKind.Rec,
                _ => PillKind.Wait,
            };

        /// <summary>The neutral copy shown in the empty transcript slot while no live stream is running,
        /// rather than a broken-looking "Transcription en direct — Désactivée" caption inside the field itself.</summary>
        string LiveWaitingMessage() => !liveEnabled || !string.IsNullOrWhiteSpace(apiKey)
            ? "La transcription sera disponible après l’arrêt de l’enregistrement et l’envoi à Gladia."
            : "Ajoute une clé Gladia dans Paramètres pour le direct. L’enregistrement continue.";

        /// <summary>Finishes the detector first so its last in-flight batch is added to the ledger before the
        /// ledger can be displayed or saved; returns the live text, null if Gladia gave nothing final yet.</summary>
        async Task<string> FinishLiveAsync()
        {
            // With no live session the returned text stays null.
            string text = null;
            if (live != null)
            {
                SetStatus("Finalisation de la transcription…");
                await live.FinishAsync();
                text = live.Transcript.FinalText;
                // The session reports whether it missed audio. RecordAsync uses this to decide on
                // the incomplete marker.
                transcriptIncomplete = live.IsIncomplete;
                // Empty final text is turned into null, so callers write no transcript file.
                if (text.Length == 0) text = null;
            }
            if (detector != null)
            {
                var finishing = detector;
                await finishing.FinishAsync();
                // Only clear the field if it still holds the detector finished here.
                if (ReferenceEquals(detector, finishing)) detector = null;
            }
            // The live field is cleared after finishing, so no later call sees a finished session.
            live = null;
            return text;
        }

        /// <summary>Starts proposing tasks from the live transcript when the connected team has planning enabled.</summary>
        TaskDetector StartDetection()
        {
            // Detection starts only with a live session, a team that has planning enabled, an
            // agent client and a UI synchronisation context. Any missing condition returns null.
            if (live == null || agentAccess?.Planning != true || Client is not { } client || SynchronizationContext.Current is not { } context)
                return null;
            var transcript = live.Transcript;
            // The detector reads confirmed text through a closure over this session's transcript,
            // so a later live session cannot feed it.
            var created = new TaskDetector(() => transcript.ConfirmedText, client.DetectAsync, context);
            created.NewProposal += proposal =>
            {
                // New proposals are added to the shared list that the meeting window's timer, the
                // agent page and RecordAsync's save all read.
                proposals.Add(proposal);
                SetStatus("Tâche proposée : " + proposal.Review.Title);
                // The balloon targets the Agent page, which ShowPage turns into the detail tab
                // when a meeting is open.
                Notify("À valider : " + proposal.Review.Title, proposal.Review.Executor.Name() + " · " + proposal.Review.Destination, "Agent");
                // The indexer throws if no Agent page is registered; AgentPage is always added in
                // the constructor before detection can start.
                if (pageByName["Agent"].Visible) RefreshAgentPage();
            };
            created.UpdatedProposal += _ => { if (pageByName["Agent"].Visible) RefreshAgentPage(); };
            // Mirrors the detector's last error into the warning label, and hides it when the
            // error clears.
            created.Changed += () =>
            {
                detectorError.Text = created.LastError == null ? "" : "Détection interrompue : " + created.LastError;
                detectorError.Visible = created.LastError != null;
            };
            created.Start();
            return created;
        }

        /// <summary>
        /// Built once. Its fields are shared by SelectDetailTab and ShowPage, which move the same
        /// scroll pane between the detail body and the page host.
        /// </summary>
        Control AgentPage()
        {
            var scroll = ScrollPane();
            var content = Column(48, 40, 48, 40);
            agentPageTitle = new Label { Text = "Agent", Font = Night.Serif(30), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0, 0, 0, 18) };
            agentPageContent = content;
            content.Controls.Add(agentPageTitle);
            content.Controls.Add(detectorError);
            content.Controls.Add(proposalsHost);
            content.Controls.Add(new Label { Text = "Tâche à exécuter", Font = Night.Serif(22), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0, 10, 0, 10) });
            content.Controls.Add(agentHint);
            content.Controls.Add(FieldLabel("Demande"));
            requestField.Width = 600; requestField.Margin = new Padding(0, 0, 0, 12);
            // Editing the request or excerpt drops any preparation and clarification history,
            // since they were based on the old text.
            requestField.TextChanged += (_, _) => InvalidateReview();
            content.Controls.Add(requestField);
            content.Controls.Add(FieldLabel("Extrait de réunion"));
            excerptField.Dock = DockStyle.None;
            excerptField.Size = new Size(600, 110); excerptField.BackColor = Night.Well; excerptField.BorderStyle = BorderStyle.FixedSingle;
            excerptField.Margin = new Padding(0, 0, 0, 8);
            excerptField.TextChanged += (_, _) => InvalidateReview();
            content.Controls.Add(excerptField);
            var useTranscript = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 8) };
            // Copies at most the first 5000 characters of the transcript. A 12000-character
            // transcript yields its first 5000.
            insertTranscript.Click += (_, _) =>
            {
                var text = transcript.Text; excerptField.Text = text.Length > 5000 ? text.Substring(0, 5000) : text;
            };
            useTranscript.Controls.Add(insertTranscript);
            content.Controls.Add(useTranscript);
            content.Controls.Add(Muted("Préparer envoie la demande et l’extrait sélectionné à Holo (H Company). Rien n’est lancé sans ta confirmation."));
            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 12, 0, 0) };
            // A null question means a fresh preparation with no new clarification turn.
            prepare.Click += async (_, _) => await PrepareAsync(null);
            connectAgent.Click += (_, _) => ShowPage("Intégrations");
            actions.Controls.Add(prepare); actions.Controls.Add(connectAgent);
            content.Controls.Add(actions);
            questionBlock.Controls.Add(questionLabel); answerField.Width = 600; answerField.Margin = new Padding(0, 0, 0, 10);
            questionBlock.Controls.Add(answerField);
            // Typing the answer is what enables sending it; nothing else refreshes the page meanwhile.
            answerField.TextChanged += (_, _) => addAnswer.Enabled = !agentBusy && answerField.Text.Trim().Length > 0;
            // The question currently shown is sent together with the typed answer as a new
            // clarification turn.
            addAnswer.Click += async (_, _) => await PrepareAsync(questionLabel.Text);
            questionBlock.Controls.Add(addAnswer);
            content.Controls.Add(questionBlock);
            content.Controls.Add(reviewHost);
            content.Controls.Add(agentError);
            executionLink.LinkClicked += (_, _) => { if (executionUrl != null) Open(executionUrl); };
            content.Controls.Add(executionLink);
            scroll.Controls.Add(content);
            // Keeps the proposal list between 300 and 760 pixels wide and the review card at most
            // 620, measured inside the content padding.
            content.Resize += (_, _) =>
            {
                int width = Math.Max(300, Math.Min(760, content.ClientSize.Width - content.Padding.Horizontal));
                proposalsHost.MinimumSize = new Size(width, 0); reviewHost.MinimumSize = new Size(Math.Min(width, 620), 0);
            };
            return scroll;
        }

        /// <summary>
        /// Recomputes hints, button visibility and enabled state from the client, preparation and
        /// busy flag, then rebuilds the review and proposal cards.
        /// </summary>
        void RefreshAgentPage()
        {
            var client = Client;
            agentHint.Text = client == null
                ? "Tu peux préparer ta demande ici. L’accès de l’équipe sera demandé au moment d’utiliser l’agent."
                : "Le code de l’équipe est validé pour cette session.";
            connectAgent.Visible = client == null;
            // Hidden while a preparation waits for clarification, so the answer button is the only
            // way forward at that point.
            prepare.Visible = preparation == null || preparation.Ready;
            // Needs a non-blank request or excerpt, and no agent call in flight.
            prepare.Enabled = !agentBusy && (requestField.Text.Trim().Length > 0 || excerptField.Text.Trim().Length > 0);
            prepare.Text = agentBusy ? "L’agent traite la demande…" : "Préparer la tâche";
            insertTranscript.Enabled = !agentBusy && transcript.TextLength > 0;
            // The label tells the user when only the beginning of a long transcript will be
            // inserted.
            insertTranscript.Text = transcript.TextLength > 5000 ? "Insérer le début de la transcription" : "Insérer la transcription";
            // The question block shows only when the preparation asks for more information.
            questionBlock.Visible = preparation?.NeedsClarification == true;
            addAnswer.Enabled = !agentBusy && answerField.Text.Trim().Length > 0;
            RenderReview();
            RenderProposals();
        }

        /// <summary>
        /// Drops the preparation, clarification history, answer and error. The page is refreshed
        /// only when it is visible.
        /// </summary>
        void InvalidateReview()
        {
            // Clearing answerField raises its TextChanged handler, which only recomputes the
            // answer button.
            preparation = null; clarifications = new(); answerField.Text = ""; agentError.Visible = false;
            if (pageByName.TryGetValue("Agent", out var page) && page.Visible) RefreshAgentPage();
        }

        /// <summary>
        /// Sends the request and excerpt, plus any clarification turns, to the agent. Without a
        /// client it opens Integrations, and with planning off it explains why.
        /// </summary>
        async Task PrepareAsync(string question)
        {
            if (Client is not { } client)
            {
                ShowPage("Intégrations"); return;
            }
            // Only an explicit false blocks preparation here; null access already returned above
            // because Client is null without access.
            if (agentAccess?.Planning == false)
            {
                integrationsIssue.Text = "Ton équipe doit activer l’agent sur son serveur. Tu peux continuer à utiliser le carnet.";
                integrationsIssue.Visible = true; ShowPage("Intégrations"); return;
            }
            var request = requestField.Text.Trim(); var excerpt = excerptField.Text.Trim();
            // Does nothing while another agent call runs, or when both fields are blank after
            // trimming.
            if (agentBusy || request.Length == 0 && excerpt.Length == 0) return;
            // Builds the turn list on a copy, so a failed call leaves the committed history
            // untouched.
            var next = new List<AgentClarification>(clarifications);
            if (question != null) next.Add(new AgentClarification { Question = question, Answer = answerField.Text.Trim() });
            agentBusy = true; agentError.Visible = false; RefreshAgentPage();
            try
            {
                // The turn list is committed only after the call succeeds.
                preparation = await client.PrepareAsync(request, excerpt, next);
                clarifications = next;
                answerField.Text = ""; execution = null; executionLink.Visible = false;
                if (preparation.NeedsClarification) questionLabel.Text = preparation.Question ?? "";
            }
            catch (Exception exc)
            {
                // A 401 adds a hint and clears agentAccess, which makes Client null so the next
                // attempt goes through Integrations.
                agentError.Text = exc.Message + (exc is AgentFailure { Status: 401 } ? " Modifie l’accès de l’équipe dans Intégrations." : "");
                agentError.Visible = true;
                if (exc is AgentFailure { Status: 401 }) agentAccess = null;
            }
            finally { agentBusy = false; RefreshAgentPage(); }
        }

        /// <summary>
        /// Rebuilds the manual review card, which is shown only for a ready preparation.
        /// </summary>
        void RenderReview()
        {
            foreach (Control item in reviewHost.Controls.Cast<Control>().ToList()) item.Dispose();
            reviewHost.Controls.Clear();
            // The local name shadows the meeting field and refers to the preparation captured at
            // this moment.
            var current = preparation;
            if (current is not { Ready: true })
            {
                reviewHost.Visible = false; return;
            }
            reviewHost.Visible = true;
            var card = ReviewCard("À confirmer", current, null);
            reviewHost.Controls.Add(card);
        }

        /// <summary>
        /// Builds a card for either a manual preparation (proposal null) or a detected proposal.
        /// The action choice is: a follow link once launched; a setup button when the team lacks
        /// the Trello link or Devin; otherwise launch, plus edit and ignore for proposals.
        /// </summary>
        Glass ReviewCard(string heading, AgentReview review, TaskProposal proposal)
        {
            var card = new Glass { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(16), Margin = new Padding(0, 0, 0, 12) };
            var body = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0), BackColor = Night.Surface };
            var header = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
            // Proposals put their title in the header next to a state pill. Manual reviews use the
            // heading and repeat the title underneath.
            header.Controls.Add(new Label
            {
                Text = proposal == null ? heading : review.Title, Font = Night.Sans(11.5f, true),
                ForeColor = Night.Ink, AutoSize = true, MaximumSize = new Size(440, 0), Margin = new Padding(0, 2, 12, 0)
            });
            // Anything not launched shows as waiting for validation.
            if (proposal != null)
                header.Controls.Add(new Pill(proposal.State == ProposalState.Launched ? "Lancée" : "À valider", proposal.State == ProposalState.Launched ? PillKind.Ok : PillKind.Run));
            body.Controls.Add(header);
            // Only manual reviews repeat the title under the heading.
            if (proposal == null) body.Controls.Add(new Label { Text = review.Title, Font = Night.Sans(11, true), ForeColor = Night.Ink, AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 0, 0, 6) });
            body.Controls.Add(new Label { Text = review.Task, ForeColor = Night.Ink, AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 0, 0, 6) });
            body.Controls.Add(new Label { Text = review.Executor.Name() + " · " + review.Destination, ForeColor = Night.Ink2, AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 0, 0, 6) });
            if (review.Quote.Length > 0)
                body.Controls.Add(new Label { Text = "« " + review.Quote + " »", ForeColor = Night.Ink2, Font = Night.Sans(9.5f), AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 0, 0, 6) });
            foreach (var turn in review.Turns)
                body.Controls.Add(new Label { Text = turn.Question + " " + turn.Answer, ForeColor = Night.Ink2, Font = Night.Sans(9.5f), AutoSize = true, MaximumSize = new Size(560, 0) });
            if (proposal?.Issue is { } issue)
                body.Controls.Add(new Label { Text = issue, ForeColor = Night.Warn, Font = Night.Sans(9.5f), AutoSize = true, MaximumSize = new Size(560, 0), Margin = new Padding(0, 4, 0, 4) });
            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 8, 0, 0) };
            // A launched proposal only offers its session link; the link does nothing when no URL
            // was returned.
            if (proposal?.State == ProposalState.Launched)
            {
                var open = new LinkLabel { Text = "Suivre dans " + review.Executor.Name(), AutoSize = true, LinkColor = Night.Accent, ActiveLinkColor = Night.AccentHover };
                open.LinkClicked += (_, _) => { if (proposal.SessionUrl != null) Open(proposal.SessionUrl); };
                actions.Controls.Add(open);
            }
            else if (review.UsesTrello && agentAccess?.Trello == false)
            {
                // Reached only when access is known and its Trello flag is false. With unknown
                // access the card falls through to the launch branch.
                body.Controls.Add(Muted("Ton équipe doit relier Trello. La proposition reste disponible ici."));
                var setup = new Capsule("Voir l’accès Trello", CapsuleKind.Primary); setup.Click += (_, _) => ShowPage("Intégrations"); actions.Controls.Add(setup);
            }
            else if (review.Executor == AgentExecutor.Devin && agentAccess?.Devin == false)
            {
                // Same rule for the Devin executor: only an explicit false shows the setup button.
                body.Controls.Add(Muted("Ton équipe doit activer Devin avant de lancer cette tâche."));
                var setup = new Capsule("Voir l’accès Devin", CapsuleKind.Primary); setup.Click += (_, _) => ShowPage("Intégrations"); actions.Controls.Add(setup);
            }
            else
            {
                // Disabled while an agent call runs, while this proposal is launching, or without
                // a client.
                var launch = new Capsule(proposal != null && proposal.Launching ? "Lancement en cours…" : "Confirmer et lancer", proposal == null ? CapsuleKind.Primary : CapsuleKind.Ghost)
                { Enabled = !agentBusy && Client != null && proposal?.Launching != true };
                // Without a client, the button becomes an always-enabled shortcut to Integrations
                // instead of a launch.
                if (Client == null) { launch.Text = "Connecter l’agent"; launch.Enabled = true; launch.Click += (_, _) => ShowPage("Intégrations"); }
                else { launch.Click += async (_, _) => { if (proposal == null) await LaunchReviewAsync(review); else await LaunchProposalAsync(proposal); }; }
                actions.Controls.Add(launch);
                if (proposal != null)
                {
                    // Edit moves the proposal into the manual form. It is disabled during any
                    // agent call or while this proposal launches.
                    var edit = new Capsule("Modifier", CapsuleKind.Ghost) { Enabled = !agentBusy && !proposal.Launching }; edit.Click += (_, _) => EditProposal(proposal);
                    var skip = new Capsule("Ignorer", CapsuleKind.Ghost) { Enabled = !proposal.Launching };
                    // Ignoring hides the card, persists the state change and rebuilds the page.
                    skip.Click += (_, _) => { proposal.State = ProposalState.Ignored; PersistProposals(); RefreshAgentPage(); };
                    actions.Controls.Add(edit); actions.Controls.Add(skip);
                }
            }
            body.Controls.Add(actions);
            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// Rebuilds proposal cards for every proposal not ignored, and hides the host when none
        /// remain.
        /// </summary>
        void RenderProposals()
        {
            foreach (Control item in proposalsHost.Controls.Cast<Control>().ToList()) item.Dispose();
            proposalsHost.Controls.Clear();
            // Ignored proposals stay in the list and in saved files; they are only hidden here.
            var shown = proposals.Where(p => p.State != ProposalState.Ignored).ToList();
            if (shown.Count == 0) { proposalsHost.Visible = false; return; }
            proposalsHost.Visible = true;
            // Added in reverse under top docking, so shown[0] appears first.
            for (int i = shown.Count - 1; i >= 0; i--)
                proposalsHost.Controls.Add(ReviewCard("", shown[i].Review, shown[i]));
            // The heading is added last, which under top docking places it above every card.
            proposalsHost.Controls.Add(new Label
            {
                Text = "Tâches proposées", Font = Night.Serif(22), ForeColor = Night.Ink, AutoSize = true,
                Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 12), Padding = new Padding(0, 0, 0, 12)
            });
        }

        /// <summary>
        /// Copies a proposal's task and quote into the manual form and marks it ignored, so it is
        /// not also launched from its card.
        /// </summary>
        void EditProposal(TaskProposal proposal)
        {
            if (agentBusy) return;
            // Clears any current preparation before the fields change. The field changes then
            // raise InvalidateReview again through TextChanged.
            InvalidateReview();
            requestField.Text = proposal.Review.Task;
            excerptField.Text = proposal.Review.Quote;
            execution = null; executionLink.Visible = false;
            // The proposal is marked ignored and persisted, so it no longer shows among proposals.
            proposal.State = ProposalState.Ignored;
            PersistProposals(); RefreshAgentPage();
        }

        /// <summary>
        /// Launches the confirmed manual preparation and shows a link to follow it.
        /// </summary>
        async Task LaunchReviewAsync(AgentReview review)
        {
            // Ignored without a client or while another agent call runs.
            if (Client is not { } client || agentBusy) return;
            agentBusy = true; agentError.Visible = false; RefreshAgentPage();
            try
            {
                // The URL is kept separately because executionLink's click handler reads
                // executionUrl, not execution.
                execution = await client.LaunchAsync(review); executionUrl = execution.Url;
                executionLink.Text = "Suivre dans " + execution.Executor.Name();
                executionLink.Visible = true;
                // A successful launch ends the preparation, so the review card disappears.
                preparation = null; SetStatus("Tâche lancée : " + review.Title + " · " + execution.Executor.Name());
            }
            catch (Exception exc)
            {
                // Every error shows its message.
                agentError.Text = exc.Message;
                agentError.Visible = true;
                // A 401 drops the access. A failure carrying the trello_setup code keeps the
                // preparation so it can be relaunched once setup is done; any other failure
                // discards it.
                if (exc is AgentFailure { Status: 401 }) agentAccess = null;
                else if (exc is not AgentFailure { Code: "trello_setup" }) preparation = null;
            }
            finally { agentBusy = false; RefreshAgentPage(); }
        }

        /// <summary>
        /// Launches a detected proposal. It runs only for a pending proposal that is not already
        /// launching.
        /// </summary>
        async Task LaunchProposalAsync(TaskProposal proposal)
        {
            // The Launching and State checks stop double launches from repeated clicks.
            if (Client is not { } client || proposal.Launching || proposal.State != ProposalState.Pending) return;
            // Launching disables the card's buttons during the call, and any earlier issue is
            // cleared before retrying.
            proposal.Launching = true; proposal.Issue = null; RefreshAgentPage();
            try
            {
                var launched = await client.LaunchAsync(proposal.Review);
                // Marked launched only after the server returned a result; the session URL feeds
                // the card's follow link.
                proposal.State = ProposalState.Launched;
                proposal.SessionUrl = launched.Url;
                SetStatus("Tâche lancée : " + proposal.Review.Title + " · " + launched.Executor.Name());
            }
            catch (Exception exc)
            {
                // The error message stays on the card as its issue; the proposal remains pending.
                proposal.Issue = exc.Message;
            }
            finally { proposal.Launching = false; PersistProposals(); RefreshAgentPage(); }
        }

        /// <summary>
        /// With no current meeting, or during a recording (busy without a transcription), proposals
        /// stay in memory only: current is still the meeting that was open before the call, and
        /// RecordAsync saves them into the new folder at the end.
        /// </summary>
        void PersistProposals() { if (current != null && (!busy || transcriptionCancellation != null)) MeetingStore.SaveProposals(current.Folder, proposals); }

        /// <summary>
        /// Builds the tools list and the team connection form. Its state is filled by
        /// RefreshIntegrationsPage whenever the sheet opens or access changes.
        /// </summary>
        Control IntegrationsPage()
        {
            var scroll = ScrollPane();
            var content = Column(48, 40, 48, 40);
            content.Controls.Add(new Label { Text = "Intégrations", Font = Night.Serif(30), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0, 0, 0, 14) });
            content.Controls.Add(integrationsIntro);
            var tools = Section("Outils", out var toolStack);
            // The sheet is modal, so it is closed before showing settings, which would otherwise
            // stay behind it.
            toolStack.Controls.Add(ToolRow("Gladia", "Transcrire un enregistrement", gladiaPill, "Configurer", () => { integrationsSheet?.Close(); ShowPage("Paramètres"); }));
            toolStack.Controls.Add(ToolRow("Trello", "Créer une fiche après ta confirmation", trelloPill));
            // Shown with a fixed "coming" pill and no action.
            toolStack.Controls.Add(ToolRow("Google Calendar", "Retrouver les réunions prévues", new Pill("À venir", PillKind.Wait)));
            toolStack.Controls.Add(ToolRow("Devin", "Confier une tâche de code", devinPill));
            content.Controls.Add(tools);
            var toolAccount = Section("Connecter l’agent", out var accountStack);
            accountStack.Controls.Add(Muted("Utilise le code fourni par ton équipe. Il donne accès aux outils qu’elle a configurés."));
            accountStack.Controls.Add(FieldLabel("Adresse du site de l’équipe"));
            serverField.Width = 560; serverField.Margin = new Padding(0, 0, 0, 12);
            accountStack.Controls.Add(serverField);
            accountStack.Controls.Add(FieldLabel("Code d’accès de l’équipe"));
            codeField.Width = 560; codeField.Margin = new Padding(0, 0, 0, 12);
            accountStack.Controls.Add(codeField);
            var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
            connect.Click += async (_, _) => await ConnectAgentAsync();
            // Re-checks a saved code on demand, without retyping it.
            verifyAccess.Click += async (_, _) => await RefreshAccessAsync(report: true);
            // Forgets the code in memory and in the store, drops access and clears the field, then
            // refreshes the sheet.
            disconnect.Click += (_, _) => { agentCode = ""; agentAccess = null; MeetingStore.SaveAgentCode(""); codeField.Text = ""; RefreshIntegrationsPage(); };
            actions.Controls.Add(connect); actions.Controls.Add(verifyAccess); actions.Controls.Add(disconnect);
            accountStack.Controls.Add(actions);
            accountStack.Controls.Add(integrationsIssue);
            content.Controls.Add(toolAccount);
            scroll.Controls.Add(content); return scroll;
        }

        /// <summary>
        /// Three columns: name and purpose stretch, then the status pill, then an optional button
        /// when action is given.
        /// </summary>
        Control ToolRow(string name, string purpose, Pill status, string action = null, Action onAction = null)
        {
            var row = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Width = 560, Margin = new Padding(0, 0, 0, 10) };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var text = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            text.Controls.Add(new Label { Text = name, Font = Night.Sans(10.5f, true), ForeColor = Night.Ink, AutoSize = true, Margin = new Padding(0) });
            text.Controls.Add(new Label { Text = purpose, ForeColor = Night.Ink2, Font = Night.Sans(9.5f), AutoSize = true, Margin = new Padding(0) });
            row.Controls.Add(text, 0, 0);
            status.Margin = new Padding(8, 6, 8, 0);
            row.Controls.Add(status, 1, 0);
            // The button invokes onAction only when both an action label and a callback were
            // supplied.
            if (action != null)
            {
                var button = new Capsule(action, CapsuleKind.Ghost) { Height = 30, Margin = new Padding(0) }; button.Click += (_, _) => onAction?.Invoke(); row.Controls.Add(button, 2, 0);
            }
            return row;
        }

        /// <summary>
        /// Sets the intro text, the tool pills and the connection buttons from the key and the
        /// current team access.
        /// </summary>
        void RefreshIntegrationsPage()
        {
            // Three cases: no access yet, access with planning enabled, or access with planning
            // disabled.
            integrationsIntro.Text = agentAccess == null
                ? "Le carnet et l’enregistrement sont disponibles sans compte. Connecte l’agent quand tu en as besoin."
                : agentAccess.Planning
                    ? "Le code de l’équipe est validé pour cette session."
                    : "Ton équipe doit activer l’agent sur son serveur. Tu peux continuer à utiliser le carnet.";
            // Gladia is optional here; the pill only reflects whether a key is stored.
            gladiaPill.Set(string.IsNullOrWhiteSpace(apiKey) ? "Facultatif" : "Clé renseignée", string.IsNullOrWhiteSpace(apiKey) ? PillKind.Wait : PillKind.Ok);
            trelloPill.Set(agentAccess == null ? "Non connecté" : agentAccess.Trello ? "Prêt" : "À relier par l’équipe", agentAccess?.Trello is true ? PillKind.Ok : PillKind.Wait);
            devinPill.Set(agentAccess == null ? "Non connecté" : agentAccess.Devin ? "Prêt" : "À activer par l’équipe", agentAccess?.Devin is true ? PillKind.Ok : PillKind.Wait);
            // The server box is prefilled from the site only while empty, so typed text is not
            // overwritten.
            if (serverField.Text.Length == 0) serverField.Text = agentSite.GetLeftPart(UriPartial.Authority);
            // connect shows before access is known; verify and disconnect show after.
            connect.Visible = agentAccess == null;
            verifyAccess.Visible = disconnect.Visible = agentAccess != null;
        }

        /// <summary>
        /// Validates the server address and code, makes the server the app's site, then checks
        /// access. The code is stored only when the server accepts it.
        /// </summary>
        async Task ConnectAgentAsync()
        {
            // Trimmed and unparsable addresses are both handled by AgentClient.ServerUri, which
            // returns null for rejected input.
            var parsed = AgentClient.ServerUri(serverField.Text);
            var code = codeField.Text.Trim();
            // Each validation problem stops the connection and shows its message under the form.
            if (parsed == null) { integrationsIssue.Text = "Indique une adresse HTTPS (ou http://localhost en local)."; integrationsIssue.Visible = true; return; }
            if (code.Length == 0) { integrationsIssue.Text = "Saisis le code d’accès de l’équipe."; integrationsIssue.Visible = true; return; }
            // The team's server also becomes the site used by every later page.
            agentSite = parsed;
            // The site is saved before the access check, so it is kept even when the code is then
            // refused.
            try { MeetingStore.SaveSite(parsed.GetLeftPart(UriPartial.Authority)); }
            catch { }
            siteField.Text = parsed.GetLeftPart(UriPartial.Authority);
            // The code is set in memory first because RefreshAccessAsync reads agentCode.
            agentCode = code;
            // report makes any failure visible under the form.
            await RefreshAccessAsync(report: true);
            // A non-null access after the check means the server accepted the code.
            if (agentAccess != null)
            {
                MeetingStore.SaveAgentCode(code);
                SetStatus("Agent connecté.");
            }
        }

        /// <summary>
        /// Asks the team server what access the saved code grants. A 401 wipes the saved code;
        /// other failures only drop access. With report, the reason is shown under the form.
        /// </summary>
        async Task RefreshAccessAsync(bool report = false)
        {
            // Nothing happens without a usable server address and a non-empty code.
            if (AgentClient.ServerUri(agentSite.AbsoluteUri) is not { } server || agentCode.Length == 0) return;
            // Buttons are disabled during the call to prevent overlapping checks, and the previous
            // issue is hidden.
            connect.Enabled = verifyAccess.Enabled = false; integrationsIssue.Visible = false;
            // A fresh client is built from the current site and code for this check.
            try { agentAccess = await new AgentClient(server, agentCode).AccessAsync(); }
            catch (Exception exc)
            {
                agentAccess = null;
                // Only a 401 forgets the code; network or server errors keep it for a later retry.
                if (exc is AgentFailure { Status: 401 })
                {
                    agentCode = ""; MeetingStore.SaveAgentCode("");
                }
                // A 401 gets a fixed explanation, and other errors show their own message.
                if (report) { integrationsIssue.Text = exc is AgentFailure { Status: 401 } ? "Code refusé par le serveur de l’équipe." : exc.Message; integrationsIssue.Visible = true; }
            }
            finally { connect.Enabled = verifyAccess.Enabled = true; if (!IsDisposed) { RefreshIntegrationsPage(); if (pageByName.TryGetValue("Agent", out var page) && page.Visible) RefreshAgentPage(); } }
        }
    }
}
