// Stand-in of the Unity Ads SDK's UnityAdsHelper and UnityAdsSettings: only what AdsController
// calls. It shows no real ads: it is ready once initialized with a game id, and an ad stays on
// AdScreen until the player ends it.
using System;
using UnityEngine;

public class UnityAdsSettings : ScriptableObject
{
    public string androidGameId;
    public string iosGameId;
}

public static class UnityAdsHelper
{
    public static Action onFinished;
    public static Action onSkipped;
    private static bool ready;
    private static bool onScreen;

    /// <summary>
    /// Takes the game id from the UnityAdsSettings resource; ready on the next frame.
    /// </summary>
    public static void Initialize()
    {
        var settings = Resources.Load("UnityAdsSettings") as UnityAdsSettings;
        string gameId = settings == null ? null : settings.androidGameId;
        Debug.Log("Unity Ads: initializing game " + gameId);
        Player.Later(() =>
        {
            ready = !string.IsNullOrEmpty(gameId);
            Debug.Log(ready ? "Unity Ads: ready" : "Unity Ads: failed to initialize: no game id");
        });
    }

    public static bool IsReady(string zone)
    {
        return ready && !onScreen && !string.IsNullOrEmpty(zone);
    }

    /// <summary>
    /// Watching the zone's ad to its end calls onFinished, skipping it calls onSkipped.
    /// </summary>
    public static void ShowAd(string zone)
    {
        if (IsReady(zone) && AdScreen.Show("Unity Ads zone " + zone, () => End(onFinished), () => End(onSkipped)))
        {
            onScreen = true;
        }
    }

    private static void End(Action then)
    {
        onScreen = false;
        if (then != null)
        {
            then();
        }
    }

    internal static void Reset()
    {
        ready = false;
        onScreen = false;
    }
}
