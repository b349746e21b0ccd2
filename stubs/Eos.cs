// Stand-in for the Epic Online Services SDK (Epic.OnlineServices, Epic.OnlineServices.Lobby) and
// PlayEveryWare's EOSManager. The lobby service is a directory that the host fills: searches
// apply their parameters to each lobby's attributes, joins and leaves change membership, and
// every answer comes on a later frame. It also knows what only the service and the hosts know:
// whether a lobby's host can be reached and whether it has a multiplayer sanction.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Epic.OnlineServices.Lobby;
using UnityEngine;

namespace Epic.OnlineServices
{
    public enum Result
    {
        Success,
        InvalidParameters,
        NotFound,
        TimedOut,
        LimitExceeded
    }

    public enum AttributeType
    {
        Boolean,
        Int64,
        String
    }

    public enum ComparisonOp
    {
        Equal,
        NotEqual,
        AnyOf,
        NotAnyOf
    }

    public enum ExternalAccountType
    {
        Epic,
        Steam
    }

    /// <summary>
    /// Two ids are equal when their strings are.
    /// </summary>
    public sealed class ProductUserId
    {
        private readonly string _id;

        private ProductUserId(string id)
        {
            _id = id;
        }

        public static ProductUserId FromString(string id) => id == null ? null : new ProductUserId(id);

        public bool IsValid() => !string.IsNullOrEmpty(_id);

        public override string ToString() => _id;

        public override bool Equals(object obj) => obj is ProductUserId other && other._id == _id;

        public override int GetHashCode() => _id?.GetHashCode() ?? 0;

        public static bool operator ==(ProductUserId a, ProductUserId b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));

        public static bool operator !=(ProductUserId a, ProductUserId b) => !(a == b);
    }
}

namespace Epic.OnlineServices.Lobby
{
    public struct LobbySearchSetParameterOptions
    {
        public string Key;
        public object Value;
        public ComparisonOp ComparisonOp;
    }

    public struct LeaveLobbyOptions
    {
        public string LobbyId;
        public ProductUserId LocalUserId;
    }

    public struct LeaveLobbyCallbackInfo
    {
        public Result ResultCode;
    }

    public delegate void OnLeaveLobbyCallback(ref LeaveLobbyCallbackInfo data);

    public class LobbyInterface
    {
        public void LeaveLobby(ref LeaveLobbyOptions options, object clientData, OnLeaveLobbyCallback completionDelegate)
        {
            string lobbyId = options.LobbyId;
            ProductUserId user = options.LocalUserId;
            EngineLoop.After(LobbyService.AnswerSeconds, () =>
            {
                var info = new LeaveLobbyCallbackInfo { ResultCode = LobbyService.Leave(lobbyId, user) };
                completionDelegate(ref info);
            });
        }
    }

    /// <summary>
    /// One lobby as the service holds it. Attribute values are string, long or bool.
    /// </summary>
    public sealed class ServiceLobby
    {
        public string Id;
        public string OwnerId;
        public uint MaxMembers = 8;
        public Dictionary<string, object> Attributes = new Dictionary<string, object>(StringComparer.Ordinal);
        public bool HostReachable = true;
        public bool HostSanctioned;
        public readonly HashSet<string> Members = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The advertised players plus anyone who joined through the service.
        /// </summary>
        public bool IsFull => PlayerCount + Members.Count >= MaxMembers;

        private long PlayerCount => Attributes.TryGetValue("PLAYER_COUNT", out object v) && v is long n ? n : 0;
    }

    public static class LobbyService
    {
        /// <summary>
        /// How long the service takes to answer, in virtual seconds.
        /// </summary>
        public const double AnswerSeconds = 0.2;

        public static readonly List<ServiceLobby> Lobbies = new List<ServiceLobby>();

        /// <summary>
        /// Lobbies that pass every parameter, at most maxResults of them, in the directory's order.
        /// </summary>
        public static List<ServiceLobby> Search(IEnumerable<LobbySearchSetParameterOptions> parameters, uint maxResults)
        {
            return Lobbies.Where(l => parameters.All(p => Matches(l, p))).Take((int)maxResults).ToList();
        }

        public static ServiceLobby Find(string lobbyId) => Lobbies.FirstOrDefault(l => l.Id == lobbyId);

        public static ServiceLobby FindByOwner(string ownerId) => Lobbies.FirstOrDefault(l => l.OwnerId == ownerId);

        public static Result Join(string lobbyId, ProductUserId user)
        {
            ServiceLobby lobby = Find(lobbyId);
            if (lobby == null)
            {
                return Result.NotFound;
            }

            if (lobby.IsFull)
            {
                return Result.LimitExceeded;
            }

            lobby.Members.Add(user.ToString());
            return Result.Success;
        }

        public static Result Leave(string lobbyId, ProductUserId user)
        {
            ServiceLobby lobby = Find(lobbyId);
            return lobby != null && user != null && lobby.Members.Remove(user.ToString()) ? Result.Success : Result.NotFound;
        }

        /// <summary>
        /// A missing attribute fails Equal and AnyOf and passes NotEqual and NotAnyOf. AnyOf and
        /// NotAnyOf take ';'-separated values.
        /// </summary>
        private static bool Matches(ServiceLobby lobby, LobbySearchSetParameterOptions parameter)
        {
            bool present = lobby.Attributes.TryGetValue(parameter.Key, out object value);
            string actual = present ? Text(value) : null;
            string wanted = Text(parameter.Value);
            switch (parameter.ComparisonOp)
            {
                case ComparisonOp.Equal:
                    return present && actual == wanted;
                case ComparisonOp.NotEqual:
                    return !present || actual != wanted;
                case ComparisonOp.AnyOf:
                    return present && wanted.Split(';').Contains(actual);
                case ComparisonOp.NotAnyOf:
                    return !present || !wanted.Split(';').Contains(actual);
                default:
                    return false;
            }
        }

        private static string Text(object value)
        {
            return value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

namespace PlayEveryWare.EpicOnlineServices
{
    using Epic.OnlineServices;

    public class EOSManager
    {
        public static EOSSingleton Instance { get; } = new EOSSingleton();

        public class EOSSingleton
        {
            private readonly LobbyInterface _lobbyInterface = new LobbyInterface();

            /// <summary>
            /// The logged-in local user.
            /// </summary>
            public ProductUserId LocalUserId { get; } = ProductUserId.FromString("local-player");

            public ProductUserId GetProductUserId() => LocalUserId;

            public LobbyInterface GetEOSLobbyInterface() => _lobbyInterface;
        }
    }
}
