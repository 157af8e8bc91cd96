/*
 * Button handlers for a settings panel. They reset the object named "Current 3D Model", swap
 * between two camera setups, show or hide a reality-mode menu, black out the background, and load
 * the VR or AR viewer scene. turnCameraOffOn and turnOffBackground each keep a bool that starts
 * false, so their first call takes the off branch.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class SettingsPanelManager : MonoBehaviour
{
    /// <summary>
    /// Static, so the value survives scene loads and is shared by every instance.
    /// </summary>
    public static string currentMode = "VR";
    private GameObject currentThreeDModel;
    public GameObject CameraParent;
    public GameObject ARCameraManager;
    public GameObject camera;
    private bool isCameraOff = false;

    public GameObject Head;
    public GameObject RawImage;
    private bool isBackgroundOff = false;

    public GameObject RealityModeMenu;
    public GameObject RealityModeText;

    // Start is called before the first frame update
    void Start()
    {
        // Looked up once by exact name; resetModelPosition throws if no such object was found.
        currentThreeDModel = GameObject.Find("Current 3D Model");
    }

    // Update is called once per frame
    void Update()
    {
    }

    public void resetModelPosition()
    {
        currentThreeDModel.transform.position = new Vector3(0, 0, 0);
    }

    public void turnCameraOffOn()
    {
        if(isCameraOff == true)
        {
            // Turning back on re-enables both camera objects and deactivates the standalone
            // camera, the exact mirror of the off branch.
            CameraParent.SetActive(true);
            ARCameraManager.SetActive(true);
            camera.SetActive(false);

            isCameraOff = false;
        }
        else
        {
            CameraParent.SetActive(false);
            ARCameraManager.SetActive(false);
            camera.SetActive(true);

            isCameraOff = true;
        }
    }

    public void enableDisableRealityModeMenu(string _mode)
    {
        if (RealityModeMenu.activeSelf == false)
        {
            RealityModeMenu.SetActive(true);
            RealityModeText.SetActive(false);
        }
        else
        {
            RealityModeMenu.SetActive(false);
            RealityModeText.SetActive(true);
            // _mode is only written when the menu closes; opening the menu ignores it.
            RealityModeText.GetComponentInChildren<Text>().text = _mode;
        }
    }
    
    public void switchModes(string _mode) {

        // Only "VR" and "AR" are accepted. Any other string, such as "XR", leaves currentMode
        // unchanged, as does the mode already set.
        if (_mode.Equals("VR") && !_mode.Equals(SettingsPanelManager.currentMode))
        {
            SettingsPanelManager.currentMode = "VR";
        }
        else if (_mode.Equals("AR") && !_mode.Equals(SettingsPanelManager.currentMode))
        {
            SettingsPanelManager.currentMode = "AR";
        }
    }

    public void turnOffBackground()
    {
        if(isBackgroundOff == true)
        {
            // A white tint shows the RawImage texture unchanged.
            RawImage.GetComponent<RawImage>().color = new Color(1, 1, 1, 1);
            isBackgroundOff = false;
        }
        else
        {
            // Turning off also moves Head to a fixed pose. Turning back on restores only the image
            // tint, not Head's pose.
            Head.transform.position = new Vector3(0, 0, -1.02f);
            Head.transform.rotation = Quaternion.Euler(new Vector3(0, 0, 0));
            RawImage.GetComponent<RawImage>().color = new Color(0, 0, 0, 1);
            isBackgroundOff = true;
        }
            
    }

    public void switchToVRMode()
    {
        SceneManager.LoadScene("ViewerSceneVR");
    }

    public void switchToARMode()
    {
        // As written, isARKitCompatible returns true, so this loads ViewerSceneARKit.
        if (isARKitCompatible())
        {
            SceneManager.LoadScene("ViewerSceneARKit");
        }
        else
        {
            SceneManager.LoadScene("ViewerSceneAR");
        }
    }

    private bool isARKitCompatible()
    {
        return true;
    }
}
