/*
 * Sets up the mod when BepInEx loads it: it binds the RememberColours setting, loads the saved
 * seat colours, patches the game with Harmony and starts a CanSpawner on an object kept across
 * scenes.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PaintCan
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "stickfight.paintcan";
        public const string Name = "PaintCan";
        public const string Version = "1.3.0";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            RememberColours = Config.Bind("General", "RememberColours", false,
                "Keep each player slot's colour after the game is closed. Off: colours reset when the game closes.");
            RememberColours.SettingChanged += (s, e) => Palette.OnRememberChanged();
            // Log and RememberColours have to be set first, because Load reads the setting and
            // logs a warning if the file can't be read.
            Palette.Load();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            GameObject holder = new GameObject("PaintCanManager");
            // The holder outlives scene changes, so the spawner keeps running from match to match.
            DontDestroyOnLoad(holder);
            holder.hideFlags = HideFlags.HideAndDontSave;
            holder.AddComponent<CanSpawner>();
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        internal static ConfigEntry<bool> RememberColours;

        internal const float CanZ = 10f;
        internal const float CanY = -8f;
        internal const float CanSize = 0.75f;
        internal const float CanMass = 55f;
    }
}
