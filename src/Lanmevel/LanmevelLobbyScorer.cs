/*
 * Filters and ranks public lobby listings into scored join candidates. RankCandidates reads the
 * plugin settings once, then passes each lobby through IsBaseEligible, the config filters,
 * EstimatePingMs and ComputeScore, and sorts the resulting LanmevelCandidate records with
 * CompareCandidates. The attribute readers fall back to a default when a key is missing or has the
 * wrong type, except the fail-closed boolean reader, which rejects malformed password and console
 * flags. IsFreshJoinedLobbyStillValid repeats the rule and privacy checks on a lobby after it has
 * been joined. LanmevelSearchResult bundles a ranked list with its filter counts.
 */
using Epic.OnlineServices;
using HarmonyLib;
using Mirror;
using Steamworks;
using Steamworks.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Lanmevel;

/// <summary>
/// Immutable snapshot of one eligible lobby and the values derived for it during ranking.
/// RulesLabel is filled only when debug logging is on and is empty otherwise.
/// </summary>
internal sealed class LanmevelCandidate
{
    public BEosLobby Lobby { get; }
    public string Name { get; }
    public int CurrentPlayers { get; }
    public int MaxPlayers { get; }
    /// <summary>
    /// Positive for every candidate RankCandidates builds, because IsBaseEligible requires fewer
    /// players than slots. For example, 3 players in an 8-slot lobby gives 5.
    /// </summary>
    public int OpenSlots => MaxPlayers - CurrentPlayers;
    /// <summary>
    /// A value of -1 means no estimate was possible. PingSource is then "none"; otherwise it is
    /// "SDR" or "TZ".
    /// </summary>
    public int EstimatedPingMs { get; }
    public string PingSource { get; }
    public bool IsActiveMatch { get; }
    /// <summary>
    /// Both course values are -1 when the lobby does not publish them.
    /// </summary>
    public int CourseProgress { get; }
    public int CourseLength { get; }
    public GameMode GameMode { get; }
    public string RulesLabel { get; }
    public bool IsProGolf { get; }
    /// <summary>
    /// Set from the combined custom flag, so it is also true for ProGolf rules, custom rules,
    /// custom items or an enabled console.
    /// </summary>
    public bool IsCustomOrDevConsole { get; }
    public bool IsRecentlyLeft { get; }
    public float Score { get; }

    public LanmevelCandidate(
        BEosLobby lobby,
        string name,
        int currentPlayers,
        int maxPlayers,
        int estimatedPingMs,
        string pingSource,
        bool isActiveMatch,
        int courseProgress,
        int courseLength,
        GameMode gameMode,
        string rulesLabel,
        bool isProGolf,
        bool isCustomOrDevConsole,
        bool isRecentlyLeft,
        float score)
    {
        Lobby = lobby;
        Name = name;
        CurrentPlayers = currentPlayers;
        MaxPlayers = maxPlayers;
        EstimatedPingMs = estimatedPingMs;
        PingSource = pingSource;
        IsActiveMatch = isActiveMatch;
        CourseProgress = courseProgress;
        CourseLength = courseLength;
        GameMode = gameMode;
        RulesLabel = rulesLabel;
        IsProGolf = isProGolf;
        IsCustomOrDevConsole = isCustomOrDevConsole;
        IsRecentlyLeft = isRecentlyLeft;
        Score = score;
    }
}

internal static class LanmevelLobbyScorer
{
    /// <summary>
    /// Course name that marks a lobby as not in a match. It is also the fallback when COURSE_NAME
    /// is missing, so a lobby without that attribute counts as inactive.
    /// </summary>
    private const string DrivingRangeKey = "DrivingRange";
    private const string PresetProGolfName = "ProGolf";
    private const string PresetCustomName = "Custom";
    private const string ItemsCustomName = "Custom";
    /// <summary>
    /// Unknown ping costs the same as a measured ping of about 165 ms: 156 + 15 × 2.2 = 189 is
    /// close to 190.
    /// </summary>
    private const float UnknownPingPenalty = 190f;
    /// <summary>
    /// Location strings longer than this are never parsed, and the estimate falls back to time
    /// zones.
    /// </summary>
    private const int MaxSteamPingLocationLength = 512;

