/*
 * Runs a one-click flow that searches EOS lobbies, ranks them, joins candidates one at a time
 * through the game's lobby manager, checks each joined lobby and its host, and then hands the
 * connection to a Mirror client addressed by the host's product user id. StartLanmevel gates entry
 * and launches RunLanmevelAsync, which owns a shared CancellationTokenSource that
 * CancelActiveSession and the progress modal's Cancel button trip. Failed or abandoned attempts go
 * through SafeLeaveCurrentEosLobbyAsync, which can fall back to a direct EOS LeaveLobby and uses
 * reflected private methods to reset the lobby object. Two static caches, keyed by lobby id and
 * holding realtime expiry times, feed recently failed and recently left lobbies into the search.
 * Mirror connect progress is read from static flags set by scene-loaded and transport-disconnect
 * hooks attached only for the connect window.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Logging;
using Cysharp.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using HarmonyLib;
using Mirror;
using PlayEveryWare.EpicOnlineServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Lanmevel;

internal static class LanmevelController
{
    /// <summary>
    /// Timeouts are in realtime seconds; each is applied with ignoreTimeScale or measured against
    /// realtimeSinceStartup, so a paused or slowed game does not stretch them.
    /// </summary>
    private const float JoinLobbyTimeoutSeconds = 10f;
    private const float LeaveLobbyTimeoutSeconds = 5f;
    private const float SanctionCheckTimeoutSeconds = 6f;
    private const float MirrorConnectTimeoutSeconds = 15f;
    /// <summary>
    /// Minimum time the joining status with its Cancel button stays up before the loading screen
    /// fades in; e.g. if the join and checks took 0.2s, the attempt waits another 0.3s.
    /// </summary>
    private const float PreFadeCancelGraceSeconds = 0.5f;

    /// <summary>
    /// A failed lobby stays in the failure cache for 30 seconds of realtime after the failure is
    /// recorded.
    /// </summary>
    private const double FailedLobbyCacheDurationSeconds = 30;

    /// <summary>
    /// Token source for the run in progress; created and disposed only by RunLanmevelAsync, null
    /// when idle, and cancelled from outside through CancelActiveSession.
    /// </summary>
    private static CancellationTokenSource? _activeCts;
    private static bool _isRunning;
    /// <summary>
    /// Matches any angle-bracketed run such as "&lt;b&gt;" or "&lt;color=red&gt;", used to strip
    /// rich text tags from lobby names before display.
    /// </summary>
    private static readonly Regex RichTextTagRegex = new("<[^>]+>", RegexOptions.Compiled);
    /// <summary>
    /// Private members of the game's network and lobby types reached through reflection; each may
    /// be null if the member is not found, and every caller checks before invoking.
    /// </summary>
    private static readonly MethodInfo? SetTransportMethod = AccessTools.Method(typeof(BNetworkManager), "SetTransport", [typeof(TransportType)]);
    private static readonly MethodInfo? ClearLobbyMethod = AccessTools.Method(typeof(BEosLobby), "Clear");
    private static readonly MethodInfo? SetLobbyProcessStatusMethod = AccessTools.Method(
        typeof(BEosLobby),
        "SetProcessStatus",
        [typeof(BEosLobby.OngoingProcessStatus)]);

    /// <summary>
    /// Both caches map lobby id to the realtime at which the entry expires, not the time it was
    /// recorded. Entries leave only through PruneExpiredCache or Cleanup.
    /// </summary>
    private static readonly Dictionary<string, double> RecentlyFailedLobbies = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, double> RecentlyLeftLobbies = new(StringComparer.Ordinal);

    /// <summary>
    /// True from the start of RunLanmevelAsync until its finally block ends; StartLanmevel reads
    /// the same field to drop duplicate clicks.
    /// </summary>
    internal static bool IsRunning => _isRunning;

    internal static void Cleanup()
    {
        CancelActiveSession("Plugin unloaded");
        RecentlyFailedLobbies.Clear();
        RecentlyLeftLobbies.Clear();
    }

    /// <summary>
    /// Remembers a lobby the user has just left so the next search receives its id. The cooldown
    /// comes from config, defaulting to 120 seconds when the entry is missing and clamped to 0–600;
    /// a value of 0 disables recording.
    /// </summary>
    internal static void RecordRecentlyLeftLobby(string lobbyId)
    {
        if (string.IsNullOrEmpty(lobbyId))
        {
            return;
        }

        int cooldownSeconds = Plugin.RecentlyLeftCooldownSeconds == null
            ? 120
            : Mathf.Clamp(Plugin.RecentlyLeftCooldownSeconds.Value, 0, 600);
        if (cooldownSeconds <= 0)
        {
            return;
        }

        // Expired entries are swept only once the cache holds more than 32 ids, keeping the common
        // path cheap; 33 live entries still all stay.
        if (RecentlyLeftLobbies.Count > 32)
        {
            PruneExpiredCache(RecentlyLeftLobbies);
        }

        // Stores the expiry time; leaving the same lobby again overwrites its entry and restarts
        // the cooldown, e.g. at realtime 1000s with 120s it expires at 1120s.
        RecentlyLeftLobbies[lobbyId] = Time.realtimeSinceStartupAsDouble + cooldownSeconds;
        Plugin.LogDebug($"Recorded recently left lobby {lobbyId} (deprioritized for {cooldownSeconds}s).");
    }

    /// <summary>
    /// Entry point from the main menu. Checks in order that the feature is enabled, no run is
    /// active, no Mirror client or server is running, the lobby manager is idle, the network
    /// manager exists and the user is online; only then starts the async run without awaiting it.
    /// </summary>
    internal static void StartLanmevel(MainMenu mainMenu)
    {
        // A missing Enabled config entry counts as enabled.
        if (mainMenu == null || (Plugin.Enabled != null && !Plugin.Enabled.Value))
        {
            return;
        }

        if (_isRunning)
        {
            Plugin.LogDebug("Lanmevel is already in progress; ignoring duplicate click.");
            return;
        }

        // The requeue countdown is canceled before the remaining checks, so it stops even when
        // Lanmevel then refuses to start.
        LanmevelAutoRequeue.CancelActiveCountdown("Lanmevel started");

        if (NetworkClient.active || NetworkServer.active)
        {
            Plugin.Log.LogWarning("Cannot start Lanmevel while a network session is already active.");
            return;
        }

        if (BEosLobbyManager.CurrentLobby.ProcessStatus != BEosLobby.OngoingProcessStatus.None)
        {
            Plugin.Log.LogWarning($"Cannot start Lanmevel while EOS lobby process '{BEosLobbyManager.CurrentLobby.ProcessStatus}' is ongoing.");
            return;
        }

        if (BNetworkManager.singleton == null)
        {
            Plugin.Log.LogWarning("BNetworkManager.singleton is null; cannot start Lanmevel.");
            return;
        }

        // When offline, offers a reconnect that re-enters StartLanmevel after reconnecting, so all
        // the checks above run again.
        if (BNetworkManager.IsOfflineOrLoggedOut)
        {
            ShowOfflinePrompt(mainMenu);
            return;
        }

        RunLanmevelAsync(mainMenu).Forget();
    }

    /// <summary>
    /// Cancels the active run's token and detaches Mirror hooks. When no run is active only the
    /// hooks are touched, and RemoveMirrorConnectHooks returns early if none are attached.
    /// </summary>
    internal static void CancelActiveSession(string reason)
    {
        // A successful Mirror connect changes scene and destroys the main menu; that one reason is
        // ignored while connecting if the scene is changing or the client is already connected, so
        // a working connection is not torn down.
        if (_awaitingMirrorConnect &&
            string.Equals(reason, "MainMenu destroyed", StringComparison.Ordinal))
        {
            if (BNetworkManager.IsChangingScene || NetworkClient.isConnected)
            {
                Plugin.LogDebug("Ignoring MainMenu destroyed during successful Mirror scene transition.");
                return;
            }
        }

        if (_activeCts != null)
        {
            Plugin.LogDebug($"Canceling active Lanmevel session ({reason}).");
            try
            {
                // Cancel can meet a source that the finally block of RunLanmevelAsync has already
                // disposed, hence the catch.
                _activeCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed.
            }
        }

        // Hooks are removed whether or not a token source exists.
        RemoveMirrorConnectHooks();
    }

    /// <summary>
    /// Modal shown when the user is offline: Connect retries the connection and then restarts the
    /// whole flow; Cancel only hides the modal.
    /// </summary>
    private static void ShowOfflinePrompt(MainMenu mainMenu)
    {
        FullScreenMessage.Show(
            new FullScreenMessage.MessageOptions(Localization.UI.INITIALIZATION_Message_CannotJoinWhenOffline),
            new[]
            {
                new FullScreenMessage.ButtonEntry(
                    Localization.UI.INITIALIZATION_Button_Connect,
                    () => MainMenu.RetryConnecting(() => StartLanmevel(mainMenu)),
                    requestSelect: true),
                new FullScreenMessage.ButtonEntry(
                    Localization.UI.MISC_Cancel,
                    FullScreenMessage.Hide,
                    isCloseButton: true)
            });
    }

    /// <summary>
    /// Main run. Searches and ranks candidates, then tries up to MaxFallbackAttempts (clamped 1–5,
    /// never more than the candidate count) in ranked order. Each attempt waits for the lobby
    /// manager to be idle, leaves any stale lobby, joins, validates owner and lobby state, checks
    /// the host for a sanction, holds the cancel grace and hands off to Mirror. A rejected
    /// candidate is cached as failed and the loop moves on; a Mirror connect ends the run while
    /// keeping the lobby.
    /// </summary>
    private static async UniTaskVoid RunLanmevelAsync(MainMenu mainMenu)
    {
        _isRunning = true;
        _activeCts = new CancellationTokenSource();
        CancellationToken ct = _activeCts.Token;
        // Set only on a successful Mirror connect; the finally block then leaves the BlockGame
        // input mode as it is.
        bool handedOffToMirror = false;

        try
        {
            // Expired entries are dropped first so the snapshots below only hold lobbies still
            // inside their cooldown.
            PruneExpiredCache(RecentlyFailedLobbies);
            PruneExpiredCache(RecentlyLeftLobbies);

            ShowProgressMessage(LanmevelLocalization.Get(LanmevelTextKey.Searching), ct);

            // Snapshot copy; RecordFailedLobby calls during this run update the shared cache but
            // not this set.
            HashSet<string> failedThisSession = new(RecentlyFailedLobbies.Keys, StringComparer.Ordinal);
            // Null when no recent leaves are cached or the cooldown is configured to 0.
            HashSet<string>? recentlyLeftLobbyIds = RecentlyLeftLobbies.Count > 0 && Plugin.RecentlyLeftCooldownSeconds.Value > 0
                ? new HashSet<string>(RecentlyLeftLobbies.Keys, StringComparer.Ordinal)
                : null;
            // Lets the searcher update the progress text; updates stop once the token is cancelled
            // because ShowProgressMessage checks it.
            Action<string> publishStatus = status => ShowProgressMessage(status, ct);

            LanmevelSearchResult searchResult = await LanmevelLobbySearcher.SearchAndRankAsync(
                failedThisSession,
                recentlyLeftLobbyIds,
                publishStatus,
                ct,
                true);

            // When the search result flags that the failure-cache fallback was used, all
            // failed-lobby entries are dropped.
            if (searchResult.UsedFailureCacheFallback)
            {
                RecentlyFailedLobbies.Clear();
            }

            List<LanmevelCandidate> candidates = searchResult.Candidates;
            // mainMenu is a Unity object, so == null is also true once it has been destroyed,
            // which ends the run without a modal.
            if (ct.IsCancellationRequested || mainMenu == null)
            {
                return;
            }

            // With no candidates the message gives how many lobbies the config filters removed, if
            // any, so an empty list can be told apart from an over-strict filter.
            if (candidates.Count == 0)
            {
                string emptyMessage = searchResult.FilteredOutByConfigCount > 0
                    ? LanmevelLocalization.Format(LanmevelTextKey.NoLobbiesMatchedFilters, searchResult.FilteredOutByConfigCount)
                    : LanmevelLocalization.Get(LanmevelTextKey.NoLobbiesFound);
                ShowNoLobbiesFoundModal(mainMenu, emptyMessage);
                return;
            }

            int configuredFallbackCount = Mathf.Clamp(Plugin.MaxFallbackAttempts.Value, 1, 5);
            // E.g. config 3 with 2 candidates gives 2 attempts; config 0 is clamped to 1.
            int attempts = Math.Min(configuredFallbackCount, candidates.Count);
            // Used after each join to reject a lobby that reports the local user as owner.
            ProductUserId? localUserId = EOSManager.Instance != null ? EOSManager.Instance.GetProductUserId() : null;

            for (int i = 0; i < attempts; i++)
            {
                ct.ThrowIfCancellationRequested();

                // A previous attempt's leave may still be in flight; polls every 50 ms for up to 3
                // realtime seconds for the lobby manager to go idle, and stops trying further
                // candidates if it does not.
                if (BEosLobbyManager.CurrentLobby.ProcessStatus != BEosLobby.OngoingProcessStatus.None)
                {
                    double settleStart = Time.realtimeSinceStartupAsDouble;
                    while (BEosLobbyManager.CurrentLobby.ProcessStatus != BEosLobby.OngoingProcessStatus.None &&
                           Time.realtimeSinceStartupAsDouble - settleStart < 3)
                    {
                        ct.ThrowIfCancellationRequested();
                        await UniTask.Delay(50, ignoreTimeScale: true, delayTiming: PlayerLoopTiming.Update, cancellationToken: ct);
                    }

                    if (BEosLobbyManager.CurrentLobby.ProcessStatus != BEosLobby.OngoingProcessStatus.None)
                    {
                        Plugin.Log.LogWarning($"Aborting Lanmevel fallback: EOS lobby process '{BEosLobbyManager.CurrentLobby.ProcessStatus}' did not finish.");
                        break;
                    }
                }

                // A lobby that is still current here comes from an earlier attempt or from outside
                // the run; it is left first, and if that does not fully clear it the remaining
                // attempts are abandoned.
                if (BEosLobbyManager.CurrentLobby.IsValid())
                {
                    Plugin.Log.LogWarning($"Clearing stale EOS lobby {BEosLobbyManager.CurrentLobby.Id} before joining Lanmevel candidate {i + 1}/{attempts}.");
                    await SafeLeaveCurrentEosLobbyAsync();
                    if (ct.IsCancellationRequested || mainMenu == null)
                    {
                        return;
                    }

                    if (BEosLobbyManager.CurrentLobby.IsValid() ||
                        BEosLobbyManager.CurrentLobby.ProcessStatus != BEosLobby.OngoingProcessStatus.None)
                    {
                        Plugin.Log.LogWarning("Could not leave stale EOS lobby cleanly; aborting remaining Lanmevel attempts.");
                        break;
                    }
                }

                LanmevelCandidate candidate = candidates[i];

                // Start point of the cancel grace, measured from when the joining text first
                // appears.
                double joiningStatusShownAt = Time.realtimeSinceStartupAsDouble;
                ShowProgressMessage(FormatJoiningStatus(candidate, i + 1, attempts), ct);

                // Owner as seen in search results, kept only for logs to compare with the owner
                // reported after joining.
                string searchOwnerStr = candidate.Lobby.OwnerId != null && candidate.Lobby.OwnerId.IsValid()
                    ? candidate.Lobby.OwnerId.ToString()
                    : "invalid";
                Plugin.LogDebug($"Attempting candidate {i + 1}/{attempts}: \"{candidate.Name}\" ({candidate.Lobby.Id}), owner={searchOwnerStr}, ping={candidate.EstimatedPingMs}ms({candidate.PingSource}), players={candidate.CurrentPlayers}/{candidate.MaxPlayers}, active={candidate.IsActiveMatch}");

                (Result joinResult, BEosLobbyManager.JoinFailureReason joinFailureReason) = await JoinEosLobbyAsync(candidate.Lobby.Id, ct);

                // Cancel during the join: whatever was joined is left before returning.
                if (ct.IsCancellationRequested || mainMenu == null)
                {
                    await SafeLeaveCurrentEosLobbyAsync();
                    return;
                }

                // A failed join is cached for 30s; nothing was joined, so nothing needs leaving.
                if (joinResult != Result.Success)
                {
                    Plugin.LogDebug($"Candidate {candidate.Lobby.Id} EOS join failed: result={joinResult}, reason={joinFailureReason}.");
                    RecordFailedLobby(candidate.Lobby.Id);
                    continue;
                }

                // The owner is re-read after joining because HandOffToMirrorClientAsync connects
                // to this id; an invalid owner or the local user is rejected.
                ProductUserId joinedOwner = BEosLobbyManager.CurrentLobby.OwnerId;
                if (joinedOwner == null || !joinedOwner.IsValid() ||
                    (localUserId != null && joinedOwner == localUserId))
                {
                    string joinedOwnerStr = joinedOwner != null && joinedOwner.IsValid() ? joinedOwner.ToString() : "invalid";
                    Plugin.Log.LogWarning($"Candidate {candidate.Lobby.Id} reported invalid/local lobby owner after join (joinedOwner={joinedOwnerStr}, searchOwner={searchOwnerStr}); leaving lobby and trying next candidate.");
                    RecordFailedLobby(candidate.Lobby.Id);
                    await SafeLeaveCurrentEosLobbyAsync();
                    continue;
                }

                // Re-validates the lobby as it stands after the join; the reason string only feeds
                // the log.
                bool freshLobbyValid = LanmevelLobbyScorer.IsFreshJoinedLobbyStillValid(BEosLobbyManager.CurrentLobby, out string freshInvalidReason);
                if (!freshLobbyValid)
                {
                    Plugin.LogDebug($"Candidate {candidate.Lobby.Id} rejected after EOS join: {freshInvalidReason}.");
                    RecordFailedLobby(candidate.Lobby.Id);
                    await SafeLeaveCurrentEosLobbyAsync();
                    continue;
                }

                // Returns false after 6 seconds without an answer, so an unresponsive check lets
                // the join continue.
                bool hostSanctioned = await CheckHostSanctionAsync(joinedOwner, ct);
                if (ct.IsCancellationRequested || mainMenu == null)
                {
                    await SafeLeaveCurrentEosLobbyAsync();
                    return;
                }

                // A sanctioned host's join code, if it passes the searcher's query check, is added
                // to the lobby browser's sanctioned list; the lobby is then cached as failed and
                // left.
                if (hostSanctioned)
                {
                    Plugin.LogDebug($"Candidate {candidate.Lobby.Id} host is sanctioned; recording code and falling back.");
                    string? sanctionedCode = LanmevelLobbyScorer.GetStringAttribute(BEosLobbyManager.CurrentLobby, "JOIN_CODE");
                    if (LanmevelLobbySearcher.IsValidJoinCodeForQuery(sanctionedCode))
                    {
                        LobbyBrowser.AddSanctionedLobbyCode(sanctionedCode!);
                    }

                    RecordFailedLobby(candidate.Lobby.Id);
                    await SafeLeaveCurrentEosLobbyAsync();
                    continue;
                }

                // Remaining grace time; e.g. 0.5 − 0.18 elapsed leaves 0.32s to wait. Values of
                // 0.01s or less are skipped.
                double preFadeWaitSeconds = PreFadeCancelGraceSeconds - (Time.realtimeSinceStartupAsDouble - joiningStatusShownAt);
                if (preFadeWaitSeconds > 0.01)
                {
                    Plugin.LogDebug($"Holding {preFadeWaitSeconds:F2}s pre-fade cancel grace before loading screen fade-in.");
                    await UniTask.WaitForSeconds((float)preFadeWaitSeconds, ignoreTimeScale: true, cancellationToken: ct);
                    if (ct.IsCancellationRequested || mainMenu == null)
                    {
                        await SafeLeaveCurrentEosLobbyAsync();
                        return;
                    }
                }

                // Connected ends the run with the lobby kept; Canceled ends it; Disconnected falls
                // through to the next candidate.
                MirrorConnectOutcome outcome = await HandOffToMirrorClientAsync(ct);
                if (outcome == MirrorConnectOutcome.Connected)
                {
                    handedOffToMirror = true;
                    return;
                }

                if (outcome == MirrorConnectOutcome.Canceled || ct.IsCancellationRequested || mainMenu == null)
                {
                    return;
                }

                // HandOffToMirrorClientAsync has already left any joined lobby before returning
                // Disconnected, so only the cache entry is added here.
                RecordFailedLobby(candidate.Lobby.Id);
                if (i + 1 < attempts)
                {
                    Plugin.LogDebug($"Mirror connect failed for {candidate.Lobby.Id}; falling back to candidate {i + 2}/{attempts}.");
                    // One frame is yielded before hiding the modal left by the failed connect; the
                    // next attempt then shows its own status.
                    await UniTask.Yield(PlayerLoopTiming.Update, ct);
                    FullScreenMessage.Hide();
                    continue;
                }

                // Handoff showed its own localized error modal.
                if (FullScreenMessage.IsDisplayingError)
                {
                    return;
                }

                ShowNoLobbiesFoundModal(mainMenu, LanmevelLocalization.Get(LanmevelTextKey.CouldNotJoin));
                return;
            }

            // Reached when the loop breaks because the lobby manager stayed busy or a stale lobby
            // could not be left, or when every attempt was rejected.
            ShowNoLobbiesFoundModal(mainMenu, LanmevelLocalization.Get(LanmevelTextKey.CouldNotJoin));
        }
        catch (OperationCanceledException)
        {
            // On cancellation the modal is hidden unless it shows an error the user should still
            // see, and any joined lobby is left.
            if (!FullScreenMessage.IsDisplayingError)
            {
                FullScreenMessage.Hide();
            }

            await SafeLeaveCurrentEosLobbyAsync();
        }
        catch (Exception ex)
        {
            // Any other failure is logged, the lobby is left, and the empty-result modal shows a
            // search error with its retry options.
            Plugin.Log.LogError($"Unexpected error during Lanmevel: {ex}");
            await SafeLeaveCurrentEosLobbyAsync();

            if (mainMenu != null)
            {
                ShowNoLobbiesFoundModal(mainMenu, LanmevelLocalization.Get(LanmevelTextKey.SearchError));
            }
        }
        finally
        {
            // Runs on every exit. _isRunning is reset last, so the duplicate-click guard in
            // StartLanmevel holds until the token source is disposed.
            if (!handedOffToMirror)
            {
                // Input blocking is lifted on every exit except a successful handoff.
                InputManager.DisableMode(InputMode.BlockGame);
            }

            // Once disposed the field is set to null, so a later CancelActiveSession finds nothing
            // to cancel.
            if (_activeCts != null)
            {
                _activeCts.Dispose();
                _activeCts = null;
            }

            _isRunning = false;
        }
    }

    /// <summary>
    /// Replaces the full-screen message with the given status under the feature title, plus a
    /// Cancel button. Does nothing once the token is cancelled, so a late status update from the
    /// searcher cannot reopen a modal after cancel.
    /// </summary>
    private static void ShowProgressMessage(string message, CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return;
        }

        FullScreenMessage.Show(
            new FullScreenMessage.MessageOptions(message, LanmevelLocalization.Get(LanmevelTextKey.Lanmevel)),
            new[]
            {
                new FullScreenMessage.ButtonEntry(
                    Localization.UI.MISC_Cancel,
                    () =>
                    {
                        // The shared token is tripped first, then the modal is hidden and a Mirror
                        // client that may already be starting is stopped, so the run unwinds
                        // through its cancellation paths.
                        CancelActiveSession("Canceled by user");
                        FullScreenMessage.Hide();

                        if (NetworkClient.active && BNetworkManager.singleton != null)
                        {
                            BNetworkManager.singleton.StopClient();
                        }
                    },
                    isCloseButton: true)
            });
    }

    /// <summary>
    /// Modal that ends every unsuccessful run: Retry re-enters StartLanmevel so all entry checks
    /// run again, two buttons open the lobby browser or the host menu, and Cancel hides it.
    /// </summary>
    private static void ShowNoLobbiesFoundModal(MainMenu mainMenu, string message)
    {
        FullScreenMessage.Show(
            new FullScreenMessage.MessageOptions(message, LanmevelLocalization.Get(LanmevelTextKey.Lanmevel)),
            new[]
            {
                new FullScreenMessage.ButtonEntry(
                    Localization.UI.MISC_Retry,
                    () =>
                    {
                        FullScreenMessage.Hide();
                        StartLanmevel(mainMenu);
                    },
                    requestSelect: true),
                new FullScreenMessage.ButtonEntry(
                    LanmevelLocalization.Get(LanmevelTextKey.BrowseLobbies),
                    () =>
                    {
                        FullScreenMessage.Hide();
                        // The menu may have been destroyed while the modal was open.
                        if (mainMenu != null)
                        {
                            mainMenu.OpenLobbyBrowser();
                        }
                    }),
                new FullScreenMessage.ButtonEntry(
                    LanmevelLocalization.Get(LanmevelTextKey.HostGame),
                    () =>
                    {
                        FullScreenMessage.Hide();
                        LobbyInitializationMenu? initMenu = MainMenuLanmevelUI.GetLobbyInitializationMenu(mainMenu);
                        if (initMenu != null)
                        {
                            initMenu.OpenMenu();
                        }
                    }),
                new FullScreenMessage.ButtonEntry(
                    Localization.UI.MISC_Cancel,
                    FullScreenMessage.Hide,
                    isCloseButton: true)
            });
    }

    /// <summary>
    /// Wraps the callback-based JoinLobby in a task raced against a 10-second realtime timeout; on
    /// timeout it returns TimedOut with NetworkError as the reason. Once the wait is given up the
    /// callback is marked abandoned, and a late Success then leaves the lobby it joined instead of
    /// completing the task.
    /// </summary>
    private static async UniTask<(Result result, BEosLobbyManager.JoinFailureReason reason)> JoinEosLobbyAsync(
        string lobbyId,
        CancellationToken cancellationToken)
    {
        // Shared with the callback closure; set once the caller no longer waits for the result.
        bool abandoned = false;
        var tcs = new UniTaskCompletionSource<(Result, BEosLobbyManager.JoinFailureReason)>();
        BEosLobbyManager.JoinLobby(lobbyId, GameManager.IsCrossplayAllowedBySystem, (result, reason) =>
        {
            if (abandoned)
            {
                if (result == Result.Success)
                {
                    Plugin.Log.LogWarning($"Abandoned EOS JoinLobby({lobbyId}) completed late with Success; leaving orphan lobby.");
                    SafeLeaveCurrentEosLobbyAsync().Forget();
                }

                return;
            }

            tcs.TrySetResult((result, reason));
        });

        UniTask timeoutTask = UniTask.WaitForSeconds(JoinLobbyTimeoutSeconds, ignoreTimeScale: true, cancellationToken: cancellationToken);

        bool hasResult = false;
        (Result result, BEosLobbyManager.JoinFailureReason reason) joinResult = default;
        try
        {
            (hasResult, joinResult) = await UniTask.WhenAny(tcs.Task, timeoutTask);
        }
        catch (OperationCanceledException)
        {
            // If the lobby manager is still Joining at cancel, up to 3 more seconds are given for
            // the callback, not tied to the token; a join that finishes in that time stays
            // current, so the caller's cancellation handler leaves it. Otherwise the callback is
            // abandoned.
            if (BEosLobbyManager.CurrentLobby.ProcessStatus == BEosLobby.OngoingProcessStatus.Joining)
            {
                UniTask graceTask = UniTask.WaitForSeconds(3f, ignoreTimeScale: true, cancellationToken: CancellationToken.None);
                (bool completedLate, _) = await UniTask.WhenAny(tcs.Task, graceTask);
                if (!completedLate)
                {
                    abandoned = true;
                }
            }
            else
            {
                abandoned = true;
            }

            // Cancellation always propagates to the caller after this bookkeeping.
            throw;
        }

        // WhenAny can return the join result even though the token has since been cancelled; a
        // result that did arrive is not marked abandoned, so the joined lobby stays current for
        // the caller's leave.
        if (cancellationToken.IsCancellationRequested)
        {
            abandoned = !hasResult;
            cancellationToken.ThrowIfCancellationRequested();
        }

        if (!hasResult)
        {
            abandoned = true;
            Plugin.Log.LogWarning($"EOS JoinLobby({lobbyId}) timed out after {JoinLobbyTimeoutSeconds:F1}s.");
            return (Result.TimedOut, BEosLobbyManager.JoinFailureReason.NetworkError);
        }

        return joinResult;
    }

    /// <summary>
    /// Races the sanction lookup against a 6-second realtime timeout; an invalid host id, a timeout
    /// and a faulted lookup all count as not sanctioned.
    /// </summary>
    private static async UniTask<bool> CheckHostSanctionAsync(ProductUserId hostId, CancellationToken cancellationToken)
    {
        if (hostId == null || !hostId.IsValid())
        {
            return false;
        }

        UniTask<bool> sanctionTask = CheckHostSanctionSafeAsync(hostId);
        UniTask timeoutTask = UniTask.WaitForSeconds(SanctionCheckTimeoutSeconds, ignoreTimeScale: true, cancellationToken: cancellationToken);

        (bool completed, bool sanctioned) = await UniTask.WhenAny(sanctionTask, timeoutTask);
        if (!completed)
        {
            Plugin.Log.LogWarning("Host sanction check timed out; proceeding cautiously.");
            return false;
        }

        return sanctioned;
    }

    /// <summary>
    /// Turns any exception from the lookup into false so the race above does not fault from it.
    /// </summary>
    private static async UniTask<bool> CheckHostSanctionSafeAsync(ProductUserId hostId)
    {
        try
        {
            return await BClientAuthenticator.CheckHasMultiplayerSanction(hostId);
        }
        catch (Exception ex)
        {
            Plugin.LogDebug($"Host sanction check faulted: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Leaves whatever lobby is current and never throws. Waits up to 3 realtime seconds for any
    /// lobby process to finish, asks the lobby manager to leave, and if the same lobby is still
    /// current after success, failure or a 5-second timeout, falls back to a direct EOS leave. If
    /// the local user shows as owner while no server runs, the lobby manager is skipped and the
    /// direct call is used at once.
    /// </summary>
    private static async UniTask SafeLeaveCurrentEosLobbyAsync()
    {
        try
        {
            if (!BEosLobbyManager.CurrentLobby.IsValid())
            {
                return;
            }

            double waitStart = Time.realtimeSinceStartupAsDouble;
            while (BEosLobbyManager.CurrentLobby.ProcessStatus != BEosLobby.OngoingProcessStatus.None &&
                   Time.realtimeSinceStartupAsDouble - waitStart < 3)
            {
                await UniTask.Delay(50, ignoreTimeScale: true, delayTiming: PlayerLoopTiming.Update);
            }

            // If the lobby cleared itself while waiting, or a process is still running after 3s,
            // nothing more is tried.
            if (!BEosLobbyManager.CurrentLobby.IsValid() ||
                BEosLobbyManager.CurrentLobby.ProcessStatus != BEosLobby.OngoingProcessStatus.None)
            {
                return;
            }

            string targetLobbyId = BEosLobbyManager.CurrentLobby.Id;
            ProductUserId? localUserId = EOSManager.Instance != null ? EOSManager.Instance.GetProductUserId() : null;
            // Owner-but-not-hosting goes straight to the direct EOS call, for the reason given in
            // its warning below.
            bool leaveDirectly = !NetworkServer.active &&
                                localUserId != null &&
                                localUserId.IsValid() &&
                                BEosLobbyManager.CurrentLobby.IsOwner(localUserId);

            if (!leaveDirectly)
            {
                var leaveTcs = new UniTaskCompletionSource<Result>();
                BEosLobbyManager.LeaveLobby(result => leaveTcs.TrySetResult(result));
                // The timeout is not tied to any token so the leave completes even when the run
                // was cancelled.
                UniTask leaveTimeoutTask = UniTask.WaitForSeconds(LeaveLobbyTimeoutSeconds, ignoreTimeScale: true, cancellationToken: CancellationToken.None);
                (bool leaveDone, Result leaveResult) = await UniTask.WhenAny(leaveTcs.Task, leaveTimeoutTask);

                // Either the lobby cleared or a different lobby became current; in both cases
                // there is nothing left for this call to leave.
                if (!BEosLobbyManager.CurrentLobby.IsValid() ||
                    !string.Equals(BEosLobbyManager.CurrentLobby.Id, targetLobbyId, StringComparison.Ordinal))
                {
                    return;
                }

                Plugin.Log.LogWarning(
                    $"BEosLobbyManager.LeaveLobby {(leaveDone ? $"returned {leaveResult}" : "timed out")} with CurrentLobby still valid ({targetLobbyId}); attempting direct EOS LeaveLobby.");
            }
            else
            {
                Plugin.Log.LogWarning($"CurrentLobby ({targetLobbyId}) marks local user as owner while not hosting; invoking direct EOS LeaveLobby to avoid LobbyNotOwner lock.");
            }

            await ForceDirectEosLeaveLobbyAsync(targetLobbyId, localUserId);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Unexpected error while leaving current EOS lobby: {ex}");
        }
    }

    /// <summary>
    /// Calls EOS LeaveLobby directly and mirrors its outcome on the game's lobby object. Without
    /// the EOS interface or a valid user it only resets the local lobby state. Success, NotFound
    /// and InvalidParameters clear the lobby; any other result or a 5-second timeout only resets
    /// the process status to None and keeps the lobby data.
    /// </summary>
    private static async UniTask ForceDirectEosLeaveLobbyAsync(string lobbyId, ProductUserId? localUserId)
    {
        if (string.IsNullOrEmpty(lobbyId))
        {
            return;
        }

        Epic.OnlineServices.Lobby.LobbyInterface? eosLobbyInterface = EOSManager.Instance != null
            ? EOSManager.Instance.GetEOSLobbyInterface()
            : null;

        if (eosLobbyInterface == null || localUserId == null || !localUserId.IsValid())
        {
            ClearCurrentLobbyState(lobbyId);
            return;
        }

        // Marks the lobby as Leaving while the direct call is pending. StartLanmevel and the
        // attempt loop then see an ongoing process and wait or refuse.
        SetCurrentLobbyProcessStatus(
            BEosLobby.OngoingProcessStatus.Leaving,
            lobbyId);

        var directTcs = new UniTaskCompletionSource<Result>();

        // The callback may arrive after the timeout; TrySetResult then does nothing.
        void OnLeaveLobbyCallback(ref LeaveLobbyCallbackInfo info)
        {
            directTcs.TrySetResult(info.ResultCode);
        }

        var options = new LeaveLobbyOptions
        {
            LobbyId = lobbyId,
            LocalUserId = localUserId
        };
        // No client data is passed; the result arrives only through the callback.
        eosLobbyInterface.LeaveLobby(ref options, null, OnLeaveLobbyCallback);

        UniTask timeoutTask = UniTask.WaitForSeconds(LeaveLobbyTimeoutSeconds, ignoreTimeScale: true, cancellationToken: CancellationToken.None);
        (bool completed, Result directResult) = await UniTask.WhenAny(directTcs.Task, timeoutTask);
        if (completed &&
            (directResult == Result.Success ||
             directResult == Result.NotFound ||
             directResult == Result.InvalidParameters))
        {
            Plugin.LogDebug($"Direct EOS LeaveLobby({lobbyId}) completed with {directResult}; cleared CurrentLobby.");
            ClearCurrentLobbyState(lobbyId);
        }
        else
        {
            SetCurrentLobbyProcessStatus(
                BEosLobby.OngoingProcessStatus.None,
                lobbyId);
            Plugin.Log.LogWarning($"Direct EOS LeaveLobby({lobbyId}) did not complete cleanly (done={completed}, result={directResult}); leaving CurrentLobby state intact to avoid EOS membership desync.");
        }
    }

    /// <summary>
    /// Resets the game's lobby object through reflection, but only if it still holds the expected
    /// id; an empty expected id matches any lobby. Status goes to None first, then the reflected
    /// Clear runs; each step is skipped if its method was not found.
    /// </summary>
    private static void ClearCurrentLobbyState(string expectedLobbyId)
    {
        if (BEosLobbyManager.CurrentLobby == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(expectedLobbyId) &&
            !string.Equals(BEosLobbyManager.CurrentLobby.Id, expectedLobbyId, StringComparison.Ordinal))
        {
            return;
        }

        SetCurrentLobbyProcessStatus(
            BEosLobby.OngoingProcessStatus.None,
            expectedLobbyId);

        if (ClearLobbyMethod != null)
        {
            ClearLobbyMethod.Invoke(BEosLobbyManager.CurrentLobby, null);
        }
    }

    /// <summary>
    /// Writes the private process status through reflection with the same id guard, so a status
    /// change only lands on the lobby being handled, or on any lobby when the id is empty.
    /// </summary>
    private static void SetCurrentLobbyProcessStatus(
        BEosLobby.OngoingProcessStatus status,
        string expectedLobbyId)
    {
        if (SetLobbyProcessStatusMethod == null || BEosLobbyManager.CurrentLobby == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(expectedLobbyId) &&
            !string.Equals(BEosLobbyManager.CurrentLobby.Id, expectedLobbyId, StringComparison.Ordinal))
        {
            return;
        }

        SetLobbyProcessStatusMethod.Invoke(BEosLobbyManager.CurrentLobby, [status]);
    }

    /// <summary>
    /// Builds two lines: the joining line, which shows the attempt number and total only from the
    /// second attempt on, and a smaller spec line joined by separators. E.g. attempt 2 of 3 with
    /// 4/8 players, 60 ms, classic rules and hole 3 of 9 gives the attempt text, then the localized
    /// forms of players, "60 ms", classic and hole progress.
    /// </summary>
    private static string FormatJoiningStatus(LanmevelCandidate candidate, int attemptNumber, int totalAttempts)
    {
        string sanitizedName = SanitizeLobbyNameForDisplay(candidate.Name);
        string line1 = attemptNumber > 1 && totalAttempts > 1
            ? LanmevelLocalization.Format(LanmevelTextKey.JoiningAttempt, sanitizedName, attemptNumber, totalAttempts)
            : LanmevelLocalization.Format(LanmevelTextKey.Joining, sanitizedName);

        var spec = new List<string>(capacity: 4);
        spec.Add(LanmevelLocalization.Format(LanmevelTextKey.PlayersCount, candidate.CurrentPlayers, candidate.MaxPlayers));
        // A negative ping means no estimate and is omitted.
        if (candidate.EstimatedPingMs >= 0)
        {
            spec.Add($"{candidate.EstimatedPingMs} ms");
        }

        // Pro golf takes precedence over custom, which takes precedence over classic.
        string rule = candidate.IsProGolf
            ? LanmevelLocalization.Get(LanmevelTextKey.RulesProGolf)
            : (candidate.IsCustomOrDevConsole ? LanmevelLocalization.Get(LanmevelTextKey.RulesCustom) : LanmevelLocalization.Get(LanmevelTextKey.RulesClassic));
        spec.Add(rule);
        // Active matches show hole progress only when both numbers are positive; inactive lobbies
        // show the driving range label instead.
        if (candidate.IsActiveMatch && candidate.CourseProgress > 0 && candidate.CourseLength > 0)
        {
            spec.Add(LanmevelLocalization.Format(LanmevelTextKey.HoleProgress, candidate.CourseProgress, candidate.CourseLength));
        }
        else if (!candidate.IsActiveMatch)
        {
            spec.Add(LanmevelLocalization.Get(LanmevelTextKey.DrivingRange));
        }

        string specLine = string.Join("  <color=#B0A594>|</color>  ", spec);
        return $"{line1}\n<size=82%><color=#5C5549>{specLine}</color></size>";
    }

    /// <summary>
    /// Returns "-" for blank names. Strips rich text tags, drops control and format characters,
    /// trims, and caps the result at 34 characters.
    /// </summary>
    private static string SanitizeLobbyNameForDisplay(string? rawName)
    {
        if (string.IsNullOrWhiteSpace(rawName))
        {
            return "-";
        }

        // The regex only removes complete bracketed runs; a lone '<' survives and is handled in
        // the loop below.
        string withoutRichText = RichTextTagRegex.Replace(rawName, string.Empty);
        var sb = new StringBuilder(withoutRichText.Length);

        for (int i = 0; i < withoutRichText.Length; i++)
        {
            char c = withoutRichText[i];
            // Format characters include zero-width and direction marks, which could hide or
            // reorder the visible text.
            if (char.IsControl(c) || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format)
            {
                continue;
            }

            sb.Append(c);

            // TextMeshPro still inspects the raw string while resolving color tags even when the
            // tag is not visibly rendered. Use a zero-width, invisible character after '<' so an unknown
            // or malformed value cannot turn the remainder of the line into an invisible color span.
            if (c == '<')
            {
                sb.Append('\u200B');
            }
        }

        // Filtering and trimming may leave nothing, e.g. a name made only of tags, which then
        // falls back to "-".
        string sanitized = sb.ToString().Trim();
        if (string.IsNullOrEmpty(sanitized))
        {
            return "-";
        }

        // E.g. a 40-character name keeps its first 33 characters, trimmed, plus "…", so at most
        // 34; a 34-character name is kept whole.
        return sanitized.Length > 34 ? sanitized[..33].TrimEnd() + "…" : sanitized;
    }

    /// <summary>
    /// Selects the EOS transport with the lobby owner's id as address, fades in the loading screen
    /// and starts a Mirror client, then polls each frame until a scene load signals success, the
    /// client drops, the token is cancelled or 15 realtime seconds pass. Outcomes other than
    /// Connected leave the EOS lobby once it has passed the first check; a user-cancelled
    /// authentication is reported as Canceled.
    /// </summary>
    private static async UniTask<MirrorConnectOutcome> HandOffToMirrorClientAsync(CancellationToken cancellationToken)
    {
        var nm = BNetworkManager.singleton;
        if (nm == null || !BEosLobbyManager.CurrentLobby.IsValid())
        {
            return MirrorConnectOutcome.Disconnected;
        }

        ProductUserId hostId = BEosLobbyManager.CurrentLobby.OwnerId;
        if (hostId == null || !hostId.IsValid())
        {
            await SafeLeaveCurrentEosLobbyAsync();
            return MirrorConnectOutcome.Disconnected;
        }

        if (SetTransportMethod == null)
        {
            Plugin.Log.LogError("Could not reflect BNetworkManager.SetTransport(TransportType); aborting Lanmevel Mirror handoff.");
            await SafeLeaveCurrentEosLobbyAsync();
            // Returning Canceled ends the run rather than retrying the next candidate.
            return MirrorConnectOutcome.Canceled;
        }

        PlayerGolfer.JoinAsSpectator = false;
        SetTransportMethod.Invoke(nm, [TransportType.PlayerTransport_EOS]);

        BClientAuthenticator? auth = nm.authenticator as BClientAuthenticator;
        if (auth != null)
        {
            auth.eosPrivateLobbyCode = -1;
        }

        try
        {
            InputManager.EnableMode(InputMode.BlockGame);
            LoadingScreen.Show(Time.timeScale <= 0.25f);

            // Waits frame by frame for the fade-in; a cancel stops the wait, and the finally lifts
            // input blocking whether or not the fade threw.
            while (LoadingScreen.IsFadingScreenIn)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                await UniTask.Yield(PlayerLoopTiming.Update);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"Exception while fading in loading screen for Lanmevel: {ex}");
        }
        finally
        {
            InputManager.DisableMode(InputMode.BlockGame);
        }

        // Cancel during the fade hides the loading screen and leaves the lobby before any client
        // starts.
        if (cancellationToken.IsCancellationRequested || BNetworkManager.singleton == null)
        {
            LoadingScreen.Hide(false);
            await SafeLeaveCurrentEosLobbyAsync();
            return MirrorConnectOutcome.Canceled;
        }

        // Flags are reset before hooks are attached and StartClient is called, so only events from
        // this connect are seen.
        _awaitingMirrorConnect = true;
        _mirrorDisconnectedSignal = false;
        _mirrorSceneLoadedSignal = false;
        bool sawUserAuthCancel = false;
        // With the EOS transport selected, the address is the host's product user id string rather
        // than a host name.
        nm.networkAddress = hostId.ToString();
        LanmevelAutoRequeue.MarkLanmevelSessionStarted();
        AttachMirrorConnectHooks();
        nm.StartClient();

        Plugin.LogDebug($"Handed off Lanmevel connection to Mirror client for host {hostId}.");

        try
        {
            double startTime = Time.realtimeSinceStartupAsDouble;

            while (true)
            {
                // Latched, so a cancel seen on any frame still counts if the authenticator flag is
                // clear later.
                if (auth != null && auth.IsClientCancelingAuthentication)
                {
                    sawUserAuthCancel = true;
                }

                // A loaded scene or a scene change in progress counts as success; the run then
                // keeps the EOS lobby.
                if (_mirrorSceneLoadedSignal || BNetworkManager.IsChangingScene)
                {
                    LanmevelAutoRequeue.MarkEnteredOnlineGameScene();
                    if (!FullScreenMessage.SuppressClearOnNonOfflineSceneLoad)
                    {
                        FullScreenMessage.Hide();
                    }

                    return MirrorConnectOutcome.Connected;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    if (NetworkClient.active && BNetworkManager.singleton != null)
                    {
                        BNetworkManager.singleton.StopClient();
                    }

                    LoadingScreen.Hide(false);
                    LanmevelAutoRequeue.ClearLanmevelSession("Canceled during Mirror connect");
                    await SafeLeaveCurrentEosLobbyAsync();
                    return MirrorConnectOutcome.Canceled;
                }

                // A transport disconnect or an inactive client ends the wait as a failure.
                if (_mirrorDisconnectedSignal || !NetworkClient.active)
                {
                    break;
                }

                if (Time.realtimeSinceStartupAsDouble - startTime >= MirrorConnectTimeoutSeconds)
                {
                    Plugin.Log.LogWarning($"Mirror connect to host {hostId} timed out after {MirrorConnectTimeoutSeconds:F1}s.");
                    if (NetworkClient.active && BNetworkManager.singleton != null)
                    {
                        BNetworkManager.singleton.StopClient();
                    }

                    break;
                }

                await UniTask.Yield(PlayerLoopTiming.Update);
            }
        }
        finally
        {
            // Hooks are detached on every exit, including success, where OnMirrorSceneLoaded may
            // already have removed them.
            _awaitingMirrorConnect = false;
            RemoveMirrorConnectHooks();
        }

        InputManager.DisableMode(InputMode.BlockGame);
        LoadingScreen.Hide(false);
        LanmevelAutoRequeue.ClearLanmevelSession("Mirror client disconnected during connect");

        // A user-cancelled authentication is reported as Canceled so the run stops instead of
        // trying the next lobby.
        bool userCanceledAuth = sawUserAuthCancel ||
                                (auth != null && auth.IsClientCancelingAuthentication);

        await SafeLeaveCurrentEosLobbyAsync();

        if (userCanceledAuth || cancellationToken.IsCancellationRequested)
        {
            FullScreenMessage.Hide();
            return MirrorConnectOutcome.Canceled;
        }

        return MirrorConnectOutcome.Disconnected;
    }

    /// <summary>
    /// Connected ends the run with the session kept; Disconnected lets the run try the next
    /// candidate; Canceled ends the run.
    /// </summary>
    private enum MirrorConnectOutcome
    {
        Connected,
        Disconnected,
        Canceled
    }

    /// <summary>
    /// Connect-window state set by the scene and transport events; only meaningful between
    /// AttachMirrorConnectHooks and RemoveMirrorConnectHooks.
    /// </summary>
    private static bool _awaitingMirrorConnect;
    private static bool _mirrorDisconnectedSignal;
    private static bool _mirrorSceneLoadedSignal;
    private static bool _mirrorHooksAttached;
    /// <summary>
    /// The transport that received the disconnect handler, kept so the handler is removed from that
    /// same object even if the manager's transport changes.
    /// </summary>
    private static Transport? _hookedTransport;

    /// <summary>
    /// Subscribes once per connect window; a second call while attached does nothing.
    /// </summary>
    private static void AttachMirrorConnectHooks()
    {
        if (_mirrorHooksAttached || BNetworkManager.singleton == null)
        {
            return;
        }

        _mirrorHooksAttached = true;
        SceneManager.sceneLoaded += OnMirrorSceneLoaded;

        Transport? activeTransport = BNetworkManager.singleton.transport;
        if (activeTransport != null)
        {
            _hookedTransport = activeTransport;
            activeTransport.OnClientDisconnected += OnMirrorClientDisconnectedDuringConnect;
        }
    }

    /// <summary>
    /// Calling it again is harmless; falls back to the manager's current transport if none was
    /// recorded.
    /// </summary>
    private static void RemoveMirrorConnectHooks()
    {
        if (!_mirrorHooksAttached)
        {
            return;
        }

        _mirrorHooksAttached = false;
        SceneManager.sceneLoaded -= OnMirrorSceneLoaded;

        Transport? transport = _hookedTransport != null ? _hookedTransport : (BNetworkManager.singleton != null ? BNetworkManager.singleton.transport : null);
        _hookedTransport = null;
        if (transport != null)
        {
            transport.OnClientDisconnected -= OnMirrorClientDisconnectedDuringConnect;
        }
    }

    /// <summary>
    /// Any scene load during the connect window is taken as reaching the game; the hooks detach at
    /// once so later loads do not repeat this.
    /// </summary>
    private static void OnMirrorSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        _mirrorSceneLoadedSignal = true;
        RemoveMirrorConnectHooks();
        LanmevelAutoRequeue.MarkEnteredOnlineGameScene();
        if (!FullScreenMessage.SuppressClearOnNonOfflineSceneLoad)
        {
            FullScreenMessage.Hide();
        }
    }

    private static void OnMirrorClientDisconnectedDuringConnect()
    {
        _mirrorDisconnectedSignal = true;
    }

    /// <summary>
    /// Sets or extends the 30-second failure window for a lobby; empty ids are ignored.
    /// </summary>
    private static void RecordFailedLobby(string lobbyId)
    {
        if (!string.IsNullOrEmpty(lobbyId))
        {
            RecentlyFailedLobbies[lobbyId] = Time.realtimeSinceStartupAsDouble + FailedLobbyCacheDurationSeconds;
        }
    }

    /// <summary>
    /// Removes entries whose expiry is at or before now. Keys are gathered first because removing
    /// from a Dictionary while enumerating it throws.
    /// </summary>
    private static void PruneExpiredCache(Dictionary<string, double> cache)
    {
        if (cache.Count == 0)
        {
            return;
        }

        double now = Time.realtimeSinceStartupAsDouble;
        List<string>? staleKeys = null;

        foreach (KeyValuePair<string, double> kvp in cache)
        {
            if (now >= kvp.Value)
            {
                staleKeys ??= [];
                staleKeys.Add(kvp.Key);
            }
        }

        if (staleKeys != null)
        {
            for (int i = 0; i < staleKeys.Count; i++)
            {
                cache.Remove(staleKeys[i]);
            }
        }
    }
}
