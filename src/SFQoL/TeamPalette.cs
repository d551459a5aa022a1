/*
 * Maps any colour onto five team families, each with a lead shade and a teammate shade, and picks
 * each team's lead player. Nearest and Of score a colour against all ten shades by squared
 * distance in Oklab, so perceived closeness decides the family. Shade reads the game's own colour
 * from ControllerHandler for families that have a game slot, so matches can shift once that
 * handler exists. TeamOf and Lead turn player ids into teams and the lowest id on a team.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SFQoL;

/// <summary>
/// The five team colour families, each with a lead shade and a teammate shade, and the colour matching
/// between them.
/// </summary>
internal static class TeamPalette
{
    /// <summary>
    /// Bounds every per-family array below; the constants that follow are the row indices into
    /// them.
    /// </summary>
    public const int Families = 5;
    public const int Yellow = 0;
    public const int Blue = 1;
    public const int Red = 2;
    public const int Green = 3;
    public const int Purple = 4;

    public static readonly string[] Names = { "YELLOW", "BLUE", "RED", "GREEN", "PURPLE" };

    /// <summary>
    /// Row is the family, column the shade: 0 for the lead, 1 for teammates, as NameOf indexes it.
    /// </summary>
    public static readonly string[,] ShadeNames =
    {
        { "YELLOW", "ORANGE" },
        { "BLUE", "CYAN" },
        { "RED", "DARK RED" },
        { "GREEN", "LIME" },
        { "PURPLE", "PINK" },
    };

    // The game's own colour slot for each family, -1 where the game has none.
    private static readonly int[] gameSlot = { 0, 1, 2, -1, -1 };

    /// <summary>
    /// Lead shades used when the game has no colour for the family or its colour can't be read.
    /// </summary>
    private static readonly Color[] lead =
    {
        new Color32(242, 194, 48, 255),
        new Color32(79, 127, 208, 255),
        new Color32(217, 68, 58, 255),
        new Color32(35, 133, 58, 255),
        new Color32(155, 77, 255, 255),
    };

    private static readonly Color[] mate =
    {
        new Color32(255, 106, 0, 255),
        new Color32(51, 230, 255, 255),
        new Color32(138, 28, 28, 255),
        new Color32(125, 227, 107, 255),
        new Color32(255, 110, 199, 255),
    };

    /// <summary>True when two families are the same or too alike to tell apart.</summary>
    public static bool Clash(int first, int second)
    {
        // A negative family means none is set yet, so an unset team never clashes with anything.
        if (first < 0 || second < 0) return false;
        if (first == second) return true;
        // Checked both ways round: Clash(Blue, Purple) and Clash(Purple, Blue) are both true,
        // while Yellow against Blue is false.
        return (first == Yellow && second == Red) || (first == Red && second == Yellow)
            || (first == Blue && second == Purple) || (first == Purple && second == Blue);
    }

    public static int GameSlot(int family)
    {
        // Out-of-range families answer -1, the same as a family the game has no slot for.
        if (family < 0 || family >= Families) return -1;
        return gameSlot[family];
    }

    /// <summary>Shade 0 is the lead colour (the game's own where it has one), any other the teammate colour.</summary>
    public static Color Shade(int family, int shade)
    {
        if (family < 0 || family >= Families) return Color.white;
        // Any non-zero shade, not just 1, gives the teammate colour.
        if (shade != 0) return mate[family];

        var handler = ControllerHandler.Instance;
        var slot = gameSlot[family];
        // Each guard falls through to the built-in lead shade: no handler, no colour array, too
        // short an array or a null entry.
        if (slot >= 0 && handler != null && handler.colors != null && slot < handler.colors.Length && handler.colors[slot] != null)
        {
            var colour = handler.colors[slot].color;
            // Forces the shade opaque whatever alpha the game's colour carries.
            colour.a = 1f;
            return colour;
        }
        return lead[family];
    }

    public static int TeamOf(int slot)
    {
        // Slots 0 and 1 are team 0 and slots 2 and 3 are team 1; any other id, such as 4, has no
        // team.
        if (slot == 0 || slot == 1) return 0;
        if (slot == 2 || slot == 3) return 1;
        return -1;
    }

    /// <summary>
    /// Any team other than 1, including -1, defaults to Yellow.
    /// </summary>
    public static int DefaultFamily(int team) => team == 1 ? Blue : Yellow;

    public static bool HasHue(Color c)
    {
        Color.RGBToHSV(c, out _, out var saturation, out var value);
        // Pure grey has saturation 0 and fails, as does a red with value 0.1, so these get no
        // family.
        return saturation > 0.3f && value > 0.2f;
    }

    /// <summary>The closest family to a coloured colour, or -1 for greys.</summary>
    public static int Nearest(Color c, out int shade)
    {
        shade = 0;
        if (!HasHue(c)) return -1;

        var target = OkLab(c);
        var best = -1;
        var bestDistance = float.MaxValue;
        for (var family = 0; family < Families; family++)
        {
            for (var s = 0; s < 2; s++)
            {
                // The comparison is strict, so on a tie the earlier family and shade 0 win.
                var distance = (OkLab(Shade(family, s)) - target).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = family;
                    shade = s;
                }
            }
        }
        return best;
    }

    public static int Nearest(Color c) => Nearest(c, out _);

    /// <summary>The closest family to any colour.</summary>
    public static int Of(Color c, out int shade)
    {
        // Unlike Nearest there is no hue check, so greys and blacks still get a family.
        var target = OkLab(c);
        var best = 0;
        var bestDistance = float.MaxValue;
        shade = 0;
        for (var family = 0; family < Families; family++)
        {
            for (var s = 0; s < 2; s++)
            {
                var distance = (OkLab(Shade(family, s)) - target).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = family;
                    shade = s;
                }
            }
        }
        return best;
    }

    public static string NameOf(Color c)
    {
        var family = Of(c, out var shade);
        return ShadeNames[family, shade];
    }

    /// <summary>The lowest player id on the team, or -1 when nobody is on it.</summary>
    public static int Lead(int team, List<Controller> players)
    {
        var leadId = -1;
        if (players == null) return -1;
        foreach (var player in players)
        {
            if (player == null || TeamOf(player.playerID) != team) continue;
            // Players 3 and 2 on team 1 give a lead of 2.
            if (leadId < 0 || player.playerID < leadId) leadId = player.playerID;
        }
        return leadId;
    }

    /// <summary>
    /// Undoes the sRGB transfer curve, giving linear light for the mix below.
    /// </summary>
    private static float Lin(float c) => c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);

    /// <summary>
    /// Mathf.Pow gives NaN for a negative base with a fractional power, so the sign is split off
    /// first.
    /// </summary>
    private static float Cbrt(float x) => x < 0f ? -Mathf.Pow(-x, 1f / 3f) : Mathf.Pow(x, 1f / 3f);

    /// <summary>The colour in the Oklab space, for perceptual distances.</summary>
    public static Vector3 OkLab(Color c)
    {
        var r = Lin(c.r);
        var g = Lin(c.g);
        var b = Lin(c.b);
        var l = Cbrt(0.41222146f * r + 0.53633255f * g + 0.051445995f * b);
        var m = Cbrt(0.2119035f * r + 0.6806995f * g + 0.10739696f * b);
        var s = Cbrt(0.08830246f * r + 0.28171885f * g + 0.6299787f * b);
        return new Vector3(
            0.21045426f * l + 0.7936178f * m - 0.004072047f * s,
            1.9779985f * l - 2.4285922f * m + 0.4505937f * s,
            0.025904037f * l + 0.78277177f * m - 0.80867577f * s);
    }
}
