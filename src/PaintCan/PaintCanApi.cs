using UnityEngine;

namespace PaintCan;

/// <summary>
/// Lets another mod draw its player UI in the paint a player wears.
/// </summary>
public static class PaintCanApi
{
    /// <summary>Always true.</summary>
    public static bool HandlesTeams => true;

    /// <summary>A digit material in the player's worn pattern, or null.</summary>
    public static Material PatternedText(Controller player, Material fontMaterial)
    {
        // Returns null rather than throwing when the player wears no pattern or no font is given,
        // so callers can fall back to their own material.
        var pattern = Worn(player);
        return pattern == null || fontMaterial == null ? null : pattern.DigitMaterial(fontMaterial);
    }

    /// <summary>The shape in the player's worn pattern, or null.</summary>
    public static Sprite PatternedSprite(Controller player, Sprite shape)
    {
        var pattern = Worn(player);
        // The sprite is made at 192, whatever size the shape itself has.
        return pattern == null || shape == null ? null : pattern.Head(shape, Pattern.ApiSpriteSize);
    }

    /// <summary>Queues a shape to be prepared ahead of use.</summary>
    public static void PrepareSprite(Sprite shape) => Pattern.QueueShape(shape);

    private static Pattern Worn(Controller player)
    {
        // Patterns are never applied in a network match, so callers always get null there.
        if (player == null || MatchmakingHandler.IsNetworkMatch) return null;
        var info = player.GetComponent<CharacterInformation>();
        return info == null ? null : Pattern.Of(info.myMaterial);
    }
}
