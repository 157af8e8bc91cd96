/*
 * Maps touch gestures onto the object carrying this script while SettingsPanel is inactive. Update
 * picks one gesture per frame by finger count. One finger turns the first child, two fingers pinch
 * to slide the object along world Z, and three fingers pan it in world X and Y. A double tap snaps
 * the object back to the world origin.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ModelTouchController : MonoBehaviour
{
    public float perspectiveZoomSpeed = .5f;        // The rate of change of the field of view in perspective mode.
    public float orthoZoomSpeed = .5f;        // The rate of change of the orthographic size in orthographic mode.

    private bool rotating;

    private Vector2 startVector;
    private float rotGestureWidth;
    private float rotAngleMinimum;

    public GameObject SettingsPanel;

    private UnityEngine.Vector2 oldTouchVector;
    private float oldTouchDistance;

    /// <summary>
    /// Rotation in degrees per pixel of drag.
    /// </summary>
    private float rotationRate = .5f;

    private Vector3 originalPos;

    /// <summary>
    /// Both entries are cleared to null whenever the screen has no touches.
    /// </summary>
    Vector2?[] oldTouchPositions = {
    null,
    null
};

    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
        // Gestures are suspended while the settings panel is visible.
        if (!SettingsPanel.activeSelf)
        {
            if (Input.touchCount == 0)
            {
                oldTouchPositions[0] = null;
                oldTouchPositions[1] = null;
            }
            // This is a separate if from the zero-touch check. Four or more touches match no
            // branch and change nothing.
            if (Input.touchCount == 1)
            {
                Touch touch0 = Input.GetTouch(0);

                Debug.Log("Touching at: " + touch0.position);

                if (touch0.phase == TouchPhase.Began)
                {
                    Debug.Log("Touch phase began at: " + touch0.position);
                }
                else if (touch0.phase == TouchPhase.Moved)
                {
                    Debug.Log("Touch phase Moved");
                    // Pitch comes from the vertical drag and yaw from the negated horizontal drag,
                    // so a delta of (-6, 8) rotates the first child by (4, 3, 0) degrees.
                    transform.GetChild(0).Rotate(touch0.deltaPosition.y * rotationRate, -touch0.deltaPosition.x * rotationRate, 0, Space.World);
                }
                else if (touch0.phase == TouchPhase.Ended)
                {
                    Debug.Log("Touch phase Ended");
                }
            }
            else if (Input.touchCount == 2)
            {
                //Pinch gesture implementation
                Touch oldTouch1 = Input.GetTouch(0);
                Touch oldTouch2 = Input.GetTouch(1);

                // ... now with touches from last frame:
                Vector2 frame1 = oldTouch1.position - oldTouch1.deltaPosition;
                Vector2 frame2 = oldTouch2.position - oldTouch2.deltaPosition;

                // calculating distance.
                float distanceFrame = (frame1 - frame2).magnitude;

                // ... from their current position.
                float distanceCurrent = (oldTouch1.position - oldTouch2.position).magnitude;

                // the difference
                float deltaDistance = distanceFrame - distanceCurrent;

                // deltaDistance is last frame's finger gap minus this frame's gap. Closing from
                // 250 to 230 pixels gives 20, which moves the object 0.1 units toward +Z.
                this.transform.Translate(0, 0, deltaDistance * .005f, Space.World);
            }
            else if (Input.touchCount == 3)
            {
                if (Input.GetTouch(0).phase == TouchPhase.Moved)
                {
                    // Get movement of the finger since last frame
                    Vector2 touchDeltaPosition = Input.GetTouch(0).deltaPosition;

                    // Only touch 0's movement is used, at 0.005 units per pixel.
                    this.transform.Translate(touchDeltaPosition.x * .005f, touchDeltaPosition.y * .005f, 0, Space.World);
                }
            }

            if (Input.touchCount == 1)
            {
                if (Input.GetTouch(0).phase == TouchPhase.Began)
                {
                    // tapCount reaches 2 on the Began phase of the second quick tap.
                    if (Input.GetTouch(0).tapCount == 2)
                    {
                        Debug.Log("Double tapped");

                        // Sets the world position to zero. The child's rotation from one-finger
                        // drags is kept.
                        transform.position = new Vector3(0, 0, 0);
                    }
                }
            }
        }


    }
}
