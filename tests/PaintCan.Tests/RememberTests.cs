/*
 * Checks the RememberColours setting. While it is on, every pick is written as one palette token
 * per seat into a text file, and those tokens are read back at start. While it is off, the file is
 * neither read nor written. Unknown tokens and missing lines leave seats on their defaults.
 * Switching the setting on writes the current picks straight away.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace PaintCan.Tests;

public class RememberTests
{
    /// <summary>
    /// One line per seat, in seat order.
    /// </summary>
    private static readonly string SaveFile = Path.Combine(World.ConfigFolder, "PaintCan.colours.txt");

    /// <summary>
    /// Reads the palette's private token array by reflection, to turn an index into the word the
    /// file holds.
    /// </summary>
    private static string Token(int index) =>
        ((string[])typeof(Palette).GetField("tokens", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))[index];

    [Fact]
    public void APickMadeWithRememberingOnComesBackOnItsSeatAtTheNextStart()
    {
        World.Fresh();
        Plugin.RememberColours.Value = true;
        var player = World.Join(0);
        // Punches until seat 0 wears anything other than its default colour, so the saved line
        // differs from the default.
        var taken = World.PunchFor(player, m => m != ControllerHandler.Instance.colors[0]);
        // The file's first line is seat 0's token.
        Assert.Equal(Token(Palette.Current(0)), File.ReadAllLines(SaveFile)[0]);

        UnityEngine.Object.DestroyImmediate(player.gameObject);
        ControllerHandler.Instance.players.Clear();
        // The player is gone and its picks are forgotten, and the palette's last material is
        // destroyed before reloading, so only the file can bring the pick back.
        World.ForgetPicks();
        UnityEngine.Object.DestroyImmediate(Palette.Get(Palette.Count - 1));
        Palette.Load();
        player = World.Join(0);
        // The reloaded colour is matched by name, since the material was rebuilt.
        Assert.Equal(taken.name, World.Worn(player).name);
        // The worn material is the palette's own entry for the seat's current index.
        Assert.Same(Palette.Get(Palette.Current(0)), World.Worn(player));
    }

    [Fact]
    public void NothingIsReadOrWrittenWhileOffAndSwitchingOnSaves()
    {
        World.Fresh();
        File.WriteAllText(SaveFile, "NOPE\nCANDY\n");
        var player = World.Join(0);
        World.PunchFor(player, m => true);
        // With the setting off, a pick leaves the file exactly as it was.
        Assert.Equal("NOPE\nCANDY\n", File.ReadAllText(SaveFile));
        World.ForgetPicks();
        Palette.Load();
        // Loading while off ignores CANDY on line two, so seat 1 keeps its default index 1.
        Assert.Equal(1, Palette.Current(1));

        // A short file with a token no longer in the palette leaves those seats on their defaults.
        Plugin.RememberColours.Value = true;
        File.WriteAllText(SaveFile, "NOPE\nCANDY\n");
        Palette.Load();
        // NOPE is not a known token, so seat 0 stays on 0.
        Assert.Equal(0, Palette.Current(0));
        Assert.Equal("CANDY", Pattern.Of(Palette.Get(Palette.Current(1))).Token);
        // Seat 2 has no line in the file and stays on its default 2.
        Assert.Equal(2, Palette.Current(2));

        Plugin.RememberColours.Value = false;
        World.ForgetPicks();
        // The pick is made while the setting is off, so nothing is written yet.
        Palette.Give(player, 5);
        Plugin.RememberColours.Value = true;
        // Switching on writes seat 0's pick and a dash for each of the three seats with no pick.
        Assert.Equal(new[] { Token(5), "-", "-", "-" }, File.ReadAllLines(SaveFile));
    }
}
