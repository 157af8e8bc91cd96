// Stand-in for BestHTTP's Socket.IO client (not BestHTTP's code): the members NetworkManager calls,
// handing on to the NuGet package SocketIOClient. Events reach the handlers on the frame loop,
// through the queue that HTTPUpdateDelegator, a hidden kept object, drains in its Update.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP
{
    public sealed class HTTPUpdateDelegator : MonoBehaviour
    {
        static HTTPUpdateDelegator instance;
        readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();

        internal static HTTPUpdateDelegator Instance
        {
            get
            {
                if (instance != null) return instance;
                var host = new GameObject("HTTP Update Delegator");
                DontDestroyOnLoad(host);
                return instance = host.AddComponent<HTTPUpdateDelegator>();
            }
        }

        internal void Enqueue(Action action) => queue.Enqueue(action);

        void Update()
        {
            while (queue.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}

namespace BestHTTP.SocketIO
{
    public delegate void SocketIOCallback(Socket socket, Packet packet, params object[] args);

    /// <summary>URL in BestHTTP's form, http://host:port/socket.io/; a namespace's socket connects
    /// as soon as it is asked for.</summary>
    public sealed class SocketManager
    {
        readonly Uri uri;
        readonly Dictionary<string, Socket> sockets = new Dictionary<string, Socket>();
        internal readonly HTTPUpdateDelegator pump = HTTPUpdateDelegator.Instance;

        public SocketManager(Uri uri) { this.uri = uri; }

        public Socket this[string nsp] =>
            sockets.TryGetValue(nsp, out Socket s) ? s : sockets[nsp] = new Socket(this, new Uri(uri, nsp), uri.AbsolutePath.TrimEnd('/'));
    }

    public sealed class Socket
    {
        readonly SocketIOClient.SocketIO client;
        readonly HTTPUpdateDelegator pump;
        readonly Dictionary<string, List<SocketIOCallback>> handlers = new Dictionary<string, List<SocketIOCallback>>();
        bool closing;

        internal Socket(SocketManager manager, Uri nsp, string path)
        {
            pump = manager.pump;
            client = new SocketIOClient.SocketIO(nsp, new SocketIOClient.SocketIOOptions { Path = path });
            client.OnConnected += (sender, e) => Raise(new Packet("[\"connect\"]"));
            // The server dropping the connection raises "disconnect"; this client's own Disconnect does not.
            client.OnDisconnected += (sender, reason) =>
            {
                if (!closing) Raise(new Packet(JsonSerializer.Serialize(new[] { "disconnect", reason })));
            };
            client.OnAny((name, context) =>
            {
                Raise(new Packet(context.RawText));
                return Task.CompletedTask;
            });
            Run(client.ConnectAsync());
        }

        public void On(string eventName, SocketIOCallback callback)
        {
            if (!handlers.TryGetValue(eventName, out List<SocketIOCallback> list)) handlers[eventName] = list = new List<SocketIOCallback>();
            list.Add(callback);
        }

        public void Emit(string eventName, params object[] args) => Run(client.EmitAsync(eventName, args));

        public void Disconnect()
        {
            closing = true;
            Run(client.DisconnectAsync());
        }

        void Raise(Packet packet) => pump.Enqueue(() =>
        {
            if (handlers.TryGetValue(packet.EventName, out List<SocketIOCallback> list))
                foreach (SocketIOCallback callback in list.ToList()) callback(this, packet, packet.Args);
        });

        void Run(Task task) => task.ContinueWith(t => pump.Enqueue(() => Debug.LogError(t.Exception.InnerException.Message)), TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>One event as the server sent it: a JSON array of the event name and its arguments.</summary>
    public sealed class Packet
    {
        readonly JsonElement[] items;

        internal Packet(string json) { items = JsonDocument.Parse(json).RootElement.EnumerateArray().ToArray(); }

        internal string EventName => items[0].GetString();

        /// <summary>The decoded arguments: a string stays a string, anything else is a JsonElement.</summary>
        internal object[] Args => items.Skip(1).Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : (object)e).ToArray();

        /// <summary>The arguments' JSON text without the event name, and without the array's brackets when asked.</summary>
        public string RemoveEventName(bool removeArrayMarks)
        {
            string args = string.Join(",", items.Skip(1).Select(e => e.GetRawText()));
            return removeArrayMarks ? args : "[" + args + "]";
        }
    }
}