    /// <summary>
    /// Returns eligible lobbies sorted best-first; the list may be empty. The first out count
    /// covers rejections by settings, the second covers lobbies skipped only because they are in
    /// the failure cache. Other base rejections are counted in neither.
    /// </summary>
    internal static List<LanmevelCandidate> RankCandidates(
        IEnumerable<BEosLobby> lobbies,
        ProductUserId localUserId,
        List<string> sanctionedCodes,
        HashSet<string> recentlyFailedLobbyIds,
        HashSet<string> recentlyLeftLobbyIds,
        out int filteredOutByConfigCount,
        out int excludedByFailureCacheCount,
        bool logResults = true)
    {
        filteredOutByConfigCount = 0;
        excludedByFailureCacheCount = 0;
        // A null set skips the join-code check entirely. Codes are matched exactly and
        // case-sensitively.
        HashSet<string> sanctionedSet = sanctionedCodes != null && sanctionedCodes.Count > 0
            ? new HashSet<string>(sanctionedCodes, StringComparer.Ordinal)
            : null;

        // The local zone and its continent are computed once per call and reused for every lobby's
        // time-zone ping fallback.
        bool hasLocalTimeZone = GameManager.TryGetLocalIANATimeZone(out string localTimeZone);
        string localContinent = hasLocalTimeZone ? GetContinent(localTimeZone) : string.Empty;

        bool preferActiveMatches = Plugin.PreferActiveMatches.Value;
        PreferredGameMode preferredMode = Plugin.PreferredMode.Value;
        bool deprioritizeCustom = Plugin.DeprioritizeCustomLobbies.Value;
        bool classicOnly = Plugin.ClassicOnly.Value;
        bool allowProGolf = Plugin.AllowProGolf.Value;
        bool excludeDevConsole = Plugin.ExcludeDevConsole.Value;
        // The clamps bound the settings. A maxPingMs of 0 or a maxCourseLength of 0 disables that
        // filter, and minPlayers is at least 1.
        int maxPingMs = Mathf.Clamp(Plugin.MaxPingMs.Value, 0, 500);
        int minPlayers = Mathf.Clamp(Plugin.MinPlayers.Value, 1, 16);
        bool skipFinalHole = Plugin.SkipFinalHole.Value;
        int maxCourseLength = Mathf.Clamp(Plugin.MaxCourseLength.Value, 0, 100);
        bool debugLogging = Plugin.DebugLogging != null && Plugin.DebugLogging.Value;

        List<LanmevelCandidate> candidates = new List<LanmevelCandidate>();

        foreach (BEosLobby lobby in lobbies)
        {
            if (!IsBaseEligible(lobby, localUserId, sanctionedSet, recentlyFailedLobbyIds,
                    out int currentPlayers, out int maxPlayers, out bool excludedByFailureCache))
            {
                // Only lobbies that passed every other base check reach the failure-cache test, so
                // this counter excludes lobbies rejected for other reasons.
                if (excludedByFailureCache)
                    excludedByFailureCacheCount++;
                continue;
            }

            // IsBaseEligible already requires at least one player, so a minPlayers of 1 never
            // rejects anything here.
            if (currentPlayers < minPlayers)
            {
                filteredOutByConfigCount++;
                continue;
            }

            string name = GetStringAttribute(lobby, "LOBBY_NAME", "-");
            string courseName = GetStringAttribute(lobby, "COURSE_NAME", DrivingRangeKey);
            int courseProgress = GetIntAttribute(lobby, "COURSE_PROGRESS", -1);
            int courseLength = GetIntAttribute(lobby, "COURSE_LENGTH", -1);
            bool isActiveMatch = !string.Equals(courseName, DrivingRangeKey, StringComparison.Ordinal);

            // Drops matches on or past their last hole. For example, progress 9 of length 9 is
            // skipped, but an unknown length of -1 never is.
            if (skipFinalHole && isActiveMatch && courseLength > 0 && courseProgress >= courseLength)
            {
                filteredOutByConfigCount++;
                continue;
            }

            // A lobby with an unknown course length of -1 always passes this cap.
            if (maxCourseLength > 0 && courseLength > maxCourseLength)
            {
                filteredOutByConfigCount++;
                continue;
            }

            GameMode gameMode = ParseGameMode(lobby);
            bool isTeams = gameMode == GameMode.Teams;

            string presetRulesName = GetStringAttribute(lobby, "GAME_RULES", null);
            string itemsName = GetStringAttribute(lobby, "GAME_ITEMS", null);
            bool isProGolf = string.Equals(presetRulesName, PresetProGolfName, StringComparison.Ordinal);
            bool isCustomRules = string.Equals(presetRulesName, PresetCustomName, StringComparison.Ordinal);
            bool isCustomItems = string.Equals(itemsName, ItemsCustomName, StringComparison.Ordinal);
            bool isDevConsole = GetBoolAttributeFailClosed(lobby, "GAME_DEVCONSOLE", false);
            // ProGolf counts as custom here, so ClassicOnly also removes ProGolf lobbies even when
            // AllowProGolf is on.
            bool isCustomLobby = isProGolf || isCustomRules || isCustomItems || isDevConsole;

            if (classicOnly && isCustomLobby)
            {
                filteredOutByConfigCount++;
                continue;
            }

            if (!allowProGolf && isProGolf)
            {
                filteredOutByConfigCount++;
                continue;
            }

            if (excludeDevConsole && isDevConsole)
            {
                filteredOutByConfigCount++;
                continue;
            }

            int pingMs = EstimatePingMs(lobby, hasLocalTimeZone, localTimeZone, localContinent, out string pingSource);
            if (maxPingMs > 0)
            {
                // With a cap set, an unknown ping of -1 is also rejected. A same-continent
                // time-zone estimate of 150 fails a cap of 120.
                if (pingMs < 0 || pingMs > maxPingMs)
                {
                    filteredOutByConfigCount++;
                    continue;
                }
            }

            // A recently left lobby is not filtered out; ComputeScore only pushes it down.
            bool isRecentlyLeft = recentlyLeftLobbyIds != null && recentlyLeftLobbyIds.Contains(lobby.Id);

            string rulesLabel = string.Empty;
            // The label is needed only by the debug log, so it is built only in that case.
            if (debugLogging)
            {
                rulesLabel = isProGolf ? PresetProGolfName :
                    (isCustomRules && isCustomItems ? "Custom(R+I)" :
                    (isCustomRules ? "Custom(R)" :
                    (isCustomItems ? "Custom(I)" : "Classic")));
                if (isDevConsole) rulesLabel += "+Dev";
            }

            float score = ComputeScore(
                pingMs,
                currentPlayers,
                maxPlayers,
                isActiveMatch,
                courseProgress,
                courseLength,
                isTeams,
                isProGolf,
                isCustomRules,
                isCustomItems,
                isDevConsole,
                isRecentlyLeft,
                preferActiveMatches,
                preferredMode,
                deprioritizeCustom);

            candidates.Add(new LanmevelCandidate(
                lobby,
                name,
                currentPlayers,
                maxPlayers,
                pingMs,
                pingSource,
                isActiveMatch,
                courseProgress,
                courseLength,
                gameMode,
                rulesLabel,
                isProGolf,
                isCustomLobby,
                isRecentlyLeft,
                score));
        }

        candidates.Sort(CompareCandidates);

        if (logResults)
        {
            LogRankedCandidates(candidates, filteredOutByConfigCount);
        }

        return candidates;
    }

