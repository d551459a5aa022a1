/*
 * Checks that the plugin loader starts this plugin, and that the plugin logs its load line and
 * writes its config with RememberColours off. It also checks that a prefix and a postfix are set
 * on the fist's collision handler and a postfix on player creation. Finally, exactly one spawner
 * must exist, on a hidden object that is kept between scenes.
 */
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PaintCan.Tests;

public class LoadTests
{
    [Fact]
    public void TheLoaderLoadsThePluginWithItsSettingPatchesAndManager()
    {
        World.Fresh();
        Assert.IsType<Plugin>(Chainloader.PluginInfos[Plugin.Guid].Instance);
        Assert.Contains("[Info : PaintCan] PaintCan 1.3.0 loaded.", World.StartLog);
        Assert.Equal("General", Plugin.RememberColours.Definition.Section);
        // The config file is named after the plugin's guid and sits in the test's config folder.
        Assert.Contains("RememberColours = false", File.ReadAllText(Path.Combine(World.ConfigFolder, "stickfight.paintcan.cfg")));

        // The prefix on OnCollisionEnter must be owned by this plugin's guid.
        var punch = Harmony.GetPatchInfo(AccessTools.Method(typeof(PunchForce), "OnCollisionEnter"));
        Assert.Equal(Plugin.Guid, Assert.Single(punch.Prefixes).owner);
        Assert.Single(punch.Postfixes);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(ControllerHandler), "CreatePlayer")).Postfixes);

        // FindObjectsOfTypeAll also finds hidden objects, which FindObjectOfType would miss.
        var spawner = Assert.Single(Resources.FindObjectsOfTypeAll<CanSpawner>());
        Assert.Equal("PaintCanManager", spawner.gameObject.name);
        // HideAndDontSave keeps the manager out of the hierarchy and out of saved scenes.
        Assert.Equal(HideFlags.HideAndDontSave, spawner.gameObject.hideFlags);
    }
}
