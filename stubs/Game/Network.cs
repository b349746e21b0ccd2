// Stand-in for the golf game's networking and lobby classes that the plug-in patches and reads:
// BNetworkManager with its EOS transport, BClientAuthenticator, BEosAuthManager, BEosLobbyManager,
// BEosLobby, BEosLobbySearchResult, CourseManager and DrivingRangeManager. They talk to the
// stand-in EOS lobby service and Mirror; patched methods are not inlined, so Harmony's patches
// take.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Mirror;
using PlayEveryWare.EpicOnlineServices;
using UnityEngine;

/// <summary>
/// Game networking and lobby classes run on the virtual frame loop, with each service answer
/// scheduled as a timer through EngineLoop.After. BNetworkManager registers itself as Mirror's
/// singleton, sets the driving range as its online scene, and keeps IsChangingScene true while a
/// scene load runs. EosTransport looks up the lobby owned by the address after ConnectSeconds and
/// reports a connect or a disconnect; a counter makes a later connect or a disconnect cancel an
/// earlier pending answer. BEosLobbyManager's search, join and leave load service lobbies into
/// BEosLobby objects, turning each attribute into a bool, long or string. Leave clears the shared
/// CurrentLobby only if it still holds the lobby being left.
/// </summary>
public enum TransportType
{
    PlayerTransport_EOS
}

public enum DisconnectReason
{
    Stopped,
    Kicked,
    LobbyClosed,
    HostNotFound,
    Timeout
}

public class BNetworkManager : NetworkManager
{
    public const string DrivingRangeScene = "DrivingRange";

    public Transport eosTransport;

    public static new BNetworkManager singleton => NetworkManager.singleton as BNetworkManager;

    public static bool IsOfflineOrLoggedOut { get; set; }

    public static bool CurrentlyPlayingOffline { get; set; }

    public static bool IsChangingScene { get; private set; }

    /// <summary>
    /// A lobby that an invite asked to join once the main menu is up.
    /// </summary>
    public static string EosLobbyToConnectToFromMainMenu { get; set; }

    private void Awake()
    {
        NetworkManager.singleton = this;
        onlineScene = DrivingRangeScene;
    }

