// The start: does the host's part that the game and the mod loader do for the mod. It lays out the
// lobby, has the chainloader load the plugins beside it, then runs frames and reads commands.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;

/// <summary>
/// Lays out the lobby and loads both plugins, then reads console commands line by line until quit
/// or the end of input, passing each one to Run. Run reports the bad input it checks as
/// ArgumentException, which Main prints before reading on. Join, punch and hit take a seat from 0
/// to 3, and set changes a plugin's bound setting through its serialized form. Show reads private
/// fields of the win counter and of the mod's Can script by reflection to print what the scene
/// shows.
/// </summary>
internal static class Program
{
    private const string Help = "commands: join N, punch N, hit N, frames N, network on|off, set GUID KEY VALUE, show, quit";

    private static void Main()
    {
        Start();
        Console.WriteLine(Help);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            try { Run(words); }
            catch (ArgumentException e) { Console.WriteLine("error: " + e.Message); }
        }
    }

    /// <summary>The lobby, then the plugins PaintCan and MatchTarget from this program's folder.</summary>
    internal static void Start()
    {
        Lobby.Build();
        Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "PaintCan.dll"), Path.Combine(AppContext.BaseDirectory, "MatchTarget.dll"));
    }

    private static void Run(string[] w)
    {
        var handler = ControllerHandler.Instance;
        switch (w[0])
        {
            case "join" when w.Length == 2:
                var seat = Number(w[1], 0, 3);
                if (Player(seat) != null) throw new ArgumentException("seat " + seat + " has joined already");
                handler.CreatePlayer(seat);
                break;
            case "punch" when w.Length == 2:
                var can = Can() ?? throw new ArgumentException("there is no can to punch");
                Lobby.Punch(Joined(w[1]), can.GetComponent<Rigidbody>());
                break;
            case "hit" when w.Length == 2:
                Lobby.Hit(Joined(w[1]));
                break;
            case "frames" when w.Length == 2:
                Engine.Frames(Number(w[1], 1, 100000));
                break;
            case "network" when w.Length == 2 && (w[1] == "on" || w[1] == "off"):
                MatchmakingHandler.IsNetworkMatch = w[1] == "on";
                break;
            case "set" when w.Length == 4:
                if (!Chainloader.PluginInfos.TryGetValue(w[1], out var plugin)) throw new ArgumentException("no plugin " + w[1]);
                var entry = plugin.Instance.Config.FirstOrDefault(e => e.Key.Key == w[2]).Value ?? throw new ArgumentException(w[1] + " has no setting " + w[2]);
                try { entry.SetSerializedValue(w[3]); }
                catch (FormatException) { throw new ArgumentException("'" + w[3] + "' is no value for " + w[2]); }
                break;
            case "show":
                Show();
                break;
            default:
                throw new ArgumentException("unknown command '" + string.Join(" ", w) + "'; " + Help);
        }
    }

    private static int Number(string word, int min, int max)
    {
        if (!int.TryParse(word, out var n) || n < min || n > max) throw new ArgumentException("'" + word + "' is not a number from " + min + " to " + max);
        return n;
    }

    private static Controller Player(int seat) => ControllerHandler.Instance.players.FirstOrDefault(p => p != null && p.playerID == seat);
    private static Controller Joined(string word) => Player(Number(word, 0, 3)) ?? throw new ArgumentException("no player in seat " + word);
    private static Transform Can() => GameManager.Instance.transform.Find("Map")?.Find("PaintCan");

    private static string Hex(Color c) => "#" + ColorUtility.ToHtmlStringRGB(c);
    private static object Private(object o, string field) => o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    /// <summary>Prints what the live objects show now.</summary>
    private static void Show()
    {
        var win = UnityEngine.Object.FindObjectOfType<WinCounterUI>();
        foreach (var p in ControllerHandler.Instance.players.Where(p => p != null).OrderBy(p => p.playerID))
        {
            var worn = p.GetComponent<CharacterInformation>().myMaterial;
            var head = p.GetComponentsInChildren<SpriteRenderer>().First(s => s.name == "headRenderer");
            var spine = p.GetComponentsInChildren<LineRenderer>().First(l => l.name == "spineRenderer");
            var digit = ((TextMeshProUGUI[])Private(win, "mPlayerWinTexts"))[p.playerID];
            var g = digit.colorGradient;
            Console.WriteLine($"P{p.playerID + 1} (seat {p.playerID}): wears '{worn.name}' {Hex(worn.color)}; head '{head.sprite.name}' {Hex(head.color)}; " +
                $"spine '{spine.sharedMaterial.name}'; wins {Hex(((Color[])Private(win, "mPlayerColors"))[p.playerID])}, digits {Hex(digit.color)} " +
                (digit.enableVertexGradient ? $"gradient {Hex(g.topLeft)} to {Hex(g.bottomLeft)}" : $"'{digit.fontSharedMaterial.name}'") +
                $"; last sound {p.GetComponent<AudioSource>().lastPlayed?.name ?? "none"}");
        }
        var can = Can();
        if (can == null) Console.WriteLine("can: none");
        else
        {
            var script = can.GetComponents<MonoBehaviour>().First(b => b.GetType().Name == "Can");
            var offer = (int)Private(script, "offer");
            var offered = (Material)script.GetType().Assembly.GetType("PaintCan.Palette").GetMethod("Get").Invoke(null, new object[] { offer });
            var paint = (System.Collections.Generic.List<Renderer>)Private(script, "paintParts");
            Console.WriteLine($"can: offers '{offered?.name}' {(offered == null ? "" : Hex(offered.color))}; paint '{paint[0].sharedMaterial.name}', drops '{paint[3].sharedMaterial.name}'");
        }
        var behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
        var specks = Resources.FindObjectsOfTypeAll<ParticleSystem>().Where(s => s.name == "PaintCan Spray").Sum(s => s.particleCount);
        Console.WriteLine($"drops {behaviours.Count(b => b.GetType().Name == "Splash")}, specks {specks}, splats {behaviours.Count(b => b.GetType().Name == "Splat")}");
    }
}
