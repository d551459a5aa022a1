using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaintCan.Tests;

/// <summary>One lobby a test run, with the plugins loaded by the chainloader as the host loads them.</summary>
internal static class World
{
    public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "paintcan-tests-" + Environment.ProcessId);
    public static string StartLog { get; private set; }

    /// <summary>The lobby with nobody in it and no picks, no network match, team colours and remembering off, and a can.</summary>
    public static void Fresh()
    {
        if (StartLog == null)
        {
            if (Directory.Exists(ConfigFolder)) Directory.Delete(ConfigFolder, true);
            Paths.ConfigPath = ConfigFolder;
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            Lobby.Build();
            Chainloader.Start(typeof(Plugin).Assembly.Location, typeof(MatchTarget.Plugin).Assembly.Location);
            Engine.Frames(1);
            Console.SetOut(console);
            StartLog = log.ToString();
        }
        MatchmakingHandler.IsNetworkMatch = false;
        Set("stickfight.matchtarget", "TeamColours", false);
        Plugin.RememberColours.Value = false;
        foreach (var p in ControllerHandler.Instance.players) UnityEngine.Object.DestroyImmediate(p.gameObject);
        ControllerHandler.Instance.players.Clear();
        ForgetPicks();
        Engine.Frames(15);
    }

    /// <summary>What a new start has: no picks yet.</summary>
    public static void ForgetPicks() =>
        Array.Fill((int[])typeof(Palette).GetField("slotColour", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null), -1);

    /// <summary>A setting changed as the in-game config manager changes it.</summary>
    public static void Set(string guid, string key, object value) =>
        Chainloader.PluginInfos[guid].Instance.Config.First(e => e.Key.Key == key).Value.BoxedValue = value;

    public static Controller Join(int seat) => ControllerHandler.Instance.CreatePlayer(seat);
    public static Can Can => UnityEngine.Object.FindObjectOfType<Can>();
    public static int Offer => (int)Private(Can, "offer");
    public static Material Offered => Palette.Get(Offer);
    public static Material Worn(Controller p) => p.GetComponent<CharacterInformation>().myMaterial;

    /// <summary>A new punch on the can, then time for the cooldown to pass.</summary>
    public static void Punch(Controller p, int frames = 15)
    {
        Lobby.Punch(p, Can.GetComponent<Rigidbody>());
        Engine.Frames(frames);
    }

    /// <summary>Punches (taking what is offered) until the can offers what is wanted, then takes that.</summary>
    public static Material PunchFor(Controller p, Func<Material, bool> wanted)
    {
        for (var i = 0; i < 40 && !wanted(Offered); i++) Punch(p);
        Assert.True(wanted(Offered));
        var offered = Offered;
        Punch(p);
        return offered;
    }

    /// <summary>A can built anew, which shows the first offer.</summary>
    public static Can NewCan()
    {
        UnityEngine.Object.DestroyImmediate(Can.gameObject);
        Engine.Frames(1);
        return Can;
    }

    /// <summary>A sprite of one colour, its texture readable or not.</summary>
    public static Sprite Shape(bool readable, Color32 colour, int width, int height)
    {
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.SetPixels32(Enumerable.Repeat(colour, width * height).ToArray());
        texture.Apply(false, !readable);
        return Sprite.Create(texture, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f));
    }

    public static object Private(object o, string name) =>
        o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    public static T Part<T>(Controller p, string name) where T : Component =>
        p.GetComponentsInChildren<T>(true).First(c => c.name == name);

    public static Color WinColour(int seat) => ((Color[])Private(UnityEngine.Object.FindObjectOfType<WinCounterUI>(), "mPlayerColors"))[seat];
    public static TMPro.TextMeshProUGUI Digits(int seat) => ((TMPro.TextMeshProUGUI[])Private(UnityEngine.Object.FindObjectOfType<WinCounterUI>(), "mPlayerWinTexts"))[seat];
}
