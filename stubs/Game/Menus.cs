// Stand-in for the golf game's menus that the plug-in patches and reads: MainMenu, MainMenuButton,
// PauseMenu, the navigation components, LobbyInitializationMenu, LobbyBrowser and
// FullScreenMessage. Private fields that the plug-in reaches by reflection stay private; the scene
// fills them through Setup methods, as Unity's serialization would. Patched methods are not
// inlined, so Harmony's patches take.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;

public class MainMenu : SingletonBehaviour<MainMenu>
{
    private Button startGameButton;
    private LobbyInitializationMenu lobbyInitializationMenu;
    private Queue<string> sanctionsQueue = new Queue<string>();

    public void Setup(Button startGame, LobbyInitializationMenu lobbyInitialization)
    {
        startGameButton = startGame;
        lobbyInitializationMenu = lobbyInitialization;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        RegisterInstance();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
    }

    public void OpenLobbyBrowser()
    {
        Debug.Log("Opened the lobby browser.");
    }

    /// <summary>
    /// Goes online again, then calls back.
    /// </summary>
    public static void RetryConnecting(Action onConnected)
    {
        FullScreenMessage.Hide();
        EngineLoop.After(0.5, () =>
        {
            BNetworkManager.IsOfflineOrLoggedOut = false;
            BNetworkManager.CurrentlyPlayingOffline = false;
            onConnected?.Invoke();
        });
    }
}

/// <summary>
/// Sizes itself from its stored width and font size once awake; a per-locale adjustment replaces
/// the font size for that locale.
/// </summary>
public class MainMenuButton : MonoBehaviour
{
    [Serializable]
    public struct LocAdjustment
    {
        public string localeCode;
        public float fontSize;
    }

    private TextMeshProUGUI label;
    private LocAdjustment[] locAdjustments = new LocAdjustment[0];
    private float defaultWidth;
    private float defaultFontSize;
    private RectTransform rectTransform;

    public void Setup(TextMeshProUGUI buttonLabel, params LocAdjustment[] adjustments)
    {
        label = buttonLabel;
        locAdjustments = adjustments;
    }

    private void Awake()
    {
        rectTransform = transform as RectTransform;
        defaultWidth = rectTransform.sizeDelta.x;
        defaultFontSize = label != null ? label.fontSize : 0f;
        LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
        OnLocaleChanged();
    }

    private void OnDestroy()
    {
        LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
    }

    private void OnSelectedLocaleChanged(Locale locale)
    {
        OnLocaleChanged();
    }

    private void OnLocaleChanged()
    {
        if (rectTransform == null)
        {
            return;
        }

        float fontSize = defaultFontSize;
        string code = LocalizationSettings.SelectedLocale?.Identifier.Code;
        foreach (LocAdjustment adjustment in locAdjustments)
        {
            if (adjustment.localeCode == code && adjustment.fontSize > 0f)
            {
                fontSize = adjustment.fontSize;
            }
        }

        rectTransform.sizeDelta = new Vector2(defaultWidth, rectTransform.sizeDelta.y);
        if (label != null && fontSize > 0f)
        {
            label.fontSize = fontSize;
        }
    }
}

/// <summary>
/// Links the active buttons below it for gamepad navigation, top to bottom.
/// </summary>
public class SingleAxisNavigationGroup : MonoBehaviour
{
    public List<Button> Order { get; } = new List<Button>();

    public void UpdateNavigation()
    {
        Order.Clear();
        Order.AddRange(GetComponentsInChildren<Button>(false));
    }
}

public class MenuNavigation : MonoBehaviour
{
    public Button Selected { get; private set; }

    public void Reselect()
    {
        Selected = GetComponentInChildren<Button>(false);
    }
}

public class LobbyInitializationMenu : MonoBehaviour
{
    public void OpenMenu()
    {
        gameObject.SetActive(true);
        Debug.Log("Opened the lobby initialization menu.");
    }
}

public class LobbyBrowser : MonoBehaviour
{
    private static List<string> sanctionedPublicLobbyCodes = new List<string>();

    public static void AddSanctionedLobbyCode(string code)
    {
        if (!sanctionedPublicLobbyCodes.Contains(code))
        {
            sanctionedPublicLobbyCodes.Add(code);
        }
    }

