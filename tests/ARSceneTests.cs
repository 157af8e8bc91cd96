using Lean.Touch;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.XR.iOS;
using Xunit;

/// <summary>The iOS "AR" scene with the ARKit stand-in.</summary>
public class ARSceneTests : SceneTest
{
    public ARSceneTests(StubServer server) : base(server) { }

    static ARManager Manager => Find<ARManager>();
    static UnityARSessionNativeInterface Session => UnityARSessionNativeInterface.GetARSessionNativeInterface();

    NetworkManager ViewAR(string productID = "TA9", string asset = "ta9_maxillary_molar")
    {
        NetworkManager nm = Join(productID);
        nm.CurrentNeededAsset = asset;
        Load("AR");
        RunUntil(() => nm.CurrentModel != null && presenter.Take("retrieve info") != null);
        return nm;
    }

    /// <summary>
    /// The model counts as locked only when all four controls are off: rotate, scale and translate
    /// on the AR model, and the touch controller on the 3D model. A false result only means at
    /// least one of them is still on.
    /// </summary>
    static bool Locked(ARManager m) =>
        !m.CurrentARModel.GetComponent<LeanRotate>().enabled && !m.CurrentARModel.GetComponent<LeanScale>().enabled
        && !m.CurrentARModel.GetComponent<LeanTranslate>().enabled && !m.Current3DModel.GetComponent<ModelTouchController>().enabled;

    /// <summary>
    /// Every pose is turned 30 degrees about y and has unit scale, so the placement test can check
    /// the rotation as well as the position taken from the hit.
    /// </summary>
    static Matrix4x4 Pose(float x, float y, float z) => Matrix4x4.TRS(new Vector3(x, y, z), Quaternion.Euler(0, 30, 0), new Vector3(1, 1, 1));

