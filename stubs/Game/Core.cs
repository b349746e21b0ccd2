// Stand-in for the golf game's own core classes that the plug-in reads: SingletonBehaviour,
// GameManager (region, time zone, crossplay, exit to the main menu), LoadingScreen, InputManager,
// PlayerGolfer, GameMode, LobbyMode and the game's localized texts (Localization.UI,
// LocalizationManager). Plain: just enough of the game for the plug-in's code to run.
using System;
using Mirror;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;

public abstract class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
{
    private static T instance;

    /// <summary>
    /// False once the instance is destroyed, by Unity's null rule.
    /// </summary>
    public static bool HasInstance => instance != null;

    public static T Instance => HasInstance ? instance : null;

    protected void RegisterInstance()
    {
        instance = (T)this;
    }
}

public enum GameMode
{
    FreeForAll,
    Teams
}

public enum LobbyMode : byte
{
    Public = 0
}

public enum InputMode
{
    Default,
    BlockGame
}

/// <summary>
/// The stand-in has no player input to block; it plays with mouse and keyboard.
/// </summary>
public static class InputManager
{
    public static bool UsingGamepad => false;

    public static void EnableMode(InputMode mode)
    {
    }

    public static void DisableMode(InputMode mode)
    {
    }
}

public static class PlayerGolfer
{
    public static bool JoinAsSpectator;
}

/// <summary>
/// Fades in and out over a few frames; an instant show or hide skips the fade.
/// </summary>
public static class LoadingScreen
{
    public const double FadeSeconds = 0.25;

    private static int _generation;

    public static bool IsVisible { get; private set; }

    public static bool IsFadingScreenIn { get; private set; }

    public static bool IsFadingScreenOut { get; private set; }

    public static void Show(bool instant)
    {
        int generation = ++_generation;
        IsFadingScreenOut = false;
        IsFadingScreenIn = !instant;
        IsVisible = instant;
        if (!instant)
        {
            EngineLoop.After(FadeSeconds, () =>
            {
                if (generation == _generation)
                {
                    IsFadingScreenIn = false;
                    IsVisible = true;
                }
            });
        }
    }

    public static void Hide(bool instant)
    {
        if (!IsVisible && !IsFadingScreenIn)
        {
            return;
        }

        int generation = ++_generation;
        IsVisible = false;
        IsFadingScreenIn = false;
        IsFadingScreenOut = !instant;
        if (!instant)
        {
            EngineLoop.After(FadeSeconds, () =>
            {
                if (generation == _generation)
                {
                    IsFadingScreenOut = false;
                }
            });
        }
    }
}

public static class GameManager
{
    public const string MainMenuScene = "MainMenu";

    private static bool isExitingToMainMenu;

    public static bool IsCrossplayAllowedBySystem { get; set; } = true;

    /// <summary>
    /// The player's region and IANA time zone, as the platform reports them; null when unknown.
    /// </summary>
    public static string Region { get; set; }

    public static string IanaTimeZone { get; set; }

    public static bool TryGetRegion(out string region)
    {
        region = Region;
        return !string.IsNullOrEmpty(region);
    }

    public static bool TryGetLocalIANATimeZone(out string timeZone)
    {
        timeZone = IanaTimeZone;
        return !string.IsNullOrEmpty(timeZone);
    }

    /// <summary>
    /// Under the loading screen: stops the client, leaves the lobby, and loads the main menu in
    /// place of the online scene.
    /// </summary>
    public static void ExitToMainMenu(bool showSanctions, bool instant, Action onComplete)
    {
        if (isExitingToMainMenu)
        {
            return;
        }

        isExitingToMainMenu = true;
        LoadingScreen.Show(instant);
        EngineLoop.After(instant ? 0 : LoadingScreen.FadeSeconds, () =>
        {
            if (NetworkClient.active && BNetworkManager.singleton != null)
            {
                BNetworkManager.singleton.StopClient();
            }

            NetworkServer.active = false;
            BEosLobbyManager.LeaveLobby(null);
            SceneManager.LoadScene(MainMenuScene);
            LoadingScreen.Hide(false);
            isExitingToMainMenu = false;
            onComplete?.Invoke();
        });
    }
}

public enum StringTable
{
    UI,
    ErrorPopups
}

/// <summary>
/// The game's texts live in the localization string database; English is what the stand-in holds.
/// </summary>
public static class LocalizationManager
{
    public static void Initialize()
    {
        LocalizedStringDatabase db = LocalizationSettings.StringDatabase;
        db.SetString("UI", "MISC_Cancel", "Cancel");
        db.SetString("UI", "MISC_Retry", "Retry");
        db.SetString("UI", "MISC_Ok", "OK");
        db.SetString("UI", "INITIALIZATION_Message_CannotJoinWhenOffline", "You can't join online games while offline.");
        db.SetString("UI", "INITIALIZATION_Button_Connect", "Connect");
        db.SetString("UI", "MAINMENU_StartGame", "Start game");
        db.SetString("UI", "MAINMENU_JoinGame", "Join game");
        db.SetString("UI", "MAINMENU_Settings", "Settings");
        db.SetString("UI", "MAINMENU_Credits", "Credits");
        db.SetString("UI", "MAINMENU_Achievements", "Achievements");
        db.SetString("UI", "MAINMENU_ExitGame", "Exit game");
        db.SetString("UI", "PAUSE_Resume", "Resume");
        db.SetString("UI", "PAUSE_Invite", "Invite friends");
        db.SetString("UI", "PAUSE_Settings", "Settings");
        db.SetString("UI", "PAUSE_Controls", "Controls");
        db.SetString("UI", "PAUSE_Spectate", "Spectate");
        db.SetString("UI", "PAUSE_ExitToMenu", "Exit to main menu");
        db.SetString("ErrorPopups", "DISCONNECT_LobbyClosed", "The host closed the lobby.");
        db.SetString("ErrorPopups", "DISCONNECT_HostNotFound", "Lost connection to the host.");
        db.SetString("ErrorPopups", "DISCONNECT_Kicked", "You were kicked from the lobby.");
        db.SetString("ErrorPopups", "DISCONNECT_Stopped", "The game session has ended.");
        db.SetString("ErrorPopups", "DISCONNECT_Timeout", "The connection timed out.");
    }

    public static string GetString(StringTable table, string key)
    {
        return LocalizationSettings.StringDatabase.GetLocalizedString(table.ToString(), key);
    }
}

namespace Localization
{
    public static class UI
    {
        public static string MISC_Cancel => LocalizationManager.GetString(StringTable.UI, nameof(MISC_Cancel));

        public static string MISC_Retry => LocalizationManager.GetString(StringTable.UI, nameof(MISC_Retry));

        public static string MISC_Ok => LocalizationManager.GetString(StringTable.UI, nameof(MISC_Ok));

        public static string INITIALIZATION_Message_CannotJoinWhenOffline => LocalizationManager.GetString(StringTable.UI, nameof(INITIALIZATION_Message_CannotJoinWhenOffline));

        public static string INITIALIZATION_Button_Connect => LocalizationManager.GetString(StringTable.UI, nameof(INITIALIZATION_Button_Connect));
    }
}
