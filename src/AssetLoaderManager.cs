/*
 * Downloads asset bundles from the web URL plus folder plus lowercased name, through Unity's
 * cache. Requests in flight are tracked in two queues that are filled together. A loaded bundle is
 * passed to the caller's callback only if its name still equals currentNeededAsset, so superseded
 * requests are unloaded without any effect. An optional loading image is shown while each download
 * runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using System;

public class AssetLoaderManager : MonoBehaviour {

    private AssetLoaderManager thisAssetLoaderManager = null;
    public string productID;
    public string mainAssetBundlesFolderDirectory = string.Empty;
    public string mainWebURLForAssets = "https://assets.example/AssetBundles/VRAR/";

    /// <summary>
    /// Limit on tracked requests before the oldest one is disposed.
    /// </summary>
    public const int STACK_SIZE = 10;

    public AssetBundle assetBundle;
    public string currentNeededAsset = string.Empty;

    /// <summary>
    /// loaderQueue and assetQueue are enqueued together in loadAssetBundleHelper and cleaned by
    /// filtering when a request ends.
    /// </summary>
    Queue<WWW> loaderQueue = new Queue<WWW>();
    Queue<string> assetQueue = new Queue<string>();

    void Awake()
    {
     
        // Runs once per instance, so the platform folder is appended to whatever base URL is set
        // on the component.
        mainWebURLForAssets = mainWebURLForAssets + "Android/";
    }

    public void loadAssetBundle(string folder, string assetName, string assetBundleInstructionXML, System.Action<AssetBundle, string> actionAfterLoading, Image loadingIndicator)
    {
        // A name already queued, compared in lowercase, is ignored, and currentNeededAsset is then
        // left unchanged.
        if (assetQueue.Contains(assetName.ToLower()))
        {
            return;
        }

        if (actionAfterLoading == null)
        {
            Debug.LogError("No action is called after finishing loading assets!!!");
            return;
        }

        assetName = assetName.ToLower();

        // With 10 or fewer tracked requests the load starts right away. Above that, the oldest
        // request and its name are dropped and disposed first.
        if (loaderQueue.Count <= STACK_SIZE)
        {
            StartCoroutine(loadAssetBundleHelper(folder, assetName, assetBundleInstructionXML, actionAfterLoading, loadingIndicator));
        }
        else
        {
            WWW temp = loaderQueue.Dequeue();
            assetQueue.Dequeue();

            temp.Dispose();
            GC.Collect();

            StartCoroutine(loadAssetBundleHelper(folder, assetName, assetBundleInstructionXML, actionAfterLoading, loadingIndicator));
        }

        // The helper has already paused at its download yield here, so this value is the one its
        // name check sees when the download completes.
        currentNeededAsset = assetName;
    }

    IEnumerator loadAssetBundleHelper(string folder, string assetName, string assetBundleInstructionXML, System.Action<AssetBundle, string> actionAfterLoading, Image loadingIndicator)
    {
        try
        {
            loadingIndicator.enabled = true;
        }
        catch { }

        string fullAssetPath = string.Empty;

        fullAssetPath = mainWebURLForAssets + folder + "/" + assetName;
        Debug.Log("Asset location is: " + fullAssetPath);

        // Version 1 lets a cached copy at the same URL be reused without downloading it again.
        WWW www = WWW.LoadFromCacheOrDownload(fullAssetPath, 1);

        assetQueue.Enqueue(assetName);
        loaderQueue.Enqueue(www);
        Debug.Log("Current queue size is: " + loaderQueue.Count + "-----" + assetQueue.Count);

        yield return www;

   

        if (www.assetBundle != null)
        {
            // A download whose bundle name is no longer the needed asset is unloaded without
            // calling the callback.
            if (www.assetBundle.name == currentNeededAsset)
            {

                assetBundle = www.assetBundle;
                actionAfterLoading(assetBundle, assetBundleInstructionXML);

                yield return new WaitForSeconds(0.01f);

              

                // Unload(false) frees the bundle's data but keeps objects already instantiated
                // from it, such as the model created in the callback.
                www.assetBundle.Unload(false);
                
            }
            else
            {
                Debug.Log("Current needed asset does not match. Unloading asset compeletely!");
                Debug.Log("Asset Bundle name is: " + www.assetBundle.name + " and needed name is: " + currentNeededAsset);

                yield return new WaitForSeconds(0.01f);

                www.assetBundle.Unload(false);
            }

            www.Dispose();
            Debug.Log("FINISHED LOADING: " + fullAssetPath);
        
        }
        else
        {
            www.Dispose();
            Debug.Log("UNABLE TO LOAD ASSET BUNDLE AT LOCATION: " + fullAssetPath);
        }


        // The queues are rebuilt without this request. The name filter removes every entry with
        // this name.
        loaderQueue = new Queue<WWW>(loaderQueue.Where(s =>
        {
            return s != www;
        }));
        loaderQueue.TrimExcess();

        assetQueue = new Queue<string>(assetQueue.Where(a =>
        {
            return a != assetName;
        }));
        assetQueue.TrimExcess();

        // Any exception here, such as one from a null indicator, is caught and ignored.
        try
        {
            loadingIndicator.enabled = false;
        }
        catch { }

    }



    public int getNumberOfLoaderInQueue()
    {
        return loaderQueue.Count;
    }
}
