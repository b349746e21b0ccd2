/*
 * Checks the quick match button the plug-in adds to the main menu: where it sits, its size and the
 * sizes of its neighbours, and the empty-result prompt on the first click. It also checks that the
 * Enabled setting hides the button at boot and at run time, and that unloading the plug-in removes
 * both the button and its patches.
 */
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Lanmevel.Tests;

/// <summary>
/// The button in the main menu, the settings and switching the plug-in on and off.
/// </summary>
public class MainMenuTests
{
    [Fact]
    public void MainMenuGetsLanmevelButtonAboveStartGameAndItStartsAQuickMatch()
    {
        var host = TestHost.Boot();

        var names = TestHost.ChildNames(host);
        // Directly above means one index before "Start game" in the column's child order.
        Assert.Equal(names.IndexOf("Start game") - 1, names.IndexOf("Lanmevel"));
        var column = host.MainMenuColumn()!;
        var button = (RectTransform)column.Find("Lanmevel");
        // The checks pin the sizes of the game's own entries as well as the new button's.
        Assert.Equal(new[] { 724f, 84f }, new[] { button.sizeDelta.x, button.sizeDelta.y });
        Assert.Equal(636f, ((RectTransform)column.Find("Start game")).sizeDelta.x);
        Assert.Equal(592f, ((RectTransform)column.Find("Exit game")).sizeDelta.x);
        Assert.Equal(340f, ((RectTransform)column.Find("Logo")).sizeDelta.y);

        TestHost.QuickMatch(host);

        // Boot was given no lobbies, so the search ends in the empty-result prompt.
        Assert.Equal("No available public lobbies found.", FullScreenMessage.CurrentText);
        Assert.Equal(new[] { "Retry", "Browse Lobbies", "Host Game", "Cancel" }, FullScreenMessage.CurrentButtons);
    }

    [Fact]
    public void DisabledInSettingsInjectsNoButton()
    {
        var host = TestHost.Boot("Enabled = false\n");

        Assert.DoesNotContain("Lanmevel", TestHost.ChildNames(host));
    }

    [Fact]
    public void SwitchingEnabledAtRunTimeHidesAndShowsTheButton()
    {
        var host = TestHost.Boot();
        var enabled = TestHost.Setting<bool>("General", "Enabled");
        var button = host.MainMenuColumn()!.Find("Lanmevel").gameObject;

        // The change applies at once, without stepping the engine loop.
        enabled.Value = false;
        Assert.False(button.activeSelf);

        enabled.Value = true;
        Assert.True(button.activeSelf);
    }

    [Fact]
    public void UnloadingRemovesTheButtonAndThePatches()
    {
        var host = TestHost.Boot();

        Chainloader.UnloadAll();
        // The button is gone only after one step following the unload.
        EngineLoop.Step();
        Assert.Null(host.MainMenuColumn()!.Find("Lanmevel"));

        // Reloading the menu scene shows that the patches are removed too, not only the button
        // that was already added.
        SceneManager.LoadScene(GameManager.MainMenuScene);
        Assert.DoesNotContain("Lanmevel", TestHost.ChildNames(host));
    }
}
