/*
 * Links the scene to a remote controller over a Socket.IO namespace and applies each received
 * event to the model, annotations and cameras. Connect builds the socket and registers the
 * handlers; once connected, the client joins the room named by the channel code. Later events
 * carry either a plain string argument or a JSON body, which a nested JsonUtility class decodes.
 * Handlers reach SwipeTracker and ModelPropertySettings on this same GameObject and move or rotate
 * CurrentModel. positionOffset is shared by the position and info handlers, so only changes in the
 * remote position move the model.
 */
using BestHTTP;
using BestHTTP.SocketIO;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class NetworkManager : MonoBehaviour
{
    public static NetworkManager thisNetworkManager;

    public string URL;
    /// <summary>
    /// Its productID selects between the tag-based and the name-based opacity formats, and sets the
    /// model's starting depth.
    /// </summary>
    public AssetLoaderManager assetLoaderManager;
    
    /// <summary>
    /// Cleared by Disconnect and refilled by Update once an object tagged "Model" exists.
    /// </summary>
    public GameObject CurrentModel;

    private SocketManager manager;
    private Socket socket;
    private string currentChannelCode;

    /// <summary>
    /// Last remote position received; Start sets it to zero.
    /// </summary>
    private Vector3 positionOffset;

    /// <summary>
    /// Holds the string argument of the most recent load event.
    /// </summary>
    public string CurrentNeededAsset;

    private void Awake()
    {
    }

    void Start()
    {
        // Keeps this object, and with it the socket and its handlers, alive across the scene
        // switches that OnLoad and OnDisconnect make.
        DontDestroyOnLoad(gameObject);

        positionOffset = Vector3.zero;
    }

    // Update is called once per frame
    void Update()
    {
        // A scene load destroys the model, so it is searched for again every frame until an object
        // tagged "Model" exists.
        if(CurrentModel == null)
        {
            // FindGameObjectWithTag throws if the tag is not defined. The exception is dropped and
            // the search runs again next frame.
            try
            {

                CurrentModel = GameObject.FindGameObjectWithTag("Model");
            }
            catch
            {

            }
        }
    }

    #region Socket Functions

    public void Connect(string channelCode)
    {
        Debug.Log("Connecting...");

        // Each call creates a new SocketManager. URL must already hold a valid absolute address,
        // because new Uri throws on null or malformed text.
        manager = new SocketManager(new Uri(URL));

        socket = manager["/control-model"];

        // Stored before the handlers are attached, because OnConnect and RetrieveLatestInfo both
        // send it.
        currentChannelCode = channelCode;

        socket.On("connect", OnConnect);
        socket.On("disconnect", OnDisconnect);

        //Socket Events Below
        socket.On("load", OnLoad);
        socket.On("retrieve info", OnRetrieveInfo);
        socket.On("model rotate", OnRotate);
        socket.On("model position", OnPosition);
        socket.On("swipe began", OnInitializeSwipe);
        socket.On("swipe move", OnAddSwipeCoordinate);
        socket.On("swipe color", OnColorChange);
        socket.On("swipe width", OnWidthChange);
        socket.On("lock controller", OnLockController);
        socket.On("model opacity", OnModelOpacity);
        socket.On("swipes destroy", OnClearAnnotation);
        socket.On("key feature", OnKeyFeatureChange);
        socket.On("clipping planes", OnClippingPlanes);
        socket.On("reset model", OnResetModel);
    }

    public void Disconnect()
    {
        // Clearing the reference makes Update look the model up again once a new scene provides
        // one.
        CurrentModel = null;

        // Throws if Connect was never called, since socket is then null.
        socket.Disconnect();
    }

    bool IsSupportedArKit()
    {
        // Returns a fixed false.
        return false;
    }

    private void OnConnect(Socket socket, Packet packet, params object[] args)
    {
        //After Connecting - Join Room
        socket.Emit("join", currentChannelCode);
    }

    private void OnDisconnect(Socket socket, Packet packet, params object[] args)
    {
        try
        {
            // Returns to build index 0 unless already there, then writes the status and re-enables
            // the start button. A failure to find either UI object is caught here.
            if(SceneManager.GetActiveScene().buildIndex != 0)
                SceneManager.LoadScene(0);

            GameObject.Find("Login Message").GetComponent<Text>().text = "Channel is unavailable";
            GameObject.Find("Start Button").GetComponent<Button>().interactable = true;

        }
        catch
        {

        }
    }

    public void RetrieveLatestInfo()
    {
        // The reply arrives as a "retrieve info" event and is handled by OnRetrieveInfo.
        socket.Emit("retrieve info", currentChannelCode);
    }

    #endregion

    #region EventResponses

    private void OnLoad(Socket socket, Packet packet, params object[] args)
    {
        // args[0] must be a string; any other type throws InvalidCastException.
        CurrentNeededAsset = (string)args[0];

        // A load received outside scene 0 only updates CurrentNeededAsset.
        if(SceneManager.GetActiveScene().buildIndex == 0)
        {
            SceneManager.LoadScene("AR Android");
        }
    }

    private void OnRetrieveInfo(Socket socket, Packet packet, params object[] args)
    {
        // The same packet body is decoded three times into different classes, and JsonUtility
        // fills only the fields each class declares.
        ModelInitialJSON modelJson = ModelInitialJSON.CreateFromJSON(packet.RemoveEventName(true));

        Vector3 currentPosition = new Vector3(modelJson.position[0], modelJson.position[1], modelJson.position[2]);

        Vector3 difference = Vector3.zero;

        // difference is old minus new and is subtracted below, so the model moves by new minus
        // old. With positionOffset at (0,0,0) and a remote (0,1,2), the model shifts by (0,1,2); a
        // following (0,1,3) shifts it by (0,0,1) only.
        if (positionOffset != currentPosition)
        {
            difference = positionOffset - currentPosition;

            positionOffset = currentPosition;
        }

        // The local position is reset first, and then the change since the last remote position is
        // added on top. Only the non-"TA9" branch also hides the annotations.
        if (assetLoaderManager.productID == "TA9")
        {
            CurrentModel.transform.localPosition = new Vector3(0, 0, 1);
        }
        else
        {
            CurrentModel.transform.localPosition = new Vector3(0, 0, 9);

            gameObject.GetComponent<ModelPropertySettings>().HideAllCaseAnnotations();
        }

        Vector3 newModelPos = new Vector3(CurrentModel.transform.position.x - difference.x, CurrentModel.transform.position.y - difference.y, CurrentModel.transform.position.z - difference.z);

        // GetComponentInParent checks the object itself first, so this is CurrentModel's own
        // Transform.
        CurrentModel.GetComponentInParent<Transform>().position = newModelPos;

        // Rotation is absolute, built from Euler angles in degrees.
        Quaternion newModelRot = Quaternion.Euler(modelJson.rotation[0], modelJson.rotation[1], modelJson.rotation[2]);

        CurrentModel.GetComponentInParent<Transform>().rotation = newModelRot;
        
        // Alpha is forced to 1, and the color array needs at least three entries.
        gameObject.GetComponent<SwipeTracker>().CurrentColor = new Color(modelJson.color[0], modelJson.color[1], modelJson.color[2], 1);

        gameObject.GetComponent<SwipeTracker>().CurrentSwipeWidth = modelJson.width;

        //AR mode only
        if(SceneManager.GetActiveScene().name == "AR")
        {
            ARManager arManager = FindObjectOfType<ARManager>();

            LockControllerJSON lockControllerJSON = LockControllerJSON.CreateFromJSON(packet.RemoveEventName(true));

            Debug.Log(lockControllerJSON.isLocked);

            if (lockControllerJSON.isLocked)
                arManager.LockController();
            else
                arManager.UnlockController();
        }
       
        //Show dictated model

        ModelOpacityJSON modelOpacityJSON = ModelOpacityJSON.CreateFromJSON(packet.RemoveEventName(true));

        // For "TA9", each entry is split on '_' into a tag and a mode; otherwise it is split on
        // ':' into an object name and a material name. "skull_none" hides every renderer under
        // objects tagged "Skull". An entry without the separator throws IndexOutOfRangeException
        // on comp[1]. Only the first two parts are used.
        foreach (string s in modelOpacityJSON.modelTagOpacity)
        {
            if (assetLoaderManager.productID == "TA9")
            {

                string[] comp = s.Split('_');

                gameObject.GetComponent<ModelPropertySettings>().SetOpacityWithTag(comp[0], comp[1]);
            }
            else
            {

                string[] comp = s.Split(':');

                gameObject.GetComponent<ModelPropertySettings>().SetOpacityWithName(comp[0], comp[1]);
            }
        }
    }

    #region Swipes

    //Swipes
    private void OnInitializeSwipe(Socket socket, Packet packet, params object[] args)
    {
        // The string argument is passed unchanged to SwipeTracker.createSwipe.
        gameObject.GetComponent<SwipeTracker>().createSwipe((string)args[0]);
    }

    private void OnLockController(Socket socket, Packet packet, params object[] args)
    {
        // Outside the scene named "AR", the event is ignored.
        if (SceneManager.GetActiveScene().name == "AR")
        {
            ARManager arManager = FindObjectOfType<ARManager>();

            LockControllerJSON lockControllerJSON = LockControllerJSON.CreateFromJSON(packet.RemoveEventName(true));

            Debug.Log(lockControllerJSON.isLocked);

            if (lockControllerJSON.isLocked)
                arManager.LockController();
            else
                arManager.UnlockController();
        }
    }

    private void OnAddSwipeCoordinate(Socket socket, Packet packet, params object[] args)
    {
        SwipeMoveJSON swipeJson = SwipeMoveJSON.CreateFromJSON(packet.RemoveEventName(true));

        // Expects a position array of at least three floats.
        Vector3 coordinate = new Vector3(swipeJson.position[0], swipeJson.position[1], swipeJson.position[2]);

        gameObject.GetComponent<SwipeTracker>().moveCurrentSwipe(coordinate);
    }

    private void OnColorChange(Socket socket, Packet packet, params object[] args)
    {
        SwipeColorJSON swipeColorJson = SwipeColorJSON.CreateFromJSON(packet.RemoveEventName(true));

        // Alpha is fixed at 1, as in OnRetrieveInfo.
        gameObject.GetComponent<SwipeTracker>().CurrentColor = new Color(swipeColorJson.color[0], swipeColorJson.color[1], swipeColorJson.color[2], 1);
    }

    private void OnWidthChange(Socket socket, Packet packet, params object[] args)
    {
        SwipeWidthJSON swipeWidthJson = SwipeWidthJSON.CreateFromJSON(packet.RemoveEventName(true));

        gameObject.GetComponent<SwipeTracker>().CurrentSwipeWidth = swipeWidthJson.width;
    }

    #endregion

    private void OnRotate(Socket socket, Packet packet, params object[] args)
    {
        ModelRotateJSON modelJson = ModelRotateJSON.CreateFromJSON(packet.RemoveEventName(true));

        Quaternion newModelRot = Quaternion.Euler(modelJson.rotation[0], modelJson.rotation[1], modelJson.rotation[2]);

        // Replaces the whole rotation; rotations from earlier events are not accumulated.
        CurrentModel.GetComponentInParent<Transform>().rotation = newModelRot;
    }

    private void OnPosition(Socket socket, Packet packet, params object[] args)
    {
        ModelPositionJSON modelJson = ModelPositionJSON.CreateFromJSON(packet.RemoveEventName(true));

        Vector3 curentPosition = new Vector3(modelJson.position[0], modelJson.position[1], modelJson.position[2]);

        Vector3 difference = Vector3.zero;

        // Same offset rule as OnRetrieveInfo: the model moves by the change in the remote
        // position, so a repeated identical position leaves it in place.
        if (positionOffset != curentPosition)
        {
            difference = positionOffset - curentPosition;

            positionOffset = curentPosition;
        }

        // positionOffset is already updated at this point. A position received while CurrentModel
        // is missing is absorbed into the offset, the resulting exception is caught, and the move
        // is not replayed later.
        try
        {
            Vector3 newModelPos = new Vector3(CurrentModel.transform.position.x - difference.x, CurrentModel.transform.position.y - difference.y, CurrentModel.transform.position.z - difference.z);

            CurrentModel.GetComponentInParent<Transform>().position = newModelPos;
        }
        catch
        {

        }
    }

    private void OnModelOpacity(Socket socket, Packet packet, params object[] args)
    {
        ModelOpacityJSON modelOpacityJSON = ModelOpacityJSON.CreateFromJSON(packet.RemoveEventName(true));

        // Same entry format and branching as the opacity loop in OnRetrieveInfo.
        foreach (string s in modelOpacityJSON.modelTagOpacity)
        {
            if (assetLoaderManager.productID == "TA9")
            {

                string[] comp = s.Split('_');

                gameObject.GetComponent<ModelPropertySettings>().SetOpacityWithTag(comp[0], comp[1]);
            }
            else
            {

                string[] comp = s.Split(':');

                gameObject.GetComponent<ModelPropertySettings>().SetOpacityWithName(comp[0], comp[1]);
            }
        }
    }

    private void OnClearAnnotation(Socket socket, Packet packet, params object[] args)
    {
        gameObject.GetComponent<SwipeTracker>().destroyAllSwipes();
    }

    private void OnKeyFeatureChange(Socket socket, Packet packet, params object[] args)
    {
        // Sending the same key twice shows and then hides that annotation, as ToggleFeature does.
        gameObject.GetComponent<ModelPropertySettings>().ToggleFeature((string)args[0]);
    }

    private void OnClippingPlanes(Socket socket, Packet packet, params object[] args)
    {
        ClippingPlanesJSON json = ClippingPlanesJSON.CreateFromJSON(packet.RemoveEventName(true));

        try
        {
            // Camera.main is null when no camera is tagged MainCamera. The resulting exception is
            // caught, so the AR camera below is still updated.
            Camera.main.nearClipPlane = json.clippingPlanesNear;
        }
        catch { }

        if (FindObjectOfType<ARManager>() != null)
        {
            // The ARManager's FakeCamera gets the same near-plane distance whenever one exists in
            // the scene.
            FindObjectOfType<ARManager>().FakeCamera.nearClipPlane = json.clippingPlanesNear;
        }
    }

    private void OnResetModel(Socket socket, Packet packet, params object[] args)
    {
        // Keeps world X and Y and places the model at world Z = 1.
        CurrentModel.GetComponentInParent<Transform>().position = new Vector3(CurrentModel.GetComponentInParent<Transform>().position.x, CurrentModel.GetComponentInParent<Transform>().position.y, 1);
    }

    #endregion
    #region EventResponsesJSON

    /// <summary>
    /// Full-state payload. JsonUtility maps each public field to the JSON key of the same name.
    /// </summary>
    public class ModelInitialJSON
    {
        /// <summary>
        /// OnRetrieveInfo reads rotation, position and color as arrays of at least three entries
        /// each.
        /// </summary>
        public float[] rotation;
        public float[] position;
        public float[] color;
        public float width;
        /// <summary>
        /// Entries use the same separator formats as OnModelOpacity.
        /// </summary>
        public string[] modelTagOpacity;
        public string keyFeature;
        public float clippingPlanesNear;
        public bool isLocked;

        public static ModelInitialJSON CreateFromJSON(string data)
        {
            return JsonUtility.FromJson<ModelInitialJSON>(data);
        }
    }

    public class ModelRotateJSON
    {
        public float[] rotation;

        public static ModelRotateJSON CreateFromJSON(string data)
        {
            return JsonUtility.FromJson<ModelRotateJSON>(data);
        }
    }

    public class ModelPositionJSON
    {
        public float[] position;

        public static ModelPositionJSON CreateFromJSON(string data)
        {
            return JsonUtility.FromJson<ModelPositionJSON>(data);
        }
    }

    public class SwipeMoveJSON
    {
        public float[] position;

        public static SwipeMoveJSON CreateFromJSON(string data)
        {
            return JsonUtility.FromJson<SwipeMoveJSON>(data);
        }
    }

    public class SwipeColorJSON
    {
        public float[] color;

        public static SwipeColorJSON CreateFromJSON(string data)
        {
            return JsonUtility.FromJson<SwipeColorJSON>(data);
        }
    }

    public class SwipeWidthJSON
    {
        public float width;

        public static SwipeWidthJSON CreateFromJSON(string data)
        {
            return JsonUtility.FromJson<SwipeWidthJSON>(data);
        }
    }

    /// <summary>
    /// Decoded both by OnLockController and from the full-state body in OnRetrieveInfo.
    /// </summary>
    public class LockControllerJSON
    {
        public bool isLocked;

        public static LockControllerJSON CreateFromJSON(string data)
        {
            return JsonUtility.FromJson<LockControllerJSON>(data);
        }
    }

    /// <summary>
    /// Decoded both by OnModelOpacity and from the full-state body in OnRetrieveInfo.
    /// </summary>
    public class ModelOpacityJSON
    {
        public string[] modelTagOpacity;

        public static ModelOpacityJSON CreateFromJSON(string data)
        {
            return JsonUtility.FromJson<ModelOpacityJSON>(data);
        }
    }

    public class ClippingPlanesJSON
    {
        public float clippingPlanesNear;

        public static ClippingPlanesJSON CreateFromJSON(string data)
        {
            return JsonUtility.FromJson<ClippingPlanesJSON>(data);
        }
    }

    #endregion
}
