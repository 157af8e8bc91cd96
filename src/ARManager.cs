/*
 * Shows one downloaded 3D model in one of two modes. In AR mode it sits in the ARKit camera view.
 * In 3D mode a second camera renders it into a texture shown on a UI image. Start either requests
 * the asset bundle from AssetLoaderManager, with InstantiateModel as the callback, or rebinds to a
 * model already tagged "Model". Update watches NetworkManager's CurrentNeededAsset and, when it
 * changes, destroys the model and requests the new bundle. The model object is shared with
 * NetworkManager.CurrentModel and moved between the CurrentARModel and Current3DModel parents by
 * SwitchToggled. After each load, the XML file's feature list for that asset is turned into
 * buttons.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.XR;
using UnityEngine.SceneManagement;
using UnityEngine.XR.iOS;
using System;

public class ARManager : MonoBehaviour
{

    public GameObject Player;
    public UnityARCameraManager UnityARCameraManager;
    public Camera ARCamera;
    /// <summary>
    /// Renders the model in 3D mode into a RenderTexture that AdjustRenderTexture rebuilds and
    /// ModelDisplayer shows.
    /// </summary>
    public Camera FakeCamera;
    public RawImage ModelDisplayer;
    public GameObject SettingsPanel;
    public GameObject FeaturePanel;
    public InputField SwitchChannelInputField;
    public Button SwitchChannelButton;
    public GameObject FeatureListContentPanel;
    public GameObject FeaturePrefab;
    /// <summary>
    /// Its isOn value selects the mode in SwitchToggled: true is AR, false is 3D.
    /// </summary>
    public UnityEngine.UI.Switch CameraSwitch;
    public UnityEngine.UI.Image LoadingIndicator;
    /// <summary>
    /// Parsed by parseXML after each load to find the case whose asset matches the loaded asset
    /// name.
    /// </summary>
    public TextAsset XMLFile;

    /// <summary>
    /// In AR mode this is the model's parent: double-tap hit tests move it, and its Lean Touch
    /// components handle gestures. Current3DModel is the parent in 3D mode.
    /// </summary>
    public GameObject CurrentARModel;
    public GameObject Current3DModel;
    /// <summary>
    /// The instantiated bundle object, also stored in NetworkManager.CurrentModel. It is null until
    /// a bundle finishes loading, and SwitchToggled dereferences it.
    /// </summary>
    private GameObject model;

    private AssetLoaderManager assetLoaderManager;

    /// <summary>
    /// Result of the last parseXML call; it stays an empty Model when no case matches.
    /// </summary>
    private Model currentModel;

    /// <summary>
    /// Records the screen size at the time AdjustRenderTexture last rebuilt the render texture.
    /// </summary>
    float lastScreenWidth;
    float lastScreenHeight;

    /// <summary>
    /// Holds one XML case entry with every value kept as a string; parseXML fills only description,
    /// asset and features.
    /// </summary>
    class Model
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
    /// One feature item; annotationName holds the name attribute of the annotationGroup that
    /// contains the item.
    /// </summary>
    class Feature
    {
        public string key = string.Empty;
        public string label = string.Empty;
        public string view = string.Empty;
        public string description = string.Empty;
        public string annotationName = string.Empty;
    }


	// Use this for initialization
	void Start () {
        // Loads no XR device before the ARKit session is reset and the panels are hidden.
        StartCoroutine(SwitchTo2D());
        ResetScene();
        SettingsPanel.SetActive(false);
        FeaturePanel.SetActive(false);
        ModelDisplayer.enabled = false;

        // Looked up once here; Update reads it every frame, so an AssetLoaderManager must exist
        // when this scene starts.
        assetLoaderManager = FindObjectOfType<AssetLoaderManager>();

        // With no model yet, the bundle is requested and InstantiateModel runs when it arrives.
        // Otherwise a model carried over by DontDestroyOnLoad in SwitchToVR is found by its
        // "Model" tag and the current camera mode is applied to it.
        if (FindObjectOfType<NetworkManager>().CurrentModel == null)
        {
            assetLoaderManager.loadAssetBundle(assetLoaderManager.productID, assetLoaderManager.currentNeededAsset, string.Empty, InstantiateModel, LoadingIndicator);
        }
        else
        {
            FindObjectOfType<NetworkManager>().CurrentModel = GameObject.FindWithTag("Model");
            model = FindObjectOfType<NetworkManager>().CurrentModel;
            SwitchToggled(CameraSwitch);
        }



        Screen.orientation = ScreenOrientation.LandscapeLeft;

    }

    // Update is called once per frame
    void Update()
    {
        // Polls each frame for a new asset request coming from the network side; the loader's
        // field is synced first so the same change is not acted on twice.
        if (assetLoaderManager.currentNeededAsset != FindObjectOfType<NetworkManager>().CurrentNeededAsset)
        {
            assetLoaderManager.currentNeededAsset = FindObjectOfType<NetworkManager>().CurrentNeededAsset;

            if (model != null)
            {
                // The meshes are destroyed with allowDestroyingAssets set to true, so the mesh
                // data loaded from the bundle is freed and not only the GameObject.
                foreach (MeshFilter mf in model.GetComponentsInChildren<MeshFilter>())
                {
                    DestroyImmediate(mf.sharedMesh, true);
                }
                DestroyImmediate(model);
            }

            // Until InstantiateModel runs for the new bundle, model refers to a destroyed object.
            assetLoaderManager.loadAssetBundle(assetLoaderManager.productID, assetLoaderManager.currentNeededAsset, string.Empty, InstantiateModel, LoadingIndicator);
        }

        // Double-tap placement works only in AR mode, when the AR camera object is active.
        if (ARCamera.gameObject.activeSelf == true)
        {
            if (Input.touchCount == 1 && Input.GetTouch(0).phase == TouchPhase.Began)
            {
                if (Input.GetTouch(0).tapCount == 2)
                {
                    Debug.Log("Double tapped");
                    Touch touch = Input.GetTouch(0);

                    if (touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Moved)
                    {
                        // Hit tests take normalized viewport coordinates from 0 to 1, not pixels,
                        // so the touch is converted first.
                        Vector3 screenPosition = Camera.main.ScreenToViewportPoint(touch.position);
                        ARPoint point = new ARPoint
                        {
                            x = screenPosition.x,
                            y = screenPosition.y
                        };

                        // The order sets priority: the extent of existing planes, then horizontal
                        // planes, then feature points. The loop stops at the first type that
                        // produces a hit.
                        ARHitTestResultType[] resultTypes = {
                            ARHitTestResultType.ARHitTestResultTypeExistingPlaneUsingExtent, 
                            ARHitTestResultType.ARHitTestResultTypeHorizontalPlane,
                            ARHitTestResultType.ARHitTestResultTypeFeaturePoint
                        };

                        foreach (ARHitTestResultType resultType in resultTypes)
                        {
                            if (ResetModelLocation(point, resultType))
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
    }

   

    /// <summary>
    /// Instantiates the asset that has the same name as its bundle. Tagging and annotation hiding
    /// run first, then the camera mode is applied (this needs model to be set). Next the model is
    /// handed to NetworkManager, which is asked for its latest info. Last, the XML features are
    /// parsed for the current asset.
    /// </summary>
    private void InstantiateModel(AssetBundle assetBundle, string instruction)
    {
        model = (GameObject)Instantiate(assetBundle.LoadAsset(assetBundle.name));

        // Only for product ID "HN3", child tags are renamed to the tags used by the rest of the
        // scene.
        if (assetLoaderManager.productID == "HN3")
        {
            ChangeTags(model);
        }

        // The "Model" tag is what Start searches for when a model survives a scene load.
        model.tag = "Model";


        FindObjectOfType<ModelPropertySettings>().HideAllCaseAnnotations();
        SwitchToggled(CameraSwitch);

        var nm = FindObjectOfType<NetworkManager>();
        nm.CurrentModel = model;
       
        nm.RetrieveLatestInfo();

        parseXML(XMLFile, assetLoaderManager.currentNeededAsset);

    }

    /// <summary>
    /// GetComponentsInChildren includes the root, so its tag is remapped too; tags other than the
    /// four listed keep their value.
    /// </summary>
    private void ChangeTags(GameObject model)
    {
        foreach (Transform trans in model.GetComponentsInChildren<Transform>())
        {
            switch (trans.gameObject.tag)
            {
                case "Annotation":
                    trans.gameObject.tag = "annotation";
                    break;
                case "Enamel":
                    trans.gameObject.tag = "bone";
                    break;
                case "Dentin":
                    trans.gameObject.tag = "brain";
                    break;
                case "Pulp":
                    trans.gameObject.tag = "brainstem";
                    break;
            }
        }
    }

   
    /// <summary>
    /// Coroutine to support 3rd party plugins
    /// </summary>
    /// <returns>The coroutine.</returns>
    IEnumerator SwitchTo2D()
    {
        // An empty device name loads no XR device, which leaves normal screen rendering; the
        // coroutine then ends after one frame.
        XRSettings.LoadDeviceByName("");
        yield return null;
    }

   


    /// <summary>
    /// Moves CurrentARModel to the position and rotation of the first hit for one result type and
    /// returns true. It returns false when that type has no hits, so the caller tries the next
    /// type.
    /// </summary>
    bool ResetModelLocation(ARPoint point, ARHitTestResultType resultTypes)
    {
        // Prioritize reults types
        List<ARHitTestResult> hitResults = UnityARSessionNativeInterface.GetARSessionNativeInterface().HitTest(point, resultTypes);

        if (hitResults.Count > 0)
        {
            foreach (var hitResult in hitResults)
            {
                Debug.Log("Got hit!");

                CurrentARModel.transform.position = UnityARMatrixOps.GetPosition(hitResult.worldTransform);
                CurrentARModel.transform.rotation = UnityARMatrixOps.GetRotation(hitResult.worldTransform);

                Debug.Log(string.Format("x:{0:0.######} y:{1:0.######} z:{2:0.######}", CurrentARModel.transform.position.x, CurrentARModel.transform.position.y, CurrentARModel.transform.position.z));

                return true;
            }
        }
        return false;
    }

    public void ResetScene()
    {
        // Gravity alignment with horizontal plane detection. The run options drop existing anchors
        // and reset tracking, so each call starts a fresh session.
        ARKitWorldTrackingSessionConfiguration config = new ARKitWorldTrackingSessionConfiguration(UnityARAlignment.UnityARAlignmentGravity, UnityARPlaneDetection.Horizontal, false, false); 
            UnityARSessionNativeInterface.GetARSessionNativeInterface().RunWithConfigAndOptions(config, UnityARSessionRunOption.ARSessionRunOptionRemoveExistingAnchors | UnityARSessionRunOption.ARSessionRunOptionResetTracking);
    }

    /// <summary>
    /// The two panels are exclusive: showing or hiding this one always closes the feature panel.
    /// </summary>
    public void ToggleSettingsPanel()
    {
        SettingsPanel.SetActive(!SettingsPanel.activeSelf);
        FeaturePanel.SetActive(false);
    }

    /// <summary>
    /// Mirror of ToggleSettingsPanel: the settings panel is always closed.
    /// </summary>
    public void ToogleFeaturePanel()
    {
        FeaturePanel.SetActive(!FeaturePanel.activeSelf);
        SettingsPanel.SetActive(false);
    }

    /// <summary>
    /// Enables one camera setup, disables the other, and reparents the shared model to the matching
    /// root at local position (0, 0, 1). Lean Touch gestures on the AR root are active only in AR
    /// mode. Both branches need model to be non-null.
    /// </summary>
    public void SwitchToggled(UnityEngine.UI.Switch s)
    {
        Debug.Log(s.isOn);
        if (s.isOn)//AR
        {
            s.GetComponent<Image>().color = new Color(0.84f, 0.121f, 0f);

            UnityARCameraManager.gameObject.SetActive(true);
            ARCamera.gameObject.SetActive(true);
            FakeCamera.gameObject.SetActive(false);
            ModelDisplayer.enabled = false;


            Current3DModel.SetActive(false);

            model.transform.SetParent(CurrentARModel.transform);
            model.transform.localPosition = new Vector3(0, 0, 1);

            CurrentARModel.GetComponent<Lean.Touch.LeanRotate>().enabled = true;
            CurrentARModel.GetComponent<Lean.Touch.LeanScale>().enabled = true;
            CurrentARModel.GetComponent<Lean.Touch.LeanTranslate>().enabled = true;
            CurrentARModel.SetActive(true);

           

        }
        else//VR
        {
            s.GetComponent<Image>().color = new Color(0.5f, 0.5f, 0.5f);

            UnityARCameraManager.gameObject.SetActive(false);
            ARCamera.gameObject.SetActive(false);
            FakeCamera.gameObject.SetActive(true);
            // The render texture is rebuilt at the RawImage's current size each time 3D mode is
            // entered.
            StartCoroutine(AdjustRenderTexture());
            ModelDisplayer.enabled = true;
           
            CurrentARModel.SetActive(false);

            model.transform.SetParent(Current3DModel.transform);
            model.transform.localPosition = new Vector3(0, 0, 1);

          


            CurrentARModel.GetComponent<Lean.Touch.LeanRotate>().enabled = false;
            CurrentARModel.GetComponent<Lean.Touch.LeanScale>().enabled = false;
            CurrentARModel.GetComponent<Lean.Touch.LeanTranslate>().enabled = false;
     
            Current3DModel.SetActive(true);
        }
    }

    /// <summary>
    /// Detaches the model to world position (0, 0, 1) and marks it DontDestroyOnLoad so it survives
    /// loading the "VR" scene. Start later finds it again by tag.
    /// </summary>
    public void SwitchToVR()
    {

        model.transform.SetParent(null);//detach from CurrentARModel
        model.transform.position = new Vector3(0f, 0f, 1f);//reset position relative to world

        UnityEngine.Object.DontDestroyOnLoad(model);
        
        UnityEngine.SceneManagement.SceneManager.LoadScene("VR");

    }

    /// <summary>
    /// Drops the current connection before connecting again with the text typed in the field.
    /// </summary>
    public void SwitchChannel(InputField inputField)
    {
        FindObjectOfType<NetworkManager>().Disconnect();
        FindObjectOfType<NetworkManager>().Connect(inputField.text);
    }

    /// <summary>
    /// Each of the two controls flips on its own, so they stay in step only if they start in the
    /// same state.
    /// </summary>
    public void EnableSwitchChannelInputField()
    {
        SwitchChannelInputField.gameObject.SetActive(!SwitchChannelInputField.gameObject.activeSelf);
        SwitchChannelButton.gameObject.SetActive(!SwitchChannelButton.gameObject.activeSelf);
    }

    /// <summary>
    /// Unloads XR, disconnects, and destroys the NetworkManager object so a fresh one is used, then
    /// loads the scene at build index 0.
    /// </summary>
    public void LogOut()
    {
       
        StartCoroutine(SwitchTo2D());

        FindObjectOfType<NetworkManager>().Disconnect();
        Destroy(FindObjectOfType<NetworkManager>().gameObject);

        SceneManager.LoadScene(0);
    }

    /// <summary>
    /// Turns off gesture control in both modes: the Lean Touch components on the AR root and
    /// ModelTouchController on the 3D root.
    /// </summary>
    public void LockController()
    {
        CurrentARModel.GetComponent<Lean.Touch.LeanRotate>().enabled = false;
        CurrentARModel.GetComponent<Lean.Touch.LeanScale>().enabled = false;
        CurrentARModel.GetComponent<Lean.Touch.LeanTranslate>().enabled = false;
        Current3DModel.GetComponent<ModelTouchController>().enabled = false;
    }

    public void UnlockController()
    {
        CurrentARModel.GetComponent<Lean.Touch.LeanRotate>().enabled = true;
        CurrentARModel.GetComponent<Lean.Touch.LeanScale>().enabled = true;
        CurrentARModel.GetComponent<Lean.Touch.LeanTranslate>().enabled = true;
        Current3DModel.GetComponent<ModelTouchController>().enabled = true;
    }


    /// <summary>
    /// Sizes the texture from the RawImage rect, truncated to whole pixels, with a 24-bit depth
    /// buffer. For example, a 1024.6 by 512.3 rect gives a 1024 by 512 texture.
    /// </summary>
    IEnumerator AdjustRenderTexture()
    {
        Debug.Log("Adjusting 3D model aspect ratio...");

        lastScreenWidth = Screen.width;
        lastScreenHeight = Screen.height;

        // The previous texture is destroyed first, so repeated toggles do not pile up textures.
        if (FakeCamera.targetTexture != null)
            Destroy(FakeCamera.targetTexture);

        FakeCamera.targetTexture = new RenderTexture((int)ModelDisplayer.GetComponent<RectTransform>().rect.width, (int)ModelDisplayer.GetComponent<RectTransform>().rect.height, 24);
        ModelDisplayer.texture = FakeCamera.targetTexture;

        yield return null;

    }

    /// <summary>
    /// Walks tooth_data, then case, and compares each case's asset with modelName without regard to
    /// case. A matching case's annotationGroup, features and item entries become Feature objects
    /// that carry the group's name. If several cases match, the last one wins. If none match, the
    /// list is simply cleared by PopulateFeatures.
    /// </summary>
    void parseXML(TextAsset xml, string modelName)
    {
        currentModel = new Model();

        XMLInStream xmlStream = new XMLInStream(xml.text);

        xmlStream.List("tooth_data", delegate (XMLInStream toothDataStream)
        {
            toothDataStream.List("case", delegate (XMLInStream caseStream)
            {
                Model model = new Model();

                string description = string.Empty;
                // The description is read for every case but only stored once the asset matches.
                caseStream.Content("description", out description);

                string asset = string.Empty;
                caseStream.Content("asset", out asset);

                if (asset.ToLower().Equals(modelName.ToLower()))
                {
                    model.description = description;
                    model.asset = asset;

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

                                // The same local is reused for each item; the case description has
                                // already been copied into model.description.
                                description = string.Empty;
                                itemStream.Content("description", out description);

                                feature.key = key;
                                feature.label = label;
                                feature.view = view;
                                feature.description = description;
                                feature.annotationName = name;


                                model.features.Add(feature);
                            });

                        });
                    });

                    currentModel = model;

                }

            });

        });

        PopulateFeatures();

    }

    /// <summary>
    /// Clears the list and creates one button per feature of currentModel. Destroy is deferred to
    /// the end of the frame, so the old children are removed after the new ones are added.
    /// </summary>
    void PopulateFeatures()
    {

        foreach (Transform child in FeatureListContentPanel.transform)
        {
            Destroy(child.gameObject);
        }

        foreach (Feature feature in currentModel.features)
        {
            GameObject threeDTeethFeaturesOptionGameObject = Instantiate(FeaturePrefab);
            threeDTeethFeaturesOptionGameObject.transform.SetParent(FeatureListContentPanel.transform, false);

            // Labels of 25 or more characters show their first 25 characters plus "...". A
            // 30-character label becomes 25 characters and "...", and a label of exactly 25
            // characters also gets "..." appended.
            if (feature.label.Length < 25)
            {
                threeDTeethFeaturesOptionGameObject.GetComponentInChildren<Text>().text = feature.label;
            }
            else
            {
                threeDTeethFeaturesOptionGameObject.GetComponentInChildren<Text>().text = feature.label.Substring(0, 25) + "...";
            }

            // On click, the alpha of the first Image in every button of the list is cleared, the
            // feature is toggled by key, and then this button's Image alpha is set to 1. As a
            // result only the last clicked button is highlighted.
            threeDTeethFeaturesOptionGameObject.GetComponent<Button>().onClick.AddListener(() =>
            {
                foreach (Button button in FeatureListContentPanel.GetComponentsInChildren<Button>())
                {
                    Color resetColor = button.GetComponentInChildren<Image>().color;
                    resetColor.a = 0f;
                    button.GetComponentInChildren<Image>().color = resetColor;
                }

                FindObjectOfType<ModelPropertySettings>().ToggleFeature(feature.key);
                Color currentColor = threeDTeethFeaturesOptionGameObject.GetComponentInChildren<Image>().color;
                currentColor.a = 1f;
                threeDTeethFeaturesOptionGameObject.GetComponentInChildren<Image>().color = currentColor;
            });
        }
    }
}
