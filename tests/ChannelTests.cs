/*
 * Drives NetworkManager's socket channel from the presenter's side. Each test joins a room through
 * SceneTest.Join or View, emits presenter events with Presenter.Emit, and then steps frames with
 * RunUntil until the viewer's scene shows the effect. Join loads scene 0 and waits until the
 * viewer's own "retrieve info" reaches the presenter carrying the room name, so any event emitted
 * after it lands in the same room. Tests that need a server they can stop start their own
 * StubServer and register the scenes against its URL. Disposing that server kills it, and the
 * viewer sees this as a server disconnect.
 */
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>NetworkManager's channel: the presenter's events through the stand-in relay.</summary>
public class ChannelTests : SceneTest
{
    /// <summary>
    /// xUnit passes every test class the shared StubServer of the scenes collection; the base
    /// constructor resets the engine and registers the scenes against its URL.
    /// </summary>
    public ChannelTests(StubServer server) : base(server) { }

    [Fact]
    public void ConnectJoinsTheRoomWithThePasscodeAndDisconnectLeavesIt()
    {
        // Passing an explicit passcode makes viewer and presenter share the room "TA9room42"
        // instead of a fresh random one.
        NetworkManager nm = Join("TA9", "TA9room42");

        nm.Disconnect();
        // After leaving the room, a presenter "load" must not reach the viewer. The sleeps give
        // the socket time to deliver anything it still would, and the three frames let any queued
        // handler run before CurrentNeededAsset is checked.
        Thread.Sleep(300);
        presenter.Emit("load", "ta9_maxillary_molar");
        Thread.Sleep(300);
        Frames(3);
        Assert.Null(nm.CurrentNeededAsset);
    }

    [Fact]
    public void LoadSetsTheNeededAssetAndOpensTheViewerFromSceneZero()
    {
        NetworkManager nm = Join();
        // Join leaves the viewer in scene 0. A "load" there records the asset name and also
        // switches to "AR Android", which the loop waits for.
        presenter.Emit("load", "ta9_maxillary_molar");
        RunUntil(() => SceneManager.GetActiveScene().name == "AR Android");
        Assert.Equal("ta9_maxillary_molar", nm.CurrentNeededAsset);
    }

    [Fact]
    public void AReconnectJoinsAgainAndHandlesEachEventOnce()
    {
        // nm is declared outside the first using so that it outlives the first server.
        NetworkManager nm;
        using (var own = new StubServer())
        {
            // The engine is reset and registered against a private server, so that killing it
            // disconnects only this viewer; url keeps its address so the server can be reopened on
            // the same port.
            Engine.Reset();
            Scenes.Register(url = own.Url);
            nm = Join("TA9", "TA9again");
        }
        // A new server on the same port lets the viewer's client reconnect to the unchanged URL.
        using (new StubServer(new System.Uri(url).Port))
        {
            // The earlier presenter was connected to the killed server, so a new one joins the
            // same room.
            presenter = new Presenter(url, "TA9again");
            // Joined polls until the reconnected viewer's "retrieve info" reaches the new
            // presenter, which shows the viewer rejoined the room.
            Joined(nm, "TA9again");
            presenter.Emit("swipe began", "a");
            presenter.Emit("swipe move", new { position = new[] { 1, 2, 3 } });
            presenter.Emit("swipe began", "b");
            RunUntil(() => GameObject.Find("b") != null);
            // A single "swipe move" must add exactly one point to line "a"; a handler registered
            // twice by the reconnect would give a count of two.
            Assert.Equal(1, GameObject.Find("a").GetComponent<LineRenderer>().positionCount);
        }
    }
}

/// <summary>
/// Covers each channel event handler, on a viewer that has either joined the room or already shown
/// a model through View.
/// </summary>
public class ChannelEventTests : SceneTest
{
    public ChannelEventTests(StubServer server) : base(server) { }

    /// <summary>
    /// Looks up a part of the loaded model by GameObject name and returns its renderer; fails with
    /// a NullReferenceException if no object has that name.
    /// </summary>
    static MeshRenderer Part(string name) => GameObject.Find(name).GetComponent<MeshRenderer>();