    public static bool CanViewCrossplayLobbies()
    {
        return GameManager.IsCrossplayAllowedBySystem;
    }
}

/// <summary>
/// The pause menu: a column of buttons whose labels are staggered sideways by
/// buttonHorizontalOffset, the exit button last.
/// </summary>
public class PauseMenu : MonoBehaviour
{
    public RectTransform menuButtonContainer;
    public Button exitGameButton;
    public Button inviteButton;
    public float buttonHorizontalOffset;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        UpdateButtonOffsets();
    }

    private void Update()
    {
        UpdateInviteButtonEnabled();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateInviteButtonEnabled()
    {
        if (inviteButton != null)
        {
            inviteButton.interactable = Mirror.NetworkClient.isConnected;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRectTransformDimensionsChange()
    {
        UpdateButtonOffsets();
    }

    private void UpdateButtonOffsets()
    {
        if (menuButtonContainer == null)
        {
            return;
        }

        int index = 0;
        foreach (Transform child in Enumerable.Range(0, menuButtonContainer.childCount).Select(menuButtonContainer.GetChild))
        {
            if (!child.gameObject.activeSelf)
            {
                continue;
            }

            TMP_Text label = child.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.rectTransform.anchoredPosition = new Vector2(index * buttonHorizontalOffset, 0f);
            }

            index++;
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(menuButtonContainer);
    }
}

/// <summary>
/// One message at a time over everything, with a title, a text and buttons; kept across scene
/// loads.
/// </summary>
public class FullScreenMessage : SingletonBehaviour<FullScreenMessage>
{
    public class MessageOptions
    {
        public MessageOptions(string message, string title = null, bool isError = false)
        {
            Message = message;
            Title = title;
            IsError = isError;
        }

        public string Message { get; }

        public string Title { get; }

        public bool IsError { get; }
    }

    public class ButtonEntry
    {
        public ButtonEntry(string text, Action action, bool requestSelect = false, bool isCloseButton = false, bool isDefault = false, bool isCancel = false)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; }

        public Action Action { get; }
    }

    private TMP_Text message;
    private string _title;
    private bool _isError;
    private bool _visible;
    private ButtonEntry[] _buttons = new ButtonEntry[0];

    public static bool SuppressClearOnNonOfflineSceneLoad { get; set; }

    public static bool IsDisplayingAnyMessage => HasInstance && Instance._visible;

    public static bool IsDisplayingError => IsDisplayingAnyMessage && Instance._isError;

    public static string CurrentTitle => IsDisplayingAnyMessage ? Instance._title : null;

    public static string CurrentText => IsDisplayingAnyMessage ? Instance.message.text : null;

    public static string[] CurrentButtons => IsDisplayingAnyMessage ? Instance._buttons.Select(b => b.Text).ToArray() : new string[0];

    public static void Show(MessageOptions options, ButtonEntry[] buttons)
    {
        FullScreenMessage instance = EnsureInstance();
        instance.message.text = options.Message;
        instance._title = options.Title;
        instance._isError = options.IsError;
        instance._buttons = buttons ?? new ButtonEntry[0];
        instance._visible = true;
    }

    public static void Hide()
    {
        if (HasInstance)
        {
            Instance._visible = false;
            Instance._buttons = new ButtonEntry[0];
        }
    }

    /// <summary>
    /// What a click on the button with this text does; false when no such button is shown.
    /// </summary>
    public static bool Press(string buttonText)
    {
        ButtonEntry entry = IsDisplayingAnyMessage ? Instance._buttons.FirstOrDefault(b => b.Text == buttonText) : null;
        entry?.Action?.Invoke();
        return entry != null;
    }

    private static FullScreenMessage EnsureInstance()
    {
        if (HasInstance)
        {
            return Instance;
        }

        var go = new GameObject("Full Screen Message", typeof(RectTransform));
        DontDestroyOnLoad(go);
        var text = new GameObject("Message", typeof(RectTransform), typeof(TextMeshProUGUI));
        text.transform.SetParent(go.transform, false);
        FullScreenMessage instance = go.AddComponent<FullScreenMessage>();
        instance.message = text.GetComponent<TextMeshProUGUI>();
        return instance;
    }

    private void Awake()
    {
        RegisterInstance();
    }
}
