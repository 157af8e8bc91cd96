/*
 * Turns touch input into direct manipulation of the object this script sits on, but only while
 * SettingsPanel is hidden. Each frame, Update branches on the number of touches. One finger
 * rotates the first child, two fingers pinch to move the object along world Z, and three fingers
 * pan it in world X and Y. A double tap is only logged.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ModelController : MonoBehaviour
{
    public float perspectiveZoomSpeed = .5f;        // The rate of change of the field of view in perspective mode.
    public float orthoZoomSpeed = .5f;        // The rate of change of the orthographic size in orthographic mode.

    private bool rotating;

    private Vector2 startVector;
    private float rotGestureWidth;
    private float rotAngleMinimum;

    private UnityEngine.Vector2 oldTouchVector;
    private float oldTouchDistance;

    /// <summary>
    /// Degrees of rotation per pixel of finger movement, so a 10-pixel drag turns the child 5
    /// degrees.
    /// </summary>
    private float rotationRate = .5f;

    private Vector3 originalPos;

    public GameObject SettingsPanel;

    /// <summary>
    /// Two nullable slots that are reset to null whenever no finger is down.
    /// </summary>
    Vector2?[] oldTouchPositions = {
    null,
    null
};

    void Start()
    {
        // Captures the starting world position once, before the first Update runs.
        originalPos = this.transform.position;
    }

    // Update is called once per frame
    void Update()
    {
        // While the settings panel is open, every gesture is ignored, so touches on its controls
        // leave the model alone.
        if (!SettingsPanel.activeSelf)
        {
            if (Input.touchCount == 0)
            {
                oldTouchPositions[0] = null;
                oldTouchPositions[1] = null;
            }else if(Input.touchCount == 1)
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
                    // Vertical drag tilts about world X and horizontal drag, negated, spins about
                    // world Y, so a delta of (10, -4) gives Rotate(-2, -5, 0). Only the first
                    // child turns, which keeps rotation apart from the parent's pinch and pan
                    // moves.
                    transform.GetChild(0).Rotate(touch0.deltaPosition.y * rotationRate, - touch0.deltaPosition.x * rotationRate, 0, Space.World);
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

                // Pinching in makes deltaDistance positive and moves the object toward +Z, while
                // spreading moves it toward -Z. If the fingers go from 300 to 200 pixels apart,
                // deltaDistance is 100 and the object moves 0.5 units.
                this.transform.Translate(0, 0, deltaDistance * .005f, Space.World);
            }
            else if (Input.touchCount == 3)
            {
                // Only the first of the three touches is read; the other two only select this
                // branch.
                if (Input.GetTouch(0).phase == TouchPhase.Moved)
                {
                    // Get movement of the finger since last frame
                    Vector2 touchDeltaPosition = Input.GetTouch(0).deltaPosition;

                    // Pan scale is 0.005 units per pixel, so a 40-pixel swipe to the right moves
                    // the object 0.2 units along world X.
                    this.transform.Translate(touchDeltaPosition.x * .005f, touchDeltaPosition.y * .005f, 0, Space.World);
                }
            }

            // This check stands apart from the branch above. The double tap is seen on the Began
            // frame of the second tap, when tapCount reaches 2.
            if(Input.touchCount == 1)
            {
                if(Input.GetTouch(0).phase == TouchPhase.Began)
                {
                    if(Input.GetTouch(0).tapCount == 2)
                    {
                        Debug.Log("Double tapped");
                    }
                }
            }
        }

        
    }
}