    [Fact]
    public void RetrieveInfoAppliesTheWholeStateForTA9()
    {
        NetworkManager nm = View();
        presenter.Emit("retrieve info", new { position = new[] { 1, 2, 3 }, rotation = new[] { 0, 90, 0 }, color = new[] { 1, 0, 0 }, width = 0.5, modelTagOpacity = new[] { "enamel_transparent", "pulp_none" }, isLocked = true });
        // The swipe width is polled as the sign that the packet has been handled, and the
        // remaining fields are checked afterwards.
        RunUntil(() => nm.GetComponent<SwipeTracker>().CurrentSwipeWidth == 0.5f);

        // Sent position (1,2,3) is read back as local (1,2,4): for TA9 the model sits one unit
        // further along z than the presenter's coordinates.
        Assert.Equal(new Vector3(1, 2, 4), nm.CurrentModel.transform.localPosition);
        Assert.Equal(Quaternion.Euler(0, 90, 0), nm.CurrentModel.transform.rotation);
        Assert.Equal(new Color(1, 0, 0, 1), nm.GetComponent<SwipeTracker>().CurrentColor);
        // TA9 entries take the form "part_material". "enamel_transparent" gives Enamel a material
        // of that name, and a "none" suffix disables the renderer, as with Pulp.
        Assert.Equal("enamel_transparent", Part("Enamel").material.name);
        Assert.False(Part("Pulp").enabled);
    }

    [Fact]
    public void RetrieveInfoForOtherProductsSitsDeeperHidesAnnotationsAndSetsMaterialsByName()
    {
        NetworkManager nm = View("hn3_skull", "HN3");
        // The muscles feature is turned on first, so the test can see "retrieve info" hide it
        // again.
        nm.GetComponent<ModelPropertySettings>().ToggleFeature("muscles");
        // Other products use "Part:material" entries. "Missing" names no part, and the entries
        // after it must still be applied. "clear" disables a renderer, a material name is assigned
        // by name, and "glass" swaps in a double-sided shader.
        presenter.Emit("retrieve info", new { position = new[] { 0, 0, 0 }, rotation = new[] { 0, 0, 0 }, color = new[] { 0, 0, 1 }, width = 1, modelTagOpacity = new[] { "Missing:clear", "Enamel:clear", "Dentin:enamel_opaque", "Pulp:glass" } });
        // A sent z of 0 comes back as 9, so non-TA9 models sit deeper than TA9's offset of one.
        RunUntil(() => nm.CurrentModel.transform.localPosition.z == 9);

        Assert.False(Part("masseter").enabled);
        Assert.False(Part("Enamel").enabled);
        Assert.Equal("enamel_opaque", Part("Dentin").material.name);
        Assert.Equal("Ciconia Studio/Double Sided/Standard/Diffuse", Part("Pulp").material.shader.name);
    }

    [Fact]
    public void RotatePositionByDeltaAndReset()
    {
        NetworkManager nm = View();
        Transform model = nm.CurrentModel.transform;
        presenter.Emit("model rotate", new { rotation = new[] { 10, 20, 30 } });
        // Rotation is absolute: the world rotation becomes exactly the sent Euler angles.
        RunUntil(() => model.rotation == Quaternion.Euler(10, 20, 30));

        presenter.Emit("model position", new { position = new[] { 1, 0, 2 } });
        // The sent position is added to the model's base of (0,0,1), so (1,0,2) gives (1,0,3).
        RunUntil(() => model.position == new Vector3(1, 0, 3));
        // The same position sent twice leaves the model at (1,0,3), so the offset is applied to
        // the base and not accumulated. The rotate emitted after it is the marker that both events
        // were handled.
        presenter.Emit("model position", new { position = new[] { 1, 0, 2 } });
        presenter.Emit("model rotate", new { rotation = new[] { 0, 0, 0 } });
        RunUntil(() => model.rotation == Quaternion.identity);
        Assert.Equal(new Vector3(1, 0, 3), model.position);

        // The empty string is only a placeholder argument. After the reset the model is at
        // (1,0,1): x keeps the last offset while z returns to its base.
        presenter.Emit("reset model", "");
        RunUntil(() => model.position == new Vector3(1, 0, 1));
    }

