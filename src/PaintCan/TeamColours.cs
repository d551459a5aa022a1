using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace PaintCan
{
    /// <summary>
    /// In team matches each side wears its own family of paint, and a team's lead
    /// can take a paint for their side from what the other side has on hand.
    ///
    /// Off unless Match Target's team colours are on, and always off in a network
    /// match.
    /// </summary>
    internal static class TeamColours
    {
        public static readonly SFQoL.TeamState State = new SFQoL.TeamState();

        /// <summary>
        /// Whether Match Target is installed and has its team colours on, and this is
        /// not a network match.
        /// </summary>
        public static bool On
        {
            get
            {
                if (!looked)
                {
                    // Match Target is found through its BepInEx plugin GUID and read by
                    // reflection, so it is not needed to build or run this add-on.
                    if (Chainloader.PluginInfos.TryGetValue("stickfight.matchtarget",
                        out PluginInfo info) && info.Instance != null)
                    {
                        var api = info.Instance.GetType().Assembly
                            .GetType("MatchTarget.TeamsApi");
                        var prop = api?.GetProperty("ColoursOn", System.Reflection.BindingFlags.Static
                            | System.Reflection.BindingFlags.Public);
                        var get = prop?.GetGetMethod();
                        if (get != null)
                            coloursOn = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), get);
                    }
                    //Looked for again until found or past the first frame, by when
                    //every plugin has loaded.
                    looked = coloursOn != null || Time.frameCount > 1;
                }

                if (coloursOn == null || MatchmakingHandler.IsNetworkMatch) return false;
                // Any exception from Match Target counts as team colours being off.
                try { return coloursOn(); } catch { return false; }
            }
        }

        private static Func<bool> coloursOn;
        private static bool looked, wasOn;

        /// <summary>
        /// Keeps everyone in their side's paint. Switched off, everyone goes back to
        /// their own paint.
        /// </summary>
        public static void Tick()
        {
            ControllerHandler h = ControllerHandler.Instance;
            if (h == null || Palette.Count == 0) return;

            bool on = On;
            // Acts on a change only, so players are restored once, on the frame team colours go
            // off.
            if (on != wasOn)
            {
                wasOn = on;
                if (on) State.Reset(); else
                {
                    //On a network match the colours are left alone
                    if (MatchmakingHandler.IsNetworkMatch) return;
                    foreach (Controller c in h.players)
                        if (c != null && c.playerID >= 0 && c.playerID < 4) Palette.Restore(c);
                    Plugin.Log.LogInfo("Team colours off.");
                    return;
                }
                Plugin.Log.LogInfo("Team colours on.");
            }
            if (!on) return;

            // Sides are settled first, so every player below is given a paint from the same
            // decision.
            State.Resolve(h.players, own);
            foreach (Controller c in h.players)
            {
                if (c == null) continue;
                int family = State.FamilyOf(c, h.players, out int shade);
                if (family < 0) continue;
                Material mat = Palette.TeamMat(family, shade);
                var info = c.GetComponent<CharacterInformation>();
                // Paint is put on only when it differs, so a player is not repainted every frame.
                if (mat != null && info != null && info.myMaterial != mat)
                {
                    Palette.Wear(c, mat);
                    Plugin.Log.LogDebug($"P{c.playerID + 1} wears team {SFQoL.TeamPalette.ShadeNames[family, shade]}");
                }
            }
        }

        /// <summary>
        /// Whether a side that has a lead already wears this paint.
        /// </summary>
        public static bool LeadWears(int family, int shade)
        {
            ControllerHandler h = ControllerHandler.Instance;
            if (h == null) return false;
            for (int t = 0; t < 2; t++)
            {
                if (!State.Wears(t, family, shade)) continue;
                // Only paint worn by a side that has a lead counts.
                if (SFQoL.TeamPalette.Lead(t, h.players) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// A team's lead takes a paint for their side. Returns false when the player
        /// is not their team's lead or the paint cannot be taken, and otherwise
        /// redoes everyone's paint.
        /// </summary>
        public static bool Take(Controller who, int family, int shade)
        {
            var h = ControllerHandler.Instance;
            if (h == null || who == null) return false;
            int team = SFQoL.TeamPalette.TeamOf(who.playerID);
            // Only the current lead of their team may take a paint; everyone else is refused.
            if (team < 0 || SFQoL.TeamPalette.Lead(team, h.players) != who.playerID) return false;
            if (!State.CanTake(team, family, shade, h.players)) return false;
            State.Take(team, family, shade);
            // Applied at once, so the new paint shows the same frame.
            Tick();
            return true;
        }

        /// <summary>
        /// Each player's own colour, used when the teams are resolved.
        /// </summary>
        private static readonly Func<int, Color?> own = Palette.OwnColour;
    }
}
