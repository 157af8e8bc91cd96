/*
 * Runs the scenes' per-frame components: the two touch controllers, the device camera backdrop,
 * the loading ring and the VR settings panel. Touches are injected with Input.SetTouches for
 * exactly one frame and then cleared, so each gesture is applied once. The test sets camera fields
 * and frame durations itself, so the expected transforms and fill amounts follow directly from the
 * numbers given.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The scenes' components, run through the frame loop.</summary>
public class ComponentTests : SceneTest
{
    public ComponentTests(StubServer server) : base(server) { }

    /// <summary>
    /// Feeds the touches for a single frame and clears them, so a gesture never carries into the
    /// next frame.
    /// </summary>
    static void Touching(params Touch[] touches)
    {
        Input.SetTouches(touches);
        Frames();
        Input.SetTouches();
    }

    /// <summary>
    /// Builds a touch in the Moved phase, with its position and this frame's delta.
    /// </summary>
    static Touch Moved(float x, float y, float dx, float dy) =>
        new Touch { position = new Vector2(x, y), deltaPosition = new Vector2(dx, dy), phase = TouchPhase.Moved };

    [Theory]
    [InlineData(typeof(ModelController), false)]
    [InlineData(typeof(ModelTouchController), true)]
    public void GesturesRotatePinchAndPanOnlyWhileSettingsAreClosed(Type controller, bool doubleTapResets)
    {
        var settings = new GameObject("SettingsPanel");
        settings.SetActive(false);
        var holder = new GameObject("Holder");
        // dynamic lets both controller types receive SettingsPanel without naming a shared type.
        dynamic touch = holder.AddComponent(controller);
        touch.SettingsPanel = settings;
        Transform child = new GameObject("Model").transform;
        child.SetParent(holder.transform);
        // One frame lets the new components start before any touch is fed.
        Frames();

        Touching(Moved(10, 10, 10, 4));
        // One finger rotates the child. A delta of (10,4) becomes Euler (2,-5,0): a fifth of dy
        // about x and minus half of dx about y.
        Assert.Equal(Quaternion.Euler(2, -5, 0), child.rotation);
        // The two fingers start 100 pixels apart (150 and 250) and end 200 apart (100 and 300);
        // this spread moves the holder to z = -0.5.
        Touching(Moved(100, 0, -50, 0), Moved(300, 0, 50, 0));
        Assert.Equal(new Vector3(0, 0, -0.5f), holder.transform.position);
        // Three fingers pan by the first touch's delta. (100,40) adds (0.5,0.2) to the holder and
        // keeps the z left by the pinch.
        Touching(Moved(0, 0, 100, 40), Moved(1, 1, 0, 0), Moved(2, 2, 0, 0));
        Vector3 panned = new Vector3(0.5f, 0.2f, -0.5f);
        Assert.Equal(panned, holder.transform.position);

        settings.SetActive(true);
        // With the settings panel active, the same pan is ignored.
        Touching(Moved(0, 0, 100, 40), Moved(1, 1, 0, 0), Moved(2, 2, 0, 0));
        Assert.Equal(panned, holder.transform.position);

        settings.SetActive(false);
        Touching(new Touch { phase = TouchPhase.Began, tapCount = 2 });
        // A double tap resets the holder to the origin only for ModelTouchController;
        // ModelController leaves it where it was panned.
        Assert.Equal(doubleTapResets ? Vector3.zero : panned, holder.transform.position);
    }

    [Fact]
    public void TheDeviceCameraFillsTheBackdropWithItsAspectMirroringAndRotation()
    {
        Load("AR Android");
        Frames();
        CameraAsBackground background = Find<CameraAsBackground>();
        // The backdrop's texture is the WebCamTexture the component started. Its size, mirroring
        // and angle are set by hand to drive the next frame.
        var camera = (WebCamTexture)background.BackgroundDisplayer.texture;
        Assert.True(camera.isPlaying);
        camera.width = 640;
        camera.height = 480;
        camera.videoVerticallyMirrored = true;
        camera.videoRotationAngle = 90;
        Frames();
        // 640 by 480 gives an aspect of 4:3, vertical mirroring flips the y scale to -1, and a
        // video angle of 90 is undone by rotating the image -90 about z.
        Assert.Equal(640f / 480f, background.AspectRatioFitter.aspectRatio);
        Assert.Equal(new Vector3(1, -1, 1), background.BackgroundDisplayer.rectTransform.localScale);
        Assert.Equal(Quaternion.Euler(0, 0, -90), background.BackgroundDisplayer.rectTransform.localRotation);

        // Once toggled off, the camera stops and the backdrop is no longer updated, so a new angle
        // of 180 leaves the rotation at -90.
        background.ToggleCamera(false);
        Assert.False(camera.isPlaying);
        camera.videoRotationAngle = 180;
        Frames();
        Assert.Equal(Quaternion.Euler(0, 0, -90), background.BackgroundDisplayer.rectTransform.localRotation);
    }

    [Fact]
    public void TheLoadingRingFillsWhileShownAndStartsAgainWhenFull()
    {
        Load("AR Android");
        Image ring = GameObject.Find("Loading Indicator").GetComponent<Image>();
        // While the ring's Image is disabled, frames leave the fill at zero.
        Engine.Frame(0.5f);
        Assert.Equal(0, ring.fillAmount);
        ring.enabled = true;
        // Once enabled, a half-second frame fills the ring to 0.5. Two more half-second frames
        // take it to full and back to zero.
        Engine.Frame(0.5f);
        Assert.Equal(0.5f, ring.fillAmount);
        Engine.Frame(0.5f);
        Engine.Frame(0.5f);
        Assert.Equal(0, ring.fillAmount);
    }

    [Fact]
    public void TheSettingsPanelSwitchesCameraModesBackgroundScenesAndResetsTheModel()
    {
        Load("ViewerSceneVR");
        Frames();
        SettingsPanelManager settings = Find<SettingsPanelManager>();
        // turnCameraOffOn alternates between the camera rig with its AR camera manager and the
        // plain camera object.
        settings.turnCameraOffOn();
        Assert.False(settings.CameraParent.activeSelf || settings.ARCameraManager.activeSelf);
        Assert.True(settings.camera.activeSelf);
        settings.turnCameraOffOn();
        Assert.True(settings.CameraParent.activeSelf && !settings.camera.activeSelf);

        // The first call opens the reality-mode menu and hides the label; the second closes the
        // menu and writes the chosen mode into the label.
        settings.enableDisableRealityModeMenu("AR");
        Assert.True(settings.RealityModeMenu.activeSelf && !settings.RealityModeText.activeSelf);
        settings.enableDisableRealityModeMenu("AR");
        Assert.Equal("AR", settings.RealityModeText.GetComponentInChildren<Text>().text);

        // currentMode is static and outlives scenes, so it is set first. switchModes ignores "MR"
        // and accepts "AR".
        SettingsPanelManager.currentMode = "VR";
        settings.switchModes("MR");
        Assert.Equal("VR", SettingsPanelManager.currentMode);
        settings.switchModes("AR");
        Assert.Equal("AR", SettingsPanelManager.currentMode);

        settings.Head.transform.position = new Vector3(1, 1, 1);
        // turnOffBackground alternates. The first call moves the head to (0,0,-1.02) and turns the
        // background image black; the second restores white without moving the head.
        settings.turnOffBackground();
        Assert.Equal(new Vector3(0, 0, -1.02f), settings.Head.transform.position);
        Assert.Equal(new Color(0, 0, 0, 1), settings.RawImage.GetComponent<RawImage>().color);
        settings.Head.transform.position = new Vector3(1, 1, 1);
        settings.turnOffBackground();
        Assert.Equal(new Vector3(1, 1, 1), settings.Head.transform.position);
        Assert.Equal(Color.white, settings.RawImage.GetComponent<RawImage>().color);

        GameObject.Find("Current 3D Model").transform.position = new Vector3(1, 2, 3);
        settings.resetModelPosition();
        Assert.Equal(Vector3.zero, GameObject.Find("Current 3D Model").transform.position);

        // Each mode switch loads its scene on the next frame, and the manager is looked up again
        // because the previous scene's instance is gone.
        settings.switchToARMode();
        Frames();
        Assert.Equal("ViewerSceneARKit", SceneManager.GetActiveScene().name);
        Find<SettingsPanelManager>().switchToVRMode();
        Frames();
        Assert.Equal("ViewerSceneVR", SceneManager.GetActiveScene().name);
    }
}