    [Fact]
    public void ModelOpacityForTA9HidesWithNoneAndSetsTagMaterials()
    {
        View();
        // For TA9 a "_none" suffix disables the part's renderer. Any other suffix is assigned as
        // the material name and leaves the renderer enabled.
        presenter.Emit("model opacity", new { modelTagOpacity = new[] { "enamel_none", "dentin_transparent" } });
        RunUntil(() => !Part("Enamel").enabled);
        Assert.Equal("dentin_transparent", Part("Dentin").material.name);
        Assert.True(Part("Dentin").enabled);
    }

    [Fact]
    public void KeyFeatureShowsOneGroupAtATimeAndTheSameKeyTwiceHidesIt()
    {
        View();
        // One key shows every part of its group, here both buccal cusps.
        presenter.Emit("key feature", "cusps");
        RunUntil(() => Part("mesiobuccal_cusp").enabled);
        Assert.True(Part("distobuccal_cusp").enabled);

        presenter.Emit("key feature", "roots");
        // Choosing a different key hides the previous group while showing the new one.
        RunUntil(() => Part("palatal_root").enabled);
        Assert.False(Part("mesiobuccal_cusp").enabled);

        // Sending the key that is already shown toggles its group off.
        presenter.Emit("key feature", "roots");
        RunUntil(() => !Part("palatal_root").enabled);
    }

    [Fact]
    public void ClippingPlanesSetTheMainCamerasNearPlane()
    {
        View();
        // The presenter sends a double, which reaches the camera as the float 0.05f and is
        // compared exactly.
        presenter.Emit("clipping planes", new { clippingPlanesNear = 0.05 });
        RunUntil(() => Camera.main.nearClipPlane == 0.05f);
    }

    [Fact]
    public void SwipesDrawLinesInTheCurrentColourAndWidthAndAreDestroyed()
    {
        Join();
        // Colour and width are captured when a swipe begins. "first" keeps green and width 0.2
        // even though the colour changes before "second" begins, which takes blue.
        presenter.Emit("swipe color", new { color = new[] { 0, 1, 0 } });
        presenter.Emit("swipe width", new { width = 0.2 });
        presenter.Emit("swipe began", "first");
        presenter.Emit("swipe move", new { position = new[] { 1, 2, 3 } });
        presenter.Emit("swipe move", new { position = new[] { 4, 5, 6 } });
        presenter.Emit("swipe color", new { color = new[] { 0, 0, 1 } });
        presenter.Emit("swipe began", "second");
        // Waiting for "second" to exist also means every event emitted before it on the same
        // connection has been handled.
        RunUntil(() => GameObject.Find("second") != null);

        LineRenderer first = GameObject.Find("first").GetComponent<LineRenderer>();
        // Two moves give two points, and the last one sits at index 1.
        Assert.Equal(2, first.positionCount);
        Assert.Equal(new Vector3(4, 5, 6), first.GetPosition(1));
        Assert.Equal(new Color(0, 1, 0), first.startColor);
        Assert.Equal(0.2f, first.startWidth);
        Assert.Equal(new Color(0, 0, 1), GameObject.Find("second").GetComponent<LineRenderer>().endColor);
        Frames();
        Assert.Equal("Swipe", first.material.name);

        presenter.Emit("swipes destroy", "");
        // "swipes destroy" removes every line; "first" compares equal to null once Unity has
        // destroyed its object.
        RunUntil(() => first == null && GameObject.Find("second") == null);
    }

    [Fact]
    public void ServerDisconnectGoesBackToSceneZeroAndThereReportsTheChannel()
    {
        using (var own = new StubServer())
        {
            Engine.Reset();
            Scenes.Register(url = own.Url);
            View();
        }
        // Leaving the using kills the private server and drops the viewer's connection, which
        // sends it from "AR Android" back to build index 0.
        RunUntil(() => SceneManager.GetActiveScene().buildIndex == 0);

        using (var own = new StubServer())
        {
            Engine.Reset();
            Scenes.Register(url = own.Url);
            Join();
            // Start is disabled by hand so the test can see the disconnect handler enable it
            // again.
            Find<MainMenuManager>().StartButton.interactable = false;
        }
        // In scene 0 the disconnect is reported as the main menu's login message instead of a
        // scene change.
        RunUntil(() => Find<MainMenuManager>().LoginMessage.text == "Channel is unavailable");
        Assert.True(Find<MainMenuManager>().StartButton.interactable);
    }
}
