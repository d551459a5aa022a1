using System;
using System.Collections.Generic;
using UnityEngine;

namespace SFQoL;

/// <summary>
/// The colour family and lead shade each of the two teams wears.
/// </summary>
internal sealed class TeamState
{
    public readonly int[] Family = { -1, -1 };
    public readonly int[] LeadShade = new int[2];

    public void Reset()
    {
        Family[0] = Family[1] = -1;
        LeadShade[0] = LeadShade[1] = 0;
    }

    /// <summary>Gives each team that has a lead but no family the family nearest its lead's own colour, then
    /// moves the second team off a clashing family.</summary>
    public void Resolve(List<Controller> players, Func<int, Color?> own)
    {
        var lead0 = TeamPalette.Lead(0, players);
        var lead1 = TeamPalette.Lead(1, players);
        for (var team = 0; team < 2; team++)
        {
            var leadId = team == 0 ? lead0 : lead1;
            // A family already chosen is kept; only teams with a lead and no family are filled.
            if (leadId < 0 || Family[team] >= 0) continue;

            var wanted = own == null ? null : own(leadId);
            var shade = 0;
            var family = wanted.HasValue ? TeamPalette.Nearest(wanted.Value, out shade) : -1;
            Family[team] = family >= 0 ? family : TeamPalette.DefaultFamily(team);
            // With no match the team takes the default family's lead shade.
            LeadShade[team] = family >= 0 ? shade : 0;
        }

        if (lead0 >= 0 && lead1 >= 0 && TeamPalette.Clash(Family[0], Family[1]))
        {
            // Only the second team ever moves; it takes its default or, if that clashes too, the
            // first family that does not.
            Family[1] = Away(Family[0], TeamPalette.DefaultFamily(1));
            LeadShade[1] = 0;
        }
    }

    private static int Away(int other, int want)
    {
        if (!TeamPalette.Clash(other, want)) return want;
        for (var family = 0; family < TeamPalette.Families; family++)
        {
            if (!TeamPalette.Clash(other, family)) return family;
        }
        // Unreachable while some family does not clash, because every family clashes only with
        // itself and at most one other.
        return want;
    }

    public bool CanTake(int team, int family, int shade, List<Controller> players)
    {
        if (team < 0 || team > 1 || family < 0) return false;
        // A team's own family is open only in the shade its lead is not wearing.
        if (family == Family[team]) return shade != LeadShade[team];

        var otherTeam = 1 - team;
        // With nobody on the other team, anything goes.
        if (TeamPalette.Lead(otherTeam, players) < 0) return true;
        return !TeamPalette.Clash(family, Family[otherTeam]);
    }

    public void Take(int team, int family, int shade)
    {
        Family[team] = family;
        LeadShade[team] = shade;
    }

    /// <summary>The player's team family; the lead wears the lead shade, teammates the other one.</summary>
    public int FamilyOf(Controller p, List<Controller> players, out int shade)
    {
        shade = 0;
        var team = p != null ? TeamPalette.TeamOf(p.playerID) : -1;
        if (team < 0) return -1;
        // Teammates always wear the shade the lead is not wearing, so the two shades of a family
        // split 0 and 1.
        shade = TeamPalette.Lead(team, players) == p.playerID ? LeadShade[team] : 1 - LeadShade[team];
        return Family[team];
    }

    public bool Wears(int team, int family, int shade) => Family[team] == family && LeadShade[team] == shade;
}
