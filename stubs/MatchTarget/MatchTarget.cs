// Stand-in for the optional Match Target mod: a plugin whose team colours setting other mods read
// through MatchTarget.TeamsApi.ColoursOn.
using BepInEx;
using BepInEx.Configuration;

namespace MatchTarget
{
    [BepInPlugin("stickfight.matchtarget", "MatchTarget", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ConfigEntry<bool> TeamColours;

        private void Awake()
        {
            TeamColours = Config.Bind("Teams", "TeamColours", false, "Dress each team in its own colours.");
        }
    }

    public static class TeamsApi
    {
        /// <summary>Whether team colours are switched on in this mod's config.</summary>
        public static bool ColoursOn => Plugin.TeamColours != null && Plugin.TeamColours.Value;
    }
}
