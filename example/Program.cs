/*
 * The host's part: the game's start. It joins a room when asked (--join HOST:PORT), boots the game
 * stand-in, has the BepInEx stand-in's chainloader load the plugin from BepInEx/plugins beside this
 * program (unless --no-plugin), then runs frames in real time and takes one typed command a frame
 * from standard input. The game's folder, where BepInEx/config is written, is the working directory.
 * It prints focus messages, sounds, log lines and each UI text whenever it changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

// A background thread queues each line of standard input, and then quit at end of input. The main
// loop sleeps about 16 ms a frame and takes at most one queued line, once any earlier wait has
// passed. It runs that line's words through Run, whose return value sets the wait. Each frame then
// steps the engine by the measured elapsed seconds and prints only the TextMeshProUGUI texts that
// are new, changed or no longer found, by comparing each with the last string printed for it.
var usage = new Dictionary<string, string>
{
    ["level"] = "level", ["valuable"] = "valuable NAME TYPE VALUE [X Y Z]", ["grab"] = "grab NAME", ["release"] = "release",
    ["press"] = "press KEY", ["goto"] = "goto X Y Z [FX FY FZ]", ["die"] = "die", ["revive"] = "revive",
    ["strength"] = "strength N", ["extraction"] = "extraction X Y Z", ["chat"] = "chat on|off", ["reload"] = "reload",
    ["look"] = "look", ["wait"] = "wait SECONDS", ["quit"] = "quit",
};
int at = Array.IndexOf(args, "--join");
// Joining comes before GameStart.Boot because Boot sets the avatar's PhotonView owner, and a view
// ID of actor number times 1000, only when already in a room; player #2 gets view ID 2000.
if (at >= 0)
{
    var hostPort = args[at + 1].Split(':');
    PhotonNetwork.JoinRoom(hostPort[0], int.Parse(hostPort[1]));
    Console.WriteLine($"Joined the room as player #{PhotonNetwork.LocalPlayer.ActorNumber}");
}
GameStart.Boot();
if (!args.Contains("--no-plugin"))
{
    Paths.PluginPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "plugins");
    Chainloader.Start();
}

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string l; (l = Console.ReadLine()) != null;) lines.Add(l);
    lines.Add("quit");
}) { IsBackground = true }.Start();

var shown = new Dictionary<TextMeshProUGUI, string>();
var clock = Stopwatch.StartNew();
double last = 0, waitUntil = 0;
while (true)
{
    Thread.Sleep(16);
    double now = clock.Elapsed.TotalSeconds;
    // After wait 2 is run at 5.0 s, waitUntil is 7.0, and later lines stay queued until a frame at
    // or after 7.0 s. Every other command returns 0, so the next line can run on the next frame.
    if (now >= waitUntil && lines.TryTake(out var line))
    {
        var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length > 0 && w[0] == "quit") break;
        try { waitUntil = now + Run(w); }
        catch (Exception) { Console.WriteLine("usage: " + (usage.TryGetValue(w[0], out var u) ? u : string.Join(" | ", usage.Values))); }
    }
    Engine.Step((float)(now - last));
    last = now;
    var texts = Object.FindObjectsOfType<TextMeshProUGUI>();
    foreach (var t in shown.Keys.Except(texts).ToList())
    {
        Console.WriteLine($"[ui] {t.name}: hidden");
        shown.Remove(t);
    }
    foreach (var t in texts)
    {
        // Rich-text tags are stripped, so <b>100</b> prints as 100. Position and font size are
        // part of the compared string, so a move or resize reprints even when the words are
        // unchanged.
        string s = $"{t.name} at {t.rectTransform.anchoredPosition} size {t.fontSize:F1}:\n{Regex.Replace(t.text ?? "", "<[^>]*>", "")}";
        if (shown.TryGetValue(t, out var old) && old == s) continue;
        shown[t] = s;
        Console.WriteLine("[ui] " + s);
    }
}

// Runs one command; returns how many seconds to wait before the next one.
static double Run(string[] w)
{
    var avatar = PlayerAvatar.instance;
    switch (w[0])
    {
        case "level": GameStart.NextLevel(); break;
        case "valuable":
            // The name runs from w[1] up to the first later word that parses as a
            // ValuableVolume.Type, ignoring case. For example, valuable Gold Bar medium 500 gives
            // name Gold Bar, type Medium and value 500. A numeric word also parses as an enum.
            // With no type word, t is -1 and the range throws.
            int t = Array.FindIndex(w, 2, s => Enum.TryParse<ValuableVolume.Type>(s, true, out _));
            GameStart.Valuable(string.Join(" ", w[1..t]), Enum.Parse<ValuableVolume.Type>(w[t], true), int.Parse(w[t + 1]),
                w.Length > t + 2 ? Vec(w, t + 2) : avatar.transform.position);
            break;
        case "grab":
            string name = string.Join(" ", w[1..]);
            // Also matches the name with the Valuable prefix that GameStart.Valuable adds; among
            // duplicate names the first one found wins.
            var found = Object.FindObjectsOfType<ValuableObject>().FirstOrDefault(v =>
                string.Equals(v.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(v.name, "Valuable " + name, StringComparison.OrdinalIgnoreCase));
            if (found) GameStart.Grab(found);
            else Console.WriteLine($"No valuable named {name} here (see look)");
            break;
        case "release": PhysGrabber.instance.ReleaseObject(-1); break;
        case "press": Engine.Press(Enum.Parse<KeyCode>(w[1], true)); break;
        case "goto":
            avatar.transform.position = Vec(w, 1);
            if (w.Length > 4) avatar.transform.forward = Vec(w, 4);
            break;
        case "die": avatar.deadSet = true; break;
        case "revive": avatar.deadSet = false; break;
        case "strength": StatsManager.instance.playerUpgradeStrength[avatar.steamID] = int.Parse(w[1]); break;
        case "extraction": GameStart.Extraction(Vec(w, 1)); break;
        // on gives true and off gives false; any other word throws, which shows the chat usage.
        case "chat": ChatManager.instance.chatActive = w[1] == "on" || (w[1] == "off" ? false : throw new FormatException()); break;
        case "reload":
            // Each loaded plugin re-reads its config file, so a value edited by hand reaches its
            // bound entry and raises SettingChanged when it differs.
            foreach (var plugin in Chainloader.PluginInfos.Values) plugin.Instance.Config.Reload();
            break;
        case "look":
            foreach (var v in Object.FindObjectsOfType<ValuableObject>())
                Console.WriteLine($"[look] {v.name}  value {v.dollarValueCurrent}  at {v.transform.position}");
            break;
        case "wait": return double.Parse(w[1], CultureInfo.InvariantCulture);
        default: throw new FormatException();
    }
    return 0;
}

static Vector3 Vec(string[] w, int i)
    => new(float.Parse(w[i], CultureInfo.InvariantCulture), float.Parse(w[i + 1], CultureInfo.InvariantCulture), float.Parse(w[i + 2], CultureInfo.InvariantCulture));
