// The stand-in Unity player (the host's part, no game logic): loads the first scene (Main), runs frames in real
// time (60 a second; PLAYER_FAST=1 runs them without waiting), reads one command a line from standard input and
// prints Debug.Log lines and what the screen holds.
//   show            every active object that holds text or a sprite: its path and text
//   find TEXT       paths of active objects whose text holds TEXT
//   click PATH      pointer at PATH's screen point, Mouse0 down one frame, up the next (not when off the screen)
//   hover PATH      pointer at PATH's screen point (not when off the screen)
//   type TEXT       types the characters of TEXT (into the text field that has focus)
//   key KEYCODE [SECONDS]  the key down one frame, up the next, or held that long (a UnityEngine.KeyCode name)
//   pad BUTTON      plugs in a gamepad and presses BUTTON (buttonSouth, dpad/up, leftStick/left, start, ...)
//   scroll AMOUNT   turns the mouse wheel (positive: up) for one frame
//   wait SECONDS    runs frames for that long
// Among siblings of the same name, the second is NAME[1], the third NAME[2], ...
//   quit
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

static class Program
{
    static readonly bool fast = Environment.GetEnvironmentVariable("PLAYER_FAST") == "1";
    static readonly Stopwatch clock = Stopwatch.StartNew();
    static long frames;

    static int Main()
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) lines.Add(l);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        EngineLoop.Boot("Main");
        while (!Application.quitRequested)
        {
            if (lines.TryTake(out string line))
            {
                if (!Run(line.Trim())) break;
            }
            else if (lines.IsCompleted) break;
            else RunFrames(1);
        }
        return 0;
    }

    static void RunFrames(int n)
    {
        for (int i = 0; i < n && !Application.quitRequested; i++)
        {
            EngineLoop.Frame();
            frames++;
            if (!fast)
            {
                long due = (long)(frames * 1000 / 60.0) - clock.ElapsedMilliseconds;
                if (due > 0) Thread.Sleep((int)due);
            }
        }
    }

    static bool Run(string line)
    {
        if (line == "" || line.StartsWith("#")) return true;
        int sp = line.IndexOf(' ');
        string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
        Console.WriteLine("> " + line);
        switch (cmd)
        {
            case "quit": return false;
            case "show": foreach (var (path, text) in ScreenItems()) Console.WriteLine($"{path}: {text}"); break;
            case "find": foreach (var (path, text) in ScreenItems().Where(x => x.text.Contains(arg))) Console.WriteLine(path); break;
            case "scroll": UnityEngine.Input.Scroll(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture)); RunFrames(1); break;
            case "wait": RunFrames((int)Math.Round(float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture) * 60)); break;
            case "hover":
            case "click":
                var go = FindPath(arg);
                if (go == null) { Console.WriteLine($"no active object at '{arg}'"); break; }
                if (!UnityEngine.Input.SetPointer(go)) { Console.WriteLine($"'{arg}' is off the screen"); break; }
                RunFrames(1);
                if (cmd == "click") Tap(KeyCode.Mouse0);
                break;
            case "type": UnityEngine.Input.Type(arg); RunFrames(1); break;
            case "key":
                var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || !Enum.TryParse(parts[0], true, out KeyCode k)) { Console.WriteLine($"no key '{arg}'"); break; }
                Tap(k, parts.Length == 1 ? 1 : Math.Max(1, (int)Math.Round(float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) * 60)));
                break;
            case "pad":
                var pad = Gamepad.current ?? Gamepad.PlugIn();
                pad.Press(arg); RunFrames(1);
                pad.Release(arg); RunFrames(1);
                break;
            default: Console.WriteLine($"unknown command '{cmd}' (show, find, click, hover, type, key, pad, scroll, wait, quit)"); break;
        }
        return true;
    }

    static void Tap(KeyCode k, int frames = 1)
    {
        UnityEngine.Input.PressKey(k); RunFrames(frames);
        UnityEngine.Input.ReleaseKey(k); RunFrames(1);
    }

    static IEnumerable<GameObject> Walk(GameObject g)
    {
        if (!g.activeInHierarchy) yield break;
        yield return g;
        foreach (Transform c in g.transform) foreach (var x in Walk(c.gameObject)) yield return x;
    }

    static string PathOf(Transform t)
    {
        int k = 0;
        if (t.parent != null) for (int i = 0; i < t.GetSiblingIndex(); i++) if (t.parent.GetChild(i).name == t.name) k++;
        if (t.parent == null) foreach (var r in SceneManager.GetActiveScene().GetRootGameObjects()) { if (r.transform == t) break; if (r.name == t.name) k++; }
        string name = k > 0 ? $"{t.name}[{k}]" : t.name;
        return t.parent == null ? name : PathOf(t.parent) + "/" + name;
    }

    /// <summary>What the screen holds: active objects with text (TextMesh Pro) or a sprite.</summary>
    static List<(string path, string text)> ScreenItems()
    {
        var list = new List<(string, string)>();
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            foreach (var g in Walk(root))
            {
                var tmp = g.GetComponents<TMPro.TMP_Text>().FirstOrDefault(t => t.enabled && t.color.a > 0.01f);
                var sr = g.GetComponents<SpriteRenderer>().FirstOrDefault(s => s.enabled && s.sprite != null && s.color.a > 0.01f);
                if (tmp != null && !string.IsNullOrWhiteSpace(tmp.text)) list.Add((PathOf(g.transform), $"\"{tmp.text}\"" + (tmp.color == Color.gray ? " (grey)" : "")));
                else if (sr != null) list.Add((PathOf(g.transform), $"[{sr.sprite.name}]"));
            }
        return list;
    }

    static GameObject FindPath(string path)
    {
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects())
            foreach (var g in Walk(root))
                if (PathOf(g.transform) == path) return g;
        return null;
    }
}