    /// <summary>
    /// Re-sorts and logs a list that was built elsewhere, for example by a call with logResults set
    /// to false. A null list is ignored.
    /// </summary>
    internal static void SortAndLogCandidates(List<LanmevelCandidate> candidates, int filteredOutByConfigCount)
    {
        if (candidates == null) return;
        candidates.Sort(CompareCandidates);
        LogRankedCandidates(candidates, filteredOutByConfigCount);
    }

    /// <summary>
    /// Prints at most the top eight candidates, and only when debug logging is on.
    /// </summary>
    private static void LogRankedCandidates(List<LanmevelCandidate> candidates, int filteredOutByConfigCount)
    {
        if (Plugin.DebugLogging == null || !Plugin.DebugLogging.Value)
        {
            return;
        }

        string filteredNote = filteredOutByConfigCount > 0
            ? $" ({filteredOutByConfigCount} filtered out by config)"
            : string.Empty;

        Plugin.LogDebug($"Ranked {candidates.Count} eligible public lobbies{filteredNote}:");

        int limit = Math.Min(candidates.Count, 8);
        for (int i = 0; i < limit; i++)
        {
            LanmevelCandidate candidate = candidates[i];
            // Any mode other than Teams is printed as FFA.
            string modeName = candidate.GameMode == GameMode.Teams ? "Teams" : "FFA";
            Plugin.LogDebug(
                $"  #{i + 1} score={candidate.Score:F1} " +
                $"ping={candidate.EstimatedPingMs}ms({candidate.PingSource}) " +
                $"players={candidate.CurrentPlayers}/{candidate.MaxPlayers} " +
                $"active={candidate.IsActiveMatch} ({candidate.CourseProgress}/{candidate.CourseLength}) " +
                $"mode={candidate.RulesLabel}/{modeName} recentLeft={candidate.IsRecentlyLeft} " +
                $"name=\"{candidate.Name}\" id={candidate.Lobby.Id}");
        }
    }

