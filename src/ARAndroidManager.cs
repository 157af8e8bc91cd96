/*
 * Runs an AR scene on Android. It asks for camera permission, loads the model asset bundle named
 * by the asset loader, puts the model under Current3DModel, and builds a clickable feature list
 * from the XML case whose asset matches. Update watches NetworkManager's CurrentNeededAsset. When
 * that value changes, it destroys the current model and its meshes and loads the new bundle. Every
 * load ends in InstantiateModel, which tags the model, registers it with NetworkManager and parses
 * the XML. The model field is shared by most methods, and SwitchToggled and SwitchToVR need it to
 * be set first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.XR;
using System;
using UnityEngine.Networking;

public class ARAndroidManager : MonoBehaviour
{
    public Camera MainCamera;
    /// <summary>
    /// SwitchToggled sets this image's alpha to 1 or 0 to show or hide the camera background.
    /// </summary>
    public RawImage BackgroundDisplayer;
    public GameObject SettingsPanel;
    public GameObject FeaturePanel;
    public InputField SwitchChannelInputField;
    public Button SwitchChannelButton;
    public GameObject FeatureListContentPanel;
    public GameObject FeaturePrefab;
    public Switch CameraSwitch;
    public Image LoadingIndicator;
    public TextAsset XMLFile;
    /// <summary>
    /// Parent of the loaded model. Its ModelTouchController is turned off and on by LockController
    /// and UnlockController, and it is hidden while the settings panel is open.
    /// </summary>
    public GameObject Current3DModel;
    /// <summary>
    /// The instantiated model. Update replaces it whenever the needed asset changes.
    /// </summary>
    private GameObject model;
    private AssetLoaderManager assetLoaderManager;
    /// <summary>
    /// Case data from the last parseXML. It stays an empty Model when no case matches, so the
    /// feature list comes out empty.
    /// </summary>
    private Model currentModel;
    /// <summary>
    /// Written only by AdjustRenderTexture.
    /// </summary>
    private float lastScreenWidth;
    private float lastScreenHeight;

    private void Start()
    {
        // The request returns before the user answers; the granted callback runs later.
        AskForPermission();
        // Any exception here is logged, and setup stops partway.
        try
        {
            
            SettingsPanel.SetActive(false);
            FeaturePanel.SetActive(false);
            assetLoaderManager = FindObjectOfType<AssetLoaderManager>();

            // A null CurrentModel means no model is registered yet. Otherwise the model is found
            // by the "Model" tag that InstantiateModel assigns, and the switch state is applied to
            // it.
            if (FindObjectOfType<NetworkManager>().CurrentModel == null)
            {

                // InstantiateModel is passed as the callback that receives the loaded bundle.
                assetLoaderManager.loadAssetBundle(
                    assetLoaderManager.productID,
                    assetLoaderManager.currentNeededAsset,
                    string.Empty,
                    InstantiateModel, LoadingIndicator);
            }
            else
            {
                FindObjectOfType<NetworkManager>().CurrentModel = GameObject.FindWithTag("Model");
                model = FindObjectOfType<NetworkManager>().CurrentModel;
                SwitchToggled(CameraSwitch);
            }

            Screen.orientation = ScreenOrientation.Landscape;
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    private void Update()
    {
        try
        {
            // The loader's value is copied over first, so a given change triggers only one reload.
            if (assetLoaderManager.currentNeededAsset != FindObjectOfType<NetworkManager>().CurrentNeededAsset)
            {
                assetLoaderManager.currentNeededAsset = FindObjectOfType<NetworkManager>().CurrentNeededAsset;
                if (model != null)
                {
                    //Erase all mesh allocated in memory
                    MeshFilter[] meshFilters = model.GetComponentsInChildren<MeshFilter>();
                    foreach (MeshFilter mf in meshFilters)
                    {
                        // Passing true lets DestroyImmediate remove the mesh assets themselves.
                        // Destroying the GameObject alone would leave its shared meshes in memory.
                        DestroyImmediate(mf.sharedMesh, true);
                    }
                    DestroyImmediate(model);
                }

                assetLoaderManager.loadAssetBundle(
                    assetLoaderManager.productID,
                    assetLoaderManager.currentNeededAsset,
                    string.Empty,
                    InstantiateModel, LoadingIndicator);

            }
        }
        catch { }
    }

    /// <summary>
    /// Loads the asset whose name equals the bundle's name, so each bundle must hold a GameObject
    /// with that name.
    /// </summary>
    private void InstantiateModel(AssetBundle assetBundle, string instruction)
    {
        model = Instantiate((GameObject)assetBundle.LoadAsset(assetBundle.name));
        // Start and the permission callback find the model later through this tag.
        model.tag = "Model";


        FindObjectOfType<ModelPropertySettings>().HideAllCaseAnnotations();

        SwitchToggled(CameraSwitch);

        NetworkManager nm = FindObjectOfType<NetworkManager>();

        nm.CurrentModel = model;
        // Registering the model before asking for the latest info gives NetworkManager the new
        // model to work with.
        nm.RetrieveLatestInfo();

        // The current asset name picks which XML case fills the feature list.
        parseXML(XMLFile, assetLoaderManager.currentNeededAsset);
    }

    private IEnumerator SwitchTo2D()
    {
        // Empty string loads the "None" virtual device.
        XRSettings.LoadDeviceByName("");
        // XR device changes take effect on the next frame, so XR is disabled only after one frame
        // has passed.
        yield return null;
        XRSettings.enabled = false;
    }

    public void ToggleSettingsPanel()
    {
        // While settings are open the model is hidden; closing settings shows it again. Either way
        // the feature panel is closed.
        SettingsPanel.SetActive(!SettingsPanel.activeSelf);
        if (SettingsPanel.activeSelf)
            Current3DModel.SetActive(false);
        else
            Current3DModel.SetActive(true);
        FeaturePanel.SetActive(false);
    }

    public void ToogleFeaturePanel()
    {
        // Toggling the feature panel always closes the settings panel.
        FeaturePanel.SetActive(!FeaturePanel.activeSelf);
        SettingsPanel.SetActive(false);
    }

    public void SwitchToggled(Switch s)
    {
        // On means AR mode: red-tinted switch, opaque background and camera on. Off means grey
        // switch, transparent background and camera off.
        Debug.Log(s.isOn);
        if (s.isOn)
        {
            s.GetComponent<Image>().color = new Color(0.84f, 0.121f, 0f, 1f);
            StartCoroutine(AdjustRenderTexture());

            //Switch back the 3d model's position and parent to the Current3DModel which has the ModelTouchController
            model.transform.SetParent(Current3DModel.transform);
            // Both branches put the model back under Current3DModel at local (0, 0, 1). This
            // undoes the world placement made by SwitchToVR.
            model.transform.localPosition = new Vector3(0, 0, 1);

            //Set alpha = 1
            BackgroundDisplayer.color = new Color(
                BackgroundDisplayer.color.r,
                BackgroundDisplayer.color.g,
                BackgroundDisplayer.color.b,
                1);
            // If no CameraAsBackground exists, the call throws and the error is ignored; the rest
            // of the toggle still applies.
            try
            {
                FindObjectOfType<CameraAsBackground>().ToggleCamera(true);
            }
            catch { }
        }
        else
        {
            s.GetComponent<Image>().color = new Color(0.5f, 0.5f, 0.5f, 1f);
            StartCoroutine(AdjustRenderTexture());

            model.transform.SetParent(Current3DModel.transform);
            model.transform.localPosition = new Vector3(0, 0, 1);

            // Set alpha = 0
            BackgroundDisplayer.color = new Color(
                BackgroundDisplayer.color.r,
                BackgroundDisplayer.color.g,
                BackgroundDisplayer.color.b,
                0);
            try
            {
                FindObjectOfType<CameraAsBackground>().ToggleCamera(false);
            }
            catch { }
        }
    }

    public void EnableSwitchChannelInputField()
    {
        // The field and the button are flipped separately, so they stay in step only if they start
        // with the same active state.
        SwitchChannelInputField.gameObject.SetActive(!SwitchChannelInputField.gameObject.activeSelf);
        SwitchChannelButton.gameObject.SetActive(!SwitchChannelButton.gameObject.activeSelf);
    }

    public void SwitchChannel(InputField inputField)
    {
        // The input text is passed to Connect as the channel after the current connection is
        // closed.
        FindObjectOfType<NetworkManager>().Disconnect();
        FindObjectOfType<NetworkManager>().Connect(inputField.text);
    }

    public void SwitchToVR()
    {
        // Detached to world position (0, 0, 1) and marked DontDestroyOnLoad so it survives the
        // load of the "VR" scene.
        model.transform.SetParent(null);
        model.transform.position = new Vector3(0f, 0f, 1f);
        DontDestroyOnLoad(model);
        SceneManager.LoadScene("VR");
    }

    public void LogOut()
    {
        // Disconnects, destroys the NetworkManager object and loads the scene at build index 0.
        StartCoroutine(SwitchTo2D());
        FindObjectOfType<NetworkManager>().Disconnect();
        Destroy(FindObjectOfType<NetworkManager>().gameObject);
        SceneManager.LoadScene(0);
    }

    public void LockController()
    {
        Current3DModel.GetComponent<ModelTouchController>().enabled = false;
    }

    public void UnlockController()
    {
        Current3DModel.GetComponent<ModelTouchController>().enabled = true;
    }

    /// <summary>
    /// Stores the current screen size, then waits one frame.
    /// </summary>
    private IEnumerator AdjustRenderTexture()
    {
        Debug.Log("Adjusting 3D model aspect ratio...");
        lastScreenWidth = Screen.width;
        lastScreenHeight = Screen.height;

        yield return null;

    }

    /// <summary>
    /// Walks tooth_data/case and keeps each case whose asset matches modelName, ignoring case. If
    /// several cases match, the last one wins. For example, modelName "Jaw" matches asset "jaw".
    /// </summary>
    private void parseXML(TextAsset xml, string modelName)
    {
        currentModel = new Model();
        XMLInStream xmlInStream = new XMLInStream(xml.text);
        xmlInStream.List("tooth_data", delegate (XMLInStream toothDataStream)
        {
            toothDataStream.List("case", delegate (XMLInStream caseStream)
            {
                Model caseData = new Model();
                string description = string.Empty;
                caseStream.Content("description", out description);


                string asset = string.Empty;

                caseStream.Content("asset", out asset);

                // Non-matching cases are skipped without reading their annotation groups.
                if (asset.ToLower().Equals(modelName.ToLower()))
                {
                    caseData.description = description;
                    caseData.asset = asset;

                    // Every feature in a group gets that group's name attribute as its
                    // annotationName.
                    caseStream.List("annotationGroup", delegate (XMLInStream annotationGroupStream)
                    {
                        string name = string.Empty;
                        annotationGroupStream.Attribute("name", out name);

                        annotationGroupStream.List("features", delegate (XMLInStream featuresStream)
                        {
                            featuresStream.List("item", delegate (XMLInStream itemStream)
                            {
                                Feature feature = new Feature();

                                string key = string.Empty;
                                string label = string.Empty;
                                string view = string.Empty;
                                itemStream.Attribute("key", out key);
                                itemStream.Attribute("label", out label);
                                itemStream.Attribute("view", out view);

                                // Reuses the case's description variable. The case text was
                                // already copied into caseData, so overwriting it per item is
                                // harmless.
                                description = string.Empty;
                                itemStream.Content("description", out description);

                                feature.key = key;
                                feature.label = label;
                                feature.view = view;
                                feature.description = description;
                                feature.annotationName = name;
                                caseData.features.Add(feature);
                            });
                        });

                    });
                    currentModel = caseData;
                }
            });
        });

        // Runs even when nothing matched, which clears the list.
        PopulateFeatures();
    }

    private void PopulateFeatures()
    {

        // Old items are removed before new ones are built, so repeated parses do not add up.
        foreach (Transform child in FeatureListContentPanel.transform)
        {
            Destroy(child.gameObject);
        }

        foreach (var feature in currentModel.features)
        {

            GameObject threeDTeethFeaturesOptionGameObject = Instantiate(FeaturePrefab);
            threeDTeethFeaturesOptionGameObject.transform.SetParent(FeatureListContentPanel.transform, false);
            // Labels of 25 characters or more are cut to 25 plus "...". A 30-character label shows
            // as 28 characters, and a label of exactly 25 also gets "..." added.
            if (feature.label.Length < 25)
            {
                threeDTeethFeaturesOptionGameObject.GetComponentInChildren<Text>().text = feature.label;
            }
            else
            {
                threeDTeethFeaturesOptionGameObject.GetComponentInChildren<Text>().text = feature.label.Substring(0, 25) + "...";
            }

            // Clicking an item clears every item's highlight, toggles the feature by its key, and
            // then highlights only the clicked item.
            threeDTeethFeaturesOptionGameObject.GetComponent<Button>().onClick.AddListener(() =>
            {
                // Set all items in feature panel's alfa to 0
                foreach (Button button in FeatureListContentPanel.GetComponentsInChildren<Button>())
                {
                    // GetComponentInChildren checks the button's own object first, so this is the
                    // first Image found on the button or below it.
                    Color color = button.GetComponentInChildren<Image>().color;
                    color.a = 0f;
                    button.GetComponentInChildren<Image>().color = color;
                }

                FindObjectOfType<ModelPropertySettings>().ToggleFeature(feature.key);

                //Set current selected alfa to 1
                Color currFeature = threeDTeethFeaturesOptionGameObject.GetComponentInChildren<Image>().color;
                currFeature.a = 1f;
                threeDTeethFeaturesOptionGameObject.GetComponentInChildren<Image>().color = currFeature;

            });

        }
    }

    /// <summary>
    /// Asks for camera permission. On grant, XR is switched off and the scene setup runs again.
    /// </summary>
    public void AskForPermission()
    {
        // The granted callback repeats the setup from Start.
        AndroidPermissionsManager.RequestPermission(new[] { "android.permission.CAMERA" }, new AndroidPermissionCallback(
                    new Action<string>((grantedPermission) =>
                    {
                        Debug.Log("Permission granted!");
                        StartCoroutine(SwitchTo2D());
                        SettingsPanel.SetActive(false);
                        FeaturePanel.SetActive(false);
                        assetLoaderManager = FindObjectOfType<AssetLoaderManager>();

                        if (FindObjectOfType<NetworkManager>().CurrentModel == null)
                        {

                            assetLoaderManager.loadAssetBundle(
                                assetLoaderManager.productID,
                                assetLoaderManager.currentNeededAsset,
                                string.Empty,
                                InstantiateModel, LoadingIndicator);
                        }
                        else
                        {
                            FindObjectOfType<NetworkManager>().CurrentModel = GameObject.FindWithTag("Model");
                            model = FindObjectOfType<NetworkManager>().CurrentModel;
                            SwitchToggled(CameraSwitch);
                        }

                        Screen.orientation = ScreenOrientation.Landscape;
                    }),
                    new Action<string>((deniedPermission) =>
                    {
                        // A denial is only logged, so no model is loaded through this path.
                        Debug.Log("Permission denied!");
                    })
                ));
    }

    /// <summary>
    /// parseXML fills only description, asset and features.
    /// </summary>
    private class Model
    {
        public string caseID = string.Empty;
        public string enabled = string.Empty;
        public string label = string.Empty;
        public string order = string.Empty;
        public string modelID = string.Empty;
        public string numberOfAnnotationGroups = string.Empty;
        public string tier = string.Empty;
        public string description = string.Empty;
        public string asset = string.Empty;
        public List<Feature> features = new List<Feature>();
    }

    /// <summary>
    /// One item from an annotationGroup's features list. key is what ToggleFeature receives when
    /// the item is clicked.
    /// </summary>
    private class Feature
    {
        public string key = string.Empty;
        public string label = string.Empty;
        public string view = string.Empty;
        public string description = string.Empty;
        public string annotationName = string.Empty;
    }

}
