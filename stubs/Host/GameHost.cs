// The host's part, as the game's Unity player and BepInEx would play it: boots the game
// stand-in, loads the race mod from its assembly, runs frames on the real clock and plays the
// player's part from words and key names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class GameHost : IDisposable
{
    public const string Words = "start, next, win, die [cause], restart, type <text>, hud, quit; a key name (F9, T, Alpha1 or 1, ...) presses that key for one frame";

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _last;

    public GameHost(string bepInExRoot, int linkPort)
    {
        PlayerLoop.Reset();
        Chainloader.PluginInfos.Clear();
        Paths.BepInExRootPath = bepInExRoot;
        SceneManager.Contents = GameData.Build;
        GameData.Boot();
        Chainloader.Load(Assembly.Load("FenroNor"));
        foreach (var plugin in Chainloader.PluginInfos.Values)
            if (plugin.Instance.Config.TryGetEntry<int>("General", "LinkPort", out var port)) port.Value = linkPort;
        SceneManager.LoadScene(GameData.MenuScene);
    }

    public void Frame()
    {
        double now = _clock.Elapsed.TotalSeconds;
        PlayerLoop.Frame((float)(now - _last));
        _last = now;
    }

    // One line from the player; what it answers, if anything.
    public string Do(string line)
    {
        var words = line.Trim().Split(' ', 2);
        var rest = words.Length > 1 ? words[1] : "";
        var gm = CL_GameManager.gMan;
        switch (words[0].ToLowerInvariant())
        {
            case "":
                return "";
            case "hud":
                var hud = Hud();
                return hud.Count > 0 ? string.Join(Environment.NewLine, hud) : "(the HUD shows nothing)";
            case "start":
                GameData.Play();
                return "Starting a Campaign run.";
            case "next":
                return WorldLoader.instance != null && WorldLoader.instance.EnterNext()
                    ? "Entered " + WorldLoader.instance.GetCurrentLevel().GetLevel().levelName + "." : "There is no level to climb into now.";
            case "win":
            case "restart":
                if (gm == null) return "Not in a run.";
                if (words[0] == "win") gm.Win();
                else gm.Restart();
                return "";
            case "die":
                if (ENT_Player.playerObject == null) return "Not in a run.";
                ENT_Player.playerObject.Kill(rest.Length > 0 ? rest : "fall");
                return "";
            case "type":
                // Unity's Input.inputString is read-only and holds what the keyboard typed this
                // frame. Here the text and a return are written into it, so a console that reads
                // it sees the line as typed and entered.
                Input.inputString = rest + "\r";
                return "";
        }
        if (words[0].Length == 1 && char.IsDigit(words[0][0])) words[0] = "Alpha" + words[0];
        if (!Enum.TryParse<KeyCode>(words[0], true, out var key) || !Enum.IsDefined(key)) return "Unknown word or key: " + words[0];
        Input.Pressed.Add(key);
        return "";
    }

    // What the HUD shows now, in drawing order.
    public List<string> Hud()
    {
        var lines = new List<string>();
        foreach (var graphic in Resources.FindObjectsOfTypeAll<Graphic>())
        {
            if (!graphic.enabled || !graphic.gameObject.activeInHierarchy) continue;
            if (graphic is TMP_Text label && label.text.Length > 0) lines.Add(Regex.Replace(label.text, "<[^>]*>", ""));
            else if (graphic.name == "Speaker") lines.Add(graphic.color.a > 0.5f ? "(speaker, lit)" : "(speaker)");
        }
        return lines;
    }

    public void Dispose()
    {
        PlayerLoop.Reset();
        Chainloader.PluginInfos.Clear();
    }
}
