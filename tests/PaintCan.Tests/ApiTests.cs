/*
 * Checks the two public calls that build a player's patterned head sprite and digit material. A
 * seat wearing a pattern gets both. A null input, a seat in a plain colour or a network match gets
 * null instead.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PaintCan.Tests;

public class ApiTests
{
    [Fact]
    public void PatternedSpriteAndTextFollowAWornPatternAndAreNullOtherwise()
    {
        World.Fresh();
        var patterned = World.Join(0);
        var plain = World.Join(1);
        // Seat 1 is handed palette entry 1 directly, so it starts in a colour without a pattern.
        Palette.Give(plain, 1);
        // Punches the can again and again until seat 0 wears a material that has a pattern, then
        // keeps that pattern.
        var pattern = Pattern.Of(World.PunchFor(patterned, m => Pattern.Of(m) != null));
        var font = World.Digits(1).fontSharedMaterial;
        var shape = World.Shape(true, new Color32(255, 255, 255, 255), 256, 128);

        Assert.True(PaintCanApi.HandlesTeams);
        var sprite = PaintCanApi.PatternedSprite(patterned, shape);
        Assert.Equal("PaintCan " + pattern.Token + " head", sprite.name);
        // The 256 by 128 shape comes back at 192 by 96, three quarters of each side.
        Assert.Equal((192, 96), (sprite.texture.width, sprite.texture.height));
        var text = PaintCanApi.PatternedText(patterned, font);
        // The digit material is a new material built from the font, not the font's own material
        // changed.
        Assert.NotSame(font, text);
        Assert.NotNull(text.GetTexture("_FaceTex"));

        Assert.Null(PaintCanApi.PatternedSprite(patterned, null));
        Assert.Null(PaintCanApi.PatternedText(patterned, null));
        Assert.Null(PaintCanApi.PatternedSprite(plain, shape));
        Assert.Null(PaintCanApi.PatternedText(plain, font));
        // After this the same patterned seat gets nothing, so a network match alone turns both
        // calls off.
        MatchmakingHandler.IsNetworkMatch = true;
        Assert.Null(PaintCanApi.PatternedSprite(patterned, shape));
        Assert.Null(PaintCanApi.PatternedText(patterned, font));
    }
}
