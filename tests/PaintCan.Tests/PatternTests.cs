/*
 * Checks pattern paints. A pattern taken from the can replaces the head sprite, the line material
 * and the digit material. The head flashes red when hit, and the player's own look comes back with
 * a plain colour. Private samplers are reached by reflection, and unreadable textures are read
 * back through a render texture to compare pixels. A font without a usable face texture falls back
 * to a vertex gradient, and a null pattern turns that off.
 */
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;

namespace PaintCan.Tests;

public class PatternTests
{
    /// <summary>An unreadable texture's pixels, read back through a render texture.</summary>
    private static Color32[] Pixels(Texture texture)
    {
        // Linear read and write keeps the values free of gamma conversion, so exact channel values
        // such as 178 can be compared.
        RenderTexture.active = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        Graphics.Blit(texture, RenderTexture.active);
        var copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
        // ReadPixels copies from whatever render texture is active, which is why the blit target
        // was made active first.
        copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
        // Clearing the active render texture puts rendering back on the screen for later calls.
        RenderTexture.active = null;
        return copy.GetPixels32();
    }

    /// <summary>
    /// The fourth argument is always passed as 0 by these tests.
    /// </summary>
    private static Color Sample(string sampler, Pattern pattern, float p, float q) =>
        (Color)typeof(Pattern).GetMethod(sampler, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { pattern, p, q, 0 });

    [Fact]
    public void APatternFromTheCanPaintsHeadLinesAndDigitsFlashesRedAndComesOff()
    {
        World.Fresh();
        var player = World.Join(0);
        // The game's default digit font material is found by its name among all loaded materials.
        var font = Resources.FindObjectsOfTypeAll<Material>().First(m => m.name == "LiberationSans SDF Material");
        Engine.Frames(30);
        var pattern = Pattern.Of(World.PunchFor(player, m => Pattern.Of(m) != null));
        var head = World.Part<SpriteRenderer>(player, "headRenderer");
        Assert.Equal("PaintCan " + pattern.Token + " head", head.sprite.name);
        // The head sprite carries the pattern's colours itself, so its tint stays white.
        Assert.Equal(Color.white, head.color);
        Assert.Same(pattern.Lines, World.Part<LineRenderer>(player, "spineRenderer").sharedMaterial);
        // DigitMaterial for the same font gives the very same material the digits wear, so it is
        // reused rather than rebuilt.
        Assert.Same(pattern.DigitMaterial(font), World.Digits(0).fontSharedMaterial);
        Assert.NotNull(World.Digits(0).fontSharedMaterial.GetTexture("_FaceTex"));

        // A hit turns the head red on the next frame, and ten more frames bring it back to white.
        Lobby.Hit(player);
        Engine.Frames(1);
        Assert.Equal(Color.red, head.color);
        Engine.Frames(10);
        Assert.Equal(Color.white, head.color);

        // Punches until the worn material is neither the rainbow nor a pattern.
        var plain = World.PunchFor(player, m => m != Palette.RainbowMat && Pattern.Of(m) == null);
        Engine.Frames(1);
        // The head goes back to the game's own sprite, named head.
        Assert.Equal("head", head.sprite.name);
        // The damage colouring on the head must be enabled once a plain colour is worn.
        Assert.True(World.Part<SetColorWhenDamaged>(player, "headRenderer").enabled);
        Assert.Equal(plain.color, head.color);
        // The digits are back on the game's font material, not a pattern copy.
        Assert.Equal("LiberationSans SDF Material", World.Digits(0).fontSharedMaterial.name);
    }

    [Fact]
    public void SamplersHeadsAndDigitsFollowTheirRules()
    {
        World.Fresh();
        Pattern zebra = Pattern.ByToken("ZEBRA"), candy = Pattern.ByToken("CANDY"), bee = Pattern.ByToken("BEE"), missing = Pattern.ByToken("MISSING");
        // For zebra, p = 0 gives the accent and p = 0.5 gives the base.
        Assert.Equal(zebra.Accent, Sample("Zebra", zebra, 0f, 0f));
        Assert.Equal(zebra.Base, Sample("Zebra", zebra, 0.5f, 0f));
        Assert.Equal(candy.Base, Sample("Candy", candy, 0.2f, 0.2f));
        Assert.Equal(candy.Accent, Sample("Candy", candy, 0.5f, 0.2f));
        // For bee, p = 2.4 still gives the accent and p = 2.5 gives the base.
        Assert.Equal(bee.Accent, Sample("Bee", bee, 2.4f, 0f));
        Assert.Equal(bee.Base, Sample("Bee", bee, 2.5f, 0f));
        Assert.Equal(missing.Base, Sample("Missing", missing, 0.5f, 0.5f));
        // Missing gives the base inside 0 to 1 and the accent at 1.5 and at -0.5, on both sides of
        // that range.
        Assert.Equal(missing.Accent, Sample("Missing", missing, 1.5f, 0.5f));
        Assert.Equal(missing.Accent, Sample("Missing", missing, -0.5f, 0.5f));

        // The leopard is the same on every wear; a readable head reads straight, with the same result.
        var leopard = Pattern.ByToken("LEOPARD");
        var red = new Color32(255, 0, 0, 200);
        // The same red shape is built once readable and once unreadable, and both heads must give
        // identical pixels.
        var straight = Pixels(leopard.Head(World.Shape(true, red, 32, 32), 64).texture);
        Assert.Equal(straight, Pixels(leopard.Head(World.Shape(false, red, 32, 32), 64).texture));
        // Only the red channel changes. Green and blue stay 0, and alpha keeps the shape's 200.
        Assert.All(straight, c => Assert.True(c.g == 0 && c.b == 0 && c.a == 200));
        // At least two red levels, 178 and 32, appear in the spots.
        Assert.Contains(straight, c => c.r == 178);
        Assert.Contains(straight, c => c.r == 32);

        // A font whose shader has no face texture, with none to be found, gets a gradient, then its own look back.
        var faceShader = Shader.Find("TextMeshPro/Distance Field");
        // Renaming the shader makes Shader.Find miss it, so no face texture can be found.
        faceShader.name = "elsewhere";
        var font = new Material(new Shader("TextMeshPro/Mobile/Distance Field", "_MainTex"));
        var text = new GameObject("digit").AddComponent<TextMeshProUGUI>();
        text.fontSharedMaterial = font;
        // With no face texture the text is tinted white, and its gradient carries the pattern
        // instead.
        Assert.Equal(Color.white, Pattern.Digits(text, zebra, Color.red));
        faceShader.name = "TextMeshPro/Distance Field";
        Assert.True(text.enableVertexGradient);
        // The gradient has the base along the top and the accent along the bottom.
        Assert.Equal(new VertexGradient(zebra.Base, zebra.Base, zebra.Accent, zebra.Accent), text.colorGradient);
        Assert.Same(font, text.fontSharedMaterial);
        // A null pattern gives back the colour it was passed and turns the gradient off.
        Assert.Equal(Color.red, Pattern.Digits(text, null, Color.red));
        Assert.False(text.enableVertexGradient);
    }
}
