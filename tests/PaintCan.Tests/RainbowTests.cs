/*
 * Checks the rainbow paint and its colour maths. Wearing it uses a special line material, and the
 * player's colours keep changing every frame. Taking any other paint removes the cycling component
 * and leaves the colours still. The hue wraps each full turn, stripe colours clamp at both ends,
 * and the head takes the stripe colour of whichever spine end it is nearer to.
 */
using UnityEngine;
using Xunit;

namespace PaintCan.Tests;

public class RainbowTests
{
    [Fact]
    public void ARainbowFromTheCanCyclesEveryFrameUntilAnotherPaintIsTaken()
    {
        World.Fresh();
        var player = World.Join(0);
        World.PunchFor(player, m => m == Palette.RainbowMat);
        var hand = World.Part<SpriteRenderer>(player, "Hand");
        // The arms use the rainbow's line material, not the rainbow material itself.
        Assert.Same(Palette.RainbowLines, World.Part<LineRenderer>(player, "armRenderer").sharedMaterial);
        var before = (hand.color, World.WinColour(0));
        Engine.Frames(20);
        // Over 20 frames both the hand and the win screen colour change.
        Assert.NotEqual(before, (hand.color, World.WinColour(0)));
        // The hand always shows the shared current rainbow colour.
        Assert.Equal(Palette.RainbowColour, hand.color);

        var plain = World.PunchFor(player, m => m != Palette.RainbowMat && Pattern.Of(m) == null);
        // Another paint removes the Rainbow component at once, so nothing cycles after it.
        Assert.Null(player.GetComponent<Rainbow>());
        Engine.Frames(20);
        Assert.Equal(plain.color, hand.color);
        Assert.Equal(plain.color, World.WinColour(0));
    }

    [Fact]
    public void TheHueWrapsAtAFullTurnAndTheHeadTakesTheNearerEndOfTheSpine()
    {
        World.Fresh();
        // Hue 0 is the red 255, 59, 59.
        Assert.Equal(new Color32(255, 59, 59, 255), (Color32)Palette.Hue(0f));
        // Hue 1.3 matches 0.3, and hue -0.25 matches 0.75, so any whole number of turns is
        // dropped.
        Assert.Equal((Color32)Palette.Hue(0.3f), (Color32)Palette.Hue(1.3f));
        Assert.Equal((Color32)Palette.Hue(0.75f), (Color32)Palette.Hue(-0.25f));
        var between = Palette.Hue(1f / 16f);
        // A sixteenth of a turn gives a green that lies strictly between 59 and 140.
        Assert.True(between.g > 59f / 255f && between.g < 140f / 255f);
        // Stripe positions below 0 give the colour at 0, and above 1 give the colour at 1.
        Assert.Equal(Palette.StripeColourAt(0f), Palette.StripeColourAt(-1f));
        Assert.Equal(Palette.StripeColourAt(1f), Palette.StripeColourAt(2f));
        Assert.NotEqual(Palette.StripeColourAt(0f), Palette.StripeColourAt(1f));

        var player = World.Join(0);
        World.PunchFor(player, m => m == Palette.RainbowMat);
        var head = World.Part<SetColorWhenDamaged>(player, "headRenderer");
        Engine.Frames(1);
        // At rest the head takes the stripe colour at 1.
        Assert.Equal(Palette.StripeColourAt(1f), head.startColor);
        // Moved down to y = -3, the head is nearer the other end of the spine and takes the colour
        // at 0.
        head.transform.localPosition = new Vector3(0f, -3f, 0f);
        Engine.Frames(1);
        Assert.Equal(Palette.StripeColourAt(0f), head.startColor);
    }
}
