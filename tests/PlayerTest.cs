using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

// The engine stand-in keeps one player for the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Begins each test with a new player whose settings server, at port, answers nothing until a test
/// starts it; log holds what was written to standard output.
/// </summary>
public abstract class PlayerTest : IDisposable
{
    private static readonly TextWriter standardOutput = Console.Out;
    protected readonly StringWriter log = new StringWriter();
    protected readonly int port;
    protected readonly string serverFolder = Directory.CreateTempSubdirectory().FullName;

    protected PlayerTest()
    {
        Player.Reset();
        Console.SetOut(log);
        Application.bundleIdentifier = "com.example.game";
        Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("WWW_REDIRECT", "https://settings.example/ http://127.0.0.1:" + port + "/");
    }

    public void Dispose()
    {
        Console.SetOut(standardOutput);
    }

    protected static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Player.Frame(0.1f);
        }
    }

    protected static void FramesUntil(Func<bool> done)
    {
        for (int i = 0; i < 1000 && !done(); i++)
        {
            Player.Frame(0.1f);
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    protected static string Meta(params string[] pairs)
    {
        string xml = "<GAME><META>";
        for (int i = 0; i < pairs.Length; i += 2)
        {
            xml += "<" + pairs[i] + ">" + pairs[i + 1] + "</" + pairs[i] + ">";
        }
        return xml + "</META></GAME>";
    }

    /// <summary>
    /// What was logged since the last call.
    /// </summary>
    protected string TakeLog()
    {
        string text = log.ToString();
        log.GetStringBuilder().Clear();
        return text;
    }

    /// <summary>
    /// Starts the controller and lets its download, and the networks set up from it, answer.
    /// </summary>
    protected static AdsController Started()
    {
        var controller = AdsController.Instance();
        FramesUntil(() => controller.DownloadProgress == null);
        Frames(1);
        return controller;
    }

    /// <summary>
    /// Applies settings of KEY, VALUE pairs to the started controller, logging from then on, and
    /// lets the networks answer.
    /// </summary>
    protected AdsController Applied(params string[] pairs)
    {
        var controller = Started();
        TakeLog();
        controller.ApplySettings(Meta(pairs));
        Frames(3);
        return controller;
    }

    protected static readonly string[] AdMobIds = { "TOPBANNERIDANDROID", "top", "LARGEBANNERIDANDROID", "large" };
    protected static readonly string[] Others = [.. AdMobIds, "ADSPROVIDER", "others"];
}
