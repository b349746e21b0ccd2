/*
 * Checks the whole quick match flow: which lobby wins the ranking, which settings filter lobbies
 * out, falling back to the next candidate after a failed join, and holding failed lobbies back on
 * later searches. It also covers canceling, the offline prompt, skipping the global pass, ranking
 * by Steam relay ping and waiting out the query rate limit. Each test builds fake lobbies with
 * Lobby, boots with settings text, runs a search and reads the connected lobby, the full-screen
 * message, the last ranking or the log.
 */
using Epic.OnlineServices.Lobby;
using UnityEngine;
using Xunit;
using static Lanmevel.Tests.TestHost;

namespace Lanmevel.Tests;

/// <summary>
/// Searching, ranking, joining and canceling a quick match.
/// </summary>
public class QuickMatchTests
{
    [Fact]
    public void ClickJoinsTheBestRankedLobbyAndConnectsToItsOwner()
    {
        // "near" wins over a fuller lobby in another region and time zone and over a lobby on the
        // driving range.
        var far = Lobby("far", players: 9, region: "na", timeZone: "America/New_York");
        var near = Lobby("near", players: 6);
        var range = Lobby("range", players: 3, timeZone: "Europe/Berlin", course: "DrivingRange");
        var host = Boot(lobbies: new[] { far, range, near });

        QuickMatch(host);

        Assert.Equal("near", ConnectedLobby());
        Assert.Equal("host-near", BNetworkManager.singleton.networkAddress);
        Assert.Equal("DrivingRange", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        Assert.False(FullScreenMessage.IsDisplayingAnyMessage);
    }

    /// <summary>
    /// Each case sets one attribute that the given setting rejects. The message then counts exactly
    /// one filtered lobby.
    /// </summary>
    [Theory]
    [InlineData("[Filters]\nMinPlayers = 5\n", "PLAYER_COUNT", 4L)]
    [InlineData("[Filters]\nClassicOnly = true\n", "GAME_ITEMS", "Custom")]
    [InlineData("[Filters]\nAllowProGolf = false\n", "GAME_RULES", "ProGolf")]
    [InlineData("[Filters]\nExcludeDevConsole = true\n", "GAME_DEVCONSOLE", true)]
    [InlineData("[Filters]\nMaxPingMs = 100\n", "TIME_ZONE", "Europe/Rome")]
    [InlineData("[Filters]\nSkipFinalHole = true\n", "COURSE_PROGRESS", 9L)]
    [InlineData("[Filters]\nMaxCourseLength = 6\n", "COURSE_LENGTH", 9L)]
    public void SettingFiltersOutLobbyAndTheEmptyMessageCountsIt(string config, string attribute, object value)
    {
        var lobby = Lobby("only");
        lobby.Attributes[attribute] = value;
        var host = Boot(config, new[] { lobby });

        QuickMatch(host);

        Assert.Equal("No public lobbies matched your Lanmevel filters (1 filtered out).", FullScreenMessage.CurrentText);
        Assert.Null(ConnectedLobby());
    }

    /// <summary>
    /// Each entry makes "worse" lose on one attribute, with the settings that make that attribute
    /// count.
    /// </summary>
    public static TheoryData<string, Action<ServiceLobby>> RankingCases => new()
    {
        // Same time zone (50 ms) before the same continent (150 ms).
        { "", l => l.Attributes["TIME_ZONE"] = "Europe/Berlin" },
        // A known ping before an unknown one.
        { "", l => l.Attributes.Remove("TIME_ZONE") },
        { "", l => l.Attributes["PLAYER_COUNT"] = 2L },
        // A course in play before the driving range, and early holes before the final one.
        { "", l => l.Attributes["COURSE_NAME"] = "DrivingRange" },
        { "[Filters]\nSkipFinalHole = false\n", l => l.Attributes["COURSE_PROGRESS"] = 9L },
        { "[Matchmaking]\nPreferredMode = FreeForAll\n", l => l.Attributes["GAME_MODE"] = "Teams_4v4" },
        { "[Matchmaking]\nPreferredMode = Teams\n", l => l.Attributes["GAME_MODE"] = "FreeForAll" },
        { "", l => l.Attributes["GAME_RULES"] = "Custom" },
    };

    [Theory]
    [MemberData(nameof(RankingCases))]
    public void RankingPutsTheBetterLobbyFirst(string config, Action<ServiceLobby> worsen)
    {
        var better = Lobby("better");
        var worse = Lobby("worse");
        // For the Teams preference "worse" is set to FreeForAll, so "better" must carry the Teams
        // mode to be preferred.
        if (config.Contains("Teams\n"))
        {
            better.Attributes["GAME_MODE"] = "Teams";
        }

        worsen(worse);
        // "worse" is listed first, so only the ranking can put "better" ahead.
        var host = Boot(config, new[] { worse, better }, region: null);

        QuickMatch(host);

        Assert.Equal(new[] { "better", "worse" }, LastRanking());
    }

    /// <summary>
    /// The three ways a join fails: four extra members fill the lobby, the host cannot be reached,
    /// or the host is sanctioned.
    /// </summary>
    public static TheoryData<Action<ServiceLobby>> FailingJoins => new()
    {
        // The lobby filled up after it advertised its player count.
        l => { for (int i = 0; i < 4; i++) l.Members.Add("other-" + i); },
        l => l.HostReachable = false,
        l => l.HostSanctioned = true,
    };

    [Theory]
    [MemberData(nameof(FailingJoins))]
    public void FailedJoinFallsBackToTheNextCandidate(Action<ServiceLobby> fail)
    {
        var best = Lobby("best", players: 4);
        var next = Lobby("next", players: 2);
        fail(best);
        var host = Boot(lobbies: new[] { best, next });

        QuickMatch(host);

        Assert.Equal("next", ConnectedLobby());
        // A failed join must not leave the local player among the lobby's members.
        Assert.DoesNotContain("local-player", best.Members);
    }

    [Theory]
    // Pass 1 holds the failed lobby, or pass 2 brings it in beside a weak regional one.
    [InlineData("eu")]
    [InlineData("na")]
    public void FailedLobbyIsHeldBackOnTheNextSearch(string bestRegion)
    {
        var best = Lobby("best", players: 6, region: bestRegion);
        best.HostReachable = false;
        var next = Lobby("next", players: 1);
        // With one fallback attempt the first search gives up after "best" fails and shows the
        // error.
        var host = Boot("[Matchmaking]\nMaxFallbackAttempts = 1\n", new[] { best, next });

        QuickMatch(host);
        Assert.Equal("Could not join an available lobby.", FullScreenMessage.CurrentText);

        // "best" is reachable again, yet the retry still joins "next", which shows the failed
        // lobby is held back.
        best.HostReachable = true;
        host.RunStep("press:Retry");
        Complete();

        Assert.Equal("next", ConnectedLobby());
    }

    [Fact]
    public void WhenOnlyFailedLobbiesRemainTheyAreRetriedInMemory()
    {
        var only = Lobby("only");
        only.HostReachable = false;
        var host = Boot(lobbies: new[] { only });

        QuickMatch(host);
        only.HostReachable = true;
        host.RunStep("press:Retry");
        Complete();

        // With every candidate inside the failure cache, the search re-ranks them in memory
        // instead of finding nothing.
        Assert.True(Logged("excluded by the 30s failure cache; re-ranking in memory"));
        Assert.Equal("only", ConnectedLobby());
    }

    [Theory]
    [InlineData("Searching for a lobby...", "press:Cancel")]
    [InlineData("Joining \"Lobby target\"...", "press:Cancel")]
    [InlineData("Joining \"Lobby target\"...", "exit")]
    public void CancelLeavesNoLobbyJoined(string cancelWhileShowing, string cancelStep)
    {
        var target = Lobby("target");
        var host = Boot(lobbies: new[] { target });

        host.RunStep("click:Lanmevel");
        // StartsWith lets a message with more text after the expected prefix match.
        Assert.True(EngineLoop.RunUntil(() => FullScreenMessage.CurrentText?.StartsWith(cancelWhileShowing, StringComparison.Ordinal) == true, 10));
        host.RunStep(cancelStep);
        // Twenty seconds gives any join already in flight time to finish before the checks.
        EngineLoop.RunSeconds(20);

        Assert.Null(ConnectedLobby());
        Assert.False(BEosLobbyManager.CurrentLobby.IsValid());
        Assert.Empty(target.Members);
        Assert.False(FullScreenMessage.IsDisplayingAnyMessage);
    }

    [Fact]
    public void OfflinePromptConnectsAndThenSearches()
    {
        var host = Boot(lobbies: new[] { Lobby("target") }, offline: true);

        host.RunStep("click:Lanmevel");
        Assert.Equal(new[] { "Connect", "Cancel" }, FullScreenMessage.CurrentButtons);
        host.RunStep("press:Connect");
        Complete();

        Assert.Equal("target", ConnectedLobby());
    }

    [Fact]
    public void StrongRegionalCandidateSkipsTheGlobalPass()
    {
        // "home" in the local region is strong enough that the global pass, where "abroad" with 12
        // of 16 players would compete, never runs.
        var host = Boot(lobbies: new[] { Lobby("home", players: 5), Lobby("abroad", players: 12, region: "na", max: 16) });

        QuickMatch(host);

        Assert.True(Logged("skipping global pass"));
        Assert.False(Logged("Pass 2"));
        Assert.Equal("home", ConnectedLobby());
    }

    [Fact]
    public void SteamRelayPingRanksWhenTheLocationIsReady()
    {
        var viaFrankfurt = Lobby("fra");
        viaFrankfurt.Attributes["STEAM_HOST_LOCATION"] = "fra=30";
        var viaAmsterdam = Lobby("ams");
        viaAmsterdam.Attributes["STEAM_HOST_LOCATION"] = "ams=5";
        // Worked example: the log shows 40 ms for "fra", the client's 10 plus the host's 30.
        // Summed the same way, "ams" gives 60 + 5 = 65, so "fra" ranks first.
        var host = Boot(lobbies: new[] { viaFrankfurt, viaAmsterdam }, region: null, steam: "fra=10,ams=60");

        QuickMatch(host);

        Assert.Equal(new[] { "fra", "ams" }, LastRanking());
        Assert.True(Logged("ping=40ms(SDR)"));
    }

    [Fact]
    public void RetryingAtOnceWaitsForTheQueryDebounce()
    {
        // With LocalRegionOnly and no lobbies, the immediate retry waits for the rate-limit window
        // and still finds nothing.
        var host = Boot("[Matchmaking]\nLocalRegionOnly = true\n");

        QuickMatch(host);
        host.RunStep("press:Retry");
        Complete();

        Assert.True(Logged("for EOS FindLobbies rate-limit window."));
        Assert.Equal("No available public lobbies found.", FullScreenMessage.CurrentText);
    }
}