    /// <summary>
    /// Re-checks password, visibility, rules and console flags on a lobby after it has been joined.
    /// Ping and player counts are not checked again. On success, rejectReason is null. Unlike the
    /// ranking path, each setting is null-checked before it is read.
    /// </summary>
    internal static bool IsFreshJoinedLobbyStillValid(BEosLobby lobby, out string rejectReason)
    {
        if (lobby == null || !lobby.IsValid())
        {
            rejectReason = "joined lobby is invalid";
            return false;
        }

        if (GetBoolAttributeFailClosed(lobby, "PASSWORD_REQUIRED", false))
        {
            rejectReason = "lobby now requires a password";
            return false;
        }

        // Here a missing visibility counts as public, whereas IsBaseEligible rejects a lobby
        // without it.
        int visibility = GetIntAttribute(lobby, "LOBBY_VISIBILITY", (int)LobbyMode.Public);
        if (visibility != (int)LobbyMode.Public)
        {
            rejectReason = $"lobby visibility changed to {(LobbyMode)visibility}";
            return false;
        }

        string presetRulesName = GetStringAttribute(lobby, "GAME_RULES", null);
        string itemsName = GetStringAttribute(lobby, "GAME_ITEMS", null);
        bool isProGolf = string.Equals(presetRulesName, PresetProGolfName, StringComparison.Ordinal);
        bool isCustomRules = string.Equals(presetRulesName, PresetCustomName, StringComparison.Ordinal);
        bool isCustomItems = string.Equals(itemsName, ItemsCustomName, StringComparison.Ordinal);
        bool isDevConsole = GetBoolAttributeFailClosed(lobby, "GAME_DEVCONSOLE", false);
        bool isCustomLobby = isProGolf || isCustomRules || isCustomItems || isDevConsole;

        if (Plugin.ClassicOnly != null && Plugin.ClassicOnly.Value && isCustomLobby)
        {
            rejectReason = "lobby rules/console changed and no longer match ClassicOnly";
            return false;
        }

        if (Plugin.AllowProGolf != null && !Plugin.AllowProGolf.Value && isProGolf)
        {
            rejectReason = "lobby rules changed to ProGolf while AllowProGolf is disabled";
            return false;
        }

        if (Plugin.ExcludeDevConsole != null && Plugin.ExcludeDevConsole.Value && isDevConsole)
        {
            rejectReason = "lobby now has Console Commands enabled";
            return false;
        }

        rejectReason = null;
        return true;
    }

    /// <summary>
    /// Runs the checks that do not depend on ranking settings, in order, and stops at the first
    /// failure. The out values keep their initial defaults when an early check fails.
    /// </summary>
    private static bool IsBaseEligible(
        BEosLobby lobby,
        ProductUserId localUserId,
        HashSet<string> sanctionedSet,
        HashSet<string> recentlyFailedLobbyIds,
        out int currentPlayers,
        out int maxPlayers,
        out bool excludedByFailureCache)
    {
        currentPlayers = -1;
        maxPlayers = 0;
        excludedByFailureCache = false;

        if (lobby == null || !lobby.IsValid())
            return false;

        // When localUserId is null, no lobby is treated as the player's own.
        bool isMyLobby = localUserId != null && lobby.OwnerId == localUserId;
        if (isMyLobby)
            return false;

        // The fail-closed read means a missing flag passes, but a flag that is not a boolean
        // rejects the lobby.
        if (GetBoolAttributeFailClosed(lobby, "PASSWORD_REQUIRED", false))
            return false;

        // Show only public lobbies (do not treat missing visibility as public).
        int lobbyVisibility = GetIntAttribute(lobby, "LOBBY_VISIBILITY", -1);
        if (lobbyVisibility != (int)LobbyMode.Public)
            return false;

        if (sanctionedSet != null)
        {
            string joinCode = GetStringAttribute(lobby, "JOIN_CODE", null);
            if (!string.IsNullOrEmpty(joinCode) && sanctionedSet.Contains(joinCode))
                return false;
        }

        // Caps the member limit at int.MaxValue before the cast so it cannot wrap.
        maxPlayers = (int)(lobby.MaxMembers > int.MaxValue ? int.MaxValue : lobby.MaxMembers);
        currentPlayers = GetIntAttribute(lobby, "PLAYER_COUNT", -1);

        // Rejects full lobbies such as 8/8, single-slot lobbies, and lobbies whose PLAYER_COUNT is
        // missing, which reads as -1.
        if (maxPlayers <= 1 || currentPlayers <= 0 || currentPlayers >= maxPlayers)
            return false;

        // Checked last so that the failure-cache counter reflects only lobbies that would
        // otherwise be eligible.
        if (recentlyFailedLobbyIds != null && recentlyFailedLobbyIds.Contains(lobby.Id))
        {
            excludedByFailureCache = true;
            return false;
        }

        return true;
    }

