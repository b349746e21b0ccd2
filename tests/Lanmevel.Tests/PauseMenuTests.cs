/*
 * Checks the pause menu button that starts a new search from inside a quick-matched lobby.
 * OpenPauseInLanmevelLobby joins a lobby, runs an optional change and then opens the menu, so that
 * change is in place when the menu is built. ActiveButtons counts only active buttons, which lets
 * the tests tell a hidden button from a shown one. The tests also cover how the layout compacts
 * for a seventh button and the label margin near the left screen edge.
 */
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Lanmevel.Tests.TestHost;

namespace Lanmevel.Tests;

/// <summary>
/// The pause menu's "Find new match" button.
/// </summary>
public class PauseMenuTests
{
    private const string ButtonName = "Lanmevel Find New Match Button";

    /// <summary>
    /// The before action runs after joining and before pausing.
    /// </summary>
    private static PauseMenu OpenPauseInLanmevelLobby(Action? before = null)
    {
        var host = Boot(lobbies: new[] { Lobby("first", players: 5), Lobby("second", players: 3) });
        QuickMatch(host);
        before?.Invoke();
        host.RunStep("pause");
        return host.FindPauseMenu()!;
    }

    /// <summary>
    /// Passing false leaves out buttons on inactive objects.
    /// </summary>
    private static List<string> ActiveButtons(PauseMenu menu) =>
        menu.menuButtonContainer.GetComponentsInChildren<Button>(false).Select(b => b.name).ToList();

    [Fact]
    public void ClientSeesFindNewMatchAboveExitAndItRequeuesFromTheMainMenu()
    {
        PauseMenu menu = OpenPauseInLanmevelLobby();

        var buttons = ActiveButtons(menu);
        // Seven active buttons are the six of the unmodified menu plus the new one, which sits
        // just above Exit.
        Assert.Equal(7, buttons.Count);
        Assert.Equal(new[] { ButtonName, "Exit" }, buttons.TakeLast(2));
        Assert.Equal("Find new match", menu.menuButtonContainer.Find(ButtonName).GetComponentInChildren<TMP_Text>(true).text);

        menu.menuButtonContainer.Find(ButtonName).GetComponent<Button>().Press();

        Assert.True(EngineLoop.RunUntil(() => SingletonBehaviour<MainMenu>.HasInstance && FullScreenMessage.CurrentText == "Searching for a lobby...", 10));
    }

    public static TheoryData<Action> HiddenCases => new()
    {
        () => NetworkServer.active = true,
        () => BNetworkManager.CurrentlyPlayingOffline = true,
        () => Setting<bool>("General", "Enabled").Value = false,
    };

    [Theory]
    [MemberData(nameof(HiddenCases))]
    public void ButtonStaysHiddenForAHostOfflineOrWhenDisabled(Action setup)
    {
        PauseMenu menu = OpenPauseInLanmevelLobby(before: setup);
        // One step lets the changed state hide the button.
        EngineLoop.Step();

        Assert.Equal(6, ActiveButtons(menu).Count);
        Assert.DoesNotContain(ButtonName, ActiveButtons(menu));
    }

    [Fact]
    public void SevenButtonsCompactTheLayoutAndSixRestoreIt()
    {
        PauseMenu menu = OpenPauseInLanmevelLobby();
        var layout = menu.menuButtonContainer.GetComponent<VerticalLayoutGroup>();
        var resume = (RectTransform)menu.menuButtonContainer.Find("Resume");

        // Worked numbers: with seven buttons the height is 54 (60 × 0.9), spacing 13, horizontal
        // offset 10 and bottom padding 30, and the font is 36 × 0.9 = 32.4. Six buttons restore
        // 60, 20, 12, 40 and 36.
        Assert.Equal(new[] { 54f, 13f, 10f, 30f }, new[] { resume.sizeDelta.y, layout.spacing, menu.buttonHorizontalOffset, layout.padding.bottom });
        Assert.Equal(36f * 0.9f, resume.GetComponentInChildren<TMP_Text>(true).fontSize, 3);

        // Turning the setting off while the menu is open hides the button and restores the layout
        // without reopening the menu.
        Setting<bool>("General", "Enabled").Value = false;

        Assert.Equal(6, ActiveButtons(menu).Count);
        Assert.Equal(new[] { 60f, 20f, 12f, 40f }, new[] { resume.sizeDelta.y, layout.spacing, menu.buttonHorizontalOffset, layout.padding.bottom });
        Assert.Equal(36f, resume.GetComponentInChildren<TMP_Text>(true).fontSize, 3);
    }

    [Fact]
    public void LabelNearTheScreensLeftEdgeGetsAMarginThatKeepsItClear()
    {
        PauseMenu menu = OpenPauseInLanmevelLobby();
        TMP_Text label = menu.menuButtonContainer.Find(ButtonName).GetComponentInChildren<TMP_Text>(true);
        Assert.Equal(0f, label.margin.x);

        // At 1690 × 1000 the label needs a left margin of 25. Back at 1920 × 1080 the margin
        // returns to 0.
        Screen.SetResolution(1690, 1000, false);
        EngineLoop.Step();
        Assert.Equal(25f, label.margin.x, 3);

        Screen.SetResolution(1920, 1080, false);
        EngineLoop.Step();
        Assert.Equal(0f, label.margin.x);
    }
}
