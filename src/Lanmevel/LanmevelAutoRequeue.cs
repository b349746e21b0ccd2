/*
 * Decides, for a client that joined a lobby through Lanmevel, whether to go back to the main menu
 * and start Lanmevel again after a course ends, the lobby closes, the host times out, or the
 * player asks for a new match. Static flags record whether the session came from Lanmevel, reached
 * an online scene and played a course, and callers update them through the internal methods as the
 * game moves between scenes. A decision made before leaving is carried across the scene change in
 * _pendingMainMenuAction, which OnMainMenuLoaded takes and hands to an async task that waits for
 * the menu to settle and then starts Lanmevel or shows a cancellable countdown. One shared
 * CancellationTokenSource links whichever countdown is running, so starting a new one or
 * cancelling stops the old. Reflection reads private game fields for the exit flag, the sanctions
 * queue and the message text.
 */
using System;
using System.Reflection;
using System.Threading;
using Cysharp.Threading.Tasks;
using HarmonyLib;
using Mirror;
using TMPro;
using UnityEngine;

namespace Lanmevel;

/// <summary>
/// Lanmevel lobby lifecycle management and automatic requeue.
/// Tracks whether the current lobby was joined via Lanmevel and, after a course ends or the lobby
/// is lost, returns the player to the main menu and starts Lanmevel again (optionally after a countdown).
/// </summary>
internal static class LanmevelAutoRequeue
{
    /// <summary>
    /// Private fields looked up once by name. AccessTools.Field yields null when a field is not
    /// found, and each user below checks for null and falls back to doing nothing or returning
    /// false.
    /// </summary>
    private static readonly FieldInfo FullScreenMessageTextField = AccessTools.Field(typeof(FullScreenMessage), "message");
    private static readonly FieldInfo MainMenuSanctionsQueueField = AccessTools.Field(typeof(MainMenu), "sanctionsQueue");
    /// <summary>
    /// Read as a static field, since IsExitingToMainMenu passes a null target to GetValue.
    /// </summary>
    private static readonly FieldInfo IsExitingToMainMenuField = AccessTools.Field(typeof(GameManager), "isExitingToMainMenu");

    /// <summary>
    /// Upper bound, in real seconds, on waiting for the loading screen to clear; once it passes,
    /// the countdown tasks go on to their later checks even if the screen is still busy.
    /// </summary>
    private const float SceneReadyTimeoutSeconds = 8f;
    /// <summary>
    /// Poll period for both waits and countdown ticks, so the shown seconds lag the real deadline
    /// by at most about a tenth of a second.
    /// </summary>
    private const int CountdownPollIntervalMs = 100;

    /// <summary>
    /// True from MarkLanmevelSessionStarted until ClearLanmevelSession or OnClientStopped, and
    /// required by every automatic requeue path.
    /// </summary>
    private static bool _isLanmevelSession;
    /// <summary>
    /// Needed for disconnect requeue in OnDisconnectReason; set once a Lanmevel client reaches a
    /// course or the Driving Range.
    /// </summary>
    private static bool _hasEnteredOnlineGameScene;
    /// <summary>
    /// Set when a real course starts, so OnDrivingRangeEntered can start a countdown even if
    /// OnCourseEndingRpc did not set _pendingDrivingRangeCountdown.
    /// </summary>
    private static bool _playedActiveCourse;
    /// <summary>
    /// Set by OnCourseEndingRpc when the delay is positive and cleared the next time the Driving
    /// Range is entered.
    /// </summary>
    private static bool _pendingDrivingRangeCountdown;
    /// <summary>
    /// What the main menu should do once loaded. ImmediateRequeue and the two manual kinds start
    /// Lanmevel with no prompt; the two Countdown kinds show a timed prompt whose text depends on
    /// the kind.
    /// </summary>
    private enum PendingMainMenuAction
    {
        None = 0,
        ImmediateRequeue,
        PauseMenuRequeue,
        ManualDisconnectRequeue,
        LobbyClosedCountdown,
        TimedOutCountdown
    }

    /// <summary>
    /// Outlives the scene change: OnClientStopped leaves it alone, so a value set just before
    /// ExitToMainMenu is still there for OnMainMenuLoaded.
    /// </summary>
    private static PendingMainMenuAction _pendingMainMenuAction = PendingMainMenuAction.None;
    /// <summary>
    /// Owned by the newest countdown task. ResetCountdownCts replaces it and
    /// DisposeCountdownCtsIfCurrent clears it; CancelActiveCountdown only signals it.
    /// </summary>
    private static CancellationTokenSource? _countdownCts;
    /// <summary>
    /// Cache for the message body component, refreshed whenever FullScreenMessage.Instance is a
    /// different object.
    /// </summary>
    private static FullScreenMessage? _cachedMessageInstance;
    private static TMP_Text? _cachedMessageText;

    internal static void Cleanup()
    {
        // Cancels any countdown and resets every flag, including the pending action, then drops
        // the cached message references so none are held after unload.
        ClearLanmevelSession("Plugin unloaded");
        _cachedMessageInstance = null;
        _cachedMessageText = null;
    }