    [Fact]
    public void StartResetsTheSessionAndRetagsHN3Parts()
    {
        // The plane is added before the scene starts. The empty hit test after loading, together
        // with one tracking reset, shows that starting the session dropped it.
        Session.AddPlane(new Rect(0, 0, 1, 1), Pose(0, 0, 0));
        NetworkManager nm = ViewAR("HN3", "hn3_skull");
        Assert.Equal(UnityARAlignment.UnityARAlignmentGravity, Session.configuration.alignment);
        Assert.Equal(UnityARPlaneDetection.Horizontal, Session.configuration.planeDetection);
        Assert.Equal(1, Session.trackingResets);
        Assert.Empty(Session.HitTest(new ARPoint { x = 0.5, y = 0.5 }, ARHitTestResultType.ARHitTestResultTypeHorizontalPlane));

        Assert.Equal("Model", nm.CurrentModel.tag);
        Assert.Equal("bone", GameObject.Find("Enamel").tag);
        Assert.Equal("brain", GameObject.Find("Dentin").tag);
        Assert.Equal("brainstem", GameObject.Find("Pulp").tag);
        Assert.Equal("annotation", GameObject.Find("masseter").tag);
        Assert.False(GameObject.Find("masseter").GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void TheSwitchChoosesTheARViewOrThe3DViewRenderedIntoATexture()
    {
        NetworkManager nm = ViewAR();
        ARManager m = Manager;
        Assert.True(m.ARCamera.gameObject.activeSelf && m.UnityARCameraManager.gameObject.activeSelf);
        Assert.False(m.FakeCamera.gameObject.activeSelf || m.ModelDisplayer.enabled);
        Assert.Same(m.CurrentARModel.transform, nm.CurrentModel.transform.parent);
        Assert.False(Locked(m));

        // The AR model is moved away first, so the next check shows the model still ends up at
        // local (0, 0, 1) under the 3D holder.
        m.CurrentARModel.transform.position = new Vector3(2, 0, 0);
        m.CameraSwitch.isOn = false;
        m.SwitchToggled(m.CameraSwitch);
        Assert.Equal(new Vector3(0, 0, 1), nm.CurrentModel.transform.localPosition);
        Assert.True(m.FakeCamera.gameObject.activeSelf && m.ModelDisplayer.enabled);
        Assert.False(m.ARCamera.gameObject.activeSelf || m.CurrentARModel.activeSelf);
        Assert.Equal(new[] { 960, 540, 24 }, new[] { m.FakeCamera.targetTexture.width, m.FakeCamera.targetTexture.height, m.FakeCamera.targetTexture.depth });
        Assert.Same(m.FakeCamera.targetTexture, m.ModelDisplayer.texture);
        Assert.Same(m.Current3DModel.transform, nm.CurrentModel.transform.parent);
        Assert.False(m.CurrentARModel.GetComponent<LeanRotate>().enabled);

        // A second call, with isOn still false, must free the first texture by the next frame. The
        // check uses == because a destroyed Unity object compares equal to null while the
        // reference itself stays set.
        RenderTexture first = m.FakeCamera.targetTexture;
        m.SwitchToggled(m.CameraSwitch);
        Frames();
        Assert.True(first == null);
    }

    [Fact]
    public void ADoubleTapPlacesTheModelOnThePreferredHit()
    {
        ViewAR();
        Transform placed = Manager.CurrentARModel.transform;
        // The touch at (640, 360) is the centre of the default 1280 by 720 screen, which is
        // viewport (0.5, 0.5). The touches are cleared after one frame so later frames see no tap.
        void DoubleTap()
        {
            Input.SetTouches(new Touch { position = new Vector2(640, 360), phase = TouchPhase.Began, tapCount = 2 });
            Frames();
            Input.SetTouches();
        }

        // With no plane or feature point the hit test finds nothing, and the model stays at the
        // origin.
        DoubleTap();
        Assert.Equal(Vector3.zero, placed.position);
        Session.AddFeaturePoint(new Vector2(0.5f, 0.5f), Pose(1, 0, 2));
        DoubleTap();
        Assert.Equal(new Vector3(1, 0, 2), placed.position);
        // A plane hit replaces the feature point's pose even though this plane's rect, 0 to 0.1 on
        // each axis, doesn't reach the tap at 0.5. The next plane's rect, 0.4 to 0.6, does reach
        // it, and that plane wins over this one.
        Session.AddPlane(new Rect(0, 0, 0.1f, 0.1f), Pose(0, -1, 3));
        DoubleTap();
        Assert.Equal(new Vector3(0, -1, 3), placed.position);
        Assert.Equal(Quaternion.Euler(0, 30, 0), placed.rotation);
        Session.AddPlane(new Rect(0.4f, 0.4f, 0.2f, 0.2f), Pose(2, 0, 0));
        DoubleTap();
        Assert.Equal(new Vector3(2, 0, 0), placed.position);
    }

    [Fact]
    public void PanelsSwitchChannelVRLogOutAndLocks()
    {
        NetworkManager nm = ViewAR();
        ARManager m = Manager;
        // Opening the feature panel closes the settings panel, and opening settings again closes
        // the feature panel, so at most one of the two is open.
        m.ToggleSettingsPanel();
        m.ToogleFeaturePanel();
        Assert.True(m.FeaturePanel.activeSelf && !m.SettingsPanel.activeSelf);
        m.ToggleSettingsPanel();
        Assert.True(m.SettingsPanel.activeSelf && !m.FeaturePanel.activeSelf);

        m.LockController();
        Assert.True(Locked(m));
        m.UnlockController();
        Assert.False(Locked(m));

        // The channel keeps the TA9 prefix of the product in use and gets a GUID suffix to make it
        // unique. The presenter is replaced before the click, so Joined is checked against the
        // presenter on the new channel.
        m.EnableSwitchChannelInputField();
        string channel = "TA9" + System.Guid.NewGuid().ToString("N");
        presenter = new Presenter(url, channel);
        m.SwitchChannelInputField.text = channel;
        m.SwitchChannelButton.onClick.Invoke();
        Joined(nm, channel);

        // The model is taken before the switch because the check after the VR load is made on that
        // same object. It must survive the scene change and sit at (0, 0, 1).
        GameObject model = nm.CurrentModel;
        m.SwitchToVR();
        Frames();
        Assert.Equal("VR", SceneManager.GetActiveScene().name);
        Assert.Equal(new Vector3(0, 0, 1), model.transform.position);

        // After returning to AR, LogOut must destroy the NetworkManager (== null after a frame)
        // and load build index 0, the first registered scene.
        Load("AR");
        Frames();
        Find<ARManager>().LogOut();
        Frames();
        Assert.True(nm == null);
        Assert.Equal(0, SceneManager.GetActiveScene().buildIndex);
    }

    [Fact]
    public void LockControllerRetrieveInfoAndClippingPlanesActOnThisScene()
    {
        ViewAR();
        ARManager m = Manager;
        // Messages take effect over frames, hence RunUntil. A "retrieve info" message with
        // isLocked false unlocks the controls, so that message carries the lock state too.
        presenter.Emit("lock controller", new { isLocked = true });
        RunUntil(() => Locked(m));
        presenter.Emit("retrieve info", new { position = new[] { 0, 0, 0 }, rotation = new[] { 0, 0, 0 }, color = new[] { 1, 1, 1 }, width = 1, modelTagOpacity = new string[0], isLocked = false });
        RunUntil(() => !Locked(m));

        // The 3D view is turned on first, so the fake camera is active when the message arrives.
        // The double 0.02 from the JSON equals 0.02f once stored in the float nearClipPlane.
        m.CameraSwitch.isOn = false;
        m.SwitchToggled(m.CameraSwitch);
        presenter.Emit("clipping planes", new { clippingPlanesNear = 0.02 });
        RunUntil(() => m.FakeCamera.nearClipPlane == 0.02f);
    }
}
