// The start: a short host that plays Unity's part for the ad scripts (scene, frames, levels, the
// player's taps) from commands typed one a line. The README lists the commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

Application.bundleIdentifier = "com.example.game";
// --data PATH picks the folder for PlayerPrefs.txt, so runs given the same folder see each other's
// stored values; without it the folder is the temp folder joined with the bundle id.
int data = Array.IndexOf(args, "--data");
Application.persistentDataPath = data >= 0 ? args[data + 1] : Path.Combine(Path.GetTempPath(), Application.bundleIdentifier);

var ads = new GameObject("AdsController").AddComponent<AdsController>();
ads.onVideoFinished = () => Console.WriteLine("The game rewards the player");
// The tag lets FindGameObjectWithTag find this object, and DontDestroyOnLoad keeps it, its Text
// and its Ader through the level command.
var console = new GameObject("Console") { tag = "Console" };
UnityEngine.Object.DontDestroyOnLoad(console);
var text = console.AddComponent<Text>();
console.AddComponent<Ader>().anotherMode = args.Contains("--another");

string line;
// Stops at the end of input or once the player has ended, as after quit unless a script called
// CancelQuit.
while (!Player.Ended && (line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    switch (words[0])
    {
        case "wait":
            // Each frame is 0.1 s of game time, so "wait 1.5" runs 15 frames; the 10 ms sleep
            // gives background downloads real time to arrive.
            for (int frame = 0; frame < float.Parse(words[1]) * 10 && !Player.Ended; frame++)
            {
                Player.Frame(0.1f);
                Thread.Sleep(10);
            }
            break;
        case "level":
            Application.LoadLevel(int.Parse(words[1]));
            break;
        case "watch":
            AdScreen.Watch();
            break;
        case "close":
            AdScreen.Close();
            break;
        case "quit":
            Application.Quit();
            break;
        case "console":
            Console.Write(text.text);
            break;
        default:
            // Any other word must name a public parameterless method declared on AdsController
            // itself, which then runs on ads; inherited methods are not found.
            var method = typeof(AdsController).GetMethod(words[0], BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            if (method != null)
            {
                method.Invoke(ads, null);
            }
            else
            {
                Console.WriteLine("Unknown command: " + line);
            }
            break;
    }
}
