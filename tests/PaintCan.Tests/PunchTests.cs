/*
 * Checks what one punch of the can does. The punching player is dressed in the offered paint
 * across every coloured part, while weapons and parts marked DontChangeColor keep their own. The
 * punch also plays a fist sound, sprays paint specks, leaves a splash and moves the offer on, and
 * a splat lands on the map later. A second test checks that only a fresh, first touch by a joined
 * local human outside a network match counts, and that an offer someone else wears is refused.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace PaintCan.Tests;

public class PunchTests
{
    [Fact]
    public void APunchDressesThePlayerInTheOfferSplashesItAndMovesTheOfferOn()
    {
        World.Fresh();
        var player = World.Join(0);
        World.NewCan();
        var offer = World.Offer;
        var paint = World.Offered;
        // Punch is called here with a second argument of 0.
        World.Punch(player, 0);

        Assert.Same(paint, World.Worn(player));
        Assert.Equal(paint.color, World.Part<SpriteRenderer>(player, "Hand").color);
        Assert.Equal(paint.color, World.Part<SetColorWhenDamaged>(player, "headRenderer").startColor);
        Assert.Same(paint, World.Part<SetColorWhenDamaged>(player, "Torso").startMat);
        Assert.Same(paint, World.Part<LineRenderer>(player, "armRenderer").sharedMaterial);
        // The spine keeps its material in a private field, read here by reflection.
        Assert.Same(paint, World.Private(World.Part<SetLinePositions>(player, "spineRenderer"), "startMat"));
        Assert.Equal(paint.color, World.Private(player.GetComponentInChildren<BlockAnimation>(), "startColor"));
        Assert.Equal(paint.color, World.Part<Image>(player, "Badge").color);
        // The dust particles take the paint as their start colour.
        Assert.Equal(paint.color, World.Part<ParticleSystem>(player, "Dust").main.startColor);
        Assert.Same(paint, World.Part<ParticleSystemRenderer>(player, "Trail").sharedMaterial);
        // The win screen colour for seat 0 follows the paint too.
        Assert.Equal(paint.color, World.WinColour(0));
        Assert.Equal(paint.color, World.Digits(0).color);
        // Weapons and DontChangeColor parts keep their own.
        Assert.Equal("WeaponMaterial", World.Part<LineRenderer>(player, "Laser").sharedMaterial.name);
        Assert.NotEqual(paint.color, World.Part<SpriteRenderer>(player, "Gun").color);
        Assert.Equal(Color.white, World.Part<SpriteRenderer>(player, "Eyes").color);

        // The sound played is one of the fist's own punch clips.
        Assert.Contains(player.GetComponent<AudioSource>().lastPlayed, player.GetComponentInChildren<PunchForce>().clips);
        var specks = new ParticleSystem.Particle[100];
        var count = Resources.FindObjectsOfTypeAll<ParticleSystem>().Single(s => s.name == "PaintCan Spray").GetParticles(specks);
        // Colours are compared as Color32, and at least 34 of the spray's specks must be the
        // paint.
        Assert.True(specks.Take(count).Count(s => s.startColor.Equals((Color32)paint.color)) >= 34);
        Assert.NotEmpty(Resources.FindObjectsOfTypeAll<Splash>());
        Assert.NotEqual(offer, World.Offer);
        // After 90 frames a splat in the paint's colour sits under the Map object.
        Engine.Frames(90);
        var map = GameManager.Instance.transform.Find("Map");
        Assert.Contains(Resources.FindObjectsOfTypeAll<Splat>(), s => s.transform.parent == map && s.GetComponentsInChildren<Renderer>().Any(r => r.sharedMaterial.color == paint.color));
    }

    [Fact]
    public void OnlyTheFirstTouchOfAPunchByAJoinedHumanCountsOnceTheCooldownIsOver()
    {
        World.Fresh();
        var player = World.Join(0);
        var other = World.Join(1);
        // One frame lets the can settle before the first punch.
        Engine.Frames(1);

        // A second touch of the same punch, after the cooldown.
        World.Punch(player);
        var worn = World.Worn(player);
        var fist = player.GetComponentInChildren<PunchForce>();
        // Sends the fist's collision message straight to it, as a second touch of the same punch.
        fist.gameObject.SendMessage("OnCollisionEnter", new Collision(World.Can.GetComponent<Collider>(), World.Can.transform.position));
        Assert.Same(worn, World.Worn(player));

        // A new punch inside the cooldown.
        World.Punch(player, 0);
        worn = World.Worn(player);
        // An immediate second punch falls inside the cooldown and changes nothing.
        World.Punch(player);
        Assert.Same(worn, World.Worn(player));

        // An AI player's punch is ignored.
        player.isAI = true;
        World.Punch(player);
        Assert.Same(worn, World.Worn(player));
        player.isAI = false;

        // A player who is not in the game's player list is ignored too.
        ControllerHandler.Instance.players.Remove(player);
        World.Punch(player);
        Assert.Same(worn, World.Worn(player));
        ControllerHandler.Instance.players.Add(player);

        // During a network match even a punch with the 0 argument is ignored.
        MatchmakingHandler.IsNetworkMatch = true;
        World.Punch(player, 0);
        Assert.Same(worn, World.Worn(player));
        MatchmakingHandler.IsNetworkMatch = false;
        // One frame lets the can come back after the match flag is cleared.
        Engine.Frames(1);

        // An offer someone wears already is refused.
        Palette.Give(other, World.Offer);
        World.Punch(player);
        Assert.Same(worn, World.Worn(player));
    }
}
