using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Draws the presenter's swipes. Each swipe is a line made from SwipePrefab in the current colour
/// and width, and each move adds a point to the newest line.
/// </summary>
public class SwipeTracker : MonoBehaviour
{
    public GameObject SwipePrefab;
    public Color CurrentColor;
    public float CurrentSwipeWidth;

    private List<LineRenderer> swipes = new List<LineRenderer>();

    public void createSwipe(string swipeName)
    {
        LineRenderer swipe = Instantiate(SwipePrefab).GetComponent<LineRenderer>();
        swipe.name = swipeName;
        swipe.startColor = CurrentColor;
        swipe.endColor = CurrentColor;
        swipe.startWidth = CurrentSwipeWidth;
        swipe.endWidth = CurrentSwipeWidth;
        swipes.Add(swipe);
    }

    public void moveCurrentSwipe(Vector3 position)
    {
        LineRenderer swipe = swipes[swipes.Count - 1];
        swipe.positionCount++;
        swipe.SetPosition(swipe.positionCount - 1, position);
    }

    public void destroyAllSwipes()
    {
        foreach (LineRenderer swipe in swipes)
        {
            Destroy(swipe.gameObject);
        }
        swipes.Clear();
    }
}
