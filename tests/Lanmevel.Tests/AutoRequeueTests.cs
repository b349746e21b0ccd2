/*
 * Checks the automatic return to quick match after a match ends or a lobby is lost, driven through
 * TestHost. Boot takes settings text and fake lobbies, QuickMatch joins the best-ranked one, and
 * RunStep injects course events, disconnect reasons, key presses and waits. EngineLoop then
 * advances time so that countdowns run out or are shown to have stopped. Each case asserts on the
 * full-screen message text, its buttons, the active scene and the lobby left connected.
 */
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using LanmevelHost;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static Lanmevel.Tests.TestHost;

namespace Lanmevel.Tests;

/// <summary>
/// Back into a new quick match after a match or a lost lobby.
/// </summary>
public class AutoRequeueTests
{
    private const string Searching = "Searching for a lobby...";

    /// <summary>
    /// Two lobbies with 5 and 3 players; "first" is expected to win, which leaves "second" for the
    /// test where the first lobby is left by hand.
    /// </summary>
    private static GameHost JoinedThroughLanmevel(string config = "")
    {
        var host = Boot(config, new[] { Lobby("first", players: 5), Lobby("second", players: 3) });
        QuickMatch(host);
        Assert.Equal("first", ConnectedLobby());
        return host;
    }

    /// <summary>
    /// The course has to start before it ends, and the end of the match is what starts the
    /// countdown.
    /// </summary>
    private static GameHost AtCourseEnd(string config = "")
    {
        var host = JoinedThroughLanmevel(config);
        host.RunStep("course-start");
        host.RunStep("course-end");
        return host;
    }

    /// <summary>
    /// Both conditions must hold at once: the main menu exists and its message reads the searching
    /// text. The limit of 20 leaves room for the 5 second countdown and the scene change.
    /// </summary>
    private static bool SearchingOnMainMenu() =>
        EngineLoop.RunUntil(() => SingletonBehaviour<MainMenu>.HasInstance && FullScreenMessage.CurrentText == Searching, 20);

    [Fact]
    public void CourseEndCountsDownInTheDrivingRangeThenSearchesAgain()
    {
        var host = AtCourseEnd();

        Assert.Equal("Match ended. Finding a new lobby in 5s...", FullScreenMessage.CurrentText);
        Assert.Equal(new[] { "Find Now", "Stay in Lobby" }, FullScreenMessage.CurrentButtons);
        // Worked example: 2.5 seconds into the 5 second countdown the text shows 3s, so the
        // remaining 2.5 seconds is displayed rounded up.
        host.RunStep("wait:2.5");
        Assert.Equal("Match ended. Finding a new lobby in 3s...", FullScreenMessage.CurrentText);

        Assert.True(SearchingOnMainMenu());
    }

    [Theory]
    [InlineData("LobbyClosed", "Host closed the lobby. Finding a new lobby in 5s...")]
    [InlineData("HostNotFound", "Connection to host timed out. Finding a new lobby in 5s...")]
    public void LostLobbyCountsDownOnTheMainMenu(string reason, string countdown)
    {
        var host = JoinedThroughLanmevel();

        host.RunStep("disconnect:" + reason);
        // A lost lobby first returns to the main menu, so the test waits for the Find Now button
        // before reading the countdown.
        EngineLoop.RunUntil(() => FullScreenMessage.CurrentButtons.Contains("Find Now"), 10);

        Assert.Equal(countdown, FullScreenMessage.CurrentText);
        Assert.Equal(GameManager.MainMenuScene, SceneManager.GetActiveScene().name);
        Assert.True(SearchingOnMainMenu());
    }

    [Fact]
    public void NoDelayGoesStraightToTheMainMenuAndSearches()
    {
        // With a delay of 0 no countdown runs, so the Stay in Lobby choice is not offered.
        AtCourseEnd("[Auto Requeue]\nAutoRequeueDelaySeconds = 0\n");

        Assert.DoesNotContain("Stay in Lobby", FullScreenMessage.CurrentButtons);
        Assert.True(SearchingOnMainMenu());
    }

