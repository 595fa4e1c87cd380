using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Singleton that downloads urls with WWW in coroutines and reports each download's end to the
/// caller's callbacks.
/// </summary>
public class GMADownloader : MonoBehaviour
{
    public delegate float ProgressProvider();

    private static GMADownloader instance;

    /// <summary>
    /// gets instance of downloader
    /// </summary>
    public static GMADownloader Instance()
    {
        if (instance == null)
        {
            var obj = new GameObject("GMADownloader");
            DontDestroyOnLoad(obj);
            instance = obj.AddComponent<GMADownloader>();
        }
        return instance;
    }

    /// <summary>
    /// Starts downloading url; finished gets the WWW when it is done, or error when it failed.
    /// </summary>
    public ProgressProvider Download(string url, Action<object> finished, Action<object> error)
    {
        var www = new WWW(url);
        StartCoroutine(WaitForDownload(www, finished, error));
        return () => www.progress;
    }

    private IEnumerator WaitForDownload(WWW www, Action<object> finished, Action<object> error)
    {
        yield return www;
        if (string.IsNullOrEmpty(www.error))
        {
            finished(www);
        }
        else
        {
            error(www);
        }
    }
}