    internal static void MarkLanmevelSessionStarted()
    {
        // Cancels first so a countdown left over from the previous lobby cannot exit the new one;
        // the running task notices the token on its next tick.
        CancelActiveCountdown("New Lanmevel session started");
        _isLanmevelSession = true;
        _hasEnteredOnlineGameScene = false;
        _playedActiveCourse = false;
        _pendingDrivingRangeCountdown = false;
        _pendingMainMenuAction = PendingMainMenuAction.None;
    }

    internal static void MarkEnteredOnlineGameScene()
    {
        // Ignored outside a Lanmevel session, so joining other lobbies never qualifies for
        // disconnect requeue.
        if (_isLanmevelSession)
        {
            _hasEnteredOnlineGameScene = true;
        }
    }

    /// <summary>
    /// Same reset as a session start, but marks the session as not from Lanmevel; clearing the
    /// pending action also stops a queued requeue from running on the menu.
    /// </summary>
    internal static void ClearLanmevelSession(string reason)
    {
        CancelActiveCountdown(reason);
        _isLanmevelSession = false;
        _hasEnteredOnlineGameScene = false;
        _playedActiveCourse = false;
        _pendingDrivingRangeCountdown = false;
        _pendingMainMenuAction = PendingMainMenuAction.None;
    }

    /// <summary>
    /// Only signals cancellation and leaves the source in the field; the task that owns it disposes
    /// and clears it in its finally block. With no countdown running this does nothing.
    /// </summary>
    internal static void CancelActiveCountdown(string reason)
    {
        if (_countdownCts != null)
        {
            Plugin.LogDebug($"Canceling auto-requeue countdown ({reason}).");
            try
            {
                _countdownCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Ignored because the countdown task handles its own disposal via ResetCountdownCts.
            }
        }
    }

    /// <summary>
    /// Client-side: notified when a course starts (match begins).
    /// Tracks whether the current lobby session has actually entered an active match so a course-ending
    /// disconnect can still trigger auto-requeue later.
    /// </summary>
    internal static void OnCourseStartClient()
    {
        // Hosts never auto-requeue; only a client in a Lanmevel lobby is tracked.
        if (!_isLanmevelSession || NetworkServer.active)
        {
            return;
        }

        // A course start while the Driving Range manager exists does not count as a played course.
        // A real course also cancels any Driving Range prompt still counting down.
        if (!SingletonBehaviour<DrivingRangeManager>.HasInstance)
        {
            _hasEnteredOnlineGameScene = true;
            _playedActiveCourse = true;
            _pendingDrivingRangeCountdown = false;
            CancelActiveCountdown("Entered active course");
        }
    }

    /// <summary>
    /// Client-side: called right before the local player leaves a course via the server-notified path.
    /// Returns true to let the original method run. Returns false if we are triggering a direct zero-delay
    /// requeue transition to skip the intermediate Driving Range stop.
    /// </summary>
    internal static bool OnCourseEndingRpc()
    {
        // Returning true lets the caller run its own course-leave code unchanged.
        if (!CanAutoRequeueInGameSession())
        {
            return true;
        }

        int delaySeconds = GetDelaySeconds();
        if (delaySeconds <= 0)
        {
            // When the game is already exiting, no second exit is issued and no action is queued;
            // the caller's code runs as usual.
            if (IsExitingToMainMenu())
            {
                return true;
            }

            Plugin.LogDebug("Course ended in Lanmevel lobby (delay=0s); exiting immediately to main menu to auto-requeue.");
            CancelActiveCountdown("Immediate auto-requeue on course end");
            _pendingDrivingRangeCountdown = false;
            _playedActiveCourse = false;
            // Queued before the exit so OnMainMenuLoaded can start Lanmevel with no prompt.
            _pendingMainMenuAction = PendingMainMenuAction.ImmediateRequeue;
            // Unlike the other exits in this class, this one shows the loading screen first and
            // passes true as the second argument of ExitToMainMenu.
            LoadingScreen.Show(false);
            GameManager.ExitToMainMenu(false, true, null);
            // False tells the caller to skip its own leave path, so the client goes straight to
            // the menu without stopping at the Driving Range.
            return false;
        }

        Plugin.LogDebug($"Course ended in Lanmevel lobby; scheduling {delaySeconds}s Driving Range auto-requeue countdown.");
        // Only a flag here; the countdown itself starts in OnDrivingRangeEntered once the scene is
        // ready.
        _pendingDrivingRangeCountdown = true;
        return true;
    }

