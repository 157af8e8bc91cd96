using UnityEngine;

/// <summary>
/// Sets the line's material once at start; later changes to SwipeColor do not reach it.
/// </summary>
public class SelectColor : MonoBehaviour
{
    public Material SwipeColor;

    // Start is called before the first frame update
    void Start()
    {
        // Requires a LineRenderer on the same object.
        gameObject.GetComponent<LineRenderer>().material = SwipeColor;
    }
}