    /// <summary>
    /// "Teams" or "Teams_…" maps to Teams, and "FreeForAll" or "FreeForAll_…" maps to FreeForAll.
    /// Any other value is cut at its first underscore and parsed as an enum name, falling back to
    /// FreeForAll. For example, "Teamsters" fails the prefix test and is then tried whole by
    /// Enum.TryParse.
    /// </summary>
    private static GameMode ParseGameMode(BEosLobby lobby)
    {
        string gameModeName = GetStringAttribute(lobby, "GAME_MODE", null);
        if (string.IsNullOrEmpty(gameModeName))
            return GameMode.FreeForAll;

        if (gameModeName.StartsWith("Teams", StringComparison.Ordinal) &&
            (gameModeName.Length == 5 || gameModeName[5] == '_'))
        {
            return GameMode.Teams;
        }

        if (gameModeName.StartsWith(nameof(GameMode.FreeForAll), StringComparison.Ordinal) &&
            (gameModeName.Length == 10 || gameModeName[10] == '_'))
        {
            return GameMode.FreeForAll;
        }

        // A leading underscore gives index 0, so the whole string is parsed.
        int suffixIndex = gameModeName.IndexOf('_');
        string baseName = suffixIndex > 0 ? gameModeName.Substring(0, suffixIndex) : gameModeName;

        return Enum.TryParse(baseName, out GameMode parsedMode)
            ? parsedMode
            : GameMode.FreeForAll;
    }

    /// <summary>
    /// Starts at 1000 and applies independent bonuses and penalties. Example: ping 80, active match
    /// at hole 3 of 9, 5 of 8 players, preferences met and classic rules. That gives 1000 - (30 +
    /// 20 × 1.4) = 942, then +110 +20 = 1072, then +63 for players = 1135, then +6 for open slots =
    /// 1141.
    /// </summary>
    private static float ComputeScore(
        int pingMs,
        int currentPlayers,
        int maxPlayers,
        bool isActiveMatch,
        int courseProgress,
        int courseLength,
        bool isTeams,
        bool isProGolf,
        bool isCustomRules,
        bool isCustomItems,
        bool isDevConsole,
        bool isRecentlyLeft,
        bool preferActiveMatches,
        PreferredGameMode preferredMode,
        bool deprioritizeCustom)
    {
        float score = 1000f;

        // Rank closest lobbies first; the penalty per millisecond grows as ping grows.
        if (pingMs < 0)
        {
            score -= UnknownPingPenalty;
        }
        else if (pingMs <= 60)
        {
            // The bands join without jumps: 60 ms costs 30 and 150 ms costs 30 + 90 × 1.4 = 156,
            // matching the starting values of the next bands.
            score -= pingMs * 0.5f;
        }
        else if (pingMs <= 150)
        {
            score -= 30f + ((pingMs - 60) * 1.4f);
        }
        else
        {
            score -= 156f + ((pingMs - 150) * 2.2f);
        }

        if (preferActiveMatches && isActiveMatch)
        {
            score += 110f;
            // Unknown or zero progress gets no adjustment. Progress beyond 60% but not finished
            // also gets none; only a finished course loses 45.
            if (courseProgress > 0 && courseLength > 0)
            {
                float progressRatio = (float)courseProgress / courseLength;
                if (progressRatio <= 0.6f)
                    score += 20f;
                else if (courseProgress >= courseLength)
                    score -= 45f;
            }
        }

        // Each player up to 8 adds more than players 9-16; a lone player is penalized.
        // Two or more open slots earn a small bonus; a single open slot in a lobby
        // larger than two gets a small penalty.
        int openSlots = maxPlayers - currentPlayers;
        if (currentPlayers >= 2)
        {
            // For 12 players the bands are 6 and 4, giving 45 + 36 + 12 = 93. At 16 players this
            // reaches 105, and larger lobbies add a flat 15.
            int band2To8 = Math.Min(currentPlayers, 8) - 2;
            int band9To16 = Math.Max(0, Math.Min(currentPlayers, 16) - 8);
            score += 45f + (band2To8 * 6f) + (band9To16 * 3f);

            if (currentPlayers > 16)
                score += 15f;
        }
        else
        {
            // Only a lone player reaches this branch from RankCandidates, since zero players are
            // rejected earlier.
            score -= 60f;
        }

        if (openSlots >= 2)
            score += 6f;
        else if (openSlots == 1 && maxPlayers > 2)
            score -= 8f;

        // Any other preference value leaves the score unchanged.
        if (preferredMode == PreferredGameMode.FreeForAll && isTeams)
            score -= 25f;
        else if (preferredMode == PreferredGameMode.Teams && !isTeams)
            score -= 25f;

        if (deprioritizeCustom)
        {
            // ProGolf is tested first, so ProGolf with custom items loses 50, not 65. The console
            // penalty of 60 stacks on top of any rules penalty.
            if (isProGolf)
                score -= 50f;
            else if (isCustomRules && isCustomItems)
                score -= 65f;
            else if (isCustomRules || isCustomItems)
                score -= 50f;

            if (isDevConsole)
                score -= 60f;
        }

        // The lobby stays a candidate but drops sharply; the earlier example of 1141 becomes 641.
        if (isRecentlyLeft)
            score -= 500f;

        return score;
    }