    /// <summary>
    /// The stand-in plays online over EOS only.
    /// </summary>
    private void SetTransport(TransportType type)
    {
        transport = eosTransport;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnStopClient()
    {
    }

    public override void ClientChangeScene(string newSceneName)
    {
        IsChangingScene = true;
        try
        {
            base.ClientChangeScene(newSceneName);
        }
        finally
        {
            IsChangingScene = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayDisconnectReasonMessage(DisconnectReason reason)
    {
        FullScreenMessage.Show(
            new FullScreenMessage.MessageOptions(LocalizationManager.GetString(StringTable.ErrorPopups, "DISCONNECT_" + reason), isError: true),
            new[] { new FullScreenMessage.ButtonEntry(Localization.UI.MISC_Ok, FullScreenMessage.Hide, isCloseButton: true) });
    }

    /// <summary>
    /// The server dropped this client with a reason: the message first, then back to the main
    /// menu.
    /// </summary>
    public void OnServerDisconnect(DisconnectReason reason)
    {
        if (!NetworkClient.active)
        {
            return;
        }

        DisplayDisconnectReasonMessage(reason);
        GameManager.ExitToMainMenu(false, false, null);
    }
}

/// <summary>
/// Connects to a lobby's host by its product user id, through the lobby service: a host that can
/// be reached answers after a few frames, one that can't drops the connection.
/// </summary>
public class EosTransport : Transport
{
    public const double ConnectSeconds = 0.5;

    private int _attempt;

    public override void ClientConnect(string address)
    {
        int attempt = ++_attempt;
        EngineLoop.After(ConnectSeconds, () =>
        {
            if (attempt != _attempt)
            {
                return;
            }

            ServiceLobby lobby = LobbyService.FindByOwner(address);
            if (lobby != null && lobby.HostReachable)
            {
                OnClientConnected?.Invoke();
            }
            else
            {
                OnClientDisconnected?.Invoke();
            }
        });
    }

    public override void ClientDisconnect()
    {
        _attempt++;
    }
}

public class BClientAuthenticator : NetworkAuthenticator
{
    public int eosPrivateLobbyCode;

    public bool IsClientCancelingAuthentication { get; set; }

    /// <summary>
    /// Asks the service whether the user has a multiplayer sanction.
    /// </summary>
    public static async UniTask<bool> CheckHasMultiplayerSanction(ProductUserId userId)
    {
        await UniTask.WaitForSeconds((float)LobbyService.AnswerSeconds);
        ServiceLobby lobby = LobbyService.FindByOwner(userId?.ToString());
        return lobby != null && lobby.HostSanctioned;
    }
}

public static class BEosAuthManager
{
    public class ExternalAccountInfo
    {
        public string AccountId;
        public ExternalAccountType AccountIdType;
    }

    public static ExternalAccountInfo LocalUserExternalAccountInfo { get; } = new ExternalAccountInfo { AccountId = "76561190000000001", AccountIdType = ExternalAccountType.Steam };
}

public class BEosLobbyAttribute
{
    public AttributeType Type;
    public string StringValue;
    public long LongValue;
    public bool BoolValue;

    internal static BEosLobbyAttribute From(object value)
    {
        switch (value)
        {
            case bool b:
                return new BEosLobbyAttribute { Type = AttributeType.Boolean, BoolValue = b };
            case long l:
                return new BEosLobbyAttribute { Type = AttributeType.Int64, LongValue = l };
            default:
                return new BEosLobbyAttribute { Type = AttributeType.String, StringValue = value?.ToString() };
        }
    }
}

public class BEosLobby
{
    public enum OngoingProcessStatus
    {
        None,
        Joining,
        Leaving
    }

    public string Id { get; private set; }

    public ProductUserId OwnerId { get; private set; }

    public uint MaxMembers { get; private set; }

    public OngoingProcessStatus ProcessStatus { get; private set; }

    public Dictionary<string, BEosLobbyAttribute> Attributes { get; } = new Dictionary<string, BEosLobbyAttribute>(StringComparer.Ordinal);

    public bool IsValid() => !string.IsNullOrEmpty(Id);

    public bool IsOwner(ProductUserId userId) => OwnerId != null && OwnerId == userId;

    internal void Load(ServiceLobby lobby)
    {
        Clear();
        Id = lobby.Id;
        OwnerId = ProductUserId.FromString(lobby.OwnerId);
        MaxMembers = lobby.MaxMembers;
        foreach (KeyValuePair<string, object> attribute in lobby.Attributes)
        {
            Attributes[attribute.Key] = BEosLobbyAttribute.From(attribute.Value);
        }
    }

    internal void Reset() => Clear();

    internal void ChangeStatus(OngoingProcessStatus status) => SetProcessStatus(status);

    private void Clear()
    {
        Id = null;
        OwnerId = null;
        MaxMembers = 0;
        Attributes.Clear();
        ProcessStatus = OngoingProcessStatus.None;
    }

    private void SetProcessStatus(OngoingProcessStatus status)
    {
        ProcessStatus = status;
    }
}

public class BEosLobbySearchResult
{
    public Result result;
    private readonly List<BEosLobby> _lobbies;

    internal BEosLobbySearchResult(Result result, List<BEosLobby> lobbies)
    {
        this.result = result;
        _lobbies = lobbies;
    }

    public void GetLobbies(ref List<BEosLobby> lobbies)
    {
        lobbies.AddRange(_lobbies);
    }
}

/// <summary>
/// The game's side of the EOS lobby service: one current lobby, and searches, joins and leaves
/// that answer through callbacks.
/// </summary>
public static class BEosLobbyManager
{
    public enum JoinFailureReason
    {
        None,
        NetworkError,
        NotFound,
        LobbyFull
    }

    /// <summary>
    /// The platforms a crossplay search accepts, as ';'-separated account type numbers.
    /// </summary>
    public static string compatibleAccountTypesFilter = "0;1";

    public static BEosLobby CurrentLobby { get; } = new BEosLobby();

    private static ProductUserId LocalUser => EOSManager.Instance.GetProductUserId();

    public static LobbySearchSetParameterOptions GetLobbySearchParameter(string key, object value, ComparisonOp comparisonOp)
    {
        return new LobbySearchSetParameterOptions { Key = key, Value = value, ComparisonOp = comparisonOp };
    }

    public static void FindLobbies(uint maxResults, List<LobbySearchSetParameterOptions> parameters, Action<BEosLobbySearchResult> onComplete)
    {
        var snapshot = new List<LobbySearchSetParameterOptions>(parameters);
        EngineLoop.After(LobbyService.AnswerSeconds, () =>
        {
            var lobbies = new List<BEosLobby>();
            foreach (ServiceLobby found in LobbyService.Search(snapshot, maxResults))
            {
                var lobby = new BEosLobby();
                lobby.Load(found);
                lobbies.Add(lobby);
            }

            onComplete?.Invoke(new BEosLobbySearchResult(lobbies.Count > 0 ? Result.Success : Result.NotFound, lobbies));
        });
    }

    public static void JoinLobby(string lobbyId, bool crossplayAllowed, Action<Result, JoinFailureReason> onComplete)
    {
        CurrentLobby.ChangeStatus(BEosLobby.OngoingProcessStatus.Joining);
        EngineLoop.After(LobbyService.AnswerSeconds, () =>
        {
            Result result = LobbyService.Join(lobbyId, LocalUser);
            if (result == Result.Success)
            {
                CurrentLobby.Load(LobbyService.Find(lobbyId));
            }
            else
            {
                CurrentLobby.ChangeStatus(BEosLobby.OngoingProcessStatus.None);
            }

            JoinFailureReason reason = result == Result.Success
                ? JoinFailureReason.None
                : (result == Result.NotFound ? JoinFailureReason.NotFound : JoinFailureReason.LobbyFull);
            onComplete?.Invoke(result, reason);
        });
    }

    public static void LeaveLobby(Action<Result> onComplete)
    {
        if (!CurrentLobby.IsValid())
        {
            onComplete?.Invoke(Result.NotFound);
            return;
        }

        string lobbyId = CurrentLobby.Id;
        CurrentLobby.ChangeStatus(BEosLobby.OngoingProcessStatus.Leaving);
        EngineLoop.After(LobbyService.AnswerSeconds, () =>
        {
            Result result = LobbyService.Leave(lobbyId, LocalUser);
            if (CurrentLobby.Id == lobbyId)
            {
                CurrentLobby.Reset();
            }

            onComplete?.Invoke(result);
        });
    }
}

public class DrivingRangeManager : SingletonBehaviour<DrivingRangeManager>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        RegisterInstance();
    }
}

/// <summary>
/// A course being played. When the server's ending RPC runs here, the players go back to the
/// driving range.
/// </summary>
public class CourseManager : SingletonBehaviour<CourseManager>
{
    public const string CourseScene = "Course";

    private void Awake()
    {
        RegisterInstance();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartClient()
    {
    }

    /// <summary>
    /// What the server's RpcInformEndingCourse calls on this client.
    /// </summary>
    public void RpcInformEndingCourse()
    {
        UserCode_RpcInformEndingCourse();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UserCode_RpcInformEndingCourse()
    {
        if (BNetworkManager.singleton != null)
        {
            BNetworkManager.singleton.ClientChangeScene(BNetworkManager.DrivingRangeScene);
        }
    }
}
