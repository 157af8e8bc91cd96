/*
 * Tests the model pipeline. AssetLoaderManager downloads bundles from the stub server through a
 * bounded queue, and the "AR Android" scene's ARAndroidManager places the loaded model, lists its
 * features and drives the panels, camera switch and channel controls. Loader tests call
 * loadAssetBundle directly with a callback that records bundle names. Scene tests go through View,
 * so the model is already under Current3DModel when they begin. Downloads finish over several
 * frames, so every wait steps frames until the queue empties or the model appears.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR;
using Xunit;

/// <summary>AssetLoaderManager on the NetworkManager object, as scene 0 holds it.</summary>
public class AssetLoaderTests : SceneTest
{
    public AssetLoaderTests(StubServer server) : base(server) { }

    /// <summary>
    /// Bundle names passed to the callback, in order; xUnit creates a fresh instance, and so a
    /// fresh list, for each test.
    /// </summary>
    readonly List<string> loaded = new List<string>();

    /// <summary>
    /// Loading "Main Menu" brings in the NetworkManager object that carries the AssetLoaderManager.
    /// </summary>
    AssetLoaderManager Loader()
    {
        Load("Main Menu");
        return Find<AssetLoaderManager>();
    }

    void Loaded(AssetBundle bundle, string instruction) => loaded.Add(bundle.name);

    [Fact]
    public void BundlesComeByFolderAndLowerCaseNameAndOnlyTheLatestReachesTheCallback()
    {
        AssetLoaderManager loader = Loader();
        Image indicator = new GameObject("Indicator").AddComponent<Image>();
        // A mixed-case name is fetched lower-cased from the product's folder, and the indicator is
        // shown from the moment of the call.
        loader.loadAssetBundle("TA9", "TA9_Maxillary_Molar", "", Loaded, indicator);
        Assert.True(indicator.enabled);
        RunUntil(() => loaded.Count == 1);
        Assert.Equal("ta9_maxillary_molar", loaded[0]);

        // The canine is superseded by the skull before it finishes, so only the latest request
        // reaches the callback, yet both requests leave the queue.
        loader.loadAssetBundle("TA9", "ta9_mandibular_canine", "", Loaded, indicator);
        loader.loadAssetBundle("HN3", "hn3_skull", "", Loaded, indicator);
        RunUntil(() => loader.getNumberOfLoaderInQueue() == 0);
        Assert.Equal(new[] { "ta9_maxillary_molar", "hn3_skull" }, loaded);
        // The indicator is hidden once the queue is empty.
        Assert.False(indicator.enabled);
        // A bare loader keeps its built-in base URL, unlike the scene's loader, which is
        // registered against the stub server.
        Assert.Equal("https://assets.example/AssetBundles/VRAR/Android/", new GameObject().AddComponent<AssetLoaderManager>().mainWebURLForAssets);
    }

    [Fact]
    public void ADownloadedBundleIsKeptByItsUrl()
    {
        // The first download comes from a private server that is killed when the using ends. The
        // second request for the same name still succeeds, so it is served from what was kept
        // under that URL.
        AssetLoaderManager loader = Loader();
        using (var own = new StubServer())
        {
            loader.mainWebURLForAssets = own.Url + "/AssetBundles/VRAR/Android/";
            loader.loadAssetBundle("HN3", "hn3_skull", "", Loaded, null);
            RunUntil(() => loader.getNumberOfLoaderInQueue() == 0);
        }
        loader.loadAssetBundle("HN3", "hn3_skull", "", Loaded, null);
        RunUntil(() => loader.getNumberOfLoaderInQueue() == 0);
        Assert.Equal(new[] { "hn3_skull", "hn3_skull" }, loaded);
    }

    [Fact]
    public void NamesInFlightAreIgnoredAndPastElevenTheOldestIsDropped()
    {
        AssetLoaderManager loader = Loader();
        // Twelve requests leave eleven in the queue, because past eleven the oldest, n0, is
        // dropped.
        for (int i = 0; i < 12; i++) loader.loadAssetBundle("TA9", "n" + i, "", Loaded, null);
        Assert.Equal(11, loader.getNumberOfLoaderInQueue());

        // n5 is still in flight, so asking for it again is ignored and the needed asset stays n11.
        loader.loadAssetBundle("TA9", "n5", "", Loaded, null);
        Assert.Equal("n11", loader.currentNeededAsset);
        // n0 was dropped, so it is requested anew and becomes the needed asset.
        loader.loadAssetBundle("TA9", "n0", "", Loaded, null);
        Assert.Equal("n0", loader.currentNeededAsset);
    }

    [Fact]
    public void AFailedDownloadIsLoggedAndNothingIsCalled()
    {
        AssetLoaderManager loader = Loader();
        // Console output is captured for the download and restored in finally, even if the wait
        // times out.
        var log = new StringWriter();
        TextWriter console = System.Console.Out;
        System.Console.SetOut(log);
        try
        {
            loader.loadAssetBundle("TA9", "missing", "", Loaded, null);
            RunUntil(() => loader.getNumberOfLoaderInQueue() == 0);
        }
        finally
        {
            System.Console.SetOut(console);
        }
        // The logged location is made of the base URL, the product folder and the bundle name.
        Assert.Contains($"UNABLE TO LOAD ASSET BUNDLE AT LOCATION: {url}/AssetBundles/VRAR/Android/TA9/missing", log.ToString());
        Assert.Empty(loaded);
    }
}

/// <summary>The "AR Android" scene, opened by the presenter's "load".</summary>
public class ARAndroidTests : SceneTest
{
    public ARAndroidTests(StubServer server) : base(server) { }

    /// <summary>
    /// Each access searches the scene afresh, so these properties stay valid across scene loads.
    /// </summary>
    static ARAndroidManager Manager => Find<ARAndroidManager>();
    static GameObject Current3DModel => Manager.Current3DModel;
    static Text[] Rows => Manager.FeatureListContentPanel.GetComponentsInChildren<Text>();

    [Fact]
    public void StartShowsTheModelWithItsCaseFeatures()
    {
        NetworkManager nm = View();
        // The model is tagged "Model" and parented under Current3DModel, its features start hidden
        // and the backdrop is opaque. Long feature names are cut to 25 characters followed by
        // "...".
        Assert.Equal("Model", nm.CurrentModel.tag);
        Assert.Same(Current3DModel.transform, nm.CurrentModel.transform.parent);
        Assert.False(GameObject.Find("mesiobuccal_cusp").GetComponent<MeshRenderer>().enabled);
        Assert.Equal(1, Manager.BackgroundDisplayer.color.a);
        Assert.Equal(new[] { "Mesiobuccal and distobucc...", "Palatal root" }, Rows.Select(t => t.text));
    }

    [Fact]
    public void StartLoadsFromTheProductsFolderOnceTheCameraIsAllowed()
    {
        // Both needed-asset fields are set by hand so the scene's start loads the skull without a
        // presenter event; the model is named after the instantiated bundle.
        NetworkManager nm = Join("HN3");
        nm.CurrentNeededAsset = nm.assetLoaderManager.currentNeededAsset = "hn3_skull";
        Load("AR Android");
        RunUntil(() => nm.CurrentModel != null);
        Assert.Equal("hn3_skull(Clone)", nm.CurrentModel.name);
    }

    [Fact]
    public void ANewAssetReplacesTheModelAndFreesItsMeshes()
    {
        NetworkManager nm = View();
        GameObject old = nm.CurrentModel;
        // The old model and its shared mesh both compare equal to null after the swap, and only
        // one object tagged "Model" remains.
        Mesh mesh = old.GetComponentInChildren<MeshFilter>().sharedMesh;
        presenter.Emit("load", "ta9_mandibular_canine");
        RunUntil(() => nm.CurrentModel != null && nm.CurrentModel.name == "ta9_mandibular_canine(Clone)");
        Assert.True(old == null);
        Assert.True(mesh == null);
        Assert.Single(GameObject.FindGameObjectsWithTag("Model"));
    }

    [Fact]
    public void AFeatureRowTogglesItsFeatureAndIsTheOnlyOneHighlighted()
    {
        View();
        // Each row's button toggles its group and hides the other one, and only the active row's
        // Image is opaque.
        Manager.ToogleFeaturePanel();
        Button[] rows = Manager.FeatureListContentPanel.GetComponentsInChildren<Button>();
        rows[0].onClick.Invoke();
        Assert.True(GameObject.Find("mesiobuccal_cusp").GetComponent<MeshRenderer>().enabled);
        rows[1].onClick.Invoke();
        Assert.False(GameObject.Find("mesiobuccal_cusp").GetComponent<MeshRenderer>().enabled);
        Assert.True(GameObject.Find("palatal_root").GetComponent<MeshRenderer>().enabled);
        Assert.Equal(new[] { 0f, 1f }, rows.Select(r => r.GetComponent<Image>().color.a));
    }

    [Fact]
    public void PanelsAreNeverBothOpenAndSettingsHideTheModel()
    {
        View();
        // Opening settings hides the model, opening either panel closes the other, and closing
        // settings shows the model again.
        Manager.ToggleSettingsPanel();
        Assert.True(Manager.SettingsPanel.activeSelf);
        Assert.False(Current3DModel.activeSelf);
        Manager.ToogleFeaturePanel();
        Assert.True(Manager.FeaturePanel.activeSelf);
        Assert.False(Manager.SettingsPanel.activeSelf);
        Manager.ToggleSettingsPanel();
        Assert.False(Manager.FeaturePanel.activeSelf);
        Manager.ToggleSettingsPanel();
        Assert.True(Current3DModel.activeSelf);
    }

    [Fact]
    public void TheCameraSwitchPlaysOrPausesTheCameraBehindTheModel()
    {
        NetworkManager nm = View();
        var camera = (WebCamTexture)Manager.BackgroundDisplayer.texture;
        // SwitchToggled reads isOn. Off pauses the camera, makes the backdrop transparent and
        // greys the switch; on resumes the camera, restores opacity and recolours the switch.
        Manager.CameraSwitch.isOn = false;
        Manager.SwitchToggled(Manager.CameraSwitch);
        Assert.False(camera.isPlaying);
        Assert.Equal(0, Manager.BackgroundDisplayer.color.a);
        Assert.Equal(new Color(0.5f, 0.5f, 0.5f), Manager.CameraSwitch.GetComponent<Image>().color);

        Manager.CameraSwitch.isOn = true;
        Manager.SwitchToggled(Manager.CameraSwitch);
        Assert.True(camera.isPlaying);
        Assert.Equal(1, Manager.BackgroundDisplayer.color.a);
        Assert.Equal(new Color(0.84f, 0.121f, 0f), Manager.CameraSwitch.GetComponent<Image>().color);
        // The model stays under Current3DModel through both toggles.
        Assert.Same(Current3DModel.transform, nm.CurrentModel.transform.parent);
    }

    [Fact]
    public void SwitchChannelJoinsTheTypedChannelAndTheModelStillFollows()
    {
        NetworkManager nm = View();
        // The first call shows the channel field and its button, and a second call hides them.
        Manager.EnableSwitchChannelInputField();
        Assert.True(Manager.SwitchChannelInputField.gameObject.activeSelf && Manager.SwitchChannelButton.gameObject.activeSelf);

        string channel = "TA9" + System.Guid.NewGuid().ToString("N");
        // The presenter moves to the new room before the viewer types its name, so Joined can
        // catch the viewer's "retrieve info" there.
        presenter = new Presenter(url, channel);
        Manager.SwitchChannelInputField.text = channel;
        Manager.SwitchChannelButton.onClick.Invoke();
        Joined(nm, channel);
        // A rotate sent from the new room reaching the model shows that the viewer now listens
        // there.
        presenter.Emit("model rotate", new { rotation = new[] { 0, 45, 0 } });
        RunUntil(() => nm.CurrentModel.transform.rotation == Quaternion.Euler(0, 45, 0));

        Manager.EnableSwitchChannelInputField();
        Assert.False(Manager.SwitchChannelInputField.gameObject.activeSelf || Manager.SwitchChannelButton.gameObject.activeSelf);
    }

    [Fact]
    public void SwitchToVRKeepsTheModelWhichTheViewerReusesLater()
    {
        NetworkManager nm = View();
        GameObject model = nm.CurrentModel;
        // SwitchToVR moves the model to the scene root at (0,0,1) and keeps it alive through the
        // scene change.
        Manager.SwitchToVR();
        Frames();
        Assert.Equal("VR", SceneManager.GetActiveScene().name);
        Assert.Equal(new Vector3(0, 0, 1), model.transform.position);
        Assert.Null(model.transform.parent);

        // Reloading "AR Android" reuses the kept object instead of loading a new one, and parents
        // it under Current3DModel again.
        Load("AR Android");
        Frames(2);
        Assert.Same(model, nm.CurrentModel);
        Assert.Same(Current3DModel.transform, model.transform.parent);
    }

    [Fact]
    public void LogOutTurnsXROffLeavesTheChannelAndGoesBackToSceneZero()
    {
        NetworkManager nm = View();
        // XR is switched on first so the test can see LogOut switch it off; the NetworkManager
        // object is destroyed and build index 0 becomes active.
        XRSettings.enabled = true;
        Manager.LogOut();
        Frames(2);
        Assert.False(XRSettings.enabled);
        Assert.True(nm == null);
        Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);

        // With the channel left, a later "load" is not handled and the scene stays at index 0.
        presenter.Emit("load", "ta9_maxillary_molar");
        Thread.Sleep(300);
        Frames(3);
        Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
    }

    [Fact]
    public void LockAndUnlockTheTouchController()
    {
        View();
        // Locking and unlocking disable and re-enable the ModelTouchController on Current3DModel.
        Manager.LockController();
        Assert.False(Current3DModel.GetComponent<ModelTouchController>().enabled);
        Manager.UnlockController();
        Assert.True(Current3DModel.GetComponent<ModelTouchController>().enabled);
    }
}
