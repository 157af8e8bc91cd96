// The host's part: builds each scene's objects as the Unity scenes hold them (components and
// Inspector values) and registers the scenes in build order. The server URLs point at `server`,
// the stand-in server on this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lean.Touch;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR.iOS;

public static class Scenes
{
    /// <summary>
    /// Each name is bound to a builder that creates that scene's objects; the main menu's builder
    /// closes over the server URL, and the three viewer scenes share one builder, so they start
    /// with identical objects.
    /// </summary>
    public static void Register(string server)
    {
        SceneManager.Register("Main Menu", () => MainMenu(server));
        SceneManager.Register("AR Android", ARAndroid);
        SceneManager.Register("AR", AR);
        SceneManager.Register("VR", () => Make("Main Camera", null, typeof(Camera)).tag = "MainCamera");
        SceneManager.Register("ViewerSceneVR", Viewer);
        SceneManager.Register("ViewerSceneARKit", Viewer);
        SceneManager.Register("ViewerSceneAR", Viewer);
    }

    /// <summary>
    /// With a parent, SetParent(parent, false) keeps the new object's local position and rotation
    /// (zero and identity) instead of recomputing them to hold its world pose; without one the
    /// object stays a root.
    /// </summary>
    static GameObject Make(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, components);
        if (parent != null) go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>
    /// RectTransform is listed first so the GameObject constructor makes it the object's transform
    /// in place of a plain Transform; for example UI&lt;Text&gt;("Login Message", canvas) yields a
    /// child of canvas holding a RectTransform and a Text, and returns the Text.
    /// </summary>
    static T UI<T>(string name, Transform parent) where T : Component =>
        Make(name, parent, typeof(RectTransform), typeof(T)).GetComponent<T>();

    /// <summary>
    /// Each call makes a new root with only a RectTransform and no Canvas component; the UI built
    /// afterwards hangs under it.
    /// </summary>
    static Transform Canvas() => Make("Canvas", null, typeof(RectTransform)).transform;

    static void MainMenu(string server)
    {
        // Built inactive so that the Inspector values are in place before Awake, as a scene load does.
        var network = new GameObject("NetworkManager");
        network.SetActive(false);
        NetworkManager networkManager = network.AddComponent<NetworkManager>();
        networkManager.URL = server + "/socket.io/";
        networkManager.assetLoaderManager = network.AddComponent<AssetLoaderManager>();
        networkManager.assetLoaderManager.mainWebURLForAssets = server + "/AssetBundles/VRAR/";
        // Each part yields an opaque and a transparent variant, so the list holds six materials in
        // this order: enamel_opaque, enamel_transparent, dentin_opaque, dentin_transparent,
        // pulp_opaque, pulp_transparent.
        network.AddComponent<ModelPropertySettings>().MaterialList = new[] { "enamel", "dentin", "pulp" }
            .SelectMany(part => new[] { part + "_opaque", part + "_transparent" })
            .Select(name => new Material(Shader.Find("Standard")) { name = name }).ToList();
        // A prefab stays out of the scene and is never awoken; SwipeTracker.createSwipe
        // instantiates it and reads the LineRenderer on the copy.
        GameObject swipe = GameObject.CreatePrefab("Swipe");
        swipe.AddComponent<LineRenderer>();
        swipe.AddComponent<SelectColor>().SwipeColor = new Material(Shader.Find("Sprites/Default")) { name = "Swipe" };
        network.AddComponent<SwipeTracker>().SwipePrefab = swipe;
        // Activating the object runs Awake on each of its MonoBehaviours, now that every field
        // above has been set.
        network.SetActive(true);

        Transform canvas = Canvas();
        // This object is created active, so AddComponent runs the manager's Awake at once, before
        // the fields below are set; its Start runs on the next Engine.Frame, after them.
        MainMenuManager menu = new GameObject("Main Menu Manager").AddComponent<MainMenuManager>();
        menu.networkManager = networkManager;
        menu.LoginMessage = UI<Text>("Login Message", canvas);
        menu.EmailInputField = UI<InputField>("Email Input Field", canvas);
        menu.PasswordInputField = UI<InputField>("Password Input Field", canvas);
        menu.ChannelPasscodeInputField = UI<InputField>("Channel Passcode Input Field", canvas);
        menu.StartButton = UI<Button>("Start Button", canvas);
        menu.StartButton.onClick.AddListener(menu.Login);
        UI<Button>("Forgot Password Button", canvas).onClick.AddListener(menu.ForgotPassword);
        menu.RegistrationPanel = Make("Registration Panel", canvas, typeof(RectTransform));
        menu.ValidateUserVRAR = server + "/ValidateUserVRAR.php";
    }