    [Fact]
    public void StayInLobbyStopsTheCountdown()
    {
        var host = AtCourseEnd();

        host.RunStep("press:Stay in Lobby");
        // Ten seconds is well past the 5 second countdown, so a lobby that is still joined shows
        // the countdown was stopped.
        EngineLoop.RunSeconds(10);

        Assert.Equal("first", ConnectedLobby());
        Assert.False(FullScreenMessage.IsDisplayingAnyMessage);
    }

    [Fact]
    public void CancelStopsTheMainMenuCountdown()
    {
        var host = JoinedThroughLanmevel();
        host.RunStep("disconnect:LobbyClosed");
        EngineLoop.RunUntil(() => FullScreenMessage.CurrentButtons.Contains("Find Now"), 10);

        host.RunStep("press:Cancel");
        EngineLoop.RunSeconds(10);

        Assert.False(FullScreenMessage.IsDisplayingAnyMessage);
        Assert.Null(ConnectedLobby());
    }

    [Fact]
    public void FindNowSearchesAtOnce()
    {
        var host = AtCourseEnd();

        host.RunStep("press:Find Now");

        // The limit of 1.5 is far below the 5 second countdown, so only an immediate search can
        // pass.
        Assert.True(EngineLoop.RunUntil(() => FullScreenMessage.CurrentText == Searching, 1.5));
    }

    [Fact]
    public void DisconnectOutsideALanmevelLobbyOffersFindNewMatch()
    {
        // Joins the lobby directly rather than through quick match, so the lost lobby was not one
        // the plug-in picked. The disconnect then offers "Find new match" next to OK instead of
        // showing an error.
        var host = Boot(lobbies: new[] { Lobby("joined"), Lobby("other") });
        BEosLobbyManager.JoinLobby("joined", true, (result, reason) =>
        {
            BNetworkManager.singleton.networkAddress = "host-joined";
            BNetworkManager.singleton.StartClient();
        });
        EngineLoop.RunSeconds(2);
        Assert.True(NetworkClient.isConnected);

        host.RunStep("disconnect:LobbyClosed");
        Assert.False(FullScreenMessage.IsDisplayingError);
        Assert.Equal(new[] { "Find new match", "OK" }, FullScreenMessage.CurrentButtons);
        EngineLoop.RunSeconds(2);
        host.RunStep("press:Find new match");

        Assert.True(SearchingOnMainMenu());
    }

    /// <summary>
    /// Stopped and Kicked never lead to a new search. LobbyClosed and HostNotFound lead to one only
    /// while their setting is on.
    /// </summary>
    [Theory]
    [InlineData("Stopped", "")]
    [InlineData("Kicked", "")]
    [InlineData("LobbyClosed", "[Auto Requeue]\nAutoRequeueAfterMatch = false\n")]
    [InlineData("HostNotFound", "[Auto Requeue]\nAutoRequeueOnTimeout = false\n")]
    public void DisconnectWithoutRequeueStaysOnTheMainMenu(string reason, string config)
    {
        var host = JoinedThroughLanmevel(config);

        host.RunStep("disconnect:" + reason);
        EngineLoop.RunSeconds(10);

        Assert.Equal(GameManager.MainMenuScene, SceneManager.GetActiveScene().name);
        Assert.Null(ConnectedLobby());
        Assert.DoesNotContain("Find Now", FullScreenMessage.CurrentButtons);
    }

    [Fact]
    public void CourseEndWithAutoRequeueOffShowsNoCountdown()
    {
        AtCourseEnd("[Auto Requeue]\nAutoRequeueAfterMatch = false\n");
        EngineLoop.RunSeconds(10);

        Assert.False(FullScreenMessage.IsDisplayingAnyMessage);
        Assert.Equal("first", ConnectedLobby());
    }

    [Fact]
    public void LobbyLeftByHandRanksLastInTheNextQuickMatch()
    {
        var host = JoinedThroughLanmevel();

        host.RunStep("exit");
        EngineLoop.RunSeconds(2);
        QuickMatch(host);

        // "first" ranked ahead of "second" on the first search. After being left by hand it drops
        // to last.
        Assert.Equal(new[] { "second", "first" }, LastRanking());
        Assert.Equal("second", ConnectedLobby());
    }
}
