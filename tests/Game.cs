using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using StashAndDash;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A fresh game each time, started as the example starts it: the game stand-in, then BepInEx's
// chainloader loading the plugin; frames are run by the engine stand-in, 50 ms each.
internal static class Game
{
    internal static StringWriter Out;
    internal static string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg");

    internal static void Start(string config = null, Action joinRoom = null)
    {
        PhotonNetwork.Disconnect();
        Engine.Reset();
        Paths.GameRootPath = Directory.CreateTempSubdirectory("stash").FullName;
        Paths.PluginPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
        if (config != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, config);
        }
        System.Globalization.CultureInfo.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
        Console.SetOut(Out = new StringWriter());
        joinRoom?.Invoke();
        GameStart.Boot();
        Chainloader.Start();
        Frames();
    }

    internal static void Frames(int n = 1)
    {
        for (int i = 0; i < n; i++) Engine.Step(0.05f);
    }

    // Runs frames in real time until done, as a game waits on the network.
    internal static void RunUntil(Func<bool> done)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < 20, "Timed out. The game said:\n" + Out);
            System.Threading.Thread.Sleep(20);
            Engine.Step(0.02f);
        }
    }

    // Console.Out is synchronized on itself: the relay's threads print through it too.
    internal static void RunUntil(string said) => RunUntil(() => { lock (Console.Out) return Out.ToString().Contains(said); });

    internal static void Press(KeyCode key)
    {
        Engine.Press(key);
        Frames();
    }

    // The second frame lets the plugin answer its own Hello with the bags of the level.
    internal static void Level()
    {
        GameStart.NextLevel();
        Frames(2);
    }

    internal static ValuableObject Valuable(string name, ValuableVolume.Type type = ValuableVolume.Type.Small, int value = 1200, float z = 1f)
    {
        var v = GameStart.Valuable(name, type, value, new Vector3(0f, 0f, z));
        Frames();
        return v;
    }

    internal static void Store(ValuableObject v)
    {
        GameStart.Grab(v);
        Press(KeyCode.B);
    }

    // What the focus messages, sounds and log said since the last call.
    internal static string Said()
    {
        lock (Console.Out)
        {
            string s = Out.ToString();
            Out.GetStringBuilder().Clear();
            return s;
        }
    }

    internal static TextMeshProUGUI Hud => UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>().FirstOrDefault(t => t.name == "StashAndDash HUD");

    // The panel's text as it reads on screen, or null while it is hidden.
    internal static string HudText => Hud ? Regex.Replace(Hud.text, "<[^>]*>", "") : null;

    internal static ValuableObject[] Valuables => UnityEngine.Object.FindObjectsOfType<ValuableObject>();
}
