/*
 * Checks the controller's reactions to engine events: level loads switch the top banner and can
 * show an ad, quitting waits for a last video, the Ader component shows videos on a timer, log
 * lines reach a Text tagged "Console", and destroying the controller destroys its AdMob ads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class HostTests : PlayerTest
{
    [Fact]
    public void LevelLoadSetsTheBannerAndShowsAnAdUnlessTurnedOff()
    {
        // The level index selects the list entry, so with "1,0" level 0 shows the banner and an
        // ad, while level 1 hides the banner and shows none.
        var c = Applied([.. Others, "SHOWTOPBANNER", "1,0", "SHOWADS", "1,0"]);
        Application.LoadLevel(1);
        Assert.Contains("AdMob Banner top at Top hidden", TakeLog());
        Assert.Null(AdScreen.Current);

        Application.LoadLevel(0);
        Assert.Contains("AdMob Banner top at Top shown", TakeLog());
        Assert.Equal("Unity Ads zone defaultZone", AdScreen.Current);
        AdScreen.Close();

        // SHOWADSONLOAD "0" turns off the ad on level load; frames pass before the next load.
        c.ApplySettings(Meta("SHOWADSONLOAD", "0"));
        Frames(2);
        Application.LoadLevel(0);
        Assert.Null(AdScreen.Current);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void QuitShowsALastVideoAndGoesThroughAfterIt(bool watched)
    {
        Applied(Others);
        Application.Quit();
        // Quit is held back while the last rewarded video is up.
        Assert.False(Player.Ended);
        Assert.Equal("Unity Ads zone rewardedVideoZone", AdScreen.Current);
        // Twelve frames of 0.1 s alone do not release the quit.
        Frames(12);
        if (watched)
        {
            AdScreen.Watch();
        }
        else
        {
            AdScreen.Close();
            Assert.False(Player.Ended);
            // After a skipped video, a second Quit goes through.
            Application.Quit();
        }
        Assert.True(Player.Ended);
    }

    [Fact]
    public void AderShowsVideosEveryAderTimeInItsOrderUntilAderTimeTurnsNegative()
    {
        // With ADERTIME 1 and 0.1 s frames, an ad is due after about ten frames; the range 10 to
        // 12 below allows for the order of the timer check.
        var c = Applied([.. Others, "ADERTIME", "1"]);
        var ader = new GameObject("Ader").AddComponent<Ader>();
        ader.anotherMode = true;
        var shown = new List<string>();
        for (int i = 0; i < 5; i++)
        {
            int frames = 0;
            while (AdScreen.Current == null && frames < 100)
            {
                Player.Frame(0.1f);
                frames++;
            }
            Assert.InRange(frames, 10, 12);
            shown.Add(AdScreen.Current);
            AdScreen.Close();
        }
        string rewarded = "Unity Ads zone rewardedVideoZone", skippable = "Unity Ads zone defaultZone";
        // In anotherMode the order is one rewarded video, three skippable ones, then rewarded
        // again.
        Assert.Equal(new[] { rewarded, skippable, skippable, skippable, rewarded }, shown);

        c.ApplySettings(Meta("ADERTIME", "-1"));
        Frames(12);
        // A negative ADERTIME makes the Ader destroy itself; Unity's overloaded == lets a
        // destroyed object compare equal to null.
        Assert.True(ader == null);
    }

    [Fact]
    public void LogGoesToDebugAndToTheConsoleTextOnceOneIsPickedUp()
    {
        var c = Started();
        var console = new GameObject("Console") { tag = "Console" };
        Object.DontDestroyOnLoad(console);
        var text = console.AddComponent<Text>();
        // Nothing is written to the Text before a level load picks up the console, but "before"
        // still reaches standard output.
        c.Log("before");
        Application.LoadLevel(1);
        c.Log("after");
        Assert.DoesNotContain("before", text.text);
        Assert.Contains(" after\n", text.text);
        Assert.Contains("before", log.ToString());
    }

    [Fact]
    public void DestroyingTheControllerDestroysTheAdMobAds()
    {
        var c = Applied(Others);
        Object.Destroy(c.gameObject);
        string text = TakeLog();
        Assert.Contains("AdMob Banner top at Top destroyed", text);
        Assert.Contains("AdMob interstitial large destroyed", text);
    }
}
