/*
 * Fills a circular image from 0 to 1 over `time` seconds and wraps back to empty, only while this
 * object's Image is enabled.
 */
using UnityEngine;
using UnityEngine.UI;

public class LoadingIndicatorController : MonoBehaviour {

    public Image circularSilder;

    public float time;
	// Use this for initialization
	void Start () {
        circularSilder.fillAmount = 0f;
	}
	
	// Update is called once per frame
	void Update () {
        if (gameObject.GetComponent<Image>().enabled == true)
        {
            if (circularSilder.fillAmount < 1f)
                circularSilder.fillAmount += Time.deltaTime / time;
            else
                circularSilder.fillAmount = 0f;
        }
	}
}
