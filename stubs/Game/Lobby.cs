// Stand-in for the game's local lobby: the scene the game loads before the mod runs, and the
// player actions (a punch landing, a hit taken) that the engine's physics would deliver.
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds a test scene by hand in place of the game's lobby: a GameManager holding Map and Floor, a
/// camera, a ControllerHandler with four seat colours and an inactive player prefab, and a win
/// counter. Punch stands in for physics: it clears the puncher's hit list and sends
/// OnCollisionEnter to the fist as if it had struck the target's near side. Hit marks a player as
/// just damaged.
/// </summary>
public static class Lobby
{
    private static readonly Color Grey = new Color(0.5f, 0.5f, 0.5f);

    /// <summary>Lays out the lobby: map and floor, camera, the player handler with its colours and prefab, the
    /// win counter. No player has joined yet.</summary>
    public static void Build()
    {
        // This line and the next stand in for shaders that Unity would supply, since Unity's
        // Shader has no public constructor and shaders come from Shader.Find.
        var standard = new Shader("Standard", "_Color", "_MainTex");
        new Shader("TextMeshPro/Distance Field", "_FaceTex", "_FaceColor", "_MainTex");
        var weapon = new Material(standard) { name = "WeaponMaterial", color = Grey };

        var manager = new GameObject("GameManager").AddComponent<GameManager>();
        var map = new GameObject("Map");
        map.transform.SetParent(manager.transform, false);
        // The floor the can stands on, right under its spot at (0, -8, 10).
        var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "Floor";
        floor.transform.SetParent(map.transform, false);
        floor.transform.position = new Vector3(0f, -9f, 10f);
        floor.transform.localScale = new Vector3(4f, 1f, 40f);
        floor.GetComponent<Renderer>().sharedMaterial = new Material(standard) { name = "Lobby floor", color = Grey };

        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(30f, -5f, 10f);
        camera.transform.rotation = Quaternion.LookRotation(new Vector3(-1f, 0f, 0f), Vector3.up);

        var handler = new GameObject("ControllerHandler").AddComponent<ControllerHandler>();
        handler.colors = new[]
        {
            Colour(standard, "Yellow", new Color32(242, 194, 48, 255)), Colour(standard, "Blue", new Color32(79, 127, 208, 255)),
            Colour(standard, "Red", new Color32(217, 68, 58, 255)), Colour(standard, "Green", new Color32(35, 133, 58, 255)),
        };
        handler.playerPrefab = Character(weapon);
        new GameObject("WinCounter").AddComponent<WinCounterUI>();
        GameManager.stillInMenu = true;
    }

    private static Material Colour(Shader shader, string name, Color colour) => new Material(shader) { name = "Player " + name, color = colour };

    /// <summary>The player prefab, inactive: body lines, head, hand, eyes, block shield, badge, particles, weapons.</summary>
    private static GameObject Character(Material weapon)
    {
        var root = new GameObject("Player") { layer = 8 };
        root.SetActive(false);
        root.AddComponent<Controller>();
        root.AddComponent<CharacterInformation>();
        root.AddComponent<Fighting>();
        root.AddComponent<AudioSource>();
        var rig = Part(root, "Rig", Vector3.zero);
        rig.AddComponent<HealthHandler>();

        var head = Part(rig, "headRenderer", new Vector3(0f, 1.1f, 0f));
        head.AddComponent<SpriteRenderer>().sprite = HeadArt();
        head.AddComponent<SetColorWhenDamaged>();
        Part(head, "Eyes", Vector3.zero, "DontChangeColor").AddComponent<SpriteRenderer>();
        foreach (var (limb, at) in new[] { ("spineRenderer", 0.3f), ("armRenderer", 0.5f), ("legRenderer", -0.6f) })
        {
            var line = Part(rig, limb, new Vector3(0f, at, 0f));
            line.AddComponent<LineRenderer>();
            line.AddComponent<SetLinePositions>();
        }
        var hand = Part(rig, "Hand", new Vector3(0f, 0.5f, 0.6f));
        hand.AddComponent<SpriteRenderer>();
        hand.AddComponent<PunchForce>().clips = new[] { new AudioClip { name = "punch1" }, new AudioClip { name = "punch2" } };
        Part(rig, "Foot", new Vector3(0f, -1.1f, 0f)).AddComponent<SpriteRenderer>();
        var torso = Part(rig, "Torso", Vector3.zero);
        torso.AddComponent<MeshRenderer>();
        torso.AddComponent<SetColorWhenDamaged>();

        var block = Part(root, "Block", Vector3.zero).AddComponent<BlockAnimation>();
        block.img1 = Part(block.gameObject, "Shield", Vector3.zero).AddComponent<Image>();
        block.img2 = Part(block.gameObject, "Shine", Vector3.zero).AddComponent<Image>();
        var badge = Part(root, "Badge", Vector3.zero);
        badge.AddComponent<Image>();
        badge.AddComponent<SetImageColor>();
        Part(root, "Dust", Vector3.zero).AddComponent<ParticleSystem>().gameObject.AddComponent<SetParticleColor>();
        var trail = Part(root, "Trail", Vector3.zero);
        trail.AddComponent<ParticleSystem>();
        trail.AddComponent<ParticleSystemRenderer>();
        trail.AddComponent<SetParticleColor>().setMaterialInstead = true;
        var damage = Part(root, "DamageParticle", Vector3.zero);
        damage.AddComponent<ParticleSystem>();
        damage.AddComponent<DamageParticle>();
        Part(damage, "Smoke", Vector3.zero);

        var weapons = Part(root, "Weapons", Vector3.zero);
        weapons.AddComponent<Weapons>();
        Part(weapons, "Gun", Vector3.zero).AddComponent<SpriteRenderer>().color = Grey;
        Part(weapons, "Laser", Vector3.zero).AddComponent<LineRenderer>().sharedMaterial = weapon;
        return root;
    }

    private static GameObject Part(GameObject parent, string name, Vector3 at, string tag = "Untagged")
    {
        var part = new GameObject(name) { layer = parent.layer, tag = tag };
        part.transform.SetParent(parent.transform, false);
        part.transform.localPosition = at;
        return part;
    }

    /// <summary>Blank placeholder art for the head: white, and not readable, as packed game art is.</summary>
    private static Sprite HeadArt()
    {
        var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "head" };
        var pixels = new Color32[64 * 64];
        for (var i = 0; i < pixels.Length; i++) pixels[i] = new Color32(255, 255, 255, 255);
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
        sprite.name = "head";
        return sprite;
    }

    /// <summary>A new punch by the player whose fist lands on the target's near side, delivered as the engine's
    /// collision message.</summary>
    public static void Punch(Controller player, Rigidbody target)
    {
        var fist = player.GetComponentInChildren<PunchForce>();
        player.GetComponent<Fighting>().attackedNonTargetRigs.Clear();
        var side = Mathf.Sign(fist.transform.position.z - target.position.z);
        var point = target.position + new Vector3(0f, 0f, side * 0.4f);
        fist.gameObject.SendMessage("OnCollisionEnter", new Collision(target.GetComponent<Collider>(), point));
    }

    public static void Hit(Controller player) => player.GetComponentInChildren<HealthHandler>().TakeDamage();
}
