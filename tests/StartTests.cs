/*
 * Covers controller startup: restoring prefs, downloading per-bundle settings from the local
 * SettingsServer that WWW_REDIRECT points to, caching them under persistentDataPath, falling back
 * to the cache on failure, keeping one controller, and the downloader's error path.
 */
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class StartTests : PlayerTest
{
    private string Cache
    {
        get { return Application.persistentDataPath + "/Files/AdsSettings.xml"; }
    }

    [Fact]
    public void StartRestoresPrefsThenDownloadsCachesAndAppliesSettingsOnce()
    {
        PlayerPrefs.SetInt("Ads.showAdsOnReload", 0);
        string settings = Meta("ADSPROVIDER", "appodeal", "ADERTIME", "5");
        // The server file is named after the bundle identifier that PlayerTest sets.
        File.WriteAllText(Path.Combine(serverFolder, "com.example.game.xml"), settings);
        using var server = SettingsServer.Start(serverFolder, port);

        var controller = AdsController.Instance();
        // Prefs are restored inside Instance itself, before any download finishes.
        Assert.False(controller.showAdsOnLoad);
        FramesUntil(() => controller.DownloadProgress == null);

        Assert.Equal(AdsController.AdsProvider.Appodeal, controller.adsProvider);
        Assert.Equal(5, controller.aderTime);
        Assert.Equal(settings, File.ReadAllText(Cache));
        // A single "Downloading" line shows the settings were fetched only once.
        Assert.Single(Regex.Matches(log.ToString(), "Downloading"));
    }

    [Fact]
    public void SecondControllerDestroysItself()
    {
        var first = AdsController.Instance();
        var second = new GameObject("AdsController").AddComponent<AdsController>();
        // Unity's overloaded == reports the destroyed second component as null.
        Assert.True(second == null);
        Assert.Same(first, AdsController.Instance());
    }

    [Fact]
    public void FailedDownloadAppliesTheCacheOrLeavesSettingsAsTheyAre()
    {
        // No server is running yet, so the download fails, and with no cache file the preset
        // provider stays.
        var controller = AdsController.Instance();
        controller.adsProvider = AdsController.AdsProvider.Appodeal;
        FramesUntil(() => controller.DownloadProgress == null);
        Assert.Equal(AdsController.AdsProvider.Appodeal, controller.adsProvider);
        Assert.False(File.Exists(Cache));

        Directory.CreateDirectory(Path.GetDirectoryName(Cache));
        File.WriteAllText(Cache, Meta("ADSPROVIDER", "mixed"));
        using var server = SettingsServer.Start(serverFolder, port);
        // The server holds no settings file, so this download fails as well and the cached "mixed"
        // settings are applied.
        controller.LoadRemoteSettings();
        FramesUntil(() => controller.DownloadProgress == null);
        Assert.Equal(AdsController.AdsProvider.Mixed, controller.adsProvider);
    }

    [Fact]
    public void DownloadGivesAFailedFetchToTheErrorCallback()
    {
        using var server = SettingsServer.Start(serverFolder, port);
        object failed = null;
        var progress = GMADownloader.Instance().Download("http://127.0.0.1:" + port + "/get/game-meta?bundle_id=none", result => Assert.Fail("finished"), result => failed = result);
        FramesUntil(() => failed != null);
        Assert.StartsWith("404", ((WWW)failed).error);
        // After the failure the progress function reports 1.
        Assert.Equal(1f, progress());
    }
}
