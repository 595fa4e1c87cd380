// Stand-in only: the player's screen, where the ad network stand-ins put their full-screen ads and
// videos. The host lets the player watch the ad on screen to its end, or close or skip it.
using System;
using UnityEngine;

public static class AdScreen
{
    private static Action onWatched;
    private static Action onClosed;

    /// <summary>
    /// The ad on screen, or null.
    /// </summary>
    public static string Current { get; private set; }

    internal static bool Show(string ad, Action watched, Action closed)
    {
        if (Current != null)
        {
            Debug.Log(ad + " not shown: " + Current + " is on screen");
            return false;
        }
        Current = ad;
        onWatched = watched;
        onClosed = closed;
        Debug.Log(ad + " on screen");
        return true;
    }

    public static void Watch()
    {
        End("watched to the end", onWatched);
    }

    public static void Close()
    {
        End("closed", onClosed);
    }

    private static void End(string how, Action then)
    {
        if (Current == null)
        {
            Debug.Log("No ad on screen");
            return;
        }
        Debug.Log(Current + " " + how);
        Current = null;
        then();
    }

    internal static void Reset()
    {
        Current = null;
    }
}
