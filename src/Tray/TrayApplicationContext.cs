/*
 * Runs a Windows tray app that supervises a local server. It owns the tray icon, its context menu
 * and a small status widget, and polls the server state every two seconds. Each poll result
 * becomes menu, widget, license-countdown and prewarm-notice updates on the UI thread. Commands
 * from the menu or widget run on pool threads through the API client, the process manager or the
 * recovery coordinator. They then post back through BeginOnUiThread to re-enable controls and
 * request a new poll, so state fields are written on the UI thread. A prewarm marker, read and
 * written through the process manager, drives a restart sequence that the tray advances when the
 * server asks to be restarted.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using LiveSoundRack.Tray.Services;
using Timer = System.Windows.Forms.Timer;

namespace LiveSoundRack.Tray
{
    internal sealed class TrayApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Graceful stop limit in milliseconds (10 s), handed to the recovery coordinator for every
        /// stop. Startup also reuses it as how long it waits for the control API to answer.
        /// </summary>
        private const int GracefulServerStopTimeoutMilliseconds = 10000;
        /// <summary>
        /// Admission wait of 150 s, handed to the recovery coordinator together with the graceful
        /// stop limit when a pending prewarm restart is scheduled.
        /// </summary>
        private const int PrewarmAdmissionWaitTimeoutMilliseconds = 150000;
        /// <summary>
        /// Length of the countdown shown before auto-starting the server after a Windows startup
        /// launch. The countdown ends early if a server process appears or the context is stopping.
        /// </summary>
        private const int WindowsStartupSettleSeconds = 5;

        /// <summary>
        /// API client used for state polls and for audio, record, playback and stop commands. It is
        /// disposed near the end of Dispose.
        /// </summary>
        private readonly TrayServerApiClient client = new TrayServerApiClient();
        /// <summary>
        /// Source of the process-running flags, launch capabilities, client open/stop and prewarm
        /// marker reads and writes. It is queried on every poll.
        /// </summary>
        private readonly ServerProcessManager processManager = new ServerProcessManager();
        /// <summary>
        /// Every server start, stop and restart in this class goes through this coordinator. The
        /// health monitor and HTTP server get the same instance, and Dispose shuts it down before
        /// disposing the services built on it.
        /// </summary>
        private readonly ServerRecoveryCoordinator recoveryCoordinator;
        private readonly SupervisorHealthMonitor supervisorHealthMonitor;
        private readonly SupervisorDiscoveryAdvertiser supervisorDiscoveryAdvertiser;
        private readonly SupervisorHttpServer supervisorHttpServer;
        private readonly NotifyIcon notifyIcon;
        private readonly Timer refreshTimer;
        private readonly Timer trayClickTimer;
        private readonly Timer licenseDisplayTimer;
        private readonly Timer livePrewarmCompletionTimer;
        private readonly ToolStripMenuItem statusItem;
        private readonly ToolStripMenuItem webStatusItem;
        private readonly ToolStripMenuItem startServerItem;
        private readonly ToolStripMenuItem stopServerItem;
        private readonly ToolStripMenuItem openClientItem;
        private readonly ToolStripMenuItem quitClientItem;
        private readonly ToolStripMenuItem asioAudioStartItem;
        private readonly ToolStripMenuItem asioAudioStopItem;
        private readonly ToolStripMenuItem showWidgetItem;
        private readonly MiniStatusWidgetForm widgetForm;
        /// <summary>
        /// Captured context that BeginOnUiThread posts to, so work finished on pool threads lands
        /// back on the thread that built this context.
        /// </summary>
        private readonly SynchronizationContext uiContext;
        /// <summary>
        /// Event handle that the background signal thread waits on; each time it is set, the widget
        /// is brought forward.
        /// </summary>
        private readonly EventWaitHandle showWidgetSignal;
        /// <summary>
        /// When true, startup runs the settle countdown and passes the flag on to StartLocalServer.
        /// </summary>
        private readonly bool launchedFromWindowsStartup;
        private readonly Thread showWidgetSignalThread;
        /// <summary>
        /// Volatile because the signal thread and the startup countdown read it off the UI thread,
        /// while Dispose sets it.
        /// </summary>
        private volatile bool stopping;
        private bool serverConnected;
        private bool audioRunning;
        private bool recordRecording;
        private bool playbackPlaying;
        /// <summary>
        /// Keeps at most one poll in flight; set when a poll starts and cleared only in
        /// ApplyStatus.
        /// </summary>
        private bool refreshInProgress;
        /// <summary>
        /// True while a RunWidgetCommand job runs; ApplyStatus then leaves the widget alone so its
        /// controls stay disabled until the job finishes.
        /// </summary>
        private bool widgetCommandInProgress;
        /// <summary>
        /// Keeps EnsureServerOnStartupAsync from overlapping itself.
        /// </summary>
        private bool startupServerCheckInProgress;
        /// <summary>
        /// Blink phase of the demo countdown, flipped each second by TickLicenseDisplay and reset
        /// to on whenever the license state is reset.
        /// </summary>
        private bool licenseCountdownBlinkOn = true;
        /// <summary>
        /// True while a prewarm restart or restart-start job runs on a pool thread; blocks a second
        /// job and delays the checks that depend on the job's outcome.
        /// </summary>
        private bool livePrewarmCommandInProgress;
        /// <summary>
        /// Attempt id for which a pending-restart job was already launched, so repeated polls
        /// during the same pending attempt do not launch it again.
        /// </summary>
        private string livePrewarmPendingRestartAttemptId;
        /// <summary>
        /// Prewarm identity recorded from a connected Core: attempt id, session id and process id.
        /// ValidateExpectedLivePrewarmExit checks it once Core has exited.
        /// </summary>
        private string expectedLivePrewarmAttemptId;
        private string observedLivePrewarmSessionId;
        private int observedLivePrewarmProcessId;
        private bool licenseDisplayLicensed;
        private bool licenseDisplayAvailable;
        /// <summary>
        /// Demo deadline, fixed once per Core session so later polls do not move the countdown.
        /// </summary>
        private DateTime? licenseDemoDeadlineUtc;
        /// <summary>
        /// Core session for which the deadline was computed; a different session id forces a new
        /// deadline.
        /// </summary>
        private string licenseDemoSessionId;
        /// <summary>
        /// Notice forms and labels are created lazily and set back to null when closed, so the next
        /// show builds fresh ones.
        /// </summary>
        private Form livePrewarmNoticeForm;
        private Label livePrewarmNoticeLabel;
        private Form startupSettleNoticeForm;
        private Label startupSettleNoticeLabel;

        public TrayApplicationContext(EventWaitHandle showWidgetSignal, bool launchedFromWindowsStartup)
        {
            this.showWidgetSignal = showWidgetSignal;
            this.launchedFromWindowsStartup = launchedFromWindowsStartup;
            // One core control client is shared by the recovery coordinator and the health
            // monitor.
            var coreControlClient = new SupervisorCoreControlClient();
            recoveryCoordinator = new ServerRecoveryCoordinator(processManager, coreControlClient);
            supervisorHealthMonitor = new SupervisorHealthMonitor(
                processManager,
                coreControlClient,
                recoveryCoordinator);
            supervisorDiscoveryAdvertiser = new SupervisorDiscoveryAdvertiser();
            supervisorHttpServer = new SupervisorHttpServer(
                supervisorHealthMonitor,
                recoveryCoordinator);
            // If the constructing thread has no context yet, a WindowsFormsSynchronizationContext
            // is created and installed so later posts marshal onto this thread's message loop.
            uiContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            if (SynchronizationContext.Current == null)
            {
                SynchronizationContext.SetSynchronizationContext(uiContext);
            }

            // Disabled items serve as read-only status lines whose text ApplyStatus rewrites on
            // each poll.
            statusItem = new ToolStripMenuItem("Status: Checking") { Enabled = false };
            webStatusItem = new ToolStripMenuItem("Server.Web: Checking") { Enabled = false };
            startServerItem = new ToolStripMenuItem("Start Server.Core.exe", null, (sender, args) => StartServer());
            stopServerItem = new ToolStripMenuItem("Stop Server.Core.exe", null, (sender, args) => StopServer());
            openClientItem = new ToolStripMenuItem("Open Client.exe", null, (sender, args) => OpenClient());
            quitClientItem = new ToolStripMenuItem("Quit Client.exe", null, (sender, args) => QuitClient());
            asioAudioStartItem = new ToolStripMenuItem("ASIO Audio Start", null, (sender, args) => StartAudio());
            asioAudioStopItem = new ToolStripMenuItem("ASIO Audio Stop", null, (sender, args) => StopAudio());
            showWidgetItem = new ToolStripMenuItem("Show Widget", null, (sender, args) => ShowWidget());

            var menu = new ContextMenuStrip();
            menu.Items.Add(statusItem);
            menu.Items.Add(webStatusItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(startServerItem);
            menu.Items.Add(stopServerItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(asioAudioStartItem);
            menu.Items.Add(asioAudioStopItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(openClientItem);
            menu.Items.Add(quitClientItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(showWidgetItem);
            // Quitting from the menu calls ExitThread on this context, the same path as the
            // widget's quit action.
            menu.Items.Add(new ToolStripMenuItem("Quit LiveSoundRack.Server.exe", null, (sender, args) => ExitThread()));

            notifyIcon = new NotifyIcon
            {
                Icon = AppIcon.Get(),
                Text = "LiveSoundRack",
                ContextMenuStrip = menu,
                Visible = true
            };
            // A single click is delayed by the system double-click time. If a double-click arrives
            // first, the timer is stopped, so a click toggles the widget only when no double-click
            // follows.
            trayClickTimer = new Timer { Interval = SystemInformation.DoubleClickTime };
            trayClickTimer.Tick += (sender, args) =>
            {
                trayClickTimer.Stop();
                ToggleWidget();
            };
            // Keeps the ready notice on screen for 1.5 s before closing it. ShowLivePrewarmNotice
            // stops this timer, so a newer notice is not closed by it.
            livePrewarmCompletionTimer = new Timer { Interval = 1500 };
            livePrewarmCompletionTimer.Tick += (sender, args) =>
            {
                livePrewarmCompletionTimer.Stop();
                CloseLivePrewarmNotice();
            };
            notifyIcon.MouseClick += OnNotifyIconMouseClick;
            notifyIcon.MouseDoubleClick += OnNotifyIconMouseDoubleClick;

            widgetForm = new MiniStatusWidgetForm();
            // Until the first poll, the widget shows every toggle off and disabled and the license
            // as "--:--".
            widgetForm.ApplyState(false, false, false, false, false, false, false, false, false, false, false, false);
            widgetForm.SetLicenseStatus(false, false, "--:--", true);
            widgetForm.ServerCheckedChanged += (sender, args) =>
            {
                if (args.IsChecked)
                {
                    StartServerFromWidget();
                }
                else
                {
                    StopServerFromWidget();
                }
            };
            widgetForm.AsioCheckedChanged += (sender, args) =>
            {
                if (args.IsChecked)
                {
                    StartAudioFromWidget();
                }
                else
                {
                    StopAudioFromWidget();
                }
            };
            // The record and playback toggles can only stop. Checking one just re-polls, which
            // puts the toggle back to the server's real state.
            widgetForm.RecordCheckedChanged += (sender, args) =>
            {
                if (!args.IsChecked)
                {
                    StopRecordFromWidget();
                }
                else
                {
                    RefreshStatusAsync();
                }
            };
            widgetForm.PlaybackCheckedChanged += (sender, args) =>
            {
                if (!args.IsChecked)
                {
                    StopPlaybackFromWidget();
                }
                else
                {
                    RefreshStatusAsync();
                }
            };
            widgetForm.ClientCheckedChanged += (sender, args) =>
            {
                if (args.IsChecked)
                {
                    OpenClientFromWidget();
                }
                else
                {
                    QuitClientFromWidget();
                }
            };
            // Widget controls are re-enabled from current state before hiding, so they are ready
            // the next time the widget is shown.
            widgetForm.HideToTrayChecked += (sender, args) =>
            {
                ApplyWidgetState(true);
                widgetForm.Hide();
            };
            widgetForm.QuitTrayChecked += (sender, args) => ExitThread();
            widgetForm.Show();
            // Background thread, so it does not keep the process alive after the message loop
            // ends.
            showWidgetSignalThread = new Thread(WaitForShowWidgetSignal)
            {
                IsBackground = true,
                Name = "LiveSoundRack Tray Show Widget Signal"
            };
            showWidgetSignalThread.Start();

            // Polls every 2 s. The license timer below ticks every second to advance and blink the
            // countdown between polls.
            refreshTimer = new Timer { Interval = 2000 };
            refreshTimer.Tick += (sender, args) => RefreshStatusAsync();
            refreshTimer.Start();
            licenseDisplayTimer = new Timer { Interval = 1000 };
            licenseDisplayTimer.Tick += (sender, args) => TickLicenseDisplay();
            licenseDisplayTimer.Start();
            supervisorHealthMonitor.Start();
            supervisorDiscoveryAdvertiser.Start();
            // If the local HTTP server fails to start, only a balloon reports it; the tray keeps
            // running without it.
            if (!supervisorHttpServer.Start())
            {
                ShowBalloon(
                    "LiveSoundRack Control Service Couldn't Start",
                    "LiveSoundRack couldn't start its local control service. Please exit LiveSoundRack from the tray icon, then open it again. If the problem continues, restart Windows.");
            }
            // Started last, after timers and services are running, so the startup check can post
            // UI updates into a fully built context.
            EnsureServerOnStartupAsync();
        }

        /// <summary>
        /// Teardown order matters. stopping is set first so background loops exit, and the
        /// coordinator is shut down and awaited before the HTTP server, advertiser and monitor that
        /// use it are disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                stopping = true;
                recoveryCoordinator.ShutdownAndWait();
                supervisorHttpServer.Dispose();
                supervisorDiscoveryAdvertiser.Dispose();
                supervisorHealthMonitor.Dispose();
                if (showWidgetSignal != null)
                {
                    // Wakes the signal thread so it sees stopping and returns instead of showing
                    // the widget. The thread is then joined for up to 1 s.
                    showWidgetSignal.Set();
                }
                if (showWidgetSignalThread != null && showWidgetSignalThread.IsAlive)
                {
                    showWidgetSignalThread.Join(1000);
                }
                refreshTimer.Stop();
                refreshTimer.Dispose();
                licenseDisplayTimer.Stop();
                licenseDisplayTimer.Dispose();
                trayClickTimer.Stop();
                trayClickTimer.Dispose();
                livePrewarmCompletionTimer.Stop();
                livePrewarmCompletionTimer.Dispose();
                CloseStartupSettleNotice();
                CloseLivePrewarmNotice();
                widgetForm.Close();
                widgetForm.Dispose();
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                client.Dispose();
                // The coordinator is disposed last, after every component that might still call
                // into it is gone.
                recoveryCoordinator.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Blocks on the event and posts ShowWidget for each wake. An ObjectDisposedException or
        /// AbandonedMutexException from the wait ends the loop.
        /// </summary>
        private void WaitForShowWidgetSignal()
        {
            while (!stopping)
            {
                try
                {
                    showWidgetSignal.WaitOne();
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (AbandonedMutexException)
                {
                    break;
                }

                // Checked again after waking because Dispose sets the event to release this
                // thread; without this check, shutdown would pop the widget up.
                if (stopping)
                {
                    return;
                }

                BeginOnUiThread(ShowWidget);
            }
        }

        /// <summary>
        /// Single-flight poll with a 500 ms timeout. The result or exception is posted to
        /// ApplyStatus, which clears the flag, and calls made while a poll is in flight, such as a
        /// timer tick during a slow answer, are dropped.
        /// </summary>
        private void RefreshStatusAsync()
        {
            if (refreshInProgress)
            {
                return;
            }

            refreshInProgress = true;
            Task.Run(() =>
            {
                TrayCoreStateDto status = null;
                Exception error = null;
                try
                {
                    status = client.GetServerState(500);
                }
                catch (Exception exception)
                {
                    error = exception;
                }

                BeginOnUiThread(() => ApplyStatus(status, error));
            });
        }

        /// <summary>
        /// Turns one poll into cached flags, menu text and enabled states. Every flag requires
        /// serverConnected, so a failed poll switches them all off, and a paused playback counts as
        /// playing.
        /// </summary>
        private void ApplyStatus(TrayCoreStateDto status, Exception error)
        {
            refreshInProgress = false;

            serverConnected = status != null && error == null;
            audioRunning = serverConnected && status.AudioStatus != null && status.AudioStatus.Running;
            recordRecording = serverConnected && status.Record != null && status.Record.Recording;
            playbackPlaying = serverConnected && status.Playback != null && (status.Playback.Playing || status.Playback.Paused);
            ApplyLicenseStatus(status, serverConnected);
            var webRunning = processManager.IsWebProcessRunning;
            var clientRunning = processManager.IsClientProcessRunning;
            var serverProcessRunning = processManager.IsServerProcessRunning;

            // Without an API answer, the menu follows process state. Start is offered only when no
            // Core process runs and one can be launched, and stop is offered whenever a process
            // exists even if it does not answer.
            if (!serverConnected)
            {
                ApplyLivePrewarmTrayState(status, false, serverProcessRunning);
                statusItem.Text = serverProcessRunning ? "Status: Gateway unavailable" : "Status: Server stopped";
                // A Web process with a live Core process is reported as waiting for Core; a Web
                // process without one is reported as orphaned.
                webStatusItem.Text = webRunning ? (serverProcessRunning ? "Server.Web: Running, waiting for Core" : "Server.Web: Orphan running") : "Server.Web: Stopped";
                startServerItem.Enabled = !serverProcessRunning && processManager.CanStartServer;
                stopServerItem.Enabled = serverProcessRunning;
                openClientItem.Enabled = processManager.CanOpenApp && !clientRunning;
                quitClientItem.Enabled = clientRunning;
                asioAudioStartItem.Enabled = false;
                asioAudioStopItem.Enabled = false;

                notifyIcon.Text = "LiveSoundRack - Server stopped";
                // While a widget command runs, its controls stay disabled until RunWidgetCommand's
                // completion re-enables them.
                if (!widgetCommandInProgress)
                {
                    ApplyWidgetState(true);
                }
                return;
            }

            // With a connection, stop is blocked while audio runs, and audio stop is blocked while
            // recording or playback is active, matching the widget's rules.
            ApplyLivePrewarmTrayState(status, true, serverProcessRunning);
            var audioState = audioRunning ? "Audio On" : "Audio Off";
            statusItem.Text = "Status: Server running, " + audioState;
            webStatusItem.Text = webRunning ? "Server.Web: Running" : "Server.Web: Starting";
            startServerItem.Enabled = false;
            stopServerItem.Enabled = !audioRunning;
            openClientItem.Enabled = processManager.CanOpenApp && !clientRunning;
            quitClientItem.Enabled = clientRunning;
            asioAudioStartItem.Enabled = !audioRunning;
            asioAudioStopItem.Enabled = audioRunning && !recordRecording && !playbackPlaying;

            // Tray tooltip text goes through TrimNotifyText, which cuts anything longer than 63
            // characters.
            notifyIcon.Text = TrimNotifyText("LiveSoundRack - " + audioState);
            if (!widgetCommandInProgress)
            {
                ApplyWidgetState(true);
            }
        }

        /// <summary>
        /// With no connection or no license block, everything is reset and the widget shows
        /// "--:--". A new Core session id drops the old deadline so it is recomputed from that
        /// session's value.
        /// </summary>
        private void ApplyLicenseStatus(TrayCoreStateDto status, bool connected)
        {
            var license = status != null ? status.License : null;
            if (!connected || license == null)
            {
                licenseDisplayLicensed = false;
                licenseDisplayAvailable = false;
                licenseDemoDeadlineUtc = null;
                licenseDemoSessionId = null;
                licenseCountdownBlinkOn = true;
                UpdateLicenseDisplay();
                return;
            }

            if (!string.Equals(licenseDemoSessionId, status.SessionId, StringComparison.Ordinal))
            {
                licenseDemoSessionId = status.SessionId;
                licenseDemoDeadlineUtc = null;
                licenseCountdownBlinkOn = true;
            }
            licenseDisplayAvailable = true;
            licenseDisplayLicensed = license.Licensed;
            // Licensed mode has no countdown; the widget shows "00:00" as licensed with blink held
            // on.
            if (license.Licensed)
            {
                licenseDemoDeadlineUtc = null;
                licenseCountdownBlinkOn = true;
                UpdateLicenseDisplay();
                return;
            }

            // The deadline is set only once per session. A DemoEndsAtUtcMs of zero or less means
            // the deadline is now, so the countdown shows 00:00 at once; a value 90 s ahead shows
            // 01:30.
            if (!licenseDemoDeadlineUtc.HasValue)
            {
                licenseDemoDeadlineUtc = license.DemoEndsAtUtcMs > 0
                    ? DateTimeOffset.FromUnixTimeMilliseconds(license.DemoEndsAtUtcMs).UtcDateTime
                    : DateTime.UtcNow;
            }
            UpdateLicenseDisplay();
        }

        /// <summary>
        /// Acts only while a demo countdown is showing. Each tick flips the blink phase, and
        /// UpdateLicenseDisplay recomputes the remaining time from the clock, so the display
        /// advances every second between polls.
        /// </summary>
        private void TickLicenseDisplay()
        {
            if (!licenseDisplayAvailable || licenseDisplayLicensed || !licenseDemoDeadlineUtc.HasValue)
            {
                return;
            }
            licenseCountdownBlinkOn = !licenseCountdownBlinkOn;
            UpdateLicenseDisplay();
        }

        /// <summary>
        /// Chooses one of three displays: licensed, unavailable ("--:--"), or a demo countdown.
        /// </summary>
        private void UpdateLicenseDisplay()
        {
            if (licenseDisplayLicensed)
            {
                widgetForm.SetLicenseStatus(true, true, "00:00", true);
                return;
            }
            if (!licenseDisplayAvailable || !licenseDemoDeadlineUtc.HasValue)
            {
                widgetForm.SetLicenseStatus(false, false, "--:--", true);
                return;
            }

            // Remaining time is rounded up to whole seconds after clamping at zero. For example,
            // 61.2 s becomes 62 and then "01:02", and a past deadline gives "00:00". Minutes are
            // not capped, so 6000 s shows "100:00".
            var remaining = licenseDemoDeadlineUtc.Value - DateTime.UtcNow;
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }
            var wholeSeconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
            var minutes = wholeSeconds / 60;
            var seconds = wholeSeconds % 60;
            var countdown = minutes.ToString("00") + ":" + seconds.ToString("00");
            widgetForm.SetLicenseStatus(false, true, countdown, licenseCountdownBlinkOn);
        }

        /// <summary>
        /// Runs the prewarm restart sequence on each poll. The branches are tried in priority
        /// order: a pending state reported by a connected Core, then a Core-owned warmup, then
        /// marker states while connected, then marker states while disconnected, and finally the
        /// connected case with no marker, which clears all tracking. A notice once shown stays up
        /// until the last branch closes it or the completion timer does.
        /// </summary>
        private void ApplyLivePrewarmTrayState(TrayCoreStateDto status, bool connected, bool serverProcessRunning)
        {
            var settings = status != null ? status.Settings : null;
            var coreOwnedBlockingWarmup = connected && settings != null && settings.WavesWarmupRunning;
            var markerPresent = processManager.IsWavesLivePrewarmMarkerPresent;
            var markerState = settings != null ? settings.WavesLivePrewarmState : null;
            ServerProcessManager.WavesLivePrewarmMarkerRecord marker;
            var markerAvailable = processManager.TryReadWavesLivePrewarmMarker(out marker);
            // Pending comes from Core's settings, while the attempt id comes from the marker file.
            // Without a readable, non-blank id, the failure text replaces the first notice and no
            // restart is scheduled.
            if (connected && string.Equals(markerState, "pending", StringComparison.OrdinalIgnoreCase))
            {
                ShowLivePrewarmNotice("Waves Prewarm will start in a moment.\nThe LiveSoundRack server will restart automatically once.");
                var pendingAttemptId = markerAvailable ? (marker.attemptId ?? string.Empty) : string.Empty;
                if (!markerAvailable || string.IsNullOrWhiteSpace(pendingAttemptId))
                {
                    ShowLivePrewarmNotice("We couldn't start Waves Prewarm.\nPlease restart LiveSoundRack and try again.");
                    return;
                }
                expectedLivePrewarmAttemptId = pendingAttemptId;
                // Launches at most one restart job per attempt id. Polls every 2 s keep landing
                // here while Core is still pending, and the remembered id together with the
                // in-flight flag stops them from relaunching.
                if (!livePrewarmCommandInProgress && !string.Equals(livePrewarmPendingRestartAttemptId, pendingAttemptId, StringComparison.Ordinal))
                {
                    livePrewarmPendingRestartAttemptId = pendingAttemptId;
                    livePrewarmCommandInProgress = true;
                    Task.Run(delegate
                    {
                        try
                        {
                            // Let the Web coordinator enter Server.Core's drain
                            // quiesce without waiting for its long HTTP timeout.
                            Thread.Sleep(250);
                            // The coordinator receives the stop action plus both limits. The stop
                            // action throws unless Core accepts the stop request, which sends the
                            // failure into the catch below.
                            recoveryCoordinator.RestartForPrewarmWhenIdle(
                                delegate
                                {
                                    var result = client.StopServer();
                                    if (result == null || !result.Accepted)
                                    {
                                        throw new InvalidOperationException("Server.Core rejected the scheduled prewarm restart handoff.");
                                    }
                                },
                                GracefulServerStopTimeoutMilliseconds,
                                PrewarmAdmissionWaitTimeoutMilliseconds);
                        }
                        catch (Exception exception)
                        {
                            // Marks the attempt failed only if the marker is still pending for the
                            // same attempt, so a marker that Core has already advanced is not
                            // overwritten.
                            MarkLivePrewarmAttemptFailedIfPending(
                                pendingAttemptId,
                                "Tray could not complete the scheduled prewarm restart: " + exception.Message);
                            ShowBalloon("LiveSoundRack couldn't restart", "Please restart it manually to finish Waves Prewarm.");
                        }
                        finally
                        {
                            // The in-flight flag is cleared on the UI thread, and an immediate
                            // poll lets the sequence continue from the new state.
                            BeginOnUiThread(delegate { livePrewarmCommandInProgress = false; RefreshStatusAsync(); });
                        }
                    });
                }
                return;
            }

            // While Core itself runs a blocking warmup, its own message is shown; a blank message
            // falls back to the default text in ShowLivePrewarmNotice.
            if (coreOwnedBlockingWarmup)
            {
                ShowLivePrewarmNotice(settings.WavesWarmupMessage);
                return;
            }

            // While connected, the identity is recorded for the preparing, armed and
            // restartRequested states, but only when the marker and Core agree on attempt, session
            // and process. That recorded identity lets a later check confirm that the Core which
            // exits is the one that asked for the restart.
            if (connected && markerAvailable)
            {
                var state = marker.state ?? string.Empty;
                if (string.Equals(state, "preparing", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(state, "armed", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(state, "restartRequested", StringComparison.OrdinalIgnoreCase))
                {
                    if (MarkerMatchesConnectedCore(marker, status))
                    {
                        expectedLivePrewarmAttemptId = marker.attemptId;
                        observedLivePrewarmSessionId = status.SessionId;
                        observedLivePrewarmProcessId = status.ProcessId;
                    }
                }
                if (string.Equals(state, "preparing", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLivePrewarmNotice("Getting your Waves plugins ready...");
                    return;
                }
                if (string.Equals(state, "armed", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLivePrewarmNotice("Almost ready. The LiveSoundRack server will restart in a moment...");
                    return;
                }
                if (string.Equals(state, "restartRequested", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLivePrewarmNotice("Restarting the LiveSoundRack server to finish Waves Prewarm...");
                    return;
                }
                if (string.Equals(state, "restarting", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLivePrewarmNotice("The LiveSoundRack server is starting again...\nThis may take a moment.");
                    return;
                }
                if (string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLivePrewarmNotice("We couldn't finish Waves Prewarm.\nPlease restart LiveSoundRack and try again.");
                    return;
                }
            }

            // With Core down and a marker present, the tray is the party that must act. A marker
            // that exists but cannot be read ends the sequence with a failure notice.
            if (!connected && markerPresent)
            {
                if (!markerAvailable)
                {
                    ShowLivePrewarmNotice("We couldn't continue Waves Prewarm.\nPlease restart LiveSoundRack and try again.");
                    return;
                }
                var state = marker.state ?? string.Empty;
                if (string.Equals(state, "pending", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLivePrewarmNotice("Waves Prewarm will start in a moment.\nLiveSoundRack will start automatically.");
                    return;
                }
                // The marker shows work that only a running Core performs; finding it in this
                // state with Core gone means the attempt stopped partway.
                if (string.Equals(state, "preparing", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(state, "armed", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLivePrewarmNotice("Waves Prewarm was interrupted.\nPlease restart LiveSoundRack and try again.");
                    return;
                }
                // The restart request is consumed at most once. A non-zero restartCount means a
                // restart already happened, so the interrupted notice replaces the restarting one.
                if (string.Equals(state, "restartRequested", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLivePrewarmNotice("Restarting the LiveSoundRack server to finish Waves Prewarm...");
                    if (marker.restartCount != 0)
                    {
                        ShowLivePrewarmNotice("Waves Prewarm was interrupted.\nPlease restart LiveSoundRack and try again.");
                        return;
                    }
                    // A Core process that is still running, or a job in flight, means the exit has
                    // not finished; later polls re-enter this branch.
                    if (serverProcessRunning || livePrewarmCommandInProgress)
                    {
                        return;
                    }
                    string restartFailure;
                    // If the exited process does not match the recorded attempt, the marker is
                    // rewritten as failed with the reason from the check, and no restart is made.
                    if (!ValidateExpectedLivePrewarmExit(marker, out restartFailure))
                    {
                        marker.state = "failed";
                        marker.reason = restartFailure;
                        processManager.WriteWavesLivePrewarmMarker(marker);
                        ShowLivePrewarmNotice("Waves Prewarm was interrupted.\nPlease restart LiveSoundRack and try again.");
                        return;
                    }
                    if (!processManager.CanStartServer)
                    {
                        ShowLivePrewarmNotice("LiveSoundRack couldn't start again.\nPlease start the server manually.");
                        return;
                    }
                    // The marker is moved to restarting with restartCount 1 before the launch, so
                    // a later poll that finds restarting and no process marks failure instead of
                    // restarting again. If that write throws, no start is attempted.
                    livePrewarmCommandInProgress = true;
                    try
                    {
                        marker.state = "restarting";
                        marker.restartCount = 1;
                        marker.reason = "Tray consumed the Server.Core restart request.";
                        processManager.WriteWavesLivePrewarmMarker(marker);
                    }
                    catch (Exception)
                    {
                        livePrewarmCommandInProgress = false;
                        ShowBalloon("LiveSoundRack couldn't restart", "Please restart it manually to finish Waves Prewarm.");
                        ShowLivePrewarmNotice("LiveSoundRack couldn't restart automatically.\nPlease restart it manually to finish Waves Prewarm.");
                        return;
                    }
                    // The server is started on a pool thread. On failure the marker is set to
                    // failed on a best-effort basis; a write error is swallowed so the balloon
                    // still appears.
                    Task.Run(delegate
                    {
                        try
                        {
                            recoveryCoordinator.StartLocalServer(false);
                        }
                        catch (Exception exception)
                        {
                            marker.state = "failed";
                            marker.reason = "Tray could not start Server.Core: " + exception.Message;
                            try { processManager.WriteWavesLivePrewarmMarker(marker); } catch { }
                            ShowBalloon("LiveSoundRack couldn't restart", "Please restart it manually to finish Waves Prewarm.");
                        }
                        finally
                        {
                            BeginOnUiThread(delegate { livePrewarmCommandInProgress = false; RefreshStatusAsync(); });
                        }
                    });
                    return;
                }
                // Restarting with no process and no job running means the restarted Core exited,
                // so the attempt is recorded as failed.
                if (string.Equals(state, "restarting", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLivePrewarmNotice("The LiveSoundRack server is starting again...\nThis may take a moment.");
                    if (serverProcessRunning || livePrewarmCommandInProgress)
                    {
                        return;
                    }
                    marker.state = "failed";
                    marker.reason = "Server.Core exited after the requested Waves Prewarm restart.";
                    processManager.WriteWavesLivePrewarmMarker(marker);
                    ShowLivePrewarmNotice("We couldn't finish Waves Prewarm.\nPlease restart LiveSoundRack and try again.");
                    return;
                }
                if (string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase))
                {
                    ShowLivePrewarmNotice("We couldn't finish Waves Prewarm.\nPlease restart LiveSoundRack and try again.");
                    return;
                }
                return;
            }

            // Connected with no marker means prewarm has ended or never ran, so every tracked id
            // is cleared. The ready notice appears for 1.5 s only if this tray tracked an attempt
            // and Core reports the exact ready message; otherwise any open notice closes.
            if (connected && !markerPresent)
            {
                var normalReadyAttempt =
                    (!string.IsNullOrWhiteSpace(expectedLivePrewarmAttemptId) ||
                     !string.IsNullOrWhiteSpace(livePrewarmPendingRestartAttemptId)) &&
                    settings != null &&
                    string.Equals(settings.WavesWarmupMessage, "Your Waves plugins are ready.", StringComparison.Ordinal);
                expectedLivePrewarmAttemptId = null;
                observedLivePrewarmSessionId = null;
                observedLivePrewarmProcessId = 0;
                livePrewarmPendingRestartAttemptId = null;
                if (normalReadyAttempt)
                {
                    ShowLivePrewarmNotice("Your Waves plugins are ready.");
                    livePrewarmCompletionTimer.Start();
                    return;
                }
                CloseLivePrewarmNotice();
            }
        }

        /// <summary>
        /// Best-effort update: read or write exceptions are swallowed, and only a pending marker
        /// for the same attempt is changed to failed.
        /// </summary>
        private void MarkLivePrewarmAttemptFailedIfPending(string attemptId, string reason)
        {
            try
            {
                ServerProcessManager.WavesLivePrewarmMarkerRecord marker;
                if (!processManager.TryReadWavesLivePrewarmMarker(out marker) ||
                    marker == null ||
                    !string.Equals(marker.attemptId, attemptId, StringComparison.Ordinal) ||
                    !string.Equals(marker.state, "pending", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                marker.state = "failed";
                marker.reason = reason;
                processManager.WriteWavesLivePrewarmMarker(marker);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Strict match: the marker's attempt id and session id must be non-blank and its process
        /// id positive, and all three must equal what Core reports. A status without settings
        /// fails, because a non-blank attempt id never equals null.
        /// </summary>
        private static bool MarkerMatchesConnectedCore(
            ServerProcessManager.WavesLivePrewarmMarkerRecord marker,
            TrayCoreStateDto status)
        {
            return marker != null &&
                status != null &&
                !string.IsNullOrWhiteSpace(marker.attemptId) &&
                !string.IsNullOrWhiteSpace(marker.serverSessionId) &&
                marker.processId > 0 &&
                string.Equals(marker.attemptId, status.Settings != null ? status.Settings.WavesLivePrewarmAttemptId : null, StringComparison.Ordinal) &&
                string.Equals(marker.serverSessionId, status.SessionId, StringComparison.Ordinal) &&
                marker.processId == status.ProcessId;
        }

        /// <summary>
        /// The failure text is preset and cleared only on success. The process manager's last
        /// exited owned server pid must equal the marker's pid. The tracked attempt id and the
        /// observed session and process are enforced only when they were recorded, meaning
        /// non-blank or above zero.
        /// </summary>
        private bool ValidateExpectedLivePrewarmExit(
            ServerProcessManager.WavesLivePrewarmMarkerRecord marker,
            out string failure)
        {
            failure = "Server.Core exit identity did not match the active Waves Prewarm attempt.";
            if (marker == null ||
                string.IsNullOrWhiteSpace(marker.attemptId) ||
                string.IsNullOrWhiteSpace(marker.serverSessionId) ||
                marker.processId <= 0 ||
                processManager.LastExitedOwnedServerProcessId != marker.processId)
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(expectedLivePrewarmAttemptId) &&
                !string.Equals(expectedLivePrewarmAttemptId, marker.attemptId, StringComparison.Ordinal))
            {
                return false;
            }
            // Example: marker pid 4120, last exited 4120, observed pid 0: this check is skipped
            // and the result depends only on the attempt id. With observed pid 4120, the session
            // ids must match too.
            if (observedLivePrewarmProcessId > 0 &&
                (observedLivePrewarmProcessId != marker.processId ||
                 !string.Equals(observedLivePrewarmSessionId, marker.serverSessionId, StringComparison.Ordinal)))
            {
                return false;
            }
            failure = string.Empty;
            return true;
        }

        /// <summary>
        /// Stops the completion timer first, so a pending ready-notice close cannot close a newer
        /// message. The form is built once and reused, and later calls only swap the label text.
        /// </summary>
        private void ShowLivePrewarmNotice(string message)
        {
            livePrewarmCompletionTimer.Stop();
            var safeMessage = string.IsNullOrWhiteSpace(message)
                ? "Getting your Waves plugins ready..."
                : message;

            if (livePrewarmNoticeForm == null || livePrewarmNoticeForm.IsDisposed)
            {
                livePrewarmNoticeLabel = new Label
                {
                    AutoSize = false,
                    Location = new Point(16, 16),
                    Size = new Size(488, 120),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                var progress = new ProgressBar
                {
                    Location = new Point(16, 148),
                    Size = new Size(488, 18),
                    Style = ProgressBarStyle.Marquee,
                    MarqueeAnimationSpeed = 30
                };
                // Fixed, top-most dialog with no control box or taskbar entry;
                // CloseLivePrewarmNotice is what closes it.
                livePrewarmNoticeForm = new Form
                {
                    Text = "Waves Prewarm",
                    ClientSize = new Size(520, 184),
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    ControlBox = false,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.CenterScreen,
                    TopMost = true
                };
                livePrewarmNoticeForm.Controls.Add(livePrewarmNoticeLabel);
                livePrewarmNoticeForm.Controls.Add(progress);
            }

            livePrewarmNoticeLabel.Text = safeMessage;
            if (!livePrewarmNoticeForm.Visible)
            {
                livePrewarmNoticeForm.Show();
            }
        }

        /// <summary>
        /// Close or dispose errors are swallowed, and the fields are always reset to null so the
        /// next notice rebuilds the form.
        /// </summary>
        private void CloseLivePrewarmNotice()
        {
            if (livePrewarmNoticeForm == null)
            {
                return;
            }
            try
            {
                livePrewarmNoticeForm.Close();
                livePrewarmNoticeForm.Dispose();
            }
            catch
            {
            }
            finally
            {
                livePrewarmNoticeForm = null;
                livePrewarmNoticeLabel = null;
            }
        }

        /// <summary>
        /// Guards on the last poll's flags, then disables menu and widget controls during the call.
        /// A failure only raises a balloon, which is safe to call from the pool thread because it
        /// posts to the UI thread.
        /// </summary>
        private void StartAudio()
        {
            if (!serverConnected || audioRunning)
            {
                return;
            }
            SetCommandEnabled(false);
            Task.Run(() =>
            {
                try
                {
                    client.StartAudio();
                }
                catch (Exception)
                {
                    ShowBalloon(
                        "ASIO Couldn't Start",
                        "LiveSoundRack couldn't start ASIO. Please check the ASIO device and try again.");
                }
                finally
                {
                    // Controls are re-enabled and a new poll is made whether the call succeeded or
                    // not, so the menu reflects the server's actual state.
                    BeginOnUiThread(() =>
                    {
                        SetCommandEnabled(true);
                        RefreshStatusAsync();
                    });
                }
            });
        }

        private void StopAudio()
        {
            if (!serverConnected || !audioRunning)
            {
                return;
            }
            SetCommandEnabled(false);
            Task.Run(() =>
            {
                try
                {
                    client.StopAudio();
                }
                catch (Exception)
                {
                    ShowBalloon(
                        "ASIO Couldn't Stop",
                        "LiveSoundRack couldn't stop ASIO. Please wait a moment and try again.");
                }
                finally
                {
                    BeginOnUiThread(() =>
                    {
                        SetCommandEnabled(true);
                        RefreshStatusAsync();
                    });
                }
            });
        }

        /// <summary>
        /// Runs the start on the UI thread, unlike the stop paths; a failure is reported by balloon
        /// only.
        /// </summary>
        private void StartServer()
        {
            try
            {
                recoveryCoordinator.StartLocalServer(false);
                RefreshStatusAsync();
            }
            catch (Exception)
            {
                ShowBalloon(
                    "LiveSoundRack Server Couldn't Start",
                    "The LiveSoundRack server couldn't start. Please restart it. If the problem continues, restart Windows.");
            }
        }

        private void StartServerFromWidget()
        {
            // The widget variant shows the exception message in a message box via
            // RunWidgetCommand.
            RunWidgetCommand(() => recoveryCoordinator.StartLocalServer(false), "LiveSoundRack Server Couldn't Start");
        }

        /// <summary>
        /// Refuses while audio runs, based on the last poll, because the server cannot be stopped
        /// until audio stops.
        /// </summary>
        private void StopServer()
        {
            if (audioRunning)
            {
                ShowBalloon(
                    "ASIO Stop Required",
                    "Stop ASIO before stopping the LiveSoundRack server.");
                return;
            }

            SetCommandEnabled(false);
            Task.Run(() =>
            {
                try
                {
                    StopServerByCommand();
                }
                catch (Exception)
                {
                    ShowBalloon(
                        "LiveSoundRack Server Couldn't Stop",
                        "The LiveSoundRack server couldn't stop normally. Please stop ASIO and try again.");
                }
                finally
                {
                    BeginOnUiThread(() =>
                    {
                        SetCommandEnabled(true);
                        RefreshStatusAsync();
                    });
                }
            });
        }

        private void StopServerFromWidget()
        {
            // The message box blocks the UI thread until dismissed, and the following poll resets
            // the widget's server toggle to match the server.
            if (audioRunning)
            {
                MessageBox.Show(
                    widgetForm,
                    "Stop ASIO before stopping the LiveSoundRack server.",
                    "ASIO Stop Required",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                RefreshStatusAsync();
                return;
            }

            RunWidgetCommand(StopServerByCommand, "LiveSoundRack Server Couldn't Stop");
        }

        /// <summary>
        /// A connected Core is stopped through the control API; a stop command that Core rejects
        /// throws, so the caller reports it. A running Core that does not answer is ended by its
        /// exact process identity.
        /// </summary>
        private void StopServerByCommand()
        {
            // Uses the connection flag from the most recent poll, read here on a pool thread. With
            // no connection and no process there is nothing to stop, and the throw sends the
            // caller to its failure report.
            if (!serverConnected)
            {
                if (!processManager.IsServerProcessRunning)
                {
                    throw new InvalidOperationException("Server is not connected; graceful stop command cannot be sent.");
                }

                // With no API answer, the process manager's StopServer is the stop action handed
                // to the coordinator.
                recoveryCoordinator.StopLocalServer(processManager.StopServer, GracefulServerStopTimeoutMilliseconds);
                return;
            }

            recoveryCoordinator.StopLocalServer(
                delegate
                {
                    var result = client.StopServer();
                    if (result == null || !result.Accepted)
                    {
                        throw new InvalidOperationException("Server.Core.exe rejected the graceful stop command.");
                    }
                },
                GracefulServerStopTimeoutMilliseconds);
        }

        /// <summary>
        /// Returns silently when the client app cannot be opened. A tray double-click also lands
        /// here.
        /// </summary>
        private void OpenClient()
        {
            if (!processManager.CanOpenApp)
            {
                return;
            }
            try
            {
                processManager.OpenApp();
                RefreshStatusAsync();
            }
            catch (Exception)
            {
                ShowBalloon(
                    "LiveSoundRack Client Couldn't Open",
                    "LiveSoundRack couldn't open the Client app. Please try again.");
            }
        }

        /// <summary>
        /// The widget variant explains the missing client in a message box, then re-polls so the
        /// toggle returns to unchecked.
        /// </summary>
        private void OpenClientFromWidget()
        {
            if (!processManager.CanOpenApp)
            {
                MessageBox.Show(
                    widgetForm,
                    "The LiveSoundRack Client app couldn't be found.\r\nPlease make sure all LiveSoundRack files are together in the same folder.",
                    "LiveSoundRack Client Couldn't Open",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                RefreshStatusAsync();
                return;
            }

            RunWidgetCommand(() => processManager.OpenApp(), "LiveSoundRack Client Couldn't Open");
        }

        /// <summary>
        /// No precondition is checked; the process manager's StopClient runs on a pool thread with
        /// menu and widget controls disabled.
        /// </summary>
        private void QuitClient()
        {
            SetCommandEnabled(false);
            Task.Run(() =>
            {
                try
                {
                    processManager.StopClient();
                }
                catch (Exception)
                {
                    ShowBalloon(
                        "LiveSoundRack Client Couldn't Close",
                        "LiveSoundRack couldn't close the Client app. Please close it from the Client app window.");
                }
                finally
                {
                    BeginOnUiThread(() =>
                    {
                        SetCommandEnabled(true);
                        RefreshStatusAsync();
                    });
                }
            });
        }

        private void QuitClientFromWidget()
        {
            RunWidgetCommand(() => processManager.StopClient(), "LiveSoundRack Client Couldn't Close");
        }

        private void StartAudioFromWidget()
        {
            // A start request while disconnected is answered with a message box, and the re-poll
            // puts the audio toggle back to off.
            if (!serverConnected)
            {
                MessageBox.Show(
                    widgetForm,
                    "LiveSoundRack isn't connected to the server yet.\r\nPlease wait a moment and try again.",
                    "ASIO Couldn't Start",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                RefreshStatusAsync();
                return;
            }

            RunWidgetCommand(() => client.StartAudio(), "ASIO Couldn't Start");
        }

        private void StopAudioFromWidget()
        {
            if (!serverConnected)
            {
                MessageBox.Show(
                    widgetForm,
                    "LiveSoundRack isn't connected to the server yet.\r\nPlease wait a moment and try again.",
                    "ASIO Couldn't Stop",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                RefreshStatusAsync();
                return;
            }

            RunWidgetCommand(() => client.StopAudio(), "ASIO Couldn't Stop");
        }

        private void StopRecordFromWidget()
        {
            if (!serverConnected)
            {
                MessageBox.Show(widgetForm, "Server is not connected.", "Record Stop failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshStatusAsync();
                return;
            }
            // With nothing recording there is nothing to stop; re-polling resyncs the unchecked
            // toggle to the server's state.
            if (!recordRecording)
            {
                RefreshStatusAsync();
                return;
            }
            RunWidgetCommand(() => client.StopRecord(), "Record Stop failed");
        }

        private void StopPlaybackFromWidget()
        {
            if (!serverConnected)
            {
                MessageBox.Show(widgetForm, "Server is not connected.", "Playback Stop failed", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                RefreshStatusAsync();
                return;
            }
            // The same resync applies when playback has already stopped or paused state is gone.
            if (!playbackPlaying)
            {
                RefreshStatusAsync();
                return;
            }
            RunWidgetCommand(() => client.StopPlayback(), "Playback Stop failed");
        }

        /// <summary>
        /// Single-flight runner for widget actions. A null command or a second request while one
        /// runs is ignored. The menu and widget stay disabled until the posted completion
        /// re-enables them, shows any exception message, and polls.
        /// </summary>
        private void RunWidgetCommand(Action command, string errorTitle)
        {
            if (widgetCommandInProgress || command == null)
            {
                return;
            }

            widgetCommandInProgress = true;
            SetMenuCommandEnabled(false);
            widgetForm.SetCommandAvailability(false);
            Task.Run(() =>
            {
                Exception error = null;
                try
                {
                    command();
                }
                catch (Exception exception)
                {
                    error = exception;
                }
                finally
                {
                    BeginOnUiThread(() =>
                    {
                        widgetCommandInProgress = false;
                        SetMenuCommandEnabled(true);
                        widgetForm.SetCommandAvailability(true);
                        if (error != null)
                        {
                            MessageBox.Show(
                                widgetForm,
                                error.Message,
                                errorTitle,
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                        }
                        RefreshStatusAsync();
                    });
                }
            });
        }

        /// <summary>
        /// The widget is re-enabled only when no widget command is still running, so a menu action
        /// finishing first cannot unlock a widget command's disabled controls.
        /// </summary>
        private void SetCommandEnabled(bool enabled)
        {
            SetMenuCommandEnabled(enabled);
            ApplyWidgetState(enabled && !widgetCommandInProgress);
        }

        /// <summary>
        /// Each item's enabled state combines the flag with the last poll's flags and live process
        /// checks, using the same rules as ApplyStatus.
        /// </summary>
        private void SetMenuCommandEnabled(bool enabled)
        {
            var serverProcessRunning = processManager.IsServerProcessRunning;
            var clientRunning = processManager.IsClientProcessRunning;
            startServerItem.Enabled = enabled && !serverConnected && !serverProcessRunning && processManager.CanStartServer;
            stopServerItem.Enabled = enabled && (serverConnected || serverProcessRunning) && !audioRunning;
            openClientItem.Enabled = enabled && processManager.CanOpenApp && !clientRunning;
            quitClientItem.Enabled = enabled && clientRunning;
            asioAudioStartItem.Enabled = enabled && serverConnected && !audioRunning;
            asioAudioStopItem.Enabled = enabled && serverConnected && audioRunning && !recordRecording && !playbackPlaying;
        }

        /// <summary>
        /// The server toggle is checked when Core answers or its process runs. It is enabled to
        /// stop only while audio is off, or to start only when launch is possible. The Web toggle
        /// is display only, and the audio toggle is locked during recording or playback.
        /// </summary>
        private void ApplyWidgetState(bool enabled)
        {
            var serverProcessRunning = processManager.IsServerProcessRunning;
            var webRunning = processManager.IsWebProcessRunning;
            var clientRunning = processManager.IsClientProcessRunning;
            bool serverControlActive = serverConnected || serverProcessRunning;
            var serverEnabled = enabled && ((serverControlActive && !audioRunning) || (!serverControlActive && processManager.CanStartServer));
            var serverWebEnabled = false;
            var asioEnabled = enabled && serverConnected && !recordRecording && !playbackPlaying;
            var recordEnabled = enabled && serverConnected && recordRecording;
            var playbackEnabled = enabled && serverConnected && playbackPlaying;
            var clientEnabled = enabled && (clientRunning || processManager.CanOpenApp);
            widgetForm.ApplyState(
                serverControlActive,
                serverEnabled,
                webRunning,
                serverWebEnabled,
                audioRunning,
                asioEnabled,
                recordRecording,
                recordEnabled,
                playbackPlaying,
                playbackEnabled,
                clientRunning,
                clientEnabled);
        }

        /// <summary>
        /// Startup check, single-flight, with controls disabled. The settle countdown runs only for
        /// a Windows startup launch with no server process. A server is started if none is running,
        /// and then the check waits up to 10 s for the API. Any error appears in a message box
        /// after the notice closes.
        /// </summary>
        private void EnsureServerOnStartupAsync()
        {
            if (startupServerCheckInProgress)
            {
                return;
            }

            startupServerCheckInProgress = true;
            SetCommandEnabled(false);
            Task.Run(() =>
            {
                Exception error = null;
                try
                {
                    if (launchedFromWindowsStartup && !processManager.IsServerProcessRunning)
                    {
                        RunWindowsStartupSettleCountdown();
                    }

                    if (!processManager.IsServerProcessRunning)
                    {
                        BeginOnUiThread(ShowStartupStartingNotice);
                        // The startup flag is passed through, so the coordinator knows this launch
                        // came from Windows startup.
                        recoveryCoordinator.StartLocalServer(launchedFromWindowsStartup);
                    }
                    WaitForServerControl(GracefulServerStopTimeoutMilliseconds);
                }
                catch (Exception exception)
                {
                    error = exception;
                }
                finally
                {
                    BeginOnUiThread(() =>
                    {
                        startupServerCheckInProgress = false;
                        SetCommandEnabled(true);
                        CloseStartupSettleNotice();
                        if (error != null)
                        {
                            MessageBox.Show(
                                widgetForm,
                                error.Message,
                                "Start LiveSoundRack gateway failed",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                        }
                        RefreshStatusAsync();
                    });
                }
            });
        }

        private void RunWindowsStartupSettleCountdown()
        {
            // With the default 5, the notice shows 5, 4, 3, 2 and 1, each for about one second. It
            // stops early on shutdown or when a server process appears.
            for (var remainingSeconds = WindowsStartupSettleSeconds; remainingSeconds > 0; remainingSeconds--)
            {
                if (stopping || processManager.IsServerProcessRunning)
                {
                    break;
                }

                // Copied into a local because the for-loop variable is shared across iterations;
                // each posted lambda needs its own value.
                var seconds = remainingSeconds;
                BeginOnUiThread(() => ShowStartupSettleNotice(seconds));
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Builds the dialog once and reuses it, updating only the text. The wording switches to
        /// the singular at exactly one second.
        /// </summary>
        private void ShowStartupSettleNotice(int remainingSeconds)
        {
            if (startupSettleNoticeForm == null || startupSettleNoticeForm.IsDisposed)
            {
                startupSettleNoticeLabel = new Label
                {
                    AutoSize = false,
                    Location = new Point(16, 16),
                    Size = new Size(488, 92),
                    TextAlign = ContentAlignment.MiddleLeft
                };
                var progress = new ProgressBar
                {
                    Location = new Point(16, 124),
                    Size = new Size(488, 18),
                    Style = ProgressBarStyle.Marquee,
                    MarqueeAnimationSpeed = 30
                };
                startupSettleNoticeForm = new Form
                {
                    Text = "Starting the LiveSoundRack server",
                    ClientSize = new Size(520, 160),
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false,
                    MinimizeBox = false,
                    ControlBox = false,
                    ShowInTaskbar = false,
                    StartPosition = FormStartPosition.CenterScreen,
                    TopMost = true
                };
                startupSettleNoticeForm.Controls.Add(startupSettleNoticeLabel);
                startupSettleNoticeForm.Controls.Add(progress);
            }

            startupSettleNoticeLabel.Text =
                "Windows is still getting ready.\nThe LiveSoundRack server will start automatically in " +
                remainingSeconds.ToString() + " second" + (remainingSeconds == 1 ? "." : "s.");
            if (!startupSettleNoticeForm.Visible)
            {
                startupSettleNoticeForm.Show();
            }
        }

        /// <summary>
        /// Reuses the settle dialog by showing it with 0 and then replacing the text at once, so
        /// the "0 seconds" wording is never left on screen.
        /// </summary>
        private void ShowStartupStartingNotice()
        {
            ShowStartupSettleNotice(0);
            startupSettleNoticeLabel.Text = "Starting the LiveSoundRack server...\nThis may take a moment.";
        }

        private void CloseStartupSettleNotice()
        {
            if (startupSettleNoticeForm == null)
            {
                return;
            }
            try
            {
                startupSettleNoticeForm.Close();
                startupSettleNoticeForm.Dispose();
            }
            catch
            {
            }
            finally
            {
                startupSettleNoticeForm = null;
                startupSettleNoticeLabel = null;
            }
        }

        /// <summary>
        /// Any non-null answer within the timeout counts as controllable; every exception counts as
        /// not.
        /// </summary>
        private bool CanControlServer(int timeoutMilliseconds)
        {
            try
            {
                return client.GetServerState(timeoutMilliseconds) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Probes with a 500 ms timeout and 250 ms pauses until one answers or the deadline passes.
        /// For the 10 s startup wait that allows a few dozen probes at most before the
        /// TimeoutException.
        /// </summary>
        private void WaitForServerControl(int timeoutMilliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (DateTime.UtcNow < deadline)
            {
                if (CanControlServer(500))
                {
                    return;
                }
                Thread.Sleep(250);
            }
            throw new TimeoutException("LiveSoundRack gateway started, but the localhost control API did not become available.");
        }

        /// <summary>
        /// Shows the widget if hidden, then always moves it to the bottom-right corner and
        /// activates it, so a repeated signal brings an already visible widget forward.
        /// </summary>
        private void ShowWidget()
        {
            if (!widgetForm.Visible)
            {
                widgetForm.Show();
            }
            widgetForm.MoveToBottomRight();
            widgetForm.Activate();
        }

        private void ToggleWidget()
        {
            if (widgetForm.Visible)
            {
                widgetForm.Hide();
                return;
            }

            ShowWidget();
        }

        /// <summary>
        /// Only left clicks count. Restarting the timer means the widget toggles once the
        /// double-click window passes with no second click.
        /// </summary>
        private void OnNotifyIconMouseClick(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            trayClickTimer.Stop();
            trayClickTimer.Start();
        }

        /// <summary>
        /// A double-click cancels the pending single-click toggle and opens the client app instead.
        /// </summary>
        private void OnNotifyIconMouseDoubleClick(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left)
            {
                return;
            }

            trayClickTimer.Stop();
            OpenClient();
        }

        /// <summary>
        /// Posts without waiting, so any thread can call it; a null action is ignored. Every
        /// pool-thread job in this class returns to the UI through here.
        /// </summary>
        private void BeginOnUiThread(Action action)
        {
            if (action == null)
            {
                return;
            }

            uiContext.Post(delegate(object state)
            {
                action();
            }, null);
        }

        private void ShowBalloon(string title, string message)
        {
            ShowBalloon(title, message, ToolTipIcon.Warning);
        }

        /// <summary>
        /// Shows the balloon for 3000 ms via a post, so pool-thread catch blocks can call it
        /// directly. A null message becomes empty.
        /// </summary>
        private void ShowBalloon(string title, string message, ToolTipIcon icon)
        {
            BeginOnUiThread(() => notifyIcon.ShowBalloonTip(3000, title, message ?? string.Empty, icon));
        }

        /// <summary>
        /// Null, empty or short text passes through unchanged. "LiveSoundRack - Audio On" is 24
        /// characters and is kept as is, while text longer than 63 characters is cut to its first
        /// 63.
        /// </summary>
        private static string TrimNotifyText(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= 63)
            {
                return text;
            }
            return text.Substring(0, 63);
        }
    }

}