    /// <summary>The controls that both viewer scenes hold.</summary>
    sealed class Controls
    {
        /// <summary>
        /// Wire copies these by name, so every manager passed to it needs a field of the same name
        /// and a compatible type for each field here.
        /// </summary>
        public GameObject SettingsPanel, FeaturePanel, FeatureListContentPanel, FeaturePrefab, Current3DModel;
        public InputField SwitchChannelInputField;
        public Button SwitchChannelButton;
        public Switch CameraSwitch;
        public Image LoadingIndicator;
        /// <summary>
        /// The case file is read from the application's base directory each time a Controls is
        /// created; a missing file throws here.
        /// </summary>
        public TextAsset XMLFile = new TextAsset(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "CaseData.xml")));
    }

    /// <summary>
    /// Clicking the switch-channel button calls switchChannel with the switch-channel input field
    /// built here.
    /// </summary>
    static Controls ViewerControls(Transform canvas, Action<InputField> switchChannel)
    {
        var c = new Controls
        {
            SettingsPanel = Make("Settings Panel", canvas, typeof(RectTransform)),
            FeaturePanel = Make("Feature Panel", canvas, typeof(RectTransform)),
            SwitchChannelInputField = UI<InputField>("Switch Channel Input Field", canvas),
            SwitchChannelButton = UI<Button>("Switch Channel Button", canvas),
            CameraSwitch = UI<Switch>("Camera Switch", canvas),
            LoadingIndicator = UI<Image>("Loading Indicator", canvas),
            Current3DModel = Make("Current 3D Model", null, typeof(ModelTouchController))
        };
        c.FeatureListContentPanel = Make("Feature List Content", c.FeaturePanel.transform, typeof(RectTransform));
        // The switch-channel field and button start hidden, so scene searches and the frame loop
        // skip them until they are activated.
        c.SwitchChannelInputField.gameObject.SetActive(false);
        c.SwitchChannelButton.gameObject.SetActive(false);
        c.SwitchChannelButton.onClick.AddListener(() => switchChannel(c.SwitchChannelInputField));
        c.CameraSwitch.isOn = true;
        c.CameraSwitch.gameObject.AddComponent<Image>();
        // Only the Image component is disabled; its object stays active, so the
        // LoadingIndicatorController on it still gets Start and Update.
        c.LoadingIndicator.enabled = false;
        LoadingIndicatorController spinner = c.LoadingIndicator.gameObject.AddComponent<LoadingIndicatorController>();
        spinner.circularSilder = c.LoadingIndicator;
        spinner.time = 1;
        c.Current3DModel.GetComponent<ModelTouchController>().SettingsPanel = c.SettingsPanel;

        // The feature prefab is a see-through Image (white with alpha 0) and a Button, with a
        // child Label holding a Text.
        c.FeaturePrefab = GameObject.CreatePrefab("Feature");
        c.FeaturePrefab.AddComponent<Image>().color = new Color(1, 1, 1, 0);
        c.FeaturePrefab.AddComponent<Button>();
        Make("Label", c.FeaturePrefab.transform, typeof(RectTransform), typeof(Text));
        return c;
    }

    /// <summary>Sets the manager's Inspector fields of the same names as the controls'.</summary>
    static void Wire(MonoBehaviour manager, Controls controls)
    {
        // For each public instance field of Controls, the manager's public field with the same
        // name receives the value; for example controls.SettingsPanel goes to
        // manager.SettingsPanel. A manager lacking one of these fields makes GetField return null
        // and the call throw.
        foreach (FieldInfo field in typeof(Controls).GetFields())
            manager.GetType().GetField(field.Name).SetValue(manager, field.GetValue(controls));
    }

    static void ARAndroid()
    {
        GameObject camera = Make("Main Camera", null, typeof(Camera));
        camera.tag = "MainCamera";
        Transform canvas = Canvas();
        RawImage background = UI<RawImage>("Background", canvas);
        background.gameObject.AddComponent<AspectRatioFitter>();
        // The same RawImage is the CameraAsBackground's displayer and, below, the manager's
        // BackgroundDisplayer.
        background.gameObject.AddComponent<CameraAsBackground>().BackgroundDisplayer = background;

        ARAndroidManager manager = new GameObject("ARAndroidManager").AddComponent<ARAndroidManager>();
        // The SwitchChannel delegate is bound to this manager before Wire runs, so the button
        // click reaches the same instance that receives the controls.
        Wire(manager, ViewerControls(canvas, manager.SwitchChannel));
        manager.MainCamera = camera.GetComponent<Camera>();
        manager.BackgroundDisplayer = background;
    }

    static void AR()
    {
        Transform canvas = Canvas();
        ARManager manager = new GameObject("ARManager").AddComponent<ARManager>();
        Wire(manager, ViewerControls(canvas, manager.SwitchChannel));
        manager.Player = Make("Player", null);
        manager.UnityARCameraManager = Make("ARCameraManager", null, typeof(UnityARCameraManager)).GetComponent<UnityARCameraManager>();
        manager.ARCamera = Make("ARCamera", null, typeof(Camera)).GetComponent<Camera>();
        manager.ARCamera.gameObject.tag = "MainCamera";
        manager.FakeCamera = Make("FakeCamera", null, typeof(Camera)).GetComponent<Camera>();
        manager.ModelDisplayer = UI<RawImage>("Model Displayer", canvas);
        manager.ModelDisplayer.rectTransform.rect = new Rect(0, 0, 960.6f, 540.4f);
        manager.CurrentARModel = Make("CurrentARModel", null, typeof(LeanRotate), typeof(LeanScale), typeof(LeanTranslate));
    }

    static void Viewer()
    {
        // As with the main menu manager, Awake runs on AddComponent before these fields are
        // assigned.
        SettingsPanelManager settings = new GameObject("Settings Panel Manager").AddComponent<SettingsPanelManager>();
        settings.CameraParent = Make("CameraParent", null);
        settings.ARCameraManager = Make("ARCameraManager", null);
        settings.camera = Make("Camera", null, typeof(Camera));
        settings.camera.SetActive(false);
        settings.Head = Make("Head", null);
        Transform canvas = Canvas();
        settings.RawImage = UI<RawImage>("RawImage", canvas).gameObject;
        settings.RealityModeMenu = Make("RealityModeMenu", canvas, typeof(RectTransform));
        settings.RealityModeMenu.SetActive(false);
        settings.RealityModeText = Make("RealityModeText", canvas, typeof(RectTransform));
        UI<Text>("Label", settings.RealityModeText.transform);
        // A root of this name with no components, unlike the AR scenes' model, which carries a
        // ModelTouchController.
        Make("Current 3D Model", null);
    }
}
