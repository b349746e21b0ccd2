// Stand-in for the Mirror networking library: NetworkClient and NetworkServer state, a
// NetworkManager that starts and stops a client over a Transport, NetworkAuthenticator. A client
// connects through the transport; once connected the server sends it to the online scene, and a
// transport disconnect stops the client.
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public static class NetworkClient
    {
        public static bool active { get; internal set; }

        public static bool isConnected { get; internal set; }
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }
    }

    public abstract class Transport : MonoBehaviour
    {
        public Action OnClientConnected;
        public Action OnClientDisconnected;

        public abstract void ClientConnect(string address);

        public abstract void ClientDisconnect();
    }

    public abstract class NetworkAuthenticator : MonoBehaviour
    {
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;

        public string networkAddress = "localhost";
        public Transport transport;
        public NetworkAuthenticator authenticator;
        public string onlineScene;

        public virtual void StartClient()
        {
            if (transport == null || NetworkClient.active)
            {
                return;
            }

            NetworkClient.active = true;
            transport.OnClientConnected += OnTransportConnected;
            transport.OnClientDisconnected += OnTransportDisconnected;
            transport.ClientConnect(networkAddress);
        }

        /// <summary>
        /// Stops the client; the game decides which scene comes next.
        /// </summary>
        public virtual void StopClient()
        {
            if (!NetworkClient.active)
            {
                return;
            }

            OnStopClient();
            if (transport != null)
            {
                transport.OnClientConnected -= OnTransportConnected;
                transport.OnClientDisconnected -= OnTransportDisconnected;
                transport.ClientDisconnect();
            }

            NetworkClient.active = false;
            NetworkClient.isConnected = false;
        }

        public virtual void OnStopClient()
        {
        }

        /// <summary>
        /// A manager that goes away takes its client with it.
        /// </summary>
        private void OnDestroy()
        {
            StopClient();
            if (singleton == this)
            {
                singleton = null;
            }
        }

        /// <summary>
        /// The server's order to load its scene.
        /// </summary>
        public virtual void ClientChangeScene(string newSceneName)
        {
            SceneManager.LoadScene(newSceneName);
        }

        private void OnTransportConnected()
        {
            NetworkClient.isConnected = true;
            if (!string.IsNullOrEmpty(onlineScene))
            {
                ClientChangeScene(onlineScene);
            }
        }

        private void OnTransportDisconnected()
        {
            StopClient();
        }
    }
}
