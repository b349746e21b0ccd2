/*
 * Reaches the plug-in's internal localization class and key enum by reflection. TextsFor selects a
 * locale and reads the text for every key, so comparing two results compares whole tables. The
 * tests cover locale code fallback, relabeling live menu buttons and Format's handling of too few
 * arguments.
 */
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Xunit;
using static Lanmevel.Tests.TestHost;

namespace Lanmevel.Tests;

/// <summary>
/// The plug-in's texts follow the game's selected language.
/// </summary>
public class LocalizationTests
{
    /// <summary>
    /// The null-forgiving operator hides a failed lookup, so a renamed type first shows up as a
    /// null reference in the tests.
    /// </summary>
    private static readonly Type Texts = typeof(Plugin).Assembly.GetType("Lanmevel.LanmevelLocalization")!;
    private static readonly Type TextKey = typeof(Plugin).Assembly.GetType("Lanmevel.LanmevelTextKey")!;

    private static string Label(Transform button) => button.GetComponentInChildren<TMP_Text>(true).text;

    [Fact]
    public void SwitchingLanguageRelabelsTheButtonsAndTheGameDoesNotOverwriteThem()
    {
        var host = Boot(lobbies: new[] { Lobby("first") });
        var column = host.MainMenuColumn()!;

        host.RunStep("locale:fr");
        // The relabel is given three frames to happen after the locale changes.
        EngineLoop.RunFrames(3);

        Assert.Equal("Partie rapide", Label(column.Find("Lanmevel")));
        // The game's own button keeps its English label, so only the plug-in's text follows the
        // locale here.
        Assert.Equal("Start game", Label(column.Find("Start game")));

        QuickMatch(host);
        host.RunStep("pause");
        host.RunStep("locale:de");

        Assert.Equal("Spiel suchen", Label(host.FindPauseMenu()!.menuButtonContainer.Find("Lanmevel Find New Match Button")));
    }

    private static string[] TextsFor(string? code)
    {
        LocalizationSettings.SelectedLocale = code == null ? null : new Locale(code);
        MethodInfo get = Texts.GetMethod("Get", BindingFlags.Static | BindingFlags.NonPublic)!;
        return Enum.GetValues(TextKey).Cast<object>().Select(key => (string)get.Invoke(null, new[] { key })!).ToArray();
    }

    /// <summary>
    /// Matching ignores case, and regional and script variants fall back to a shared table. An
    /// underscore separator is not recognized, and blank or null codes fall back to English.
    /// </summary>
    [Theory]
    [InlineData("ZH-tw", "zh-TW")]
    [InlineData("fr-CA", "fr")]
    [InlineData("zh-Hant", "zh-TW")]
    [InlineData("zh-HK", "zh-TW")]
    [InlineData("zh-Hans", "zh-CN")]
    [InlineData("zh", "zh-CN")]
    [InlineData("es-MX", "es-ES")]
    [InlineData("es", "es-ES")]
    [InlineData("pt-PT", "pt-BR")]
    [InlineData("zh_TW", "en")]
    [InlineData(" ", "en")]
    [InlineData(null, "en")]
    public void LocaleCodeResolvesToItsTable(string? code, string table)
    {
        Assert.Equal(TextsFor(table), TextsFor(code));
    }

    [Fact]
    public void LatinAmericanSpanishKeepsItsOwnTable()
    {
        Assert.NotEqual(TextsFor("es-ES"), TextsFor("es-419"));
    }

    [Fact]
    public void FormatWithTooFewArgumentsReturnsTheTemplate()
    {
        LocalizationSettings.SelectedLocale = new Locale("en");
        MethodInfo format = Texts.GetMethod("Format", BindingFlags.Static | BindingFlags.NonPublic)!;

        // The JoiningAttempt template has three placeholders but gets two arguments. Format
        // returns the template unchanged instead of throwing.
        object text = format.Invoke(null, new[] { Enum.Parse(TextKey, "JoiningAttempt"), new object[] { "Sunday", 2 } })!;

        Assert.Equal("Joining \"{0}\" ({1}/{2})...", text);
    }
}
