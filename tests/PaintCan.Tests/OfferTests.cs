/*
 * Checks the order of colour offers and how joining players dodge colours already worn. Offers go
 * through the game's four colours, then through the shuffled extras, then start again. An offer
 * that someone wears is always skipped. A player who joins in a worn colour is moved on to the
 * next free one.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PaintCan.Tests;

public class OfferTests
{
    [Fact]
    public void APlayerJoiningInAColourSomeoneWearsMovesToTheNextFreeOne()
    {
        World.Fresh();
        var first = World.Join(0);
        var second = World.Join(1);
        // Seat 0 is put in seat 1's colour, so seat 1's colour is now taken when seat 1 rejoins.
        Palette.Give(first, Palette.Current(1));
        var taken = Palette.Current(1);
        Object.DestroyImmediate(second.gameObject);
        ControllerHandler.Instance.players.Remove(second);

        second = World.Join(1);
        var moved = Palette.Current(1);
        // With taken = 1, the rejoining seat lands on 2. With taken as the last entry, the modulo
        // wraps it to 0.
        Assert.Equal((taken + 1) % Palette.DefaultList.Split(',').Length, moved);
        Assert.Same(Palette.Get(moved), World.Worn(second));
        Assert.Same(Palette.Get(taken), World.Worn(first));
    }

    [Fact]
    public void OffersRunTheGameColoursThenShuffledExtrasSkippingWhatIsWorn()
    {
        World.Fresh();
        var offers = new List<int>();
        // Each offer is worked out from the one before it, starting from -1 for none yet.
        for (int i = 0, at = -1; i < 24; i++) offers.Add(at = Palette.NextOffer(at));
        Assert.Equal(new[] { 0, 1, 2, 3 }, offers.Take(4));
        // Offers 4 to 17 are the fourteen extras, one of each, checked after sorting because their
        // order is shuffled.
        Assert.Equal(Enumerable.Range(4, 14), offers.Skip(4).Take(14).OrderBy(i => i));
        // Offer 18 starts the game's colours again, so one full round is 18 offers.
        Assert.Equal(new[] { 0, 1, 2, 3 }, offers.Skip(18).Take(4));
        // After the reshuffle the first extra is not the one offered last.
        Assert.NotEqual(offers[17], offers[22]);

        var player = World.Join(2);
        // Over 40 offers in a row, none is the colour seat 2 wears.
        for (int i = 0, at = -1; i < 40; i++) Assert.NotEqual(Palette.Current(2), at = Palette.NextOffer(at));

        // The can moves on within a frame once its offer is worn.
        var offer = World.Offer;
        Palette.Give(player, offer);
        // One frame is enough for the can to drop an offer that has just been worn.
        Engine.Frames(1);
        Assert.NotEqual(offer, World.Offer);
    }
}