    /// <summary>
    /// Orders by higher score, then lower ping with unknown ping last, then more players, then
    /// lobby id compared ordinally. Sorting is therefore deterministic when scores tie.
    /// </summary>
    private static int CompareCandidates(LanmevelCandidate a, LanmevelCandidate b)
    {
        int byScore = b.Score.CompareTo(a.Score);
        if (byScore != 0)
            return byScore;

        int aPing = a.EstimatedPingMs >= 0 ? a.EstimatedPingMs : int.MaxValue;
        int bPing = b.EstimatedPingMs >= 0 ? b.EstimatedPingMs : int.MaxValue;
        int byPing = aPing.CompareTo(bPing);
        if (byPing != 0)
            return byPing;

        int bySize = b.CurrentPlayers.CompareTo(a.CurrentPlayers);
        if (bySize != 0)
            return bySize;

        return string.CompareOrdinal(a.Lobby.Id, b.Lobby.Id);
    }

    /// <summary>
    /// Prefers a Steam relay estimate from the host's published location. It is attempted only when
    /// the string is short enough and the Steam client is valid. Parse or estimate exceptions are
    /// logged and fall through to rough time-zone buckets: 50 for the same zone, 150 for the same
    /// continent and 300 otherwise. The result is -1 when neither source is available.
    /// </summary>
    private static int EstimatePingMs(
        BEosLobby lobby,
        bool hasLocalTimeZone,
        string localTimeZone,
        string localContinent,
        out string pingSource)
    {
        string steamLoc = GetStringAttribute(lobby, "STEAM_HOST_LOCATION", null);
        if (!string.IsNullOrEmpty(steamLoc) &&
            steamLoc.Length <= MaxSteamPingLocationLength &&
            SteamClient.IsValid)
        {
            try
            {
                NetPingLocation? parsed = NetPingLocation.TryParseFromString(steamLoc);
                if (parsed != null)
                {
                    int directMs = SteamNetworkingUtils.EstimatePingTo(parsed.Value);
                    // A negative relay estimate is treated as no estimate and falls through to the
                    // time-zone check.
                    if (directMs >= 0)
                    {
                        pingSource = "SDR";
                        return directMs;
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.LogDebug($"Steam SDR ping estimate failed for lobby {lobby.Id}: {ex.Message}");
            }
        }

        if (hasLocalTimeZone)
        {
            string hostTimeZone = GetStringAttribute(lobby, "TIME_ZONE", null);
            if (!string.IsNullOrEmpty(hostTimeZone))
            {
                // The source is set before the comparisons so every return in this branch reports
                // "TZ".
                pingSource = "TZ";
                if (string.Equals(localTimeZone, hostTimeZone, StringComparison.Ordinal))
                    return 50;

                if (string.Equals(localContinent, GetContinent(hostTimeZone), StringComparison.Ordinal))
                    return 150;

                return 300;
            }
        }

        pingSource = "none";
        return -1;
    }

    /// <summary>
    /// "America/Chicago" gives "America", and a name with no slash is returned whole. Any name
    /// containing "UTC" maps to "Europe". "Etc/" zones are kept whole, so two Etc zones share a
    /// continent only when they are identical.
    /// </summary>
    private static string GetContinent(string timeZone)
    {
        if (string.IsNullOrEmpty(timeZone))
            return string.Empty;

        if (timeZone.Contains("UTC"))
            return "Europe";

        if (timeZone.StartsWith("Etc/", StringComparison.Ordinal))
            return timeZone;

        int slashIndex = timeZone.IndexOf('/');
        return slashIndex > 0 ? timeZone.Substring(0, slashIndex) : timeZone;
    }

    /// <summary>
    /// Returns the fallback when the lobby is null, the key is absent, the entry is null or not a
    /// string, or the string value is null.
    /// </summary>
    internal static string GetStringAttribute(BEosLobby lobby, string key, string fallback = null)
    {
        if (lobby != null &&
            lobby.Attributes.TryGetValue(key, out var attr) &&
            attr != null &&
            attr.Type == AttributeType.String &&
            attr.StringValue != null)
        {
            return attr.StringValue;
        }

        return fallback;
    }

    /// <summary>
    /// Accepts only Int64 entries. Values outside the int range saturate, so 3,000,000,000 reads as
    /// int.MaxValue.
    /// </summary>
    internal static int GetIntAttribute(BEosLobby lobby, string key, int fallback)
    {
        if (lobby != null &&
            lobby.Attributes.TryGetValue(key, out var attr) &&
            attr != null &&
            attr.Type == AttributeType.Int64)
        {
            // Clamp to the int range instead of an unchecked cast.
            long value = attr.LongValue;
            if (value > int.MaxValue)
                return int.MaxValue;
            if (value < int.MinValue)
                return int.MinValue;
            return (int)value;
        }

        return fallback;
    }

    /// <summary>
    /// Lenient counterpart of GetBoolAttributeFailClosed: a missing or wrongly typed entry yields
    /// the fallback instead of true.
    /// </summary>
    internal static bool GetBoolAttribute(BEosLobby lobby, string key, bool fallback)
    {
        if (lobby != null &&
            lobby.Attributes.TryGetValue(key, out var attr) &&
            attr != null &&
            attr.Type == AttributeType.Boolean)
        {
            return attr.BoolValue;
        }

        return fallback;
    }

    /// <summary>
    /// Returns true (reject) if the attribute is present but malformed, or is true.
    /// Returns false only when the attribute is present and false.
    /// Returns missingFallback when the attribute is absent.
    /// </summary>
    internal static bool GetBoolAttributeFailClosed(BEosLobby lobby, string key, bool missingFallback)
    {
        if (lobby != null && lobby.Attributes.TryGetValue(key, out var attr))
        {
            if (attr == null || attr.Type != AttributeType.Boolean)
                return true;
            return attr.BoolValue;
        }

        return missingFallback;
    }
}

/// <summary>
/// Carries the outcome of a lobby search. UsedFailureCacheFallback is only stored here; nothing in
/// this type acts on it.
/// </summary>
internal readonly struct LanmevelSearchResult
{
    public List<LanmevelCandidate> Candidates { get; }
    public int FilteredOutByConfigCount { get; }
    public int ExcludedByFailureCacheCount { get; }
    public bool UsedFailureCacheFallback { get; }

    public LanmevelSearchResult(
        List<LanmevelCandidate> candidates,
        int filteredOutByConfigCount,
        int excludedByFailureCacheCount = 0,
        bool usedFailureCacheFallback = false)
    {
        // A null list becomes an empty one, so Candidates is never null for a constructed value.
        Candidates = candidates ?? new List<LanmevelCandidate>();
        FilteredOutByConfigCount = filteredOutByConfigCount;
        ExcludedByFailureCacheCount = excludedByFailureCacheCount;
        UsedFailureCacheFallback = usedFailureCacheFallback;
    }
}
