// Stand-in for Unity's Localization package: the selected Locale, the event raised when it
// changes, a string database of the game's own texts, and LocalizeStringEvent, which sets a
// label from that database whenever the language changes.
using System;
using System.Collections.Generic;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code)
        {
            Code = code;
        }

        public string Code { get; }
    }

    public class Locale
    {
        public Locale(string code)
        {
            Identifier = new LocaleIdentifier(code);
        }

        public LocaleIdentifier Identifier { get; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        private static Locale _selectedLocale = new Locale("en");

        public static event Action<Locale> SelectedLocaleChanged;

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();

        public static Locale SelectedLocale
        {
            get { return _selectedLocale; }
            set
            {
                _selectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }
    }

    /// <summary>
    /// Texts by table and key, per locale code; a locale without the entry gets the English one,
    /// and a missing entry gives the key.
    /// </summary>
    public class LocalizedStringDatabase
    {
        private readonly Dictionary<(string table, string key, string locale), string> _entries =
            new Dictionary<(string, string, string), string>();

        public void SetString(string table, string key, string text, string localeCode = "en")
        {
            _entries[(table, key, localeCode)] = text;
        }

        public string GetLocalizedString(string table, string key)
        {
            string code = LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
            if (_entries.TryGetValue((table, key, code), out string text) ||
                _entries.TryGetValue((table, key, "en"), out text))
            {
                return text;
            }

            return key;
        }
    }
}

namespace UnityEngine.Localization.Components
{
    using UnityEngine.Localization.Settings;

    public class LocalizeStringEvent : MonoBehaviour
    {
        public string tableName = "UI";
        public string entryKey;
        public TMPro.TMP_Text target;

        public void RefreshString()
        {
            if (target != null && !string.IsNullOrEmpty(entryKey))
            {
                target.text = LocalizationSettings.StringDatabase.GetLocalizedString(tableName, entryKey);
            }
        }

        private void Awake()
        {
            LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;
            RefreshString();
        }

        private void OnDestroy()
        {
            LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
        }

        private void OnSelectedLocaleChanged(Locale locale)
        {
            RefreshString();
        }
    }
}
