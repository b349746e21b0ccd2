/*
 * Drives the Lanmevel plug-in from a command line by building the game's scenes in code and
 * advancing the engine loop. Boot tears down any earlier run, sets the game's services from
 * HostOptions, registers a builder for each scene, builds the network manager, loads the plug-in
 * with its settings file and opens the main menu. Boot must run before RunStep or any Describe
 * method. RunStep turns one text step into a click, a press, a scene change or a setting, and
 * Settle then advances frames until the plug-in waits on the player or goes idle. The Describe
 * methods read the built objects back as text, and DescribeState shares a log cursor with Boot so
 * that each log line is printed once.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using BepInEx.Bootstrap;
using Epic.OnlineServices.Lobby;
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using UnityEngine.Localization.Settings;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LanmevelHost;

/// <summary>
/// What BepInEx and the game do around the plug-in, and no more: the game's scenes as they hold
/// their objects, the plug-in loaded with its settings file, and the steps a player takes.
/// </summary>
public sealed class GameHost
{
    /// <summary>
    /// The longest a step runs while the game has work pending, in virtual seconds.
    /// </summary>
    private const double SettleLimitSeconds = 60;

    /// <summary>
    /// Each name becomes the button object's name, which a click step matches through
    /// Transform.Find. The key drives the label, and the width sets the button's size. The order is
    /// the order of the column's children, and the first entry becomes the start button handed to
    /// MainMenu.Setup.
    /// </summary>
    private static readonly (string Name, string Key, float Width)[] MainMenuButtons =
    {
        ("Start game", "MAINMENU_StartGame", 680f),
        ("Join game", "MAINMENU_JoinGame", 600f),
        ("Settings", "MAINMENU_Settings", 530f),
        ("Credits", "MAINMENU_Credits", 500f),
        ("Achievements", "MAINMENU_Achievements", 550f),
        ("Exit game", "MAINMENU_ExitGame", 640f)
    };

    /// <summary>
    /// Order matters: BuildPauseMenu makes the last entry the exit button. A press step matches
    /// these buttons by their shown label, not by their name, so the text it needs depends on the
    /// locale.
    /// </summary>
    private static readonly (string Name, string Key)[] PauseButtons =
    {
        ("Resume", "PAUSE_Resume"),
        ("Invite", "PAUSE_Invite"),
        ("Settings", "PAUSE_Settings"),
        ("Controls", "PAUSE_Controls"),
        ("Spectate", "PAUSE_Spectate"),
        ("Exit", "PAUSE_ExitToMenu")
    };

    /// <summary>
    /// Index of the next BepInEx log line that DescribeState has not printed yet. Boot sets it back
    /// to 0 because it clears the history.
    /// </summary>
    private int _printedLogLines;

    /// <summary>
    /// Starts the game: the world is emptied, the services set up from the options, the plug-in
    /// loaded, and the main menu opened.
    /// </summary>
    public void Boot(HostOptions options)
    {
        // A plug-in unloaded in the middle of its work finishes it while the game still runs, and
        // quitting leaves the lobby.
        Chainloader.UnloadAll();
        BEosLobbyManager.LeaveLobby(null);
        // The wait lets the unload and the lobby exit run their work for at most
        // SettleLimitSeconds, before the loop is reset for the new run.
        EngineLoop.RunUntil(() => !EngineLoop.HasPendingWork, SettleLimitSeconds);
        EngineLoop.Reset();
        // The history is cleared only after the teardown, so that the lines the teardown writes
        // don't reach the new run's output.
        BepInEx.Logging.Logger.History.Clear();
        // Without this reset, a count left from the earlier run would skip the first lines of the
        // new one.
        _printedLogLines = 0;

        LocalizationManager.Initialize();
        LocalizationSettings.SelectedLocale = new Locale(options.Locale);
        GameManager.Region = options.Region;
        GameManager.IanaTimeZone = options.TimeZone;
        BNetworkManager.IsOfflineOrLoggedOut = options.Offline;
        // These flags start from the same state on every Boot, whatever an earlier run left. Only
        // IsOfflineOrLoggedOut comes from the options.
        BNetworkManager.CurrentlyPlayingOffline = false;
        BNetworkManager.EosLobbyToConnectToFromMainMenu = null;
        NetworkServer.active = false;
        // With no Steam location the client is shut down, so a session from an earlier Boot does
        // not carry over.
        if (options.SteamLocation != null)
        {
            Steamworks.SteamClient.Init(options.SteamLocation);
        }
        else
        {
            Steamworks.SteamClient.Shutdown();
        }

        // The lobby list is always emptied, so a run without --lobbies finds no lobbies. A named
        // file that is missing makes File.ReadAllText throw, and Boot stops there.
        LobbyService.Lobbies.Clear();
        if (options.LobbiesFile != null)
        {
            LobbyService.Lobbies.AddRange(ReadLobbies(File.ReadAllText(options.LobbiesFile)));
        }

        // The builders are registered before any scene loads, because LoadScene below and later
        // scene changes build their objects through them.
        SceneManager.RegisterScene(GameManager.MainMenuScene, BuildMainMenu);
        SceneManager.RegisterScene(BNetworkManager.DrivingRangeScene, BuildOnlineScene<DrivingRangeManager>);
        SceneManager.RegisterScene(CourseManager.CourseScene, BuildOnlineScene<CourseManager>);
        BuildNetworkManager();

        // The plug-in is added before the menu scene loads, so its patches are applied by the time
        // the menu is built. Unity runs Awake as soon as a component is added to an active object.
        Chainloader.LoadPlugin(typeof(Lanmevel.Plugin), options.ConfigFile);
        SceneManager.LoadScene(GameManager.MainMenuScene);
        Settle();
    }

    /// <summary>
    /// Reads lobbies from JSON: id, owner, maxMembers, attributes (strings, whole numbers, true
    /// or false), hostReachable and hostSanctioned.
    /// </summary>
    private static List<ServiceLobby> ReadLobbies(string json)
    {
        // A missing maxMembers reads as 8, a missing hostReachable as true and a missing
        // hostSanctioned as false. For example, {"id":"a","owner":"b"} gives MaxMembers 8,
        // reachable and not sanctioned. A missing id or owner throws, and so does a root that is
        // not an array.
        var lobbies = new List<ServiceLobby>();
        using JsonDocument doc = JsonDocument.Parse(json);
        foreach (JsonElement item in doc.RootElement.EnumerateArray())
        {
            var lobby = new ServiceLobby
            {
                Id = item.GetProperty("id").GetString(),
                OwnerId = item.GetProperty("owner").GetString(),
                MaxMembers = item.TryGetProperty("maxMembers", out JsonElement max) ? max.GetUInt32() : 8,
                HostReachable = !item.TryGetProperty("hostReachable", out JsonElement reachable) || reachable.GetBoolean(),
                HostSanctioned = item.TryGetProperty("hostSanctioned", out JsonElement sanctioned) && sanctioned.GetBoolean()
            };
            if (item.TryGetProperty("attributes", out JsonElement attributes))
            {
                foreach (JsonProperty attribute in attributes.EnumerateObject())
                {
                    // Numbers are read as Int64, so a fractional value such as 1.5 throws a
                    // FormatException. An object or array value throws in GetString. A name given
                    // twice keeps the later value.
                    lobby.Attributes[attribute.Name] = attribute.Value.ValueKind switch
                    {
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Number => attribute.Value.GetInt64(),
                        _ => attribute.Value.GetString()!
                    };
                }
            }

            lobbies.Add(lobby);
        }

        return lobbies;
    }

    /// <summary>
    /// Runs one step of the command line: click:Lanmevel, press:LABEL, wait:SECONDS,
    /// course-start, course-end, disconnect:REASON, exit, pause, resize:WxH, locale:CODE.
    /// </summary>
    public void RunStep(string step)
    {
        // The split is limited to two parts, so colons after the first stay in the argument:
        // "press:Yes: now" gives "Yes: now". A step without a colon gets an empty argument.
        string[] parts = step.Split(':', 2);
        string arg = parts.Length > 1 ? parts[1] : string.Empty;
        switch (parts[0])
        {
            case "click":
                // When no button has that name, nothing is pressed, but Settle still runs.
                FindMainMenuButton(arg)?.Press();
                break;
            case "press":
                // A button on the full-screen message comes first. The pause menu is searched only
                // when FullScreenMessage.Press returns false.
                if (!FullScreenMessage.Press(arg))
                {
                    FindPauseButton(arg)?.Press();
                }

                break;
            case "wait":
                // Wait runs exactly the given virtual time and skips Settle. The invariant culture
                // makes "0.5" read the same on every system.
                EngineLoop.RunSeconds(double.Parse(arg, CultureInfo.InvariantCulture));
                return;
            case "course-start":
                // The scene change builds the course scene through its registered builder, and
                // OnStartClient is then called on the CourseManager that builder created.
                BNetworkManager.singleton.ClientChangeScene(CourseManager.CourseScene);
                CourseManager.Instance.OnStartClient();
                break;
            case "course-end":
                // The null check lets course-end do nothing when no course scene exists.
                CourseManager.Instance?.RpcInformEndingCourse();
                break;
            case "disconnect":
                // Enum.Parse is case-sensitive and throws on a name that DisconnectReason does not
                // define.
                BNetworkManager.singleton.OnServerDisconnect(Enum.Parse<DisconnectReason>(arg));
                break;
            case "exit":
                GameManager.ExitToMainMenu(false, false, null);
                break;
            case "pause":
                PauseMenu? menu = FindPauseMenu();
                // Only online scenes build a pause menu, so on the main menu this step changes
                // nothing.
                menu?.gameObject.SetActive(true);
                break;
            case "resize":
                string[] size = arg.Split('x');
                // "1280x720" sets 1280 by 720, windowed. An argument without an 'x' throws an
                // IndexOutOfRangeException.
                Screen.SetResolution(int.Parse(size[0], CultureInfo.InvariantCulture), int.Parse(size[1], CultureInfo.InvariantCulture), false);
                break;
            case "locale":
                LocalizationSettings.SelectedLocale = new Locale(arg);
                break;
            default:
                // An unknown step throws, which ends the whole run, since Program does not catch
                // it.
                throw new ArgumentException("Unknown step: " + step);
        }

        Settle();
    }

    /// <summary>
    /// Advances frames until the plug-in waits on the player, with a message that offers a choice
    /// (Cancel included), or until nothing is pending any more.
    /// </summary>
    private void Settle()
    {
        // One frame always runs, even when the step left nothing pending.
        EngineLoop.RunFrames(1);
        // The run stops as soon as a message offers buttons, so that a following press step can
        // answer it. It also stops at the SettleLimitSeconds limit.
        EngineLoop.RunUntil(() => !EngineLoop.HasPendingWork || FullScreenMessage.CurrentButtons.Length > 0, SettleLimitSeconds);
    }

    private Button? FindMainMenuButton(string name)
    {
        Transform? column = MainMenuColumn();
        return column?.Find(name)?.GetComponent<Button>();
    }

    public Transform? MainMenuColumn()
    {
        // Null whenever no MainMenu exists, such as in an online scene. A click step then finds no
        // button.
        return SingletonBehaviour<MainMenu>.HasInstance ? MainMenu.Instance.transform.Find("Buttons") : null;
    }

    public PauseMenu? FindPauseMenu()
    {
        // Passing true includes inactive objects, which is needed because the pause menu is built
        // closed. The first PauseMenu found on any canvas is returned.
        foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>(true))
        {
            PauseMenu? menu = canvas.GetComponentInChildren<PauseMenu>(true);
            if (menu != null)
            {
                return menu;
            }
        }

        return null;
    }

    private Button? FindPauseButton(string label)
    {
        PauseMenu? menu = FindPauseMenu();
        // A closed menu gives null, so a press that no message button took has no effect.
        if (menu == null || !menu.gameObject.activeInHierarchy)
        {
            return null;
        }

        // Passing false skips inactive buttons. The match is on the label's current text, so it
        // follows the locale.
        return menu.menuButtonContainer.GetComponentsInChildren<Button>(false)
            .FirstOrDefault(b => b.GetComponentInChildren<TMP_Text>(true)?.text == label);
    }

    public string DescribeMainMenu()
    {
        var sb = new StringBuilder("Main menu:\n");
        Transform? column = MainMenuColumn();
        for (int i = 0; column != null && i < column.childCount; i++)
        {
            var child = (RectTransform)column.GetChild(i);
            string? text = child.GetComponentInChildren<TMP_Text>(true)?.text;
            // Name and quoted label are padded to 14 and 22 characters. The width is right-aligned
            // in 6 with at most one decimal, so 380.2 prints as " 380.2" and 680 as "   680".
            // "(hidden)" marks a child whose own active flag is off.
            sb.Append(CultureInfo.InvariantCulture, $"  {child.name,-14} {(text == null ? "" : "\"" + text + "\""),-22} {child.sizeDelta.x,6:0.#} x {child.sizeDelta.y:0.#}{(child.gameObject.activeSelf ? "" : " (hidden)")}\n");
        }

        return sb.ToString();
    }

    public string DescribePauseMenu()
    {
        PauseMenu? menu = FindPauseMenu();
        if (menu == null || !menu.gameObject.activeInHierarchy)
        {
            return "Pause menu: not open\n";
        }

        var sb = new StringBuilder("Pause menu:\n");
        // Unlike FindPauseButton, this lists every child, including inactive ones, which are
        // marked hidden.
        foreach (Transform child in Enumerable.Range(0, menu.menuButtonContainer.childCount).Select(menu.menuButtonContainer.GetChild))
        {
            TMP_Text? label = child.GetComponentInChildren<TMP_Text>(true);
            sb.Append(CultureInfo.InvariantCulture, $"  {child.name,-32} \"{label?.text}\" height {((RectTransform)child).sizeDelta.y:0.#}, font {label?.fontSize:0.#}, left margin {label?.margin.x:0.#}{(child.gameObject.activeSelf ? "" : " (hidden)")}\n");
        }

        return sb.ToString();
    }

    /// <summary>
    /// The log lines written since the last call, the message on screen, and the lobby the client
    /// is connected to.
    /// </summary>
    public string DescribeState()
    {
        var sb = new StringBuilder();
        List<string> log = BepInEx.Logging.Logger.History;
        // Advancing the shared cursor here is what keeps a later call from printing the same lines
        // again.
        for (; _printedLogLines < log.Count; _printedLogLines++)
        {
            sb.Append(log[_printedLogLines]).Append('\n');
        }

        if (FullScreenMessage.IsDisplayingAnyMessage)
        {
            sb.Append(FullScreenMessage.IsDisplayingError ? "Error message" : "Message")
              .Append(FullScreenMessage.CurrentTitle != null ? $" [{FullScreenMessage.CurrentTitle}]" : string.Empty)
              .Append(": ").Append(FullScreenMessage.CurrentText).Append('\n')
              .Append("  Buttons: ").Append(string.Join(" | ", FullScreenMessage.CurrentButtons)).Append('\n');
        }
        else
        {
            sb.Append("Message: none\n");
        }

        sb.Append("Scene: ").Append(SceneManager.GetActiveScene().name);
        // BNetworkManager.singleton and BEosLobbyManager.CurrentLobby are read only while
        // connected.
        sb.Append(NetworkClient.isConnected
            ? $"; connected to host {BNetworkManager.singleton.networkAddress} in lobby {BEosLobbyManager.CurrentLobby.Id}\n"
            : "; not connected\n");
        return sb.ToString();
    }

    private static void BuildNetworkManager()
    {
        var go = new GameObject("Network Manager");
        // The object stays inactive while its components are added, so BNetworkManager's Awake
        // runs on activation with the transport and authenticator already set. DontDestroyOnLoad
        // keeps the manager across scene loads.
        go.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(go);
        BNetworkManager manager = go.AddComponent<BNetworkManager>();
        manager.eosTransport = go.AddComponent<EosTransport>();
        manager.transport = manager.eosTransport;
        manager.authenticator = go.AddComponent<BClientAuthenticator>();
        go.SetActive(true);
    }

    private static GameObject NewCanvas(string name)
    {
        var canvasObject = new GameObject(name, typeof(RectTransform));
        // The canvas stays inactive until its builder has added everything, and the builder then
        // activates it.
        canvasObject.SetActive(false);
        canvasObject.AddComponent<Canvas>().FitToScreen();
        return canvasObject;
    }

    private static RectTransform NewRect(string name, Transform parent, float width, float height, params Type[] components)
    {
        // Components are added once the object sits under its inactive parent, so none wakes early.
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        // Passing false to SetParent keeps the local layout instead of the world position.
        rect.SetParent(parent, false);
        rect.sizeDelta = new Vector2(width, height);
        foreach (Type component in components)
        {
            go.AddComponent(component);
        }

        return rect;
    }

    /// <summary>
    /// A menu button: Button, MainMenuButton and a label driven by a LocalizeStringEvent.
    /// </summary>
    private static Button NewMenuButton(string name, string textKey, Transform parent, float width, float height, float fontSize)
    {
        RectTransform rect = NewRect(name, parent, width, height, typeof(Button), typeof(MainMenuButton));
        // The left pivot anchors each button at its left edge.
        rect.pivot = new Vector2(0f, 0.5f);
        RectTransform labelRect = NewRect("Label", rect, width, height, typeof(TextMeshProUGUI), typeof(LocalizeStringEvent));
        labelRect.pivot = rect.pivot;
        var label = labelRect.GetComponent<TextMeshProUGUI>();
        label.fontSize = fontSize;
        var localize = labelRect.GetComponent<LocalizeStringEvent>();
        localize.entryKey = textKey;
        localize.target = label;
        // Under the "ja" locale the button's font is 6 smaller: 50 becomes 44 on the main menu,
        // and 36 becomes 30 in the pause menu.
        rect.GetComponent<MainMenuButton>().Setup(label, new MainMenuButton.LocAdjustment { localeCode = "ja", fontSize = fontSize - 6f });
        return rect.GetComponent<Button>();
    }

    /// <summary>
    /// The main menu scene: a column with the logo, a spacer and the six buttons.
    /// </summary>
    private static void BuildMainMenu()
    {
        GameObject canvas = NewCanvas("Main Menu Canvas");
        RectTransform menuRect = NewRect("Main Menu", canvas.transform, 1920f, 1080f, typeof(MainMenu));
        RectTransform column = NewRect("Buttons", menuRect, 800f, 1000f, typeof(VerticalLayoutGroup), typeof(SingleAxisNavigationGroup), typeof(MenuNavigation));
        var layout = column.GetComponent<VerticalLayoutGroup>();
        layout.spacing = 12f;
        // RectOffset takes left, right, top and bottom, so the column has 40 on the left, 20 above
        // and 90 below.
        layout.padding = new RectOffset(40, 0, 20, 90);

        RectTransform logo = NewRect("Logo", column, 640f, 380.2f);
        var pivot = new GameObject("Pivot");
        pivot.transform.SetParent(logo, false);
        NewRect("Spacing", column, 10f, 40f);

        Button? startGame = null;
        foreach ((string name, string key, float width) in MainMenuButtons)
        {
            Button button = NewMenuButton(name, key, column, width, 92f, 50f);
            // ??= keeps only the first button, "Start game".
            startGame ??= button;
        }

        RectTransform lobbyInit = NewRect("Lobby Initialization Menu", canvas.transform, 1200f, 800f, typeof(LobbyInitializationMenu));
        lobbyInit.gameObject.SetActive(false);
        // startGame is never null here, because MainMenuButtons is not empty.
        menuRect.GetComponent<MainMenu>().Setup(startGame!, lobbyInit.GetComponent<LobbyInitializationMenu>());
        canvas.SetActive(true);
        // Forcing the layout makes the sizes and positions final before DescribeMainMenu first
        // reads them.
        LayoutRebuilder.ForceRebuildLayoutImmediate(column);
    }

    /// <summary>
    /// An online scene: its manager, and the pause menu, closed.
    /// </summary>
    private static void BuildOnlineScene<TManager>() where TManager : MonoBehaviour
    {
        _ = new GameObject(typeof(TManager).Name, typeof(TManager));
        BuildPauseMenu();
    }

    /// <summary>
    /// The pause menu, closed: six buttons of 60 with spacing 20, the exit button last, 60 units
    /// from the screen's left edge.
    /// </summary>
    private static void BuildPauseMenu()
    {
        GameObject canvas = NewCanvas("Pause Canvas");
        RectTransform menuRect = NewRect("Pause Menu", canvas.transform, 1920f, 1080f, typeof(PauseMenu));
        // An inactive menu counts as closed. The pause step opens it, and FindPauseButton ignores
        // it while it is inactive.
        menuRect.gameObject.SetActive(false);
        RectTransform column = NewRect("Buttons", menuRect, 520f, 700f, typeof(VerticalLayoutGroup));
        column.pivot = new Vector2(0f, 0.5f);
        // With the pivot on the left edge, this puts the column's left edge 60 units from the
        // screen's left, assuming a centred full-screen parent. At width 1920 it gives -900.
        // Screen.width is read once, when the scene is built.
        column.anchoredPosition = new Vector2(60f - Screen.width / 2f, 0f);
        var layout = column.GetComponent<VerticalLayoutGroup>();
        layout.spacing = 20f;
        layout.padding = new RectOffset(0, 0, 30, 40);

        var menu = menuRect.GetComponent<PauseMenu>();
        menu.menuButtonContainer = column;
        menu.buttonHorizontalOffset = 12f;
        foreach ((string name, string key) in PauseButtons)
        {
            Button button = NewMenuButton(name, key, column, 440f, 60f, 36f);
            var element = button.gameObject.AddComponent<LayoutElement>();
            // Equal preferred and minimum heights keep every button at 60 whatever the layout
            // offers.
            element.preferredHeight = 60f;
            element.minHeight = 60f;
            if (name == "Invite")
            {
                menu.inviteButton = button;
            }

            // The assignment runs on every pass, so the last entry, "Exit", is the one that stays.
            menu.exitGameButton = button;
        }

        menu.exitGameButton.onClick.AddListener(() => GameManager.ExitToMainMenu(false, false, null));
        canvas.SetActive(true);
    }
}

/// <summary>
/// The host's command-line options.
/// </summary>
public sealed class HostOptions
{
    public string? ConfigFile { get; set; }

    public string? LobbiesFile { get; set; }

    public string? Region { get; set; }

    public string? TimeZone { get; set; }

    public string? SteamLocation { get; set; }

    public bool Offline { get; set; }

    /// <summary>
    /// "en" unless --locale gives another code. Boot applies it before the plug-in loads.
    /// </summary>
    public string Locale { get; set; } = "en";
}