    /// <summary>
    /// Client-side: called after a player has fully entered the Driving Range scene.
    /// Starts, completes, or cancels a requeue based on current state.
    /// </summary>
    internal static void OnDrivingRangeEntered()
    {
        // Reaching the Driving Range as a Lanmevel client counts as entering an online scene,
        // which disconnect requeue needs.
        if (_isLanmevelSession && NetworkClient.active && !NetworkServer.active)
        {
            MarkEnteredOnlineGameScene();
        }

        // Runs after MarkEnteredOnlineGameScene on purpose, so the online-scene flag is recorded
        // even when automatic requeue is turned off.
        if (!CanAutoRequeueInGameSession())
        {
            return;
        }

        // Entering the Driving Range with neither a course end nor a played course pending, as on
        // a first join, starts nothing.
        if (!_pendingDrivingRangeCountdown && !_playedActiveCourse)
        {
            return;
        }

        // Both flags are cleared before any exit or countdown, so entering the Driving Range again
        // later does not start a second one.
        _pendingDrivingRangeCountdown = false;
        _playedActiveCourse = false;

        int delaySeconds = GetDelaySeconds();
        if (delaySeconds <= 0)
        {
            Plugin.LogDebug("Entered Driving Range after course in Lanmevel lobby (delay=0s); exiting to main menu to auto-requeue.");
            // Queued before the exit so the main menu starts Lanmevel without showing a prompt.
            _pendingMainMenuAction = PendingMainMenuAction.ImmediateRequeue;
            GameManager.ExitToMainMenu(false, false, null);
            return;
        }

        // Fire-and-forget; the task takes over the shared cancellation source and ends itself when
        // the player leaves or answers.
        RunDrivingRangeCountdownAsync(delaySeconds).Forget();
    }

    /// <summary>
    /// Client-side: called when the Driving Range leave path handles a disconnect reason.
    /// </summary>
    internal static bool OnDisconnectReason(DisconnectReason reason)
    {
        // A stop or kick never requeues: any queued menu action is dropped and the caller handles
        // the disconnect as usual.
        if (reason == DisconnectReason.Stopped || reason == DisconnectReason.Kicked)
        {
            if (_pendingMainMenuAction != PendingMainMenuAction.None)
            {
                Plugin.LogDebug($"Clearing pending main menu action ({_pendingMainMenuAction}) due to {reason}.");
                _pendingMainMenuAction = PendingMainMenuAction.None;
            }
            CancelActiveCountdown($"Disconnected ({reason})");
            return true;
        }

        // Only a closed lobby or a lost host is considered here; every other reason passes through
        // untouched.
        bool isControlledLobbyClosed = reason == DisconnectReason.LobbyClosed;
        bool isControlledHostNotFound = reason == DisconnectReason.HostNotFound;
        if (!isControlledLobbyClosed && !isControlledHostNotFound)
        {
            return true;
        }

        if (Plugin.Enabled == null || !Plugin.Enabled.Value)
        {
            Plugin.LogDebug($"Skipping disconnect auto-requeue ({reason}): Lanmevel is disabled.");
            return true;
        }

        if (NetworkServer.active)
        {
            Plugin.LogDebug($"Skipping disconnect auto-requeue ({reason}): local client is hosting.");
            return true;
        }

        // Checks run in order and the first that fails gives the skip reason. Example:
        // HostNotFound with AutoRequeueOnTimeout off is skipped even in a Lanmevel session that
        // reached a course.
        bool shouldAutoRequeue = true;
        string skipReason = null;
        if (!Plugin.AutoRequeueAfterMatch.Value)
        {
            shouldAutoRequeue = false;
            skipReason = "AutoRequeueAfterMatch is false";
        }
        else if (isControlledHostNotFound && (Plugin.AutoRequeueOnTimeout == null || !Plugin.AutoRequeueOnTimeout.Value))
        {
            shouldAutoRequeue = false;
            skipReason = "AutoRequeueOnTimeout is false";
        }
        else if (!_isLanmevelSession)
        {
            shouldAutoRequeue = false;
            skipReason = "lobby was not joined via Lanmevel";
        }
        else if (!_hasEnteredOnlineGameScene)
        {
            shouldAutoRequeue = false;
            skipReason = "client had not entered an online game scene";
        }

        if (shouldAutoRequeue)
        {
            CancelActiveCountdown(isControlledLobbyClosed ? "Host closed lobby" : "Connection to host timed out");
            _pendingDrivingRangeCountdown = false;
            _playedActiveCourse = false;
            // Example: delay 5 with LobbyClosed queues LobbyClosedCountdown, HostNotFound queues
            // TimedOutCountdown, and a delay of 0 queues ImmediateRequeue for either.
            int delaySeconds = GetDelaySeconds();
            // A zero delay starts Lanmevel on the menu with no prompt; otherwise the reason picks
            // the countdown and its message text.
            _pendingMainMenuAction = delaySeconds <= 0
                ? PendingMainMenuAction.ImmediateRequeue
                : (isControlledLobbyClosed ? PendingMainMenuAction.LobbyClosedCountdown : PendingMainMenuAction.TimedOutCountdown);
            Plugin.LogDebug($"Lanmevel lobby disconnected ({reason}); scheduled {_pendingMainMenuAction} on main menu (delay={delaySeconds}s).");
            // The caller's own disconnect handling still runs; the queued action is taken up when
            // the main menu loads.
            return true;
        }

        Plugin.LogDebug($"Skipping disconnect auto-requeue ({reason}): {skipReason}.");

        // When requeue is skipped while still online and nothing else is queued, this replaces the
        // caller's message with a modal that offers a new match; returning false tells the caller
        // to skip its own handling.
        if (!BNetworkManager.CurrentlyPlayingOffline && !BNetworkManager.IsOfflineOrLoggedOut && _pendingMainMenuAction == PendingMainMenuAction.None)
        {
            ShowManualDisconnectRequeueModal(reason);
            return false;
        }

        return true;
    }

