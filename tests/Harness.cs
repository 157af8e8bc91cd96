using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SocketIOClient;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The stand-in server of stubs/server on a free port, for the whole run.</summary>
public sealed class StubServer : IDisposable
{
    public readonly string Url;
    readonly Process process;

    public StubServer() : this(FreePort()) { }

    internal StubServer(int port)
    {
        process = Process.Start(new ProcessStartInfo("node", $"server.js {port}") { WorkingDirectory = Root("stubs/server"), RedirectStandardOutput = true });
        process.StandardOutput.ReadLine();
        Url = $"http://127.0.0.1:{port}";
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string Root(string path)
    {
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Viewer.slnx"))) dir = Path.GetDirectoryName(dir);
        return Path.Combine(dir, path);
    }

    public void Dispose() => process.Kill();
}

[CollectionDefinition("scenes")]
public class ScenesCollection : ICollectionFixture<StubServer> { }

/// <summary>A fresh world with the example's scenes registered against the stand-in server.</summary>
[Collection("scenes")]
public abstract class SceneTest : IDisposable
{
    protected string url;
    protected Presenter presenter;

    protected SceneTest(StubServer server)
    {
        url = server.Url;
        Engine.Reset();
        Scenes.Register(url);
    }

    public void Dispose() => presenter?.Dispose();

    protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

    protected static void Frames(int count = 1)
    {
        for (int i = 0; i < count; i++) Engine.Frame();
    }

    protected static void RunUntil(Func<bool> done, double seconds = 10)
    {
        for (Stopwatch clock = Stopwatch.StartNew(); !done(); Thread.Sleep(5))
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out");
            Engine.Frame();
        }
    }

    protected static void Load(string scene)
    {
        SceneManager.LoadScene(scene);
        Engine.Frame();
    }

    /// <summary>Behind the sign-in: scene 0 with the product set and the channel joined, as a
    /// successful login leaves it; the presenter is in the same room.</summary>
    protected NetworkManager Join(string productID = "TA9", string passcode = null)
    {
        passcode ??= productID + Guid.NewGuid().ToString("N");
        presenter?.Dispose();
        presenter = new Presenter(url, passcode);
        SceneManager.LoadScene(0);
        Frames(2);
        NetworkManager nm = Find<NetworkManager>();
        nm.assetLoaderManager.productID = productID;
        nm.Connect(passcode);
        Joined(nm, passcode);
        return nm;
    }

    /// <summary>Waits until the viewer's "retrieve info" reaches the presenter with this channel.</summary>
    protected void Joined(NetworkManager nm, string channel) => RunUntil(() =>
    {
        if (nm.assetLoaderManager.productID != null) nm.RetrieveLatestInfo();
        Thread.Sleep(20);
        return presenter.Take("retrieve info") is string json && json.Contains(channel);
    });

    /// <summary>Joined, and the presenter's "load" has shown the model in "AR Android".</summary>
    protected NetworkManager View(string asset = "ta9_maxillary_molar", string productID = "TA9")
    {
        NetworkManager nm = Join(productID);
        presenter.Emit("load", asset);
        RunUntil(() => nm.CurrentModel != null && presenter.Take("retrieve info") != null);
        return nm;
    }
}

/// <summary>The presenter's side of the channel, played with SocketIOClient.</summary>
public sealed class Presenter : IDisposable
{
    readonly ConcurrentQueue<(string name, string json)> received = new ConcurrentQueue<(string, string)>();
    readonly SocketIO client;

    public Presenter(string url, string room)
    {
        client = new SocketIO(new Uri(url + "/control-model"), new SocketIOOptions { Path = "/socket.io" });
        client.OnAny((name, context) =>
        {
            received.Enqueue((name, context.RawText));
            return Task.CompletedTask;
        });
        client.ConnectAsync().Wait();
        client.EmitAsync("join", new object[] { room }).Wait();
    }

    public void Emit(string name, object arg) => client.EmitAsync(name, new[] { arg }).Wait();

    /// <summary>The raw packet of the next event of that name; the events before it are dropped.</summary>
    public string Take(string name)
    {
        while (received.TryDequeue(out (string name, string json) e))
            if (e.name == name) return e.json;
        return null;
    }

    public void Dispose() => client.Dispose();
}
