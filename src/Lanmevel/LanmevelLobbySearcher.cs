/*
 * Finds public EOS lobbies in up to two queries and hands them to LanmevelLobbyScorer for ranking.
 * SearchAndRankAsync first queries the local region and may stop there when the local-region-only
 * setting is on or the top regional lobby is strong enough. Otherwise it runs a second query for
 * other regions (or all lobbies when no region is known), merges results by lobby id, and ranks.
 * Every query waits in WaitForQueryRateLimitSlotAsync, whose timestamps ExecuteFindLobbiesAsync
 * records, and all queries share the filters from BuildBaseSearchParameters. FinalizeSearchResult
 * re-ranks without the failure cache when that cache emptied the result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Cysharp.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using HarmonyLib;
using PlayEveryWare.EpicOnlineServices;
using Steamworks.Data;
using UnityEngine;

// EOS lobby search and async wait helpers.
namespace Lanmevel
{
    internal static class LanmevelLobbySearcher
    {
        /// <summary>
        /// Upper bound on lobbies returned by one FindLobbies call, so a single pass yields at most
        /// 50 lobbies.
        /// </summary>
        private const uint MaxResultsPerQuery = 50;
        private const float QueryTimeoutSeconds = 8f;
        /// <summary>
        /// Together with MaxQueriesPerWindow, this allows at most 25 query attempts in any rolling
        /// 60-second span.
        /// </summary>
        private const double RateLimitWindowSeconds = 60.0;
        private const int MaxQueriesPerWindow = 25;
        private const double MinDebounceSeconds = 0.5;
        private const float SteamPingReadyTimeoutSeconds = 5f;
        private const int SteamPingPollIntervalMs = 100;
        /// <summary>
        /// These three bounds cap the JOIN_CODE exclusion parameter: at most 32 codes, each 1 to 32
        /// characters, joined into at most 512 characters.
        /// </summary>
        private const int MaxSanctionedCodesInQuery = 32;
        private const int MaxSanctionedJoinCodeLength = 32;
        private const int MaxSanctionedQueryParamLength = 512;

        /// <summary>
        /// Reads a static field of LobbyBrowser by reflection (GetValue is called with null); it is
        /// null when no such field is found, and the snapshot then comes back empty.
        /// </summary>
        private static readonly FieldInfo SanctionedLobbyCodesField =
            AccessTools.Field(typeof(LobbyBrowser), "sanctionedPublicLobbyCodes");

        /// <summary>
        /// Copies the sanctioned codes into a new list, so the search works on a stable set.
        /// Returns an empty list when the field is missing or its value is null or empty.
        /// </summary>
        internal static List<string> GetSanctionedLobbyCodesSnapshot()
        {
            var sanctionedCodes = new List<string>();
            if (SanctionedLobbyCodesField == null)
            {
                return sanctionedCodes;
            }

            var raw = SanctionedLobbyCodesField.GetValue(null) as List<string>;
            if (raw != null && raw.Count > 0)
            {
                sanctionedCodes.AddRange(raw);
            }

            return sanctionedCodes;
        }

        /// <summary>
        /// Codes are later joined with ';' into one parameter, so a separator, whitespace or
        /// control character would split or corrupt the list. For example, "AB;C" is rejected and
        /// "ABC" is accepted.
        /// </summary>
        internal static bool IsValidJoinCodeForQuery(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length > MaxSanctionedJoinCodeLength)
            {
                return false;
            }

            for (int i = 0; i < code.Length; i++)
            {
                var c = code[i];
                if (c == ';' || char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Holds the realtime timestamps of recent query attempts, oldest first. The 27 is only the
        /// starting capacity. _lastQueryTimestamp stays at MinValue until the first query, which
        /// turns the debounce off.
        /// </summary>
        private static readonly Queue<double> RecentQueryTimestamps = new Queue<double>(27);
        private static double _lastQueryTimestamp = double.MinValue;

        /// <summary>
        /// Returns ranked candidates plus the count filtered by config and the count excluded by
        /// the failure cache. The result is empty with zero counts when the EOS product user id is
        /// missing or invalid. Cancellation surfaces as an exception from the awaited waits.
        /// </summary>
        internal static async UniTask<LanmevelSearchResult> SearchAndRankAsync(
            HashSet<string> recentlyFailedLobbyIds,
            HashSet<string> recentlyLeftLobbyIds,
            Action<string>? onStatusChanged,
            System.Threading.CancellationToken cancellationToken,
            bool allowInMemoryFailureCacheRetry = true)
        {
            var localUserId = EOSManager.Instance?.GetProductUserId();
            if (localUserId == null || !localUserId.IsValid())
            {
                Plugin.Log.LogWarning("EOS local product user ID is invalid; cannot search for lobbies.");
                return new LanmevelSearchResult(new List<LanmevelCandidate>(), 0, 0);
            }

            // Only the first query of a search is debounced against the previous search.
            await WaitForQueryRateLimitSlotAsync(cancellationToken, applyDebounce: true);

            var allDiscoveredLobbies = new Dictionary<string, BEosLobby>(StringComparer.Ordinal);
            var sanctionedCodes = GetSanctionedLobbyCodesSnapshot();
            bool hasRegion = GameManager.TryGetRegion(out var region) && !string.IsNullOrEmpty(region);
            // With LocalRegionOnly set but no known region, pass 1 is skipped, so the global pass
            // still runs.
            bool localRegionOnly = Plugin.LocalRegionOnly != null && Plugin.LocalRegionOnly.Value;
            bool steamPingWaitDone = false;
            // Stays null unless pass 1 was ranked. It later selects between merging new lobbies
            // into pass-1 ranks and ranking everything again.
            List<LanmevelCandidate> pass1Ranked = null;
            int p1Filtered = 0;
            int p1FailureExcluded = 0;

            if (hasRegion)
            {
                var pass1Params = BuildBaseSearchParameters(sanctionedCodes);
                pass1Params.Add(BEosLobbyManager.GetLobbySearchParameter("REGION", region, ComparisonOp.Equal));

                var pass1Lobbies = await ExecuteFindLobbiesAsync(pass1Params, cancellationToken);
                MergeLobbies(allDiscoveredLobbies, pass1Lobbies);

                Plugin.LogDebug($"Pass 1 (REGION == {region}) returned {pass1Lobbies.Count} lobbies.");

                // Pass 1 is ranked only when its result could end the search: local-region-only
                // mode, or lobbies that can satisfy the active-match preference.
                if (localRegionOnly || CanPass1StructurallySkipPass2(allDiscoveredLobbies.Values))
                {
                    // Waits for the Steam ping location before ranking, so lobbies with a Steam
                    // host location can be scored with it.
                    if (!steamPingWaitDone && HasAnySteamPingLocation(allDiscoveredLobbies.Values))
                    {
                        steamPingWaitDone = true;
                        await WaitForSteamPingLocationAsync(onStatusChanged, cancellationToken);
                    }

                    pass1Ranked = LanmevelLobbyScorer.RankCandidates(
                        allDiscoveredLobbies.Values, localUserId, sanctionedCodes,
                        recentlyFailedLobbyIds, recentlyLeftLobbyIds, out p1Filtered,
                        out p1FailureExcluded, logResults: true);

                    if (localRegionOnly)
                    {
                        Plugin.LogDebug($"LocalRegionOnly enabled; skipping global pass ({pass1Ranked.Count} eligible regional lobbies).");
                        return FinalizeSearchResult(pass1Ranked, p1Filtered, p1FailureExcluded,
                            allDiscoveredLobbies.Values, localUserId, sanctionedCodes, recentlyLeftLobbyIds,
                            allowInMemoryFailureCacheRetry);
                    }

                    // A strong candidate implies a non-empty list, so FinalizeSearchResult's retry
                    // could not apply and the list is returned as is.
                    if (HasStrongRegionalCandidate(pass1Ranked))
                    {
                        Plugin.LogDebug($"Strong regional candidate found ({pass1Ranked[0].Lobby.Id}, ping={pass1Ranked[0].EstimatedPingMs}ms({pass1Ranked[0].PingSource}), active={pass1Ranked[0].IsActiveMatch}); skipping global pass.");
                        return new LanmevelSearchResult(pass1Ranked, p1Filtered, p1FailureExcluded);
                    }
                }
            }

            onStatusChanged?.Invoke(LanmevelLocalization.Get(LanmevelTextKey.Searching));

            // No debounce here because this query follows pass 1 directly; the window limit still
            // applies.
            await WaitForQueryRateLimitSlotAsync(cancellationToken, applyDebounce: false);

            var pass2Params = BuildBaseSearchParameters(sanctionedCodes);

            if (hasRegion)
            {
                // NotEqual keeps pass 2 from returning the regional lobbies already fetched in
                // pass 1.
                pass2Params.Add(BEosLobbyManager.GetLobbySearchParameter("REGION", region, ComparisonOp.NotEqual));
            }

            var pass2Lobbies = await ExecuteFindLobbiesAsync(pass2Params, cancellationToken);
            // Pass-2 lobbies whose id was already seen keep their pass-1 object and are not
            // returned as new.
            var newLobbies = MergeLobbiesReturnNew(allDiscoveredLobbies, pass2Lobbies);

            Plugin.LogDebug($"Pass 2 ({(hasRegion ? $"REGION != {region}" : "Global")}) returned {pass2Lobbies.Count} lobbies (total unique: {allDiscoveredLobbies.Count}).");

            // This wait happens only if pass 1 did not wait. rerankAll becomes true only when the
            // ping location was missing before the wait and present after it, so every candidate
            // is then scored again with the location available.
            bool rerankAll = false;
            if (!steamPingWaitDone && HasAnySteamPingLocation(allDiscoveredLobbies.Values))
            {
                bool pingReadyBeforeWait = Steamworks.SteamClient.IsValid
                    && Steamworks.SteamNetworkingUtils.LocalPingLocation.HasValue;
                steamPingWaitDone = true;
                await WaitForSteamPingLocationAsync(onStatusChanged, cancellationToken);
                rerankAll = !pingReadyBeforeWait
                    && Steamworks.SteamClient.IsValid
                    && Steamworks.SteamNetworkingUtils.LocalPingLocation.HasValue;
            }

            // Pass-1 candidates keep their earlier scores. Only new lobbies are ranked, the two
            // sets are combined and sorted together, and their filter and failure counts are
            // added.
            if (pass1Ranked != null && !rerankAll)
            {
                // Rank only new lobbies; keep pass-1 set intact.
                var newRanked = LanmevelLobbyScorer.RankCandidates(
                    newLobbies, localUserId, sanctionedCodes,
                    recentlyFailedLobbyIds, recentlyLeftLobbyIds, out var newFiltered,
                    out var newFailure, logResults: false);

                var merged = new List<LanmevelCandidate>(pass1Ranked.Count + newRanked.Count);
                merged.AddRange(pass1Ranked);
                merged.AddRange(newRanked);

                int totalFiltered = p1Filtered + newFiltered;
                int totalFailure = p1FailureExcluded + newFailure;
                LanmevelLobbyScorer.SortAndLogCandidates(merged, totalFiltered);
                return FinalizeSearchResult(merged, totalFiltered, totalFailure,
                    allDiscoveredLobbies.Values, localUserId, sanctionedCodes, recentlyLeftLobbyIds,
                    allowInMemoryFailureCacheRetry);
            }

            // Reached when pass 1 was never ranked or must be redone; ranks all unique lobbies
            // from both passes.
            var ranked = LanmevelLobbyScorer.RankCandidates(
                allDiscoveredLobbies.Values, localUserId, sanctionedCodes,
                recentlyFailedLobbyIds, recentlyLeftLobbyIds, out int filteredByConfigCount,
                out int excludedByFailureCacheCount, logResults: true);

            return FinalizeSearchResult(ranked, filteredByConfigCount, excludedByFailureCacheCount,
                allDiscoveredLobbies.Values, localUserId, sanctionedCodes, recentlyLeftLobbyIds,
                allowInMemoryFailureCacheRetry);
        }

        /// <summary>
        /// If the failure cache is the only reason nothing is left, it ranks again with null in
        /// place of the failed-id set, so those lobbies can be tried. Example: 3 eligible lobbies
        /// all recently failed gives ranked 0 and excluded 3, so the fallback ranks them and the
        /// result is flagged with excluded count 3.
        /// </summary>
        private static LanmevelSearchResult FinalizeSearchResult(
            List<LanmevelCandidate> ranked,
            int filteredOutByConfigCount,
            int excludedByFailureCacheCount,
            IEnumerable<BEosLobby> allDiscoveredLobbies,
            ProductUserId localUserId,
            List<string> sanctionedCodes,
            HashSet<string> recentlyLeftLobbyIds,
            bool allowInMemoryFailureCacheRetry)
        {
            if (allowInMemoryFailureCacheRetry && ranked.Count == 0 && excludedByFailureCacheCount > 0)
            {
                Plugin.LogDebug($"All {excludedByFailureCacheCount} eligible lobby(s) were excluded by the 30s failure cache; re-ranking in memory without failure exclusions.");
                var fallbackRanked = LanmevelLobbyScorer.RankCandidates(
                    allDiscoveredLobbies, localUserId, sanctionedCodes,
                    null, recentlyLeftLobbyIds, out int fallbackFiltered, out _, true);
                return new LanmevelSearchResult(fallbackRanked, fallbackFiltered, excludedByFailureCacheCount, true);
            }

            return new LanmevelSearchResult(ranked, filteredOutByConfigCount, excludedByFailureCacheCount);
        }

        /// <summary>
        /// Tells, before any ranking, whether the pass-1 lobbies could let pass 2 be skipped at all.
        /// </summary>
        private static bool CanPass1StructurallySkipPass2(ICollection<BEosLobby> pass1Lobbies)
        {
            if (pass1Lobbies == null || pass1Lobbies.Count == 0)
            {
                return false;
            }

            // Without the active-match preference, any pass-1 lobby may be enough to skip pass 2.
            if (!Plugin.PreferActiveMatches.Value)
            {
                return true;
            }

            // With the preference on, at least one lobby must report a COURSE_NAME other than
            // DrivingRange. If every pass-1 lobby reads DrivingRange, pass 2 is needed.
            foreach (var lobby in pass1Lobbies)
            {
                bool isDrivingRange = string.Equals(
                    LanmevelLobbyScorer.GetStringAttribute(lobby, "COURSE_NAME", "DrivingRange"),
                    "DrivingRange",
                    StringComparison.Ordinal);
                if (!isDrivingRange)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only a non-empty STEAM_HOST_LOCATION attribute makes waiting for the local Steam ping
        /// location worthwhile.
        /// </summary>
        private static bool HasAnySteamPingLocation(IEnumerable<BEosLobby> lobbies)
        {
            foreach (var lobby in lobbies)
            {
                if (!string.IsNullOrEmpty(LanmevelLobbyScorer.GetStringAttribute(lobby, "STEAM_HOST_LOCATION", null)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Poll Steam SDR ping location readiness up to <see cref="SteamPingReadyTimeoutSeconds"/>.
        /// </summary>
        private static async UniTask WaitForSteamPingLocationAsync(Action<string>? onStatusChanged, System.Threading.CancellationToken cancellationToken)
        {
            // No wait when Steam is not running or the location is already known.
            if (!Steamworks.SteamClient.IsValid || Steamworks.SteamNetworkingUtils.LocalPingLocation.HasValue)
            {
                return;
            }

            try
            {
                // Any exception here is swallowed; the polling below still runs.
                Steamworks.SteamNetworkingUtils.InitRelayNetworkAccess();
            }
            catch (Exception)
            {
                // Best-effort readiness nudge.
            }

            onStatusChanged?.Invoke(LanmevelLocalization.Get(LanmevelTextKey.MeasuringLatency));

            Plugin.LogDebug($"Waiting up to {SteamPingReadyTimeoutSeconds:F1}s for Steam SDR ping location to initialize...");

            double startTime = Time.realtimeSinceStartupAsDouble;
            // Polls every 100 ms until the location appears, the Steam client becomes invalid, or
            // 5 seconds pass, which is about 50 checks. A timeout returns quietly, while
            // cancellation throws.
            while (Steamworks.SteamClient.IsValid && !Steamworks.SteamNetworkingUtils.LocalPingLocation.HasValue)
            {
                cancellationToken.ThrowIfCancellationRequested();

                double elapsed = Time.realtimeSinceStartupAsDouble - startTime;
                if (elapsed >= SteamPingReadyTimeoutSeconds)
                {
                    Plugin.LogDebug($"Steam SDR ping location not ready after {elapsed:F2}s; proceeding with timezone ping fallback.");
                    return;
                }

                await UniTask.Delay(SteamPingPollIntervalMs, ignoreTimeScale: true, delayTiming: PlayerLoopTiming.Update, cancellationToken: cancellationToken);
            }

            double readyAt = Time.realtimeSinceStartupAsDouble - startTime;
            Plugin.LogDebug($"Steam SDR ping location ready after {readyAt:F2}s.");
        }

        /// <summary>
        /// Looks only at the first, already sorted candidate. Example: 3 players, 80 ms ping, 4
        /// open slots, an active unfinished match and a matching mode returns true. The same lobby
        /// with ping -1 returns false.
        /// </summary>
        private static bool HasStrongRegionalCandidate(List<LanmevelCandidate> ranked)
        {
            if (ranked.Count == 0)
            {
                return false;
            }

            var top = ranked[0];
            if (top.IsRecentlyLeft)
            {
                return false;
            }

            if (top.CurrentPlayers < 2)
            {
                return false;
            }

            // A negative estimate fails, as does anything above 120 ms.
            bool pingAcceptable = top.EstimatedPingMs >= 0 && top.EstimatedPingMs <= 120;
            // Needs room for two players, unless the lobby holds at most two players in total.
            bool slotsAcceptable = top.OpenSlots >= 2 || top.MaxPlayers <= 2;

            if (Plugin.PreferActiveMatches.Value && !top.IsActiveMatch)
            {
                return false;
            }

            // Never early-exit onto a finished course.
            if (top.IsActiveMatch && top.CourseLength > 0 && top.CourseProgress >= top.CourseLength)
            {
                return false;
            }

            // A Teams preference requires a Teams lobby and FreeForAll rejects one; any other
            // preference accepts every mode.
            var pref = Plugin.PreferredMode.Value;
            if (pref == PreferredGameMode.Teams && top.GameMode != GameMode.Teams)
            {
                return false;
            }

            if (pref == PreferredGameMode.FreeForAll && top.GameMode == GameMode.Teams)
            {
                return false;
            }

            if (Plugin.DeprioritizeCustomLobbies.Value && top.IsCustomOrDevConsole)
            {
                return false;
            }

            return pingAcceptable && slotsAcceptable;
        }

        /// <summary>
        /// Computes a single wait and does not check again after it. Entries older than 60 s are
        /// dropped first. Example: with 25 entries, the oldest at t=100 and now=130, it waits 30 s.
        /// With debounce, a last query at 129.8 delays the next until 130.3. The timestamp itself
        /// is recorded by ExecuteFindLobbiesAsync.
        /// </summary>
        private static async UniTask WaitForQueryRateLimitSlotAsync(System.Threading.CancellationToken cancellationToken, bool applyDebounce)
        {
            double now = Time.realtimeSinceStartupAsDouble;
            while (RecentQueryTimestamps.Count > 0 && now - RecentQueryTimestamps.Peek() >= RateLimitWindowSeconds)
            {
                RecentQueryTimestamps.Dequeue();
            }

            double earliestAttempt = now;
            if (applyDebounce && _lastQueryTimestamp > double.MinValue)
            {
                double debounceReadyAt = _lastQueryTimestamp + MinDebounceSeconds;
                if (debounceReadyAt > earliestAttempt)
                {
                    earliestAttempt = debounceReadyAt;
                }
            }

            if (RecentQueryTimestamps.Count >= MaxQueriesPerWindow)
            {
                double windowReadyAt = RecentQueryTimestamps.Peek() + RateLimitWindowSeconds;
                if (windowReadyAt > earliestAttempt)
                {
                    earliestAttempt = windowReadyAt;
                }
            }

            if (earliestAttempt > now)
            {
                float waitSeconds = (float)(earliestAttempt - now);
                Plugin.LogDebug($"Waiting {waitSeconds:F2}s for EOS FindLobbies rate-limit window.");
                await UniTask.WaitForSeconds(waitSeconds, ignoreTimeScale: true, delayTiming: PlayerLoopTiming.Update, cancellationToken: cancellationToken);
            }
        }

        private static List<LobbySearchSetParameterOptions> BuildBaseSearchParameters(List<string> sanctionedCodes)
        {
            // Filters shared by both passes; pass 1 adds REGION == and pass 2 adds REGION != to
            // these.
            var parameters = new List<LobbySearchSetParameterOptions>(8);

            parameters.Add(BEosLobbyManager.GetLobbySearchParameter(
                "GAME_VERSION",
                Application.version,
                ComparisonOp.Equal));

            // When crossplay lobbies are visible, any compatible account type matches. Otherwise
            // the lobby must have crossplay off and match this client's own platform.
            if (LobbyBrowser.CanViewCrossplayLobbies())
            {
                parameters.Add(BEosLobbyManager.GetLobbySearchParameter(
                    "PLATFORM",
                    BEosLobbyManager.compatibleAccountTypesFilter,
                    ComparisonOp.AnyOf));
            }
            else
            {
                parameters.Add(BEosLobbyManager.GetLobbySearchParameter(
                    "CROSSPLAY",
                    false,
                    ComparisonOp.Equal));

                // Uses the local external account type when an account id is present, else Steam
                // when the Steam client runs, else the account type as stored. The type is sent as
                // its integer text.
                string platform = (!string.IsNullOrEmpty(BEosAuthManager.LocalUserExternalAccountInfo.AccountId)
                    ? (int)BEosAuthManager.LocalUserExternalAccountInfo.AccountIdType
                    : Steamworks.SteamClient.IsValid
                        ? (int)ExternalAccountType.Steam
                        : (int)BEosAuthManager.LocalUserExternalAccountInfo.AccountIdType).ToString();

                parameters.Add(BEosLobbyManager.GetLobbySearchParameter(
                    "PLATFORM",
                    platform,
                    ComparisonOp.Equal));
            }

            parameters.Add(BEosLobbyManager.GetLobbySearchParameter(
                "LOBBY_NAME",
                string.Empty,
                ComparisonOp.NotEqual));

            parameters.Add(BEosLobbyManager.GetLobbySearchParameter(
                "LOBBY_VISIBILITY",
                (long)LobbyMode.Public,
                ComparisonOp.Equal));

            parameters.Add(BEosLobbyManager.GetLobbySearchParameter(
                "PASSWORD_REQUIRED",
                false,
                ComparisonOp.Equal));

            // A non-empty code list can still produce an empty parameter, for example when every
            // code fails IsValidJoinCodeForQuery; the filter is then left out.
            if (sanctionedCodes != null && sanctionedCodes.Count > 0)
            {
                string joinedSanctioned = BuildBoundedSanctionedCodesParam(sanctionedCodes);
                if (!string.IsNullOrEmpty(joinedSanctioned))
                {
                    parameters.Add(BEosLobbyManager.GetLobbySearchParameter(
                        "JOIN_CODE",
                        joinedSanctioned,
                        ComparisonOp.NotAnyOf));
                }
            }

            return parameters;
        }

        /// <summary>
        /// Invalid codes are skipped without counting. Stops at 32 codes or at the first code that
        /// would push the string past 512 characters. Example: at length 500, a 12-character code
        /// needs 513 and stops the loop, while an 11-character code fits exactly.
        /// </summary>
        private static string BuildBoundedSanctionedCodesParam(List<string> sanctionedCodes)
        {
            var sb = new System.Text.StringBuilder();
            // Newest codes are appended at the end — send those first.
            for (int i = sanctionedCodes.Count - 1, included = 0;
                i >= 0 && included < MaxSanctionedCodesInQuery;
                i--)
            {
                var code = sanctionedCodes[i];
                if (!IsValidJoinCodeForQuery(code))
                {
                    continue;
                }

                if (sb.Length + (sb.Length > 0 ? 1 : 0) + code.Length > MaxSanctionedQueryParamLength)
                {
                    break;
                }

                if (sb.Length > 0)
                {
                    sb.Append(';');
                }

                sb.Append(code);
                included++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty list on an invalid user, a timeout, or a non-success result. The
        /// attempt is recorded before sending, so timed-out and failed queries still count toward
        /// the rate limit.
        /// </summary>
        private static async UniTask<List<BEosLobby>> ExecuteFindLobbiesAsync(
            List<LobbySearchSetParameterOptions> parameters,
            System.Threading.CancellationToken cancellationToken)
        {
            var foundLobbies = new List<BEosLobby>();

            var localUserId = EOSManager.Instance?.GetProductUserId();
            if (localUserId == null || !localUserId.IsValid())
            {
                return foundLobbies;
            }

            double attemptTime = Time.realtimeSinceStartupAsDouble;
            _lastQueryTimestamp = attemptTime;
            RecentQueryTimestamps.Enqueue(attemptTime);

            var searchTcs = new UniTaskCompletionSource<BEosLobbySearchResult>();
            // TrySetResult lets a callback that arrives after the timeout be ignored rather than
            // throw.
            BEosLobbyManager.FindLobbies(MaxResultsPerQuery, parameters, result => searchTcs.TrySetResult(result));

            // hasResult is true only when the search finished before the 8-second delay; a
            // cancelled token ends the wait early.
            var timeoutTask = UniTask.WaitForSeconds(QueryTimeoutSeconds, ignoreTimeScale: true, delayTiming: PlayerLoopTiming.Update, cancellationToken: cancellationToken);
            (bool hasResult, BEosLobbySearchResult searchResult) = await UniTask.WhenAny(searchTcs.Task, timeoutTask);

            cancellationToken.ThrowIfCancellationRequested();

            if (!hasResult)
            {
                Plugin.Log.LogWarning($"EOS lobby search timed out after {QueryTimeoutSeconds:F1}s.");
                return foundLobbies;
            }

            // NotFound yields an empty list without a warning; other failures are logged.
            if (searchResult.result == Result.Success)
            {
                searchResult.GetLobbies(ref foundLobbies);
            }
            else if (searchResult.result != Result.NotFound)
            {
                Plugin.Log.LogWarning($"EOS lobby search returned result {searchResult.result}.");
            }

            return foundLobbies;
        }

        /// <summary>
        /// Skips null or invalid lobbies; a repeated id overwrites the earlier entry.
        /// </summary>
        private static void MergeLobbies(Dictionary<string, BEosLobby> target, List<BEosLobby> incoming)
        {
            for (int i = 0; i < incoming.Count; i++)
            {
                var lobby = incoming[i];
                if (lobby == null || !lobby.IsValid())
                {
                    continue;
                }

                target[lobby.Id] = lobby;
            }
        }

        /// <summary>
        /// Unlike MergeLobbies, the first object seen for an id is kept, and only ids added now are
        /// returned, so no lobby is ranked twice.
        /// </summary>
        private static List<BEosLobby> MergeLobbiesReturnNew(Dictionary<string, BEosLobby> target, List<BEosLobby> incoming)
        {
            var newLobbies = new List<BEosLobby>(incoming.Count);
            for (int i = 0; i < incoming.Count; i++)
            {
                var lobby = incoming[i];
                if (lobby == null || !lobby.IsValid())
                {
                    continue;
                }

                if (!target.ContainsKey(lobby.Id))
                {
                    target[lobby.Id] = lobby;
                    newLobbies.Add(lobby);
                }
            }

            return newLobbies;
        }
    }
}
