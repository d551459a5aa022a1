/*
 * Checks team colours, which come into effect when another plugin's TeamColours setting is on.
 * Seats 0 and 1 form one team and seats 2 and 3 the other. Each team wears one colour family, the
 * lead in its shade and the partner in the other. Only a lead's punch changes the family. Turning
 * the setting off gives everyone their own colours back. A second test pins the team state and
 * palette rules directly.
 */
using System.Collections.Generic;
using System.Linq;
using SFQoL;
using UnityEngine;
using Xunit;

namespace PaintCan.Tests;

public class TeamTests
{
    [Fact]
    public void WithMatchTargetsTeamColoursTeamsWearTheirShadesAndOnlyALeadTakesOne()
    {
        World.Fresh();
        // Four players are joined on seats 0 to 3.
        var players = Enumerable.Range(0, 4).Select(World.Join).ToArray();
        var own = players.Select(World.Worn).ToArray();
        // Turns on the TeamColours setting of the stickfight.matchtarget plugin, which the team
        // code follows within two frames.
        World.Set("stickfight.matchtarget", "TeamColours", true);
        Engine.Frames(2);
        var state = TeamColours.State;
        void Dressed()
        {
            // Seat i is on team i / 2. Even seats are leads and take the lead shade, odd seats
            // take the other. With LeadShade[0] = 1, seat 0 wears shade 1 and seat 1 wears shade
            // 0.
            for (var i = 0; i < 4; i++)
                Assert.Same(Palette.TeamMat(state.Family[i / 2], i % 2 == 0 ? state.LeadShade[i / 2] : 1 - state.LeadShade[i / 2]), World.Worn(players[i]));
        }
        Dressed();
        // The two families picked must not clash with each other.
        Assert.False(TeamPalette.Clash(state.Family[0], state.Family[1]));

        var offer = World.Offer;
        // A partner's punch still moves the offer on, but leaves both teams dressed as before.
        World.Punch(players[1]);
        Assert.NotEqual(offer, World.Offer);
        Dressed();

        var lead = World.Worn(players[0]);
        // The lead punches up to twelve times, stopping as soon as its colour changes, because
        // some offers are refused.
        for (var i = 0; i < 12 && World.Worn(players[0]) == lead; i++) World.Punch(players[0]);
        Assert.NotSame(lead, World.Worn(players[0]));
        Dressed();

        World.Set("stickfight.matchtarget", "TeamColours", false);
        Engine.Frames(2);
        // Switching off gives each player exactly the colour they wore before teams.
        Assert.Equal(own, players.Select(World.Worn));
    }

    [Fact]
    public void TeamStateAndPaletteFollowTheirRules()
    {
        World.Fresh();
        // Four bare controllers with seat numbers 0 to 3 stand in for players.
        var four = Enumerable.Range(0, 4).Select(i => { var c = new GameObject().AddComponent<Controller>(); c.playerID = i; return c; }).ToList();
        var state = new TeamState();
        // With no one wearing a team colour, the teams default to yellow and blue, both leads in
        // shade 0.
        state.Resolve(four, _ => null);
        Assert.Equal(new[] { TeamPalette.Yellow, TeamPalette.Blue }, state.Family);
        Assert.Equal(new[] { 0, 0 }, state.LeadShade);

        state.Reset();
        // Seat 0 wears red shade 0 and seat 2 wears purple shade 1, so those become the families
        // and lead shades.
        state.Resolve(four, seat => seat == 0 ? TeamPalette.Shade(TeamPalette.Red, 0) : seat == 2 ? TeamPalette.Shade(TeamPalette.Purple, 1) : null);
        Assert.Equal(new[] { TeamPalette.Red, TeamPalette.Purple }, state.Family);
        Assert.Equal(new[] { 0, 1 }, state.LeadShade);
        // Seat 3 is team 1's partner, so it takes purple in shade 0, the opposite of its lead's
        // shade 1.
        Assert.Equal(TeamPalette.Purple, state.FamilyOf(four[3], four, out var shade));
        Assert.Equal(0, shade);
        // A null player has no family, shown as -1.
        Assert.Equal(-1, state.FamilyOf(null, four, out _));

        // Both leads in blue: the second team moves off, to its default if free, else the first family that is.
        state.Reset();
        state.Resolve(four, _ => TeamPalette.Shade(TeamPalette.Blue, 0));
        Assert.Equal(new[] { TeamPalette.Blue, TeamPalette.Yellow }, state.Family);
        state.Reset();
        state.Resolve(four.Take(2).ToList(), _ => TeamPalette.Shade(TeamPalette.Blue, 0));
        // With only two players there is no second team, so its family is -1.
        Assert.Equal(new[] { TeamPalette.Blue, -1 }, state.Family);

        state.Reset();
        state.Resolve(four, _ => null);
        // Team 0 may take yellow in shade 1 but not in shade 0, the lead shade.
        Assert.True(state.CanTake(0, TeamPalette.Yellow, 1, four));
        Assert.False(state.CanTake(0, TeamPalette.Yellow, 0, four));
        // Green is free, but purple clashes with team 1's blue.
        Assert.True(state.CanTake(0, TeamPalette.Green, 0, four));
        Assert.False(state.CanTake(0, TeamPalette.Purple, 0, four));
        // Team 1 may not take red, which clashes with team 0's yellow.
        Assert.False(state.CanTake(1, TeamPalette.Red, 1, four));
        // With only two players there is no team 1, so purple is allowed.
        Assert.True(state.CanTake(0, TeamPalette.Purple, 0, four.Take(2).ToList()));
        // There is no team 2, and family -1 is never allowed.
        Assert.False(state.CanTake(2, TeamPalette.Green, 0, four));
        Assert.False(state.CanTake(0, -1, 0, four));

        // A mid grey is near no family, giving -1.
        Assert.Equal(-1, TeamPalette.Nearest(new Color(0.5f, 0.5f, 0.5f)));
        // Nearest finds a family's exact shade again and reports which shade it is.
        Assert.Equal(TeamPalette.Green, TeamPalette.Nearest(TeamPalette.Shade(TeamPalette.Green, 1), out shade));
        Assert.Equal(1, shade);
        // Blue's shade 0 is the game's second player colour.
        Assert.Equal(ControllerHandler.Instance.colors[1].color, TeamPalette.Shade(TeamPalette.Blue, 0));
        // Red clashes with yellow and blue with purple, and a family always clashes with itself.
        Assert.True(TeamPalette.Clash(TeamPalette.Red, TeamPalette.Yellow) && TeamPalette.Clash(TeamPalette.Blue, TeamPalette.Purple) && TeamPalette.Clash(3, 3));
        // Yellow and blue do not clash, and -1 clashes with nothing, not even -1.
        Assert.False(TeamPalette.Clash(TeamPalette.Yellow, TeamPalette.Blue) || TeamPalette.Clash(-1, -1));
    }
}
