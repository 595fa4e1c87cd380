/*
 * Persistent singleton that chooses an ad network from a downloaded XML settings document, keeps
 * per-scene switches in PlayerPrefs and routes show requests to Appodeal, Unity Ads or AdMob. Init
 * restores prefs and starts the download; DownloadFinished saves the file and calls ApplySettings,
 * and DownloadError falls back to the saved copy. ApplySettings initializes the networks and sets
 * usingTopBanner, which ShowTopBanner and HideTopBanner read to pick Appodeal (1) or the AdMob
 * view (2). A shared showing flag blocks a second full-screen ad until a callback clears it, and
 * each scene load consults the per-level lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AppodealAds.Unity.Api;
using AppodealAds.Unity.Common;
using GoogleMobileAds.Api;
using UnityEngine.UI;
using UnityEngine;
using System.Xml;
using System.IO;

public class AdsController : MonoBehaviour, IBannerAdListener, IInterstitialAdListener, INonSkippableVideoAdListener, IPermissionGrantedListener, IRewardedVideoAdListener, ISkippableVideoAdListener
{

    /// <summary>
    /// Others uses Unity Ads and AdMob, Appodeal uses Appodeal alone, and Mixed uses Appodeal when
    /// it has the ad loaded and otherwise falls back to Unity Ads and AdMob.
    /// </summary>
    public enum AdsProvider
    {
        Others,
        Appodeal,
        Mixed
    }

    private static AdsController instance;

    public AdsProvider adsProvider;

    public string appodealKey;

    /// <summary>
    /// Only the USEUNITYADS setting changes this; it gates every Unity Ads show path.
    /// </summary>
    private bool useUnityAds = true;

    /// <summary>
    /// ApplySettings copies this into UnityAdsSettings as both the Android and iOS game id before
    /// calling UnityAdsHelper.Initialize; the UNITYADSGAMEID setting can replace it.
    /// </summary>
    public int unityAdsGameID = 61740;
    public string unityAdsDefaultZone = "defaultZone";
    public string unityAdsRewardedZone = "rewardedVideoZone";

    public bool  atTop = true;
    public bool  smartBanner;

    public string topBannerUnitIdAndroid;
    public string topBannerUnitIdIOS;
    private BannerView topBanner;

    public string largeBannerUnitIdAndroid;
    public string largeBannerUnitIdIOS;
    /// <summary>
    /// AdMob interstitial; Update rebuilds it after each failed load or close.
    /// </summary>
    private InterstitialAd largeBanner;

    public delegate void OnVideoFinished();

    /// <summary>
    /// Called when a Unity rewarded-zone video finishes and from the Appodeal video closed and
    /// finished callbacks. Both of those Appodeal callbacks invoke it.
    /// </summary>
    public OnVideoFinished onVideoFinished;
    /// <summary>
    /// Set before a Unity or AdMob ad is shown and by the Appodeal shown callbacks, and cleared by
    /// the close and finish handlers. TryToShowVideoBanner and TryToShowVideoBannerSkippable return
    /// at once while it is set; TryToShowLargeBanner checks it only after its Appodeal branches.
    /// </summary>
    private bool showing;

    [HideInInspector]
    public List<string> scenesList = new List<string>();

    /// <summary>
    /// Indexed by the loaded level's build index. OnLevelWasLoaded treats a level at or past the
    /// end of the list as allowed.
    /// </summary>
    [HideInInspector]
    public List<bool> showAds = new List<bool>();

    /// <summary>
    /// Indexed by build level like showAds; a level past the end of the list gets the banner shown.
    /// </summary>
    [HideInInspector]
    public List<bool> showTopBanner = new List<bool>();

    public bool useTopBanner = true;

    public bool useLargeBanners = true;

    [HideInInspector]
    public bool showAdsOnLoad = true;

    /// <summary>
    /// Time for automatic ads banner
    /// </summary>
    public float aderTime;

    /// <summary>
    /// gets instance of controller
    /// </summary>
    public static AdsController Instance()
    {
        if (instance == null)
        {
            var obj = new GameObject("AdsController");
            instance = obj.AddComponent<AdsController>();
        }
        return instance;
    }

    #region System functions

    void Awake()
    {
        // A later duplicate destroys its whole GameObject at once, so any other components on that
        // object go with it and the first controller keeps its state.
        if (instance != null && instance != this)
        {
            DestroyImmediate(gameObject);
            return;
        }
        instance = this;
        DontDestroyOnLoad(instance.gameObject);
        // Instance() leaves Init to this Awake, which AddComponent runs, so Init runs once.
        if (!inited)
        {
            Init();
        }
        Log("Awake");
    }

    private bool inited;

    /// <summary>
    /// Saved switches are restored before the download starts, so scene loads use the last stored
    /// values until ApplySettings runs.
    /// </summary>
    void Init()
    {
        RestorePrefs();
        LoadRemoteSettings();
        inited = true;
    }

    /// <summary>
    /// Keys are a prefix plus the list index, e.g. Ads.showAds0 and Ads.showAds1. Only indexes
    /// below the current list counts are written.
    /// </summary>
    private void StorePrefs()
    {
        StoreBool("Ads.showAdsOnReload", showAdsOnLoad);

        for (int i = 0; i < showAds.Count; i++)
        {
            StoreBool("Ads.showAds" + i, showAds[i]);
        }

        for (int i = 0; i < showTopBanner.Count; i++)
        {
            StoreBool("Ads.showTopBanner" + i, showTopBanner[i]);
        }
    }

    /// <summary>
    /// Only fills slots that already exist, so the lists must first reach their length through the
    /// inspector or ApplySettings for stored values to come back.
    /// </summary>
    private void RestorePrefs()
    {
        showAdsOnLoad = RestoreBool("Ads.showAdsOnReload");

        for (int i = 0; i < showAds.Count; i++)
        {
            showAds[i] = RestoreBool("Ads.showAds" + i);
        }

        for (int i = 0; i < showTopBanner.Count; i++)
        {
            showTopBanner[i] = RestoreBool("Ads.showTopBanner" + i);
        }
    }

    private void StoreBool(string key, bool b)
    {
        if (b)
        {
            PlayerPrefs.SetInt(key, 1);
        }
        else
        {
            PlayerPrefs.SetInt(key, 0);
        }
    }

    /// <summary>
    /// The default of 1 makes a key that was never stored read as true; any stored value other than
    /// 1 reads as false.
    /// </summary>
    private bool RestoreBool(string key)
    {
        return PlayerPrefs.GetInt(key, 1) == 1;
    }

    #endregion

    #region AdMob


    /// <summary>
    /// Initializes the top banner admob banner.
    /// </summary>
    public void InitializeTopBanner()
    {
        // The previous native view is destroyed before it is replaced, so repeated ApplySettings
        // calls leave only one AdMob banner.
        if (topBanner != null)
        {
            Log("Destroying top banner");
            topBanner.Destroy();
        }
        string adUnitId = topBannerUnitIdAndroid;
        AdPosition adPosition;
        if (atTop)
        {
            adPosition = AdPosition.Top;
        }
        else
        {
            adPosition = AdPosition.Bottom;
        }

        if (smartBanner)
        {
            topBanner = new BannerView(adUnitId, AdSize.SmartBanner, adPosition);
        }
        else
        {
            topBanner = new BannerView(adUnitId, AdSize.Banner, adPosition);
        }
        // Create an empty ad request.
        AdRequest request = new AdRequest.Builder().Build();
        // Load the banner with the request.
        topBanner.LoadAd(request);
        
        // Called when an ad request has successfully loaded.
        topBanner.AdLoaded += TopBannerLoaded;
        // Called when an ad is clicked.
        topBanner.AdOpened += TopBannerOpened;
        // Called when an ad request failed to load.
        topBanner.AdFailedToLoad += TopBanneFailedToLoad;
        // Called when the user returned from the app after an ad click.
        topBanner.AdClosed += TopBannerClosed;
    }

    /// <summary>
    /// In Mixed mode ApplySettings starts with usingTopBanner 1 and waitingTopBanner true. If the
    /// AdMob banner loads while still waiting, the Appodeal banner is hidden and display switches
    /// to the AdMob view. A later Appodeal load switches back through onBannerLoaded.
    /// </summary>
    public void TopBannerLoaded(object sender, EventArgs args)
    {
        if (waitingTopBanner && usingTopBanner == 1)
        {
            HideTopBanner();
            usingTopBanner = 2;
            ShowTopBanner();
        }
        waitingTopBanner = false;
        Log("Banner loaded admob");
    }

    public void TopBannerOpened(object sender, EventArgs args)
    {
        Log("Banner opened admob");
    }

    public void TopBanneFailedToLoad(object sender, AdFailedToLoadEventArgs args)
    {
        Log("Banner failed to load admob");
    }

    public void TopBannerClosed(object sender, EventArgs args)
    {

    }

    /// <summary>
    /// With usingTopBanner 0, before any settings are applied, nothing happens. In AdMob mode the
    /// view is built on demand even when useTopBanner is false.
    /// </summary>
    public void ShowTopBanner()
    {

        Log("Show top banner " + adsProvider + " " + usingTopBanner);
        if (usingTopBanner == 1)
        {
            ADShowBanner();
        }
        else if (usingTopBanner == 2)
        {
            if (topBanner == null)
            {
                InitializeTopBanner();
            }
            topBanner.Show();
        }
    }

    /// <summary>
    /// Like ShowTopBanner, this builds the AdMob view on demand, which also sends a load request.
    /// </summary>
    public void HideTopBanner()
    {
        Log("Hide top banner " + adsProvider + " " + usingTopBanner);
        if (usingTopBanner == 1)
        {
            ADHideBanner();
        }
        else if (usingTopBanner == 2)
        {
            if (topBanner == null)
            {
                InitializeTopBanner();
            }
            topBanner.Hide();
        }
    }

    /// <summary>
    /// Builds a fresh AdMob interstitial, destroying the one it replaces, and requests it; Update
    /// calls this again after a failure or close, since a shown interstitial must be replaced.
    /// </summary>
    public void InitLargeBanner()
    {
        if (largeBanner != null)
        {
            largeBanner.Destroy();
        }
        string adUnitId = largeBannerUnitIdAndroid;

        // Create an interstitial.
        largeBanner = new InterstitialAd(adUnitId);


        // Called when an ad request has successfully loaded.
        largeBanner.AdLoaded += LargeBannerLoaded;
        // Called when the ad is displayed.
        largeBanner.AdOpened += LargeBannerOpened;
        // Called when the ad failed to load.
        largeBanner.AdFailedToLoad += LargeBannerFailedToLoad;
        // Called when the ad is closed.
        largeBanner.AdClosed += LargeBannerClosed;

        RequestLargeBanner();
    }

    /// <summary>
    /// Set by the failed-load and closed handlers and polled by Update, which rebuilds the
    /// interstitial on the next frame.
    /// </summary>
    private bool requestLargeBanner;

    public void RequestLargeBanner()
    {
        // Cleared first so Update does not rebuild again. Without an interstitial the method
        // returns without sending a request.
        requestLargeBanner = false;
        if (largeBanner == null)
        {
            return;
        }
        Log("Requesting large banner");
        AdRequest request = new AdRequest.Builder().Build();
        largeBanner.LoadAd(request);
    }
    
    /// <summary>
    /// True means the next large-banner attempt prefers the Unity Ads default zone. Showing Unity
    /// sets it false and showing AdMob sets it true, so the two alternate when both are ready:
    /// Unity, then AdMob, then Unity.
    /// </summary>
    private bool unityNow = true;
    /// <summary>
    /// Appodeal mode always hands off to Appodeal; Mixed hands off only when an Appodeal
    /// interstitial or skippable video is loaded. Otherwise the Unity and AdMob alternation runs.
    /// The Appodeal branches do not set showing here, because the Appodeal shown callbacks do that.
    /// </summary>
    public void TryToShowLargeBanner()
    {
        #region appodeal

        Log("[TryToShowLargeBanner] " + adsProvider);

        if (adsProvider == AdsProvider.Appodeal)
        {
            ADShowInterstitialOrVideo();
            return;
        }
        if (adsProvider == AdsProvider.Mixed)
        {
            if (Appodeal.isLoaded(Appodeal.INTERSTITIAL) || Appodeal.isLoaded(Appodeal.SKIPPABLE_VIDEO))
            {
                ADShowInterstitialOrVideo();
                return;
            }
        }

        #endregion

        Log("TryToShowLargeBanner " + showing + " " + UnityAdsHelper.IsReady(unityAdsDefaultZone) + " " + (largeBanner != null));

        if (showing)
        {
            return;
        }

        bool shown = false; 
        if (useUnityAds && unityNow && UnityAdsHelper.IsReady(unityAdsDefaultZone))
        {
            showing = true;
            UnityAdsHelper.onFinished = BannerClosed;
            UnityAdsHelper.onSkipped = BannerClosed;
            UnityAdsHelper.ShowAd(unityAdsDefaultZone);
            
            unityNow = false;
            return;
        }
        else
        {
            // Without an AdMob interstitial, the order resets so Unity is preferred next time.
            if (largeBanner != null)
            {
                shown = false;
                if (largeBanner.IsLoaded())
                {
                    showing = true;
                    largeBanner.Show();
                    shown = true;
                    unityNow = true;
                }
            }
            else
            {
                unityNow = true;
            }
        }

        // Fallback when AdMob did not show. For example, with unityNow false and the interstitial
        // still loading, Unity is shown again if its zone is ready.
        if (useUnityAds && !shown && UnityAdsHelper.IsReady(unityAdsDefaultZone))
        {
            showing = true;
            UnityAdsHelper.onFinished = BannerClosed;
            UnityAdsHelper.onSkipped = BannerClosed;
            UnityAdsHelper.ShowAd(unityAdsDefaultZone);
            
            unityNow = false;
        }
    }

    public void LargeBannerLoaded(object sender, EventArgs args)
    {
        Log("Large banner loaded");
    }

    public void LargeBannerOpened(object sender, EventArgs args)
    {

    }

    public void LargeBannerFailedToLoad(object sender, AdFailedToLoadEventArgs args)
    {
        requestLargeBanner = true;
    }

    /// <summary>
    /// Clears showing so the next show request is allowed, and schedules a replacement
    /// interstitial.
    /// </summary>
    public void LargeBannerClosed(object sender, EventArgs args)
    {
        showing = false;
        requestLargeBanner = true;
    }

    #endregion

    /// <summary>
    /// Appodeal mode shows a non-skippable video without checking that it is loaded, while Mixed
    /// mode checks first. The Unity fallback uses the rewarded zone; only a finished video reaches
    /// VideoFinished and onVideoFinished, and a skip just clears showing.
    /// </summary>
    public void TryToShowVideoBanner()
    {
        #region appodeal

        Log("[TryToShowVideoBanner] " + adsProvider);
        if (showing)
        {
            return;
        }
        if (adsProvider == AdsProvider.Appodeal)
        {
            ADShowNonSkippableVideo();
            return;
        }
        if (adsProvider == AdsProvider.Mixed)
        {

            if(Appodeal.isLoaded(Appodeal.NON_SKIPPABLE_VIDEO))
            {
                ADShowNonSkippableVideo();
                return;
            }
        }

        #endregion

        if (useUnityAds && UnityAdsHelper.IsReady(unityAdsRewardedZone))
        {
            showing = true;
            UnityAdsHelper.onFinished = VideoFinished;
            UnityAdsHelper.onSkipped = BannerClosed;
            UnityAdsHelper.ShowAd(unityAdsRewardedZone);
        }
    }

    /// <summary>
    /// Also completes the quit sequence: once DelayedQuit has set quiting, finishing the video
    /// quits the application.
    /// </summary>
    public void VideoFinished()
    {
        Log("Video finished " + onVideoFinished);
        showing = false;
        if (onVideoFinished != null)
        {
            onVideoFinished();
        }
        if (quiting)
        {
            Application.Quit();
        }
    }

    /// <summary>
    /// Unity callback for default-zone ads on both finish and skip; it only releases the showing
    /// lock.
    /// </summary>
    public void BannerClosed()
    {
        showing = false;
    }

    /// <summary>
    /// Unlike the other show methods, Mixed mode skips Appodeal here and goes straight to the Unity
    /// default zone. A Unity show sets unityNow false, so the next TryToShowLargeBanner prefers
    /// AdMob.
    /// </summary>
    public void TryToShowVideoBannerSkippable()
    {
        #region appodeal

        Log("[TryToShowVideoBannerSkippable] " + adsProvider);
        if (showing)
        {
            return;
        }
        if (adsProvider == AdsProvider.Appodeal)
        {
            if (Appodeal.isLoaded(Appodeal.SKIPPABLE_VIDEO))
            {
                ADShowSkippableVideo();
            }
            return;
        }

        #endregion

        if (useUnityAds && UnityAdsHelper.IsReady(unityAdsDefaultZone))
        {
            showing = true;
            UnityAdsHelper.onFinished = BannerClosed;
            UnityAdsHelper.onSkipped = BannerClosed;
            UnityAdsHelper.ShowAd(unityAdsDefaultZone);
            
            unityNow = false;
        }
    }

    void Start()
    {
        Log("Start");
    }

    #region AppodealAds

    /// <summary>
    /// This component is registered as the listener for banners, interstitials and both video types
    /// before initialize runs, so the first load events reach the handlers below.
    /// </summary>
    public void InitAppodeal()
    {
        Log("Init appodeal " + appodealKey);

        Appodeal.setBannerCallbacks(this);
        Appodeal.setInterstitialCallbacks(this);
        Appodeal.setNonSkippableVideoCallbacks(this);
        Appodeal.setSkippableVideoCallbacks(this);
        Appodeal.disableWriteExternalStoragePermissionCheck();
        Appodeal.confirm(Appodeal.SKIPPABLE_VIDEO);
        Appodeal.initialize(appodealKey, Appodeal.INTERSTITIAL
                    | Appodeal.BANNER
                    | Appodeal.SKIPPABLE_VIDEO
                    | Appodeal.NON_SKIPPABLE_VIDEO);
    }

    private void ADShowInterstitial()
    {
        Appodeal.show(Appodeal.INTERSTITIAL, "interstitial_button_click");
    }

    private void ADShowSkippableVideo()
    {
        Appodeal.show(Appodeal.SKIPPABLE_VIDEO, "skippable_video_button_click");
    }

    private void ADShowNonSkippableVideo()
    {
        Appodeal.show(Appodeal.NON_SKIPPABLE_VIDEO, "nonskippable_video_button_click");
    }

    private void ADShowRewardedVideo()
    {
        Appodeal.show(Appodeal.NON_SKIPPABLE_VIDEO, "rewarded_video_button_click");
    }

    private void ADShowBanner()
    {
        if (atTop)
        {
            Appodeal.show(Appodeal.BANNER_TOP, "banner_button_click");
        }
        else
        {
            Appodeal.show(Appodeal.BANNER_BOTTOM, "banner_button_click");
        }
    }

    /// <summary>
    /// The combined mask lets Appodeal show whichever of an interstitial or skippable video it has.
    /// </summary>
    private void ADShowInterstitialOrVideo()
    {
        Appodeal.show(Appodeal.INTERSTITIAL | Appodeal.SKIPPABLE_VIDEO);
    }

    /// <summary>
    /// All three banner kinds are hidden because which one is showing depends on atTop.
    /// </summary>
    private void ADHideBanner()
    {
        Appodeal.hide(Appodeal.BANNER);
        Appodeal.hide(Appodeal.BANNER_BOTTOM);
        Appodeal.hide(Appodeal.BANNER_TOP);
    }

    /// <summary>
    /// Whenever an Appodeal banner loads while AdMob is displayed, display switches back to
    /// Appodeal.
    /// </summary>
    public void onBannerLoaded()
    {
        if (usingTopBanner == 2)
        {
            HideTopBanner();
            usingTopBanner = 1;
            ShowTopBanner();
        }
        waitingTopBanner = false;
        Log("Banner loaded appodeal");
    }

    public void onBannerFailedToLoad()
    {
        Log("Banner failed");
    }

    public void onBannerShown()
    {
        Log("Banner opened appodeal");
    }

    public void onBannerClicked()
    {
        Log("banner clicked");
    }

    public void onInterstitialLoaded()
    {
        Log("Interstitial loaded");
    }

    public void onInterstitialFailedToLoad()
    {
        Log("Interstitial failed");
    }

    public void onInterstitialShown()
    {
        Log("Interstitial opened");
    }

    public void onInterstitialClicked()
    {
        Log("Interstitial clicked");
    }

    public void onInterstitialClosed()
    {
        Log("Interstitial closed");
    }

    public void onSkippableVideoLoaded()
    {
        Log("Skippable Video loaded");
    }

    public void onSkippableVideoFailedToLoad()
    {
        Log("Skippable Video failed");
    }

    /// <summary>
    /// Marks the ad as open so Unity and AdMob requests are refused while the Appodeal video plays.
    /// </summary>
    public void onSkippableVideoShown()
    {
        Log("Skippable Video opened");
        showing = true;
    }

    public void onSkippableVideoClosed()
    {
        Log("Skippable Video closed");
        showing = false;
        if (onVideoFinished != null)
        {
            onVideoFinished();
        }
    }

    public void onSkippableVideoFinished()
    {
        Log("Skippable Video finished");
        showing = false;
        if (onVideoFinished != null)
        {
            onVideoFinished();
        }
    }

    public void onNonSkippableVideoLoaded()
    {
        Log("NonSkippable Video loaded");
    }

    public void onNonSkippableVideoFailedToLoad()
    {
        Log("NonSkippable Video failed");
    }

    public void onNonSkippableVideoShown()
    {
        Log("NonSkippable Video opened");
        showing = true;
    }

    public void onNonSkippableVideoClosed()
    {
        Log("NonSkippable Video closed");
        showing = false;
        if (onVideoFinished != null)
        {
            onVideoFinished();
        }
    }

    public void onNonSkippableVideoFinished()
    {
        Log("NonSkippable Video finished");
        showing = false;
        if (onVideoFinished != null)
        {
            onVideoFinished();
        }
    }

    public void onRewardedVideoLoaded()
    {
        Log("Rewarded Video loaded");
    }

    public void onRewardedVideoFailedToLoad()
    {
        Log("Rewarded Video failed");
    }

    public void onRewardedVideoShown()
    {
        Log("Rewarded Video opened");
        showing = true;
    }

    public void onRewardedVideoClosed()
    {
        Log("Rewarded Video closed");
        showing = false;
        if (onVideoFinished != null)
        {
            onVideoFinished();
        }
    }

    /// <summary>
    /// The reward amount and name are only logged; callers learn of completion through
    /// onVideoFinished.
    /// </summary>
    public void onRewardedVideoFinished(int amount, String name)
    {
        Log("Rewarded Video Reward: " + amount + " " + name);
        showing = false;
        if (onVideoFinished != null)
        {
            onVideoFinished();
        }
    }

    /// <summary>
    /// A result of 0 is logged as granted and any other value as refused; nothing else depends on
    /// it.
    /// </summary>
    public void writeExternalStorageResponse(int result)
    {
        if (result == 0)
        {
            Log("WRITE_EXTERNAL_STORAGE permission granted");
        }
        else
        {
            Log("WRITE_EXTERNAL_STORAGE permission grant refused");
        }
    }

    public void accessCoarseLocationResponse(int result)
    {
        if (result == 0)
        {
            Log("ACCESS_COARSE_LOCATION permission granted");
        }
        else
        {
            Log("ACCESS_COARSE_LOCATION permission grant refused");
        }
    }

    #endregion

    // Update is called once per frame
    void Update()
    {
        if (requestLargeBanner)
        {
            InitLargeBanner();
        }
    }

    /// <summary>
    /// Releases the native AdMob views. A duplicate removed in Awake has none to release.
    /// </summary>
    void OnDestroy()
    {
        Log("Destroying banner");
        if (topBanner != null)
        {
            topBanner.Destroy();
        }
        if (largeBanner != null)
        {
            largeBanner.Destroy();
        }
    }

    /// <summary>
    /// 0 before ApplySettings, 1 for the Appodeal banner, 2 for the AdMob view.
    /// </summary>
    private int usingTopBanner;
    /// <summary>
    /// True only in Mixed mode, between creating the AdMob banner and the first banner load from
    /// either network.
    /// </summary>
    private bool waitingTopBanner;
    /// <summary>
    /// Optional on-screen log target; it is looked up again by tag on each scene load.
    /// </summary>
    public Text console;

    /// <summary>
    /// Order matters: the console is found first, then the top banner is set, then the interstitial
    /// is tried. For example, with showAds [true, false], level 1 gets no interstitial and level 5
    /// does.
    /// </summary>
    void OnLevelWasLoaded(int level)
    {
        try
        {
            // FindGameObjectWithTag throws when the tag is not defined in the project, so the
            // catch keeps scene loading going.
            GameObject go = GameObject.FindGameObjectWithTag("Console");
            if (go != null)
            {
                console = go.GetComponent<Text>();
            }
        }
        catch { }
        Log("Level loaded " + level + " " + showAdsOnLoad + " " + showAds.Count);

        #region show top banner

        Log("Check if should show top banner " + level + " " + showTopBanner.Count);
        if (level < showTopBanner.Count)
        {
            if (showTopBanner[level])
            {
                ShowTopBanner();
            }
            else
            {
                HideTopBanner();
            }
        }
        else
        {
            ShowTopBanner();
        }
        #endregion

        if (!showAdsOnLoad)
            return;

        if (level < showAds.Count && !showAds[level])
            return;

        TryToShowLargeBanner();
    }

    public void Log(string str)
    {
        if (console != null)
        {
            console.text += " " + str + "\n";
        }
        Debug.Log(str);
    }

    private bool quiting;

    /// <summary>
    /// The first quit request is cancelled and DelayedQuit is started, and coroutineRunning keeps
    /// it to one coroutine. Once quiting is true, a later quit goes through.
    /// </summary>
    void OnApplicationQuit()
    {
        Log("Try to quit " + quiting);
        if (!quiting)
        {
            Application.CancelQuit();
            if (!coroutineRunning)
            {
                StartCoroutine(DelayedQuit());
            }
        }

    }
    private bool coroutineRunning;
    /// <summary>
    /// Tries a last video, then sets quiting after one second. Application.Quit is called only from
    /// VideoFinished; otherwise the next quit request passes because quiting is now set.
    /// </summary>
    IEnumerator DelayedQuit()
    {
        Log("Try to show last video before quiting");
        coroutineRunning = true;
        TryToShowVideoBanner();
        yield return new WaitForSeconds(1f);
        quiting = true;
    }

    /// <summary>
    /// Parses the document, copies each known key, persists the lists, initializes the networks and
    /// finally applies the current level's banner visibility. Missing keys leave fields unchanged.
    /// Empty or invalid XML yields an empty dictionary, so only initialization runs, with the
    /// current values.
    /// </summary>
    public void ApplySettings(string settingsStr)
    {
        var dict = ParseMeta(settingsStr);
        if (dict.ContainsKey("ADSPROVIDER"))
        {
            string _adsProvider = dict["ADSPROVIDER"];
            if (_adsProvider.ToLower() == "appodeal")
            {
                adsProvider = AdsProvider.Appodeal;
            }
            else if (_adsProvider.ToLower() == "mixed")
            {
                adsProvider = AdsProvider.Mixed;
            }
            else
            {
                adsProvider = AdsProvider.Others;
            }
            Log("Provider " + adsProvider);
        }
        if (dict.ContainsKey("USEUNITYADS"))
        {
            int _u = 0;
            // A failed parse leaves 0, so any value other than 1 turns Unity Ads off.
            int.TryParse(dict["USEUNITYADS"], out _u);
            useUnityAds = _u == 1;
        }

        if (dict.ContainsKey("APPODEALKEY"))
        {
            appodealKey = dict["APPODEALKEY"];
        }

        if (dict.ContainsKey("UNITYADSGAMEID"))
        {
            int _g = 0;
            if (int.TryParse(dict["UNITYADSGAMEID"], out _g))
            {
                unityAdsGameID = _g;
                Log("New unityAdsGameID: " + unityAdsGameID);
            }
        }

        if (dict.ContainsKey("UADEFAULTZONE"))
        {
            unityAdsDefaultZone = dict["UADEFAULTZONE"];
        }

        if (dict.ContainsKey("UAREWARDEDZONE"))
        {
            unityAdsRewardedZone = dict["UAREWARDEDZONE"];
        }

        if (dict.ContainsKey("BANNERATTOP"))
        {
            int _a = 0;
            int.TryParse(dict["BANNERATTOP"], out _a);
            atTop = _a == 1;
        }

        if (dict.ContainsKey("SMARTBANNER"))
        {
            int _a = 0;
            int.TryParse(dict["SMARTBANNER"], out _a);
            smartBanner = _a == 1;
        }

        if (dict.ContainsKey("TOPBANNERIDANDROID"))
        {
            topBannerUnitIdAndroid = dict["TOPBANNERIDANDROID"];
        }

        if (dict.ContainsKey("TOPBANNERIDIOS"))
        {
            topBannerUnitIdIOS = dict["TOPBANNERIDIOS"];
        }

        if (dict.ContainsKey("LARGEBANNERIDANDROID"))
        {
            largeBannerUnitIdAndroid = dict["LARGEBANNERIDANDROID"];
        }

        if (dict.ContainsKey("LARGEBANNERIDIOS"))
        {
            largeBannerUnitIdIOS = dict["LARGEBANNERIDIOS"];
        }

        if (dict.ContainsKey("USETOPBANNER"))
        {
            int _a = 0;
            int.TryParse(dict["USETOPBANNER"], out _a);
            useTopBanner = _a == 1;
        }

        if (dict.ContainsKey("USELARGEBANNER"))
        {
            int _a = 0;
            int.TryParse(dict["USELARGEBANNER"], out _a);
            useLargeBanners = _a == 1;
        }

        if (dict.ContainsKey("SHOWADSONLOAD"))
        {
            int _a = 0;
            int.TryParse(dict["SHOWADSONLOAD"], out _a);
            showAdsOnLoad = _a == 1;
        }
        
        if (dict.ContainsKey("SHOWADS"))
        {
            string showAdsString = dict["SHOWADS"];
            showAdsString = showAdsString.Trim();
            showAdsString = showAdsString.Replace(" ", string.Empty);
            string[] split = showAdsString.Split(',');
            Log("SHOWADS Found " + split.Length + " values");

            // Spaces are stripped before splitting. TryParse writes 0 on failure, so "1, 0,abc"
            // gives true, false, false. Existing slots past the split length keep their values,
            // and the list never shrinks.
            for (int i = 0; i < showAds.Count && i < split.Length; i++)
            {
                int v = 1;
                int.TryParse(split[i], out v);
                showAds[i] = (v == 1);
                Log(i + " " + (v == 1));
            }
            // Values past the current length are appended, which is how the lists grow from empty.
            for (int i = showAds.Count; i < split.Length; i++)
            {
                int v = 1;
                int.TryParse(split[i], out v);
                showAds.Add(v == 1);
                Log(i + " " + (v == 1));
            }
        }

        if (dict.ContainsKey("SHOWTOPBANNER"))
        {
            string showTopAdsString = dict["SHOWTOPBANNER"];
            showTopAdsString = showTopAdsString.Trim();
            showTopAdsString = showTopAdsString.Replace(" ", string.Empty);
            string[] split = showTopAdsString.Split(',');
            Log("SHOWTOPBANNER Found " + split.Length + " values");

            // Same rules as SHOWADS: overwrite existing slots, then append the rest.
            for (int i = 0; i < showTopBanner.Count && i < split.Length; i++)
            {
                int v = 1;
                int.TryParse(split[i], out v);
                showTopBanner[i] = (v == 1);
                Log(i + " " + (v == 1));
            }
            for (int i = showTopBanner.Count; i < split.Length; i++)
            {
                int v = 1;
                int.TryParse(split[i], out v);
                showTopBanner.Add(v == 1);
                Log(i + " " + (v == 1));
            }
        }

        if (dict.ContainsKey("ADERTIME"))
        {
            float time = aderTime;
            // The value is replaced only when it parses; otherwise aderTime stays as it was.
            if(float.TryParse(dict["ADERTIME"], out time))
            {
                aderTime = time;
            }
        }

        // Stored before network setup, so the lists are saved even if a missing Unity Ads settings
        // file ends the method early.
        StorePrefs();

        Log("Applying settings");
        waitingTopBanner = false;
        // Appodeal starts with its banner hidden; the per-level step below decides whether to show
        // it.
        if (adsProvider == AdsProvider.Appodeal)
        {
            usingTopBanner = 1;
            Appodeal.requestAndroidMPermissions(this);
            InitAppodeal();
            ADHideBanner();
        }
        else if (adsProvider == AdsProvider.Mixed)
        {
            Appodeal.requestAndroidMPermissions(this);
            InitAppodeal();
            ADHideBanner();
            // When this resource is missing the method returns here, skipping AdMob setup and the
            // banner visibility step and leaving usingTopBanner unchanged.
            var unityAdsSettings = Resources.Load("UnityAdsSettings") as UnityAdsSettings;
            if (unityAdsSettings == null)
            {
                Log("Failed to initialize Unity Ads. Settings file not found.");
                return;
            }
            unityAdsSettings.androidGameId = unityAdsGameID.ToString();
            unityAdsSettings.iosGameId = unityAdsGameID.ToString();
            UnityAdsHelper.Initialize();

            if (useLargeBanners)
                InitLargeBanner();
            if (useTopBanner)
            {
                InitializeTopBanner();
                // Hidden right after creation; the waiting flag lets TopBannerLoaded hand display
                // to AdMob if this banner loads before an Appodeal one.
                topBanner.Hide();
                waitingTopBanner = true;
            }
            usingTopBanner = 1;
        }
        else
        {
            Log("Ads provider " + adsProvider);
            Log(topBannerUnitIdAndroid + "\n" + largeBannerUnitIdAndroid);
            var unityAdsSettings = Resources.Load("UnityAdsSettings") as UnityAdsSettings;
            if (unityAdsSettings == null)
            {
                Log("Failed to initialize Unity Ads. Settings file not found.");
                return;
            }
            unityAdsSettings.androidGameId = unityAdsGameID.ToString();
            unityAdsSettings.iosGameId = unityAdsGameID.ToString();
            UnityAdsHelper.Initialize();

            Log("Unity ads initialized");
            Log("Use top banner " + useTopBanner);
            Log("Use large banners " + useLargeBanners);
            if (useTopBanner)
            {
                InitializeTopBanner();
                topBanner.Hide();
            }
            // With useTopBanner false, the ShowTopBanner call below can still build the AdMob view
            // on demand.
            usingTopBanner = 2;
            Log("Top banner initialized");
            if (useLargeBanners)
                InitLargeBanner();
            Log("Admob initialized");
        }

        #region show top banner

        // Repeats the OnLevelWasLoaded rule for the scene that is current when the settings
        // arrive.
        int level = Application.loadedLevel;
        Log("Check if should show top banner " + level + " " + showTopBanner.Count);
        if (level < showTopBanner.Count)
        {
            if (showTopBanner[level])
            {
                ShowTopBanner();
            }
            else
            {
                HideTopBanner();
            }
        }
        else
        {
            ShowTopBanner();
        }
        #endregion
    }

    /// <summary>
    /// A missing file yields an empty string, so ApplySettings initializes the networks with the
    /// current field values.
    /// </summary>
    public void LoadLocalSettings()
    {
        string path = Application.persistentDataPath + "/Files/AdsSettings.xml";
        string data = string.Empty;
        if (File.Exists(path))
        {
            data = File.ReadAllText(path);
        }

        ApplySettings(data);
    }

    /// <summary>
    /// Holds the object returned by Download until either callback clears it.
    /// </summary>
    public GMADownloader.ProgressProvider DownloadProgress;

    /// <summary>
    /// The escaped bundle identifier goes in the query; DownloadFinished and DownloadError are
    /// passed as the two callbacks.
    /// </summary>
    public void LoadRemoteSettings()
    {
        string url = "https://settings.example/get/game-meta?bundle_id=" + WWW.EscapeURL(Application.bundleIdentifier);
        Log("[GMAModelContent.DownloadRemote] Downloading " + url);
        DownloadProgress = GMADownloader.Instance().Download(url, DownloadFinished, DownloadError);
    }


    public void DownloadFinished(object result)
    {
        DownloadProgress = null;
        // Results of any other type are ignored and no settings are applied.
        if (!(result is WWW))
            return;

        var content = (WWW)result;

        // The file is replaced and its directory created before writing, so LoadLocalSettings can
        // reuse the last downloaded document after a later failure.
        string path = Application.persistentDataPath + "/Files/AdsSettings.xml";
        if (File.Exists(path))
        {
            Log("[DownloadFinished] File exist");
            File.Delete(path);
        }
        if (!Directory.Exists(Application.persistentDataPath + "/Files"))
        {
            Directory.CreateDirectory(Application.persistentDataPath + "/Files");
        }
        File.WriteAllBytes(path, content.bytes);

        ApplySettings(content.text);
    }

    public void DownloadError(object result)
    {
        DownloadProgress = null;
        if (!(result is WWW))
            return;

        var content = (WWW)result;
        Log("[DownloadError] " + content.url + " failed:" + content.error);

        // On a failed download, the copy saved by an earlier DownloadFinished is applied.
        LoadLocalSettings();
    }

    /// <summary>
    /// Every child element of every META element becomes an entry keyed by its local name, and
    /// children with empty text are skipped. Keys are case-sensitive, so ApplySettings expects
    /// upper-case names. A repeated name makes Dictionary.Add throw.
    /// </summary>
    private Dictionary<string, string> ParseMeta(string data)
    {
        Dictionary<string, string> dict = new Dictionary<string, string>();

        Log("[ParseMeta] Parsing xml");
        XmlDocument xmldoc = new XmlDocument();
        // With no resolver, DTDs and external entities are not fetched while loading.
        xmldoc.XmlResolver = null;
        try
        {
            xmldoc.LoadXml(data);
        }
        catch
        {
            Log("[ParseMeta] XML empty");
            // Any load failure, including an empty string, gives an empty dictionary rather than
            // an exception.
            return dict;
        }
        XmlNodeList nodeLst = xmldoc.GetElementsByTagName("META");
        foreach (XmlNode node in nodeLst)
        {
            foreach (XmlNode element in node.ChildNodes)
            {
                if (element.InnerText != string.Empty)
                {
                    dict.Add(element.LocalName, element.InnerText);
                }
            }
        }
        Log("[ParseMeta] Parsing finished");
        return dict;
    }
}
