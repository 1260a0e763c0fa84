// Working replacement for ZENRIRIXCore.Modules.Net (the maker's core library), written from its callers in src/.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using ZENRIRIXCore.Diagnostics;

namespace ZENRIRIXCore.Modules.Net
{
    /// <summary>Which side of a session this process is, read from NetworkManager.Singleton.</summary>
    public static class NetworkRole
    {
        /// <summary>A running session in which this process is the server.</summary>
        public static bool IsListeningServer()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager != null && manager.IsListening && manager.IsServer;
        }

        public static bool IsServerFlagSet()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager != null && manager.IsServer;
        }

        public static bool IsServerOrNoManager()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager == null || manager.IsServer;
        }

        /// <summary>The server, or a session without networking.</summary>
        public static bool IsServerOrNotListening()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager == null || !manager.IsListening || manager.IsServer;
        }
    }

    /// <summary>
    /// Named messages through the current session's CustomMessagingManager, delivered reliably and
    /// in order. Without a running session nothing is sent.
    /// </summary>
    public static class NamedMessages
    {
        public static bool IsServerMessage(ulong senderClientId)
        {
            return senderClientId == NetworkManager.ServerClientId;
        }

        public static void SendToAll(string messageName, FastBufferWriter writer)
        {
            CustomMessagingManager messaging = Messaging();
            messaging?.SendNamedMessageToAll(messageName, writer, NetworkDelivery.ReliableSequenced);
        }

        public static void SendToClient(string messageName, ulong clientId, FastBufferWriter writer)
        {
            CustomMessagingManager messaging = Messaging();
            messaging?.SendNamedMessage(messageName, clientId, writer, NetworkDelivery.ReliableSequenced);
        }

        public static void SendToServer(string messageName, FastBufferWriter writer)
        {
            CustomMessagingManager messaging = Messaging();
            messaging?.SendNamedMessage(messageName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        private static CustomMessagingManager Messaging()
        {
            NetworkManager manager = NetworkManager.Singleton;
            return manager != null && manager.IsListening ? manager.CustomMessagingManager : null;
        }
    }

    /// <summary>One named message and the handler that receives it.</summary>
    public sealed class NamedMessageHandler
    {
        public NamedMessageHandler(string name, CustomMessagingManager.HandleNamedMessageDelegate handler)
        {
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public string Name { get; }
        public CustomMessagingManager.HandleNamedMessageDelegate Handler { get; }
    }

    /// <summary>
    /// A set of named-message handlers kept registered on the running session. EnsureRegistered is
    /// called repeatedly: it registers once a session is listening, does nothing while that session
    /// lasts, and registers again for a new session; Detach unregisters (a later EnsureRegistered
    /// registers again).
    /// </summary>
    public sealed class NamedMessageRegistration
    {
        private readonly string _label;
        private readonly NamedMessageHandler[] _handlers;
        private NetworkManager _manager;
        private CustomMessagingManager _messaging;

        public NamedMessageRegistration(string label, params NamedMessageHandler[] handlers)
        {
            _label = label ?? string.Empty;
            _handlers = handlers ?? Array.Empty<NamedMessageHandler>();
        }

        /// <summary>Raised after the handlers were registered on a manager.</summary>
        public event Action<NetworkManager> Registered;

        /// <summary>Raised before the handlers are unregistered from a manager.</summary>
        public event Action<NetworkManager> Unregistering;

        /// <summary>Registered on the current, still listening session.</summary>
        public bool IsRegistered
        {
            get
            {
                NetworkManager manager = NetworkManager.Singleton;
                return _messaging != null
                    && manager != null
                    && ReferenceEquals(manager, _manager)
                    && manager.IsListening
                    && ReferenceEquals(manager.CustomMessagingManager, _messaging);
            }
        }

        public void EnsureRegistered()
        {
            if (IsRegistered)
            {
                return;
            }

            // Registered on a session that has ended or been replaced: let go of it first.
            if (_messaging != null)
            {
                Detach();
            }

            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || manager.CustomMessagingManager == null)
            {
                return;
            }

            CustomMessagingManager messaging = manager.CustomMessagingManager;
            foreach (NamedMessageHandler handler in _handlers)
            {
                if (handler != null)
                {
                    messaging.RegisterNamedMessageHandler(handler.Name, handler.Handler);
                }
            }

            _manager = manager;
            _messaging = messaging;
            Raise(Registered, manager, "registered");
        }

        public void Detach()
        {
            CustomMessagingManager messaging = _messaging;
            NetworkManager manager = _manager;
            if (messaging == null)
            {
                return;
            }

            Raise(Unregistering, manager, "unregistering");
            foreach (NamedMessageHandler handler in _handlers)
            {
                if (handler != null)
                {
                    messaging.UnregisterNamedMessageHandler(handler.Name);
                }
            }

            _manager = null;
            _messaging = null;
        }

        private void Raise(Action<NetworkManager> callbacks, NetworkManager manager, string stage)
        {
            if (callbacks == null)
            {
                return;
            }

            // Each subscriber is isolated, so one failing callback does not stop the others.
            foreach (Delegate callback in callbacks.GetInvocationList())
            {
                try
                {
                    ((Action<NetworkManager>)callback)(manager);
                }
                catch (Exception exception)
                {
                    ModuleLog.ShipSystems?.LogWarning("[Net] '" + _label + "' " + stage + " callback threw: " + exception);
                }
            }
        }
    }

    /// <summary>
    /// Protocol revisions the modules of this process advertise, so a mismatch between installs can
    /// be detected by comparing them.
    /// </summary>
    public static class ModuleHandshakeService
    {
        private static readonly Dictionary<string, KeyValuePair<int, string>> Published =
            new Dictionary<string, KeyValuePair<int, string>>(StringComparer.OrdinalIgnoreCase);

        public static void Publish(string module, int protocolRevision, string version)
        {
            if (string.IsNullOrEmpty(module))
            {
                throw new ArgumentException("A module name is required.", nameof(module));
            }

            Published[module] = new KeyValuePair<int, string>(protocolRevision, version ?? string.Empty);
        }

        public static bool TryGet(string module, out int protocolRevision, out string version)
        {
            protocolRevision = 0;
            version = null;
            if (module == null || !Published.TryGetValue(module, out KeyValuePair<int, string> entry))
            {
                return false;
            }

            protocolRevision = entry.Key;
            version = entry.Value;
            return true;
        }
    }
}