    private static void ShowManualDisconnectRequeueModal(DisconnectReason reason)
    {
        Debug.Log($"Client is about to be disconnected due to reason: {reason}");

        // Build the DISCONNECT_<Reason> string key from the disconnect reason.
        string message = LocalizationManager.GetString(StringTable.ErrorPopups, $"DISCONNECT_{reason}");

        // Shared by both button callbacks, so only the first click acts even if a second arrives
        // before the modal hides.
        bool acted = false;

        // Close any existing full-screen message before showing this modal.
        FullScreenMessage.Hide();

        // Ok is the default button and Find new match the cancel button.
        FullScreenMessage.Show(new FullScreenMessage.MessageOptions(message), new[]
        {
            new FullScreenMessage.ButtonEntry(LanmevelLocalization.Get(LanmevelTextKey.FindNewMatch), () =>
            {
                if (acted) return;
                acted = true;
                TriggerRequeueFromDisconnectModal(reason);
            }, isDefault: false, isCancel: true),
            new FullScreenMessage.ButtonEntry(Localization.UI.MISC_Ok, () =>
            {
                if (acted) return;
                acted = true;
                FullScreenMessage.Hide();
            }, isDefault: true, isCancel: false)
        });

        Plugin.LogDebug($"Displayed manual disconnect modal ({reason}) with one-click 'Find new match' button.");
    }

    private static void TriggerRequeueFromDisconnectModal(DisconnectReason reason)
    {
        // The modal is hidden first, and Lanmevel being off still stops the requeue even though
        // the button was shown.
        FullScreenMessage.Hide();

        if (Plugin.Enabled == null || !Plugin.Enabled.Value)
        {
            Plugin.LogDebug($"Ignoring disconnect modal 'Find new match' ({reason}): Lanmevel is disabled.");
            return;
        }

        CancelActiveCountdown($"Disconnect modal Find new match ({reason})");

        // With the menu present, Lanmevel starts now or after teardown; without it the action is
        // queued for OnMainMenuLoaded.
        if (SingletonBehaviour<MainMenu>.HasInstance)
        {
            MainMenu mainMenu = SingletonBehaviour<MainMenu>.Instance;

            // If the game is already on the main menu and up, trigger immediately. Otherwise wait for teardown.
            bool isMenuUp = !LoadingScreen.IsVisible && !LoadingScreen.IsFadingScreenIn && !LoadingScreen.IsFadingScreenOut;
            bool isDisconnected = !NetworkClient.active && !NetworkServer.active;
            bool isLobbyIdle = BEosLobbyManager.CurrentLobby == null || BEosLobbyManager.CurrentLobby.ProcessStatus == BEosLobby.OngoingProcessStatus.None;

            // All four conditions must hold to start now; IsRunning guards against a second
            // concurrent start.
            if (isMenuUp && isDisconnected && isLobbyIdle && !LanmevelController.IsRunning)
            {
                Plugin.LogDebug($"Disconnect modal 'Find new match' ({reason}) starting Lanmevel immediately on main menu.");
                LanmevelController.StartLanmevel(mainMenu);
            }
            else
            {
                Plugin.LogDebug($"Disconnect modal 'Find new match' ({reason}) waiting for disconnect teardown before starting Lanmevel.");
                // Passed straight to the task rather than through _pendingMainMenuAction, since
                // the menu is already loaded and OnMainMenuLoaded will not run for it.
                HandlePendingMainMenuActionAsync(mainMenu, PendingMainMenuAction.ManualDisconnectRequeue).Forget();
            }
        }
        else
        {
            Plugin.LogDebug($"Disconnect modal 'Find new match' ({reason}) queued for main menu load.");
            _pendingMainMenuAction = PendingMainMenuAction.ManualDisconnectRequeue;
        }
    }

    /// <summary>
    /// Called when the pause menu 'Find new match' action is used.
    /// Exits the current lobby to the main menu and queues a Lanmevel start there.
    /// </summary>
    internal static void TriggerImmediateRequeueFromPauseMenu()
    {
        // Only a connected client that is not hosting and is online can use this; otherwise
        // nothing happens.
        if (NetworkServer.active || !NetworkClient.active)
        {
            return;
        }

        if (BNetworkManager.CurrentlyPlayingOffline || BNetworkManager.IsOfflineOrLoggedOut)
        {
            return;
        }

        Plugin.LogDebug("Pause Menu 'Find new match' clicked; exiting to main menu to start Lanmevel.");
        CancelActiveCountdown("Pause menu Find new match");
        _pendingDrivingRangeCountdown = false;
        _playedActiveCourse = false;
        // Queued before the exit so the main menu starts Lanmevel; manual actions ignore
        // AutoRequeueAfterMatch.
        _pendingMainMenuAction = PendingMainMenuAction.PauseMenuRequeue;

        // Exit cleanly to the main menu to fully reset network state.
        GameManager.ExitToMainMenu(false, false, null);
    }

    /// <summary>
    /// Client stopped; reset session state.
    /// </summary>
    internal static void OnClientStopped()
    {
        // Unlike ClearLanmevelSession, this leaves _pendingMainMenuAction untouched, so an action
        // queued before an exit still reaches OnMainMenuLoaded if the client stops on the way.
        CancelActiveCountdown("Client stopped");
        _isLanmevelSession = false;
        _hasEnteredOnlineGameScene = false;
        _playedActiveCourse = false;
        _pendingDrivingRangeCountdown = false;
    }

