/*
 * Exercises the ad controller through the PlayerTest helpers: each test applies settings given as
 * KEY, VALUE pairs, lets frames pass, then checks fields, logged text taken with TakeLog, and
 * which ad AdScreen reports as current. The tests cover settings parsing, which networks each
 * ADSPROVIDER value sets up, top banner moves, large banners taking turns, interstitial retries
 * and video rewards. Log checks rely on substrings and their order, so TakeLog calls between steps
 * split the log into separate phases.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

public class AdsTests : PlayerTest
{
    [Fact]
    public void ApplySettingsReadsEveryKeyGrowsTheListsAndStoresTheFlags()
    {
        // The SHOWADS value "1, 0,x" has three entries, so the showAds list grows to three, and
        // the assertions below show that only "1" reads as true.
        var c = Applied("ADSPROVIDER", "others", "USEUNITYADS", "1", "APPODEALKEY", "key", "UNITYADSGAMEID", "42",
            "UADEFAULTZONE", "video", "UAREWARDEDZONE", "reward", "BANNERATTOP", "0", "SMARTBANNER", "1",
            "TOPBANNERIDANDROID", "top", "TOPBANNERIDIOS", "topIos", "LARGEBANNERIDANDROID", "large", "LARGEBANNERIDIOS", "largeIos",
            "USETOPBANNER", "1", "USELARGEBANNER", "1", "SHOWADSONLOAD", "0", "SHOWADS", "1, 0,x", "SHOWTOPBANNER", "0", "ADERTIME", "2.5");

        Assert.Equal(("key", 42, "video", "reward", false, true), (c.appodealKey, c.unityAdsGameID, c.unityAdsDefaultZone, c.unityAdsRewardedZone, c.atTop, c.smartBanner));
        Assert.Equal(("top", "topIos", "large", "largeIos", true, true, false, 2.5f), (c.topBannerUnitIdAndroid, c.topBannerUnitIdIOS, c.largeBannerUnitIdAndroid, c.largeBannerUnitIdIOS, c.useTopBanner, c.useLargeBanners, c.showAdsOnLoad, c.aderTime));
        Assert.Equal(new[] { true, false, false }, c.showAds);
        Assert.Equal(new[] { false }, c.showTopBanner);
        // The second showAds entry is also stored in PlayerPrefs; the default of 1 makes the check
        // fail if the key was never written.
        Assert.Equal(0, PlayerPrefs.GetInt("Ads.showAds1", 1));
        // The game ID 42 reaches the UnityAdsSettings resource as the text "42".
        Assert.Equal("42", ((UnityAdsSettings)Resources.Load("UnityAdsSettings")).androidGameId);
        string text = TakeLog();
        Assert.Contains("Unity Ads: ready", text);
        Assert.Contains("AdMob interstitial large loaded", text);
        // With SHOWTOPBANNER "0" and BANNERATTOP "0", hiding the top banner leads straight to the
        // AdMob smart banner being hidden at the bottom, checked as two consecutive log lines.
        Assert.Contains("Hide top banner Others 2\nAdMob SmartBanner top at Bottom hidden", text);
    }

    [Fact]
    public void AppodealSetsUpAppodealAloneAndMixedAppodealFirst()
    {
        Applied("ADSPROVIDER", "appodeal", "APPODEALKEY", "key");
        string appodeal = TakeLog();
        Assert.Contains("WRITE_EXTERNAL_STORAGE permission granted", appodeal);
        Assert.Contains("Appodeal: banner shown at top", appodeal);
        // With provider "appodeal", Unity Ads is never set up.
        Assert.DoesNotContain("Unity Ads", appodeal);

        // The AdMob IDs are passed so the large interstitial can load; "mixed" must initialize
        // Appodeal before Unity Ads, which is checked by comparing log positions.
        Applied([.. AdMobIds, "ADSPROVIDER", "mixed"]);
        string mixed = TakeLog();
        Assert.True(mixed.IndexOf("Appodeal: initializing") < mixed.IndexOf("Unity Ads: initializing"));
        Assert.Contains("AdMob interstitial large loaded", mixed);
    }

    [Fact]
    public void WithoutTheUnityAdsSettingsResourceNoOtherNetworkIsSetUp()
    {
        // The resource is moved aside and restored in finally, so later tests still find it even
        // if Applied throws.
        string asset = Path.Combine(AppContext.BaseDirectory, "Resources", "UnityAdsSettings.json");
        File.Move(asset, asset + ".off");
        try
        {
            Applied(Others);
        }
        finally
        {
            File.Move(asset + ".off", asset);
        }
        string text = TakeLog();
        Assert.Contains("Settings file not found", text);
        // Without that resource, AdMob is not set up either, although Others supplies AdMob IDs.
        Assert.DoesNotContain("AdMob", text);
    }

    [Fact]
    public void TopBannerIsShownAndHiddenThroughAppodealOrAdMob()
    {
        var c = Applied("ADSPROVIDER", "appodeal", "APPODEALKEY", "key", "BANNERATTOP", "0");
        c.HideTopBanner();
        c.ShowTopBanner();
        // "(.|\n)*" lets the pattern span lines, because "." does not match a newline; the pattern
        // also fixes the order hide then show.
        Assert.Matches("Appodeal: banner hidden(.|\n)*Appodeal: banner shown at bottom", TakeLog());

        c = Applied([.. Others, "SMARTBANNER", "1", "BANNERATTOP", "1"]);
        // Setup output is discarded so the match only sees the hide and show calls.
        TakeLog();
        c.HideTopBanner();
        c.ShowTopBanner();
        Assert.Matches("AdMob SmartBanner top at Top hidden(.|\n)*AdMob SmartBanner top at Top shown", TakeLog());
    }

    [Fact]
    public void MixedBannerMovesToAdMobWhileAppodealHasNoneThenBack()
    {
        Applied([.. AdMobIds, "ADSPROVIDER", "mixed", "APPODEALKEY", "key"]);
        // During Applied's frames the banner is first shown through AdMob, then hidden there once
        // Appodeal shows its own banner at the top.
        Assert.Matches("AdMob Banner top at Top shown(.|\n)*AdMob Banner top at Top hidden(.|\n)*Appodeal: banner shown at top", TakeLog());
    }

    [Fact]
    public void LargeBannerTakesTurnsBetweenUnityAdsAndAdMobOneAtATime()
    {
        var c = Applied(Others);
        c.TryToShowLargeBanner();
        Assert.Equal("Unity Ads zone defaultZone", AdScreen.Current);
        // A second request while the Unity Ads screen is still open must not write a "not shown"
        // line.
        c.TryToShowLargeBanner();
        Assert.DoesNotContain("not shown", TakeLog());
        AdScreen.Close();

        // After the Unity Ads screen closes, the turn passes to AdMob.
        c.TryToShowLargeBanner();
        Assert.Equal("AdMob interstitial large", AdScreen.Current);
        AdScreen.Watch();
        Frames(2);
        // This request takes the Unity Ads turn, so after it closes the next request is AdMob's
        // again.
        c.TryToShowLargeBanner();
        AdScreen.Close();
        c.TryToShowLargeBanner();
        Assert.Equal("AdMob interstitial large", AdScreen.Current);
    }

    [Fact]
    public void FailedInterstitialIsDestroyedAndBuiltAndRequestedAgainOnTheNextFrame()
    {
        // No AdMob IDs are given, so the interstitial fails; the doubled space in the expected
        // text marks an interstitial with no unit ID.
        Applied("ADSPROVIDER", "others");
        TakeLog();
        Frames(2);
        var text = TakeLog();
        // Split counts occurrences: two matches give three parts, so Length - 1 is 2, one request
        // and one destroy for each of the two frames.
        Assert.Equal(2, text.Split("Requesting large banner").Length - 1);
        Assert.Equal(2, text.Split("AdMob interstitial  destroyed").Length - 1);
    }

    [Fact]
    public void LargeBannerIsAppodealsWhenMixedHasOneLoaded()
    {
        // In mixed mode, a loaded Appodeal interstitial takes the large banner.
        Applied("ADSPROVIDER", "mixed", "APPODEALKEY", "key").TryToShowLargeBanner();
        Assert.Equal("Appodeal interstitial (default)", AdScreen.Current);
    }

    [Fact]
    public void VideoWatchedToTheEndRewardsAndSkippedOnlyFreesTheScreen()
    {
        var c = Applied(Others);
        int rewards = 0;
        c.onVideoFinished = () => rewards++;
        c.TryToShowVideoBanner();
        Assert.Equal("Unity Ads zone rewardedVideoZone", AdScreen.Current);
        // Closing without watching gives no reward; only Watch below triggers onVideoFinished.
        AdScreen.Close();
        c.TryToShowVideoBanner();
        AdScreen.Watch();
        Assert.Equal(1, rewards);
    }

    [Fact]
    public void SkippableVideoIsAppodealsOrFromTheUnityAdsDefaultZone()
    {
        Applied("ADSPROVIDER", "appodeal", "APPODEALKEY", "key").TryToShowVideoBannerSkippable();
        // Appodeal shows its skippable video under the placement named in brackets.
        Assert.Equal("Appodeal skippable video (skippable_video_button_click)", AdScreen.Current);
        AdScreen.Close();
        Applied(Others).TryToShowVideoBannerSkippable();
        Assert.Equal("Unity Ads zone defaultZone", AdScreen.Current);
    }

    [Fact]
    public void AppodealCallbacksKeepTheScreenFlagAndCallOnVideoFinished()
    {
        var c = Applied("ADSPROVIDER", "appodeal", "APPODEALKEY", "key");
        int rewards = 0;
        c.onVideoFinished = () => rewards++;
        c.TryToShowVideoBanner();
        // A frame passes so Appodeal's callbacks can run before the next request is made while the
        // video is still current.
        Frames(1);
        c.TryToShowVideoBannerSkippable();
        Assert.DoesNotContain("not shown", TakeLog());
        AdScreen.Close();
        c.TryToShowVideoBanner();
        AdScreen.Watch();
        // The two rewarded shows in this flow give two rewards, whereas the Unity Ads test counts
        // only the watched one.
        Assert.Equal(2, rewards);
    }
}
