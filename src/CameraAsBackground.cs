/*
 * Shows the device camera feed on a RawImage as a background. While it plays, the aspect ratio,
 * vertical mirroring and rotation reported by the camera are applied every frame.
 */
using UnityEngine;
using UnityEngine.UI;

public class CameraAsBackground : MonoBehaviour {

    public RawImage BackgroundDisplayer;
    public AspectRatioFitter AspectRatioFitter;

    private WebCamTexture webcamTexture;
    private Quaternion baseRotation;
    public bool isPlaying = false;

    // Use this for initialization
    void Start()
    {
        AspectRatioFitter = BackgroundDisplayer.GetComponent<AspectRatioFitter>();
        // Requests the screen resolution; the device may pick another size, which is why Update
        // reads the texture size again.
        webcamTexture = new WebCamTexture(Screen.width, Screen.height);
        BackgroundDisplayer.texture = webcamTexture;
        ToggleCamera(true);
    }


    // Update is called once per frame
    void Update()
    {
        if (isPlaying == true)
        {

            // A 1280 by 720 feed gives a ratio of about 1.78 for the fitter.
            float ratio = (float)webcamTexture.width / (float)webcamTexture.height;
            AspectRatioFitter.aspectRatio = ratio;

            // A negative Y scale undoes vertical mirroring. The rotation undoes the clockwise angle
            // the device reports.
            float scaleY = webcamTexture.videoVerticallyMirrored ? -1f : 1f;
            BackgroundDisplayer.rectTransform.localScale = new Vector3(1f, scaleY, 1f);

            int orient = webcamTexture.videoRotationAngle;
            BackgroundDisplayer.rectTransform.localEulerAngles = new Vector3(0, 0, -orient);
        }
    }

    /// <summary>
    /// Pausing stops the per-frame orientation updates as well as the feed.
    /// </summary>
    public void ToggleCamera(bool play)
    {

        if (play)
        {
            webcamTexture.Play();
            isPlaying = true;
        }
        else
        {
            webcamTexture.Pause();
            isPlaying = false;
        }
    }
}
