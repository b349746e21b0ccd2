// Stand-in for Facepunch's Steamworks wrapper: SteamClient.IsValid, SteamNetworkingUtils' relay
// ping location and ping estimate, and Steamworks.Data.NetPingLocation. A ping location is written
// in the stand-in's own format, "relay=ms" pairs joined by ',' (say "fra=20,ams=31"); the estimate
// to a remote location is the best sum over the relays both sides share.
using System;
using System.Collections.Generic;
using System.Globalization;
using Steamworks.Data;
using UnityEngine;

namespace Steamworks
{
    public static class SteamClient
    {
        public static bool IsValid { get; private set; }

        /// <summary>
        /// What the Steam client knows of this machine's relays; it is measured only after
        /// InitRelayNetworkAccess.
        /// </summary>
        internal static string LocalRelays;

        /// <summary>
        /// Starts the Steam client with this machine's relay pings, in the stand-in's format.
        /// </summary>
        public static void Init(string localRelays)
        {
            IsValid = true;
            LocalRelays = localRelays;
            SteamNetworkingUtils.LocalPingLocation = null;
        }

        public static void Shutdown()
        {
            IsValid = false;
            LocalRelays = null;
            SteamNetworkingUtils.LocalPingLocation = null;
        }
    }

    public static class SteamNetworkingUtils
    {
        /// <summary>
        /// Frames that measuring the relays takes.
        /// </summary>
        private const int MeasureFrames = 4;

        private static bool _measuring;

        public static NetPingLocation? LocalPingLocation { get; internal set; }

        public static void InitRelayNetworkAccess()
        {
            if (!SteamClient.IsValid || _measuring || LocalPingLocation.HasValue)
            {
                return;
            }

            _measuring = true;
            EngineLoop.After(MeasureFrames * EngineLoop.FrameSeconds, () =>
            {
                _measuring = false;
                if (SteamClient.IsValid)
                {
                    LocalPingLocation = NetPingLocation.TryParseFromString(SteamClient.LocalRelays);
                }
            });
        }

        /// <summary>
        /// -1 when the local location is not known or no relay is shared.
        /// </summary>
        public static int EstimatePingTo(NetPingLocation target)
        {
            if (!LocalPingLocation.HasValue)
            {
                return -1;
            }

            int best = -1;
            foreach (KeyValuePair<string, int> relay in LocalPingLocation.Value.Relays)
            {
                if (target.Relays.TryGetValue(relay.Key, out int remote) && (best < 0 || relay.Value + remote < best))
                {
                    best = relay.Value + remote;
                }
            }

            return best;
        }
    }
}

namespace Steamworks.Data
{
    public struct NetPingLocation
    {
        internal Dictionary<string, int> Relays;

        /// <summary>
        /// Null when the text holds no well-formed "relay=ms" pair.
        /// </summary>
        public static NetPingLocation? TryParseFromString(string text)
        {
            var relays = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (string pair in (text ?? string.Empty).Split(','))
            {
                string[] parts = pair.Split('=');
                if (parts.Length == 2 && parts[0].Trim().Length > 0 &&
                    int.TryParse(parts[1].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int ms))
                {
                    relays[parts[0].Trim()] = ms;
                }
            }

            return relays.Count == 0 ? (NetPingLocation?)null : new NetPingLocation { Relays = relays };
        }
    }
}
