using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Epic.OnlineServices.Lobby;
using LanmevelHost;
using UnityEngine;
using Xunit;

// The stand-in game is one world on one thread; tests take turns in it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanmevel.Tests;

/// <summary>
/// Boots the host example with a settings file written from the given lines, and the lobbies
/// given, as a player would start it.
/// </summary>
internal static class TestHost
{
    public static GameHost Boot(string config = "", IEnumerable<ServiceLobby>? lobbies = null, string? region = "eu", string? timeZone = "Europe/Paris", bool offline = false, string? steam = null)
    {
        string path = Path.Combine(Path.GetTempPath(), $"lanmevel-test-{Environment.ProcessId}.cfg");
        File.WriteAllText(path, "[General]\nDebugLogging = true\n" + config);
        var host = new GameHost();
        host.Boot(new HostOptions { ConfigFile = path, Region = region, TimeZone = timeZone, Offline = offline, SteamLocation = steam });
        if (lobbies != null)
        {
            LobbyService.Lobbies.AddRange(lobbies);
        }

        return host;
    }

    /// <summary>
    /// A public lobby of this version that every default filter lets through.
    /// </summary>
    public static ServiceLobby Lobby(string id, long players = 4, string region = "eu", string timeZone = "Europe/Paris", string course = "Meadows", long progress = 2, long length = 9, uint max = 8)
    {
        var lobby = new ServiceLobby { Id = id, OwnerId = "host-" + id, MaxMembers = max };
        lobby.Attributes["GAME_VERSION"] = "1.0.0";
        lobby.Attributes["PLATFORM"] = "1";
        lobby.Attributes["LOBBY_NAME"] = "Lobby " + id;
        lobby.Attributes["LOBBY_VISIBILITY"] = 0L;
        lobby.Attributes["PASSWORD_REQUIRED"] = false;
        // The game keeps sanctioned join codes for the whole process, so each lobby gets its own.
        lobby.Attributes["JOIN_CODE"] = Guid.NewGuid().ToString("N")[..12];
        lobby.Attributes["REGION"] = region;
        lobby.Attributes["TIME_ZONE"] = timeZone;
        lobby.Attributes["PLAYER_COUNT"] = players;
        lobby.Attributes["COURSE_NAME"] = course;
        lobby.Attributes["COURSE_PROGRESS"] = progress;
        lobby.Attributes["COURSE_LENGTH"] = length;
        lobby.Attributes["GAME_MODE"] = "FreeForAll";
        return lobby;
    }

    /// <summary>
    /// Runs the quick match on until it has joined, or ends on a message that asks the player.
    /// </summary>
    public static void Complete()
    {
        EngineLoop.RunUntil(() => !EngineLoop.HasPendingWork || FullScreenMessage.CurrentButtons.Length > 1 || FullScreenMessage.IsDisplayingError, 60);
    }

    public static void QuickMatch(GameHost host)
    {
        host.RunStep("click:Lanmevel");
        Complete();
    }

    /// <summary>
    /// Lobby ids in the order of the last ranking that the plug-in logged.
    /// </summary>
    public static List<string> LastRanking()
    {
        var log = BepInEx.Logging.Logger.History;
        int start = log.FindLastIndex(l => l.Contains("eligible public lobbies"));
        return log.Skip(start + 1).TakeWhile(l => l.Contains("] #") || l.Contains("]   #"))
            .Select(l => l[(l.LastIndexOf(" id=", StringComparison.Ordinal) + 4)..]).ToList();
    }

    public static bool Logged(string text) => BepInEx.Logging.Logger.History.Any(l => l.Contains(text));

    public static string? ConnectedLobby() => Mirror.NetworkClient.isConnected ? BEosLobbyManager.CurrentLobby.Id : null;

    public static ConfigEntry<T> Setting<T>(string section, string key)
    {
        var plugin = Chainloader.ManagerObject.GetComponent<Plugin>();
        Assert.True(plugin.Config.TryGetEntry(section, key, out ConfigEntry<T> entry));
        return entry;
    }

    public static List<string> ChildNames(GameHost host)
    {
        var column = host.MainMenuColumn()!;
        return Enumerable.Range(0, column.childCount).Select(i => column.GetChild(i).name).ToList();
    }
}
