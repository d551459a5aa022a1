/*
 * Covers the can's life in the lobby. It is placed under the map at a set spot and scale, painted
 * in its current offer, and taken away during a network match. It is only created once the game's
 * colours exist. It settles on a collision layer it can share with players, swings its handle when
 * moved, and is sent back home when it falls or drifts away.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PaintCan.Tests;

public class CanTests
{
    [Fact]
    public void TheCanStandsInTheLobbyShowingItsFirstOfferAndGoesInANetworkMatch()
    {
        World.Fresh();
        var can = World.NewCan();
        // The can hangs under the game's Map object, so it goes when the map is cleared.
        Assert.Same(GameManager.Instance.transform.Find("Map"), can.transform.parent);
        Assert.Equal(new Vector3(0f, -8f, 10f), can.transform.position);
        Assert.Equal(Vector3.one * 0.75f, can.transform.localScale);
        // With nothing picked yet, the first offer is the game's first player colour.
        Assert.Equal(ControllerHandler.Instance.colors[0], World.Offered);
        // The paint surface, the band and the seven drips with their drops.
        Assert.Equal(16, can.GetComponentsInChildren<Renderer>().Count(r => r.sharedMaterial.color == World.Offered.color));
        // The handle's fifteen children are checked here as a count only.
        Assert.Equal(15, can.transform.Find("Bail").childCount);
        // Only one collider is on the whole can, so a punch meets a single surface.
        Assert.Single(can.GetComponentsInChildren<Collider>());

        MatchmakingHandler.IsNetworkMatch = true;
        // Two frames after a network match starts, the can is gone.
        Engine.Frames(2);
        Assert.Null(World.Can);
        MatchmakingHandler.IsNetworkMatch = false;
        // One frame after the match ends, a new can stands again.
        Engine.Frames(1);
        Assert.NotNull(World.Can);
    }

    [Fact]
    public void TheCanWaitsForColoursPicksALayerSwingsItsHandleAndGoesHome()
    {
        World.Fresh();
        // No can until the game's colours exist, then one on the first frame after.
        var colours = ControllerHandler.Instance.colors;
        // The can and the palette's last material are removed, and the game's colour list is
        // emptied, so nothing is left for a new can to start from.
        Object.DestroyImmediate(World.Can.gameObject);
        Object.DestroyImmediate(Palette.Get(Palette.Count - 1));
        ControllerHandler.Instance.colors = new Material[0];
        // Three frames with an empty colour list still bring no can.
        Engine.Frames(3);
        Assert.Null(World.Can);
        ControllerHandler.Instance.colors = colours;
        Engine.Frames(1);
        Assert.NotNull(World.Can);

        // The lobby's layer ignores a player layer, so the first other layer that fits is taken.
        Physics.IgnoreLayerCollision(0, 9);
        var can = World.NewCan();
        // The collision setting goes back at once, so the layer choice is only tested while the
        // new can is made.
        Physics.IgnoreLayerCollision(0, 9, false);
        // Layer 1 is the first layer after layer 0 that still collides with the player layer.
        Assert.Equal(1, can.gameObject.layer);
        // Every child of the can takes the same layer as the can.
        Assert.All(can.GetComponentsInChildren<Transform>(), t => Assert.Equal(1, t.gameObject.layer));

        var bail = can.transform.Find("Bail");
        var rest = bail.localRotation;
        // A push along z sets the can moving, and the handle should turn with it within five
        // frames.
        can.GetComponent<Rigidbody>().velocity = new Vector3(0f, 0f, 6f);
        Engine.Frames(5);
        // The precision argument of 3 compares the rotation to three decimal places, so any
        // visible swing counts.
        Assert.NotEqual(rest.z, bail.localRotation.z, 3);

        // Dropped 32 below its spot, the can is back home after one frame.
        can.transform.position = new Vector3(0f, -40f, 10f);
        Engine.Frames(1);
        Assert.Equal(new Vector3(0f, -8f, 10f), can.transform.position);
        // Moved 40 further along z, the can is also sent home.
        can.transform.position = new Vector3(0f, -8f, 50f);
        Engine.Frames(1);
        Assert.Equal(new Vector3(0f, -8f, 10f), can.transform.position);
        // Going home also clears the can's speed, so it does not fly off again.
        Assert.Equal(Vector3.zero, can.GetComponent<Rigidbody>().velocity);
    }
}