    internal static void OnMainMenuLoaded(MainMenu mainMenu)
    {
        // A menu load with nothing queued, or a null menu, does nothing.
        if (mainMenu == null || _pendingMainMenuAction == PendingMainMenuAction.None)
        {
            return;
        }

        // Taken and cleared before the async handoff, so a second menu load cannot run the same
        // action twice.
        PendingMainMenuAction action = _pendingMainMenuAction;
        _pendingMainMenuAction = PendingMainMenuAction.None;
        HandlePendingMainMenuActionAsync(mainMenu, action).Forget();
    }

    /// <summary>
    /// Shared gate for course-end and Driving Range requeue: Lanmevel on, automatic requeue on, a
    /// Lanmevel session, connected as a client rather than host, and online.
    /// </summary>
    private static bool CanAutoRequeueInGameSession()
    {
        if (Plugin.Enabled == null || !Plugin.Enabled.Value)
        {
            return false;
        }

        if (Plugin.AutoRequeueAfterMatch == null || !Plugin.AutoRequeueAfterMatch.Value)
        {
            return false;
        }

        if (!_isLanmevelSession)
        {
            return false;
        }

        if (NetworkServer.active || !NetworkClient.active)
        {
            return false;
        }

        if (BNetworkManager.CurrentlyPlayingOffline || BNetworkManager.IsOfflineOrLoggedOut)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Missing setting means 5 seconds; otherwise clamped to 0 through 15. Example: 20 becomes 15
    /// and -3 becomes 0, which every caller treats as start immediately.
    /// </summary>
    private static int GetDelaySeconds()
    {
        if (Plugin.AutoRequeueDelaySeconds == null)
        {
            return 5;
        }

        return Mathf.Clamp(Plugin.AutoRequeueDelaySeconds.Value, 0, 15);
    }

    private static async UniTaskVoid RunDrivingRangeCountdownAsync(int delaySeconds)
    {
        // Replacing the source cancels any earlier countdown, so only one prompt ticks at a time.
        CancellationTokenSource cts = ResetCountdownCts();
        CancellationToken ct = cts.Token;
        try
        {
            // Wait for loading screen visibility and fade transitions to finish before prompting.
            double waitStart = Time.realtimeSinceStartupAsDouble;
            // Waits for the loading screen and its fades to end, at most SceneReadyTimeoutSeconds,
            // and gives up quietly if the player leaves the Driving Range, disconnects or becomes
            // host meanwhile.
            while ((LoadingScreen.IsVisible || LoadingScreen.IsFadingScreenIn || LoadingScreen.IsFadingScreenOut)
                   && Time.realtimeSinceStartupAsDouble - waitStart < SceneReadyTimeoutSeconds)
            {
                ct.ThrowIfCancellationRequested();

                if (!SingletonBehaviour<DrivingRangeManager>.HasInstance ||
                    !NetworkClient.active ||
                    NetworkServer.active)
                {
                    return;
                }

                // The true argument ignores time scale, so a paused or slowed game does not
                // stretch the wait.
                await UniTask.Delay(CountdownPollIntervalMs, true, PlayerLoopTiming.Update, ct);
            }

            // One more frame, then the gates are checked again because state may have changed
            // during the wait.
            await UniTask.Yield(PlayerLoopTiming.Update, ct);

            if (!CanAutoRequeueInGameSession() || !SingletonBehaviour<DrivingRangeManager>.HasInstance)
            {
                return;
            }

            // An error or disconnect dialog already showing takes priority and no prompt is shown
            // over it.
            if (FullScreenMessage.IsDisplayingError)
            {
                Plugin.LogDebug("Skipping Driving Range auto-requeue countdown: an error/disconnect dialog is displayed.");
                return;
            }

            // Captured by both button callbacks and the loop below; a click sets it and the loop
            // stops on its next pass.
            bool decided = false;

            FullScreenMessage.Show(
                new FullScreenMessage.MessageOptions(FormatDrivingRangeMessage(delaySeconds), LanmevelLocalization.Get(LanmevelTextKey.Lanmevel)),
                new[]
                {
                    new FullScreenMessage.ButtonEntry(
                        LanmevelLocalization.Get(LanmevelTextKey.FindNow),
                        () =>
                        {
                            if (decided)
                            {
                                return;
                            }

                            decided = true;
                            Plugin.LogDebug("User selected 'Find Now' on Driving Range auto-requeue prompt.");
                            // Cancelling here cancels this task's own source, and the pending
                            // action is set before the exit so the menu starts Lanmevel at once.
                            CancelActiveCountdown("User chose Find Now");
                            _pendingMainMenuAction = PendingMainMenuAction.ImmediateRequeue;
                            GameManager.ExitToMainMenu(false, false, null);
                        },
                        isDefault: false,
                        isCancel: true),
                    new FullScreenMessage.ButtonEntry(
                        LanmevelLocalization.Get(LanmevelTextKey.StayInLobby),
                        () =>
                        {
                            if (decided)
                            {
                                return;
                            }

                            decided = true;
                            Plugin.LogDebug("User selected 'Stay in Lobby' on Driving Range auto-requeue prompt.");
                            // Staying only cancels and hides; no action is queued, so the player
                            // remains in the lobby.
                            CancelActiveCountdown("User chose Stay in Lobby");
                            FullScreenMessage.Hide();
                        },
                        isDefault: true,
                        isCancel: false)
                });

            // Deadline in unscaled real time. Example: delay 5 started at 100.0 ends at 105.0; at
            // 101.3 the remaining 3.7 rounds up to 4.
            double countdownEnd = Time.realtimeSinceStartupAsDouble + delaySeconds;
            int lastDisplayedSeconds = delaySeconds;

            while (!decided)
            {
                ct.ThrowIfCancellationRequested();

                if (!SingletonBehaviour<DrivingRangeManager>.HasInstance)
                {
                    Plugin.LogDebug("Aborted Driving Range auto-requeue countdown: left Driving Range.");
                    return;
                }

                if (!NetworkClient.active || NetworkServer.active)
                {
                    Plugin.LogDebug("Aborted Driving Range auto-requeue countdown: client disconnected or hosting.");
                    return;
                }

                // A prompt closed by some other means counts as declining.
                if (!FullScreenMessage.IsDisplayingAnyMessage)
                {
                    Plugin.LogDebug("Aborted Driving Range auto-requeue countdown: prompt was dismissed.");
                    return;
                }

                if (FullScreenMessage.IsDisplayingError)
                {
                    Plugin.LogDebug("Aborted Driving Range auto-requeue countdown: an error dialog appeared.");
                    return;
                }

                double remaining = countdownEnd - Time.realtimeSinceStartupAsDouble;
                if (remaining <= 0d)
                {
                    break;
                }

                // Math.Max keeps 0 from ever showing. The text is rewritten only when the
                // whole-second value changes, about once a second rather than on every 100 ms
                // tick.
                int secondsRemaining = Math.Max(1, (int) Math.Ceiling(remaining));
                if (secondsRemaining != lastDisplayedSeconds)
                {
                    lastDisplayedSeconds = secondsRemaining;
                    UpdateFullScreenMessageTextInPlace(FormatDrivingRangeMessage(secondsRemaining));
                }

                await UniTask.Delay(CountdownPollIntervalMs, true, PlayerLoopTiming.Update, ct);
            }

            // Reached after the deadline break; the checks repeat because the session may have
            // ended during the last delay.
            if (decided || ct.IsCancellationRequested)
            {
                return;
            }

            if (!CanAutoRequeueInGameSession() || !SingletonBehaviour<DrivingRangeManager>.HasInstance)
            {
                return;
            }

            decided = true;
            Plugin.LogDebug("Driving Range auto-requeue countdown finished; exiting to main menu.");
            // Queued before the exit, as with Find Now, so the menu starts Lanmevel without a
            // prompt.
            _pendingMainMenuAction = PendingMainMenuAction.ImmediateRequeue;
            GameManager.ExitToMainMenu(false, false, null);
        }
        catch (OperationCanceledException)
        {
            // Countdown was canceled (e.g. mod unloaded or player left early); abort quietly.
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Error during Driving Range auto-requeue countdown: {ex}");
        }
        finally
        {
            // Clears the shared field only if it still holds this task's source, so a newer
            // countdown's source is not lost; this task's own source is disposed either way.
            DisposeCountdownCtsIfCurrent(cts);
        }
    }

    /// <summary>
    /// Waits for the menu to settle, runs a series of gates, then starts Lanmevel directly for
    /// immediate or manual actions, or shows a countdown prompt for the two Countdown kinds.
    /// </summary>
    private static async UniTaskVoid HandlePendingMainMenuActionAsync(MainMenu mainMenu, PendingMainMenuAction action)
    {
        CancellationTokenSource cts = ResetCountdownCts();
        CancellationToken ct = cts.Token;
        try
        {
            // Wait for loading screen / menu transition to settle before prompting.
            double waitStart = Time.realtimeSinceStartupAsDouble;
            // Breaks once the menu is up, the network is down and the lobby idle; after the
            // timeout it goes on anyway and the later gates refuse if a session is still active.
            while (Time.realtimeSinceStartupAsDouble - waitStart < SceneReadyTimeoutSeconds)
            {
                ct.ThrowIfCancellationRequested();

                if (mainMenu == null)
                {
                    return;
                }

                bool isMenuUp = !LoadingScreen.IsVisible && !LoadingScreen.IsFadingScreenIn && !LoadingScreen.IsFadingScreenOut;
                bool isDisconnected = !NetworkClient.active && !NetworkServer.active;
                bool isLobbyIdle = BEosLobbyManager.CurrentLobby == null || BEosLobbyManager.CurrentLobby.ProcessStatus == BEosLobby.OngoingProcessStatus.None;

                if (isMenuUp && isDisconnected && isLobbyIdle)
                {
                    break;
                }

                await UniTask.Delay(CountdownPollIntervalMs, true, PlayerLoopTiming.Update, ct);
            }

            await UniTask.Yield(PlayerLoopTiming.Update, ct);

            // Manual actions bypass AutoRequeueAfterMatch but are blocked by an error or kick
            // dialog; automatic ones are not blocked by such a dialog at this point.
            bool isManualAction = action == PendingMainMenuAction.PauseMenuRequeue || action == PendingMainMenuAction.ManualDisconnectRequeue;

            if (mainMenu == null || ct.IsCancellationRequested)
            {
                return;
            }

            if (Plugin.Enabled == null || !Plugin.Enabled.Value)
            {
                Plugin.LogDebug($"Skipping {action} on main menu: Lanmevel is disabled.");
                return;
            }

            if (!isManualAction && !Plugin.AutoRequeueAfterMatch.Value)
            {
                Plugin.LogDebug($"Skipping {action} on main menu: AutoRequeueAfterMatch is false.");
                return;
            }

            if (BNetworkManager.IsOfflineOrLoggedOut)
            {
                Plugin.LogDebug($"Skipping {action} on main menu: offline or logged out.");
                return;
            }

            // A lobby connect already queued on the menu takes priority over any requeue.
            if (!string.IsNullOrEmpty(BNetworkManager.EosLobbyToConnectToFromMainMenu))
            {
                Plugin.LogDebug($"Skipping {action} on main menu: Steam/EOS preset lobby connect is pending.");
                return;
            }

            // A pending sanction message takes priority, so Lanmevel is not started over it.
            if (HasPendingSanctions(mainMenu))
            {
                Plugin.LogDebug($"Skipping {action} on main menu: player sanction message is pending.");
                return;
            }

            if (isManualAction && FullScreenMessage.IsDisplayingError)
            {
                Plugin.LogDebug($"Skipping {action} on main menu: an error/kick dialog is displayed.");
                return;
            }

            if (LanmevelController.IsRunning)
            {
                Plugin.LogDebug($"Skipping {action} on main menu: Lanmevel is already running.");
                return;
            }

            if (NetworkClient.active || NetworkServer.active)
            {
                Plugin.LogDebug($"Skipping {action} on main menu: a network session is already active.");
                return;
            }

            // ImmediateRequeue and both manual kinds end here; only LobbyClosedCountdown and
            // TimedOutCountdown go on to the prompt.
            if (action == PendingMainMenuAction.ImmediateRequeue || isManualAction)
            {
                Plugin.LogDebug(
                    action == PendingMainMenuAction.PauseMenuRequeue
                        ? "Pause Menu 'Find new match' starting Lanmevel on main menu."
                        : action == PendingMainMenuAction.ManualDisconnectRequeue
                            ? "Disconnect modal 'Find new match' starting Lanmevel on main menu."
                            : "Auto-requeue starting Lanmevel on main menu.");
                FullScreenMessage.Hide();
                LanmevelController.StartLanmevel(mainMenu);
                return;
            }

            // The delay is read again here and may differ from when the action was queued.
            // Example: queued as a countdown at 5, then set to 0, starts Lanmevel at once.
            int delaySeconds = GetDelaySeconds();
            if (delaySeconds <= 0)
            {
                FullScreenMessage.Hide();
                LanmevelController.StartLanmevel(mainMenu);
                return;
            }

            bool decided = false;

            FullScreenMessage.Show(
                new FullScreenMessage.MessageOptions(FormatMainMenuDisconnectMessage(action, delaySeconds), LanmevelLocalization.Get(LanmevelTextKey.Lanmevel)),
                new[]
                {
                    new FullScreenMessage.ButtonEntry(
                        LanmevelLocalization.Get(LanmevelTextKey.FindNow),
                        () =>
                        {
                            if (decided)
                            {
                                return;
                            }

                            decided = true;
                            Plugin.LogDebug($"User selected 'Find Now' on {action} prompt.");
                            // Cancelling ends the loop's token; decided is already true, so the
                            // task returns without starting Lanmevel a second time.
                            CancelActiveCountdown($"User chose Find Now ({action})");
                            FullScreenMessage.Hide();
                            LanmevelController.StartLanmevel(mainMenu);
                        },
                        isDefault: false,
                        isCancel: true),
                    new FullScreenMessage.ButtonEntry(
                        Localization.UI.MISC_Cancel,
                        () =>
                        {
                            if (decided)
                            {
                                return;
                            }

                            decided = true;
                            Plugin.LogDebug($"User canceled {action} on main menu.");
                            CancelActiveCountdown($"User canceled ({action})");
                            FullScreenMessage.Hide();
                        },
                        isDefault: true,
                        isCancel: false)
                });

            double countdownEnd = Time.realtimeSinceStartupAsDouble + delaySeconds;
            int lastDisplayedSeconds = delaySeconds;

            // Each tick rechecks every condition that would make starting Lanmevel wrong and ends
            // the task quietly if one appears.
            while (!decided)
            {
                ct.ThrowIfCancellationRequested();

                if (mainMenu == null)
                {
                    return;
                }

                if (!string.IsNullOrEmpty(BNetworkManager.EosLobbyToConnectToFromMainMenu))
                {
                    Plugin.LogDebug($"Aborted {action} countdown: Steam/EOS preset lobby invite is pending.");
                    return;
                }

                if (LanmevelController.IsRunning || NetworkClient.active || NetworkServer.active)
                {
                    Plugin.LogDebug($"Aborted {action} countdown: Lanmevel or a network session became active.");
                    return;
                }

                if (FullScreenMessage.IsDisplayingError)
                {
                    Plugin.LogDebug($"Aborted {action} countdown: an error dialog appeared.");
                    return;
                }

                if (!FullScreenMessage.IsDisplayingAnyMessage)
                {
                    Plugin.LogDebug($"Aborted {action} countdown: prompt was dismissed.");
                    return;
                }

                double remaining = countdownEnd - Time.realtimeSinceStartupAsDouble;
                if (remaining <= 0d)
                {
                    break;
                }

                int secondsRemaining = Math.Max(1, (int) Math.Ceiling(remaining));
                if (secondsRemaining != lastDisplayedSeconds)
                {
                    lastDisplayedSeconds = secondsRemaining;
                    UpdateFullScreenMessageTextInPlace(FormatMainMenuDisconnectMessage(action, secondsRemaining));
                }

                await UniTask.Delay(CountdownPollIntervalMs, true, PlayerLoopTiming.Update, ct);
            }

            // The gates that can change while waiting are checked once more before the automatic
            // start.
            if (decided || ct.IsCancellationRequested || mainMenu == null)
            {
                return;
            }

            if (BNetworkManager.IsOfflineOrLoggedOut)
            {
                Plugin.LogDebug($"Aborted {action} after countdown: offline or logged out.");
                return;
            }

            if (!string.IsNullOrEmpty(BNetworkManager.EosLobbyToConnectToFromMainMenu))
            {
                Plugin.LogDebug($"Aborted {action} after countdown: Steam/EOS preset lobby invite is pending.");
                return;
            }

            if (LanmevelController.IsRunning || NetworkClient.active || NetworkServer.active)
            {
                Plugin.LogDebug($"Aborted {action} after countdown: Lanmevel or a network session became active.");
                return;
            }

            decided = true;
            Plugin.LogDebug($"{action} countdown finished; starting Lanmevel.");
            FullScreenMessage.Hide();
            LanmevelController.StartLanmevel(mainMenu);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Error during main menu auto-requeue handoff: {ex}");
        }
        finally
        {
            DisposeCountdownCtsIfCurrent(cts);
        }
    }

    private static string FormatDrivingRangeMessage(int secondsRemaining)
    {
        // The seconds value is passed to the localized format; the text key decides where it
        // appears.
        return LanmevelLocalization.Format(LanmevelTextKey.MatchEndedCountdown, secondsRemaining);
    }

    /// <summary>
    /// TimedOutCountdown uses the timed-out text and every other action uses the lobby-closed text;
    /// only the two Countdown kinds call this.
    /// </summary>
    private static string FormatMainMenuDisconnectMessage(PendingMainMenuAction action, int secondsRemaining)
    {
        return LanmevelLocalization.Format(
            action == PendingMainMenuAction.TimedOutCountdown
                ? LanmevelTextKey.TimedOutCountdown
                : LanmevelTextKey.LobbyClosedCountdown,
            secondsRemaining);
    }

    /// <summary>
    /// Updates the FullScreenMessage body text in place without calling Show() again,
    /// avoiding repeated coroutine/LoadingScreen restarts on every countdown tick.
    /// </summary>
    private static void UpdateFullScreenMessageTextInPlace(string text)
    {
        // Reaches the private body text through reflection; with no field or no instance it
        // silently does nothing.
        FullScreenMessage instance = FullScreenMessage.Instance;
        if (FullScreenMessageTextField == null || instance == null)
        {
            return;
        }

        // The component is looked up again only when the message object changed or the cached text
        // is null.
        if (!ReferenceEquals(_cachedMessageInstance, instance) || _cachedMessageText == null)
        {
            _cachedMessageInstance = instance;
            _cachedMessageText = FullScreenMessageTextField.GetValue(instance) as TMP_Text;
        }

        if (_cachedMessageText != null)
        {
            _cachedMessageText.text = text;
        }
    }

    private static bool IsExitingToMainMenu()
    {
        if (IsExitingToMainMenuField == null)
        {
            return false;
        }

        // Anything other than a boxed true, including null, counts as not exiting.
        object value = IsExitingToMainMenuField.GetValue(null);
        return value is bool b && b;
    }

    private static bool HasPendingSanctions(MainMenu mainMenu)
    {
        if (MainMenuSanctionsQueueField == null || mainMenu == null)
        {
            return false;
        }

        // Accepts any collection type for the queue; a null or non-collection value counts as no
        // sanctions.
        if (MainMenuSanctionsQueueField.GetValue(mainMenu) is not System.Collections.ICollection queue)
        {
            return false;
        }

        return queue.Count > 0;
    }

    /// <summary>
    /// Cancels and disposes the previous source and stores a new one. The old task's finally may
    /// dispose that source again, and each catch absorbs an already-disposed source.
    /// </summary>
    private static CancellationTokenSource ResetCountdownCts()
    {
        if (_countdownCts != null)
        {
            try
            {
                _countdownCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            try
            {
                _countdownCts.Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        _countdownCts = new CancellationTokenSource();
        return _countdownCts;
    }

    private static void DisposeCountdownCtsIfCurrent(CancellationTokenSource cts)
    {
        if (ReferenceEquals(_countdownCts, cts))
        {
            _countdownCts = null;
        }

        try
        {
            cts.Dispose();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
