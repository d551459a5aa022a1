using System.Collections.Generic;
using UnityEngine;

namespace PaintCan;

/// <summary>
/// A paint can in the lobby, built from primitives, that offers a colour or pattern to whoever punches it.
/// The drips and the paint surface show what is on offer; the handle swings with the can's motion.
/// </summary>
internal class Can : MonoBehaviour
{
    private const float PivotHeight = 0.38f;

    private const float BailRadius = 0.58f;
    /// <summary>
    /// Limits of the handle's swing in radians, measured from horizontal towards the camera side.
    /// </summary>
    private const float MaxForward = 1.4835298f; // 85 degrees
    private const float MaxBack = -0.34906584f;  // -20 degrees
    /// <summary>Model height the drips hang from.</summary>
    private const float PaintTop = 0.55f;

    private static readonly Color BodyTone = new(0.22f, 0.22f, 0.22f);
    private static readonly Color RimTone = new(0.30f, 0.30f, 0.30f);
    private static readonly Color WireTone = new(0.34f, 0.34f, 0.34f);
    private static readonly Color GripTone = new(0.00f, 0.00f, 0.00f);

    // Drips: x is the position around the side, y the length, z the thickness.
    private static readonly Vector3[] Drips =
    {
        new(-0.40f, 0.42f, 0.07f),
        new(-0.27f, 0.80f, 0.09f),
        new(-0.12f, 0.50f, 0.08f),
        new(0.03f, 0.95f, 0.10f),
        new(0.18f, 0.62f, 0.08f),
        new(0.31f, 0.85f, 0.09f),
        new(0.42f, 0.38f, 0.07f),
    };

    private static Material baseMat;
    private static Material[] rainbowPaint;

    // One tinted instance per colour, shared by every can.
    private static readonly Dictionary<Color, Material> tinted = new();

    private Rigidbody rig;
    private Transform bail;
    private float side;
    private float bailAngle = 0.05f;
    private float bailSpin;
    private Vector3 lastVelocity;
    private Vector3 home;
    private float cooldown;
    private int offer = -1;
    private readonly List<Renderer> paintParts = new();

    /// <summary>Builds the can in the lobby.</summary>
    public static Can Build(Transform map)
    {
        var layer = PickLayer(map);

        FindBaseMaterial(map);
        var go = new GameObject("PaintCan") { layer = layer };
        go.transform.SetParent(map, false);
        go.transform.position = new Vector3(0f, Plugin.CanY, Plugin.CanZ);
        go.transform.localScale = Vector3.one * Plugin.CanSize;
        var root = go.transform;

        var can = go.AddComponent<Can>();
        // Drips and the handle's swing are mirrored to whichever side of the can faces the camera,
        // fixed once at build time.
        can.side = Camera.main != null && Camera.main.transform.position.x > 0f ? 1f : -1f;

        var body = Tint(BodyTone);
        var rim = Tint(RimTone);

        // Body with a collar at the top and bottom.
        Part(root, PrimitiveType.Cylinder, new(0f, 0f, 0f), new(1.00f, 0.6f, 1.00f), body);
        Part(root, PrimitiveType.Cylinder, new(0f, 0.6f, 0f), new(1.07f, 0.04f, 1.07f), rim);              // top collar
        Part(root, PrimitiveType.Cylinder, new(0f, -0.6f, 0f), new(1.07f, 0.04f, 1.07f), rim);             // bottom collar

        // Two thin bands around the body.
        Part(root, PrimitiveType.Cylinder, new(0f, 0.36f, 0f), new(1.03f, 0.015f, 1.03f), rim);
        Part(root, PrimitiveType.Cylinder, new(0f, -0.40f, 0f), new(1.03f, 0.015f, 1.03f), rim);

        // Hubs the handle hangs from, one on each side, turned to face the camera.
        Part(root, PrimitiveType.Cylinder, new(0f, PivotHeight, -BailRadius), new(0.16f, 0.05f, 0.16f), rim, faceCamera: true);

        Part(root, PrimitiveType.Cylinder, new(0f, PivotHeight, BailRadius), new(0.16f, 0.05f, 0.16f), rim, faceCamera: true);

        // Paint surface on top and the band of paint under the rim.
        can.paintParts.Add(Part(root, PrimitiveType.Cylinder, new(0f, 0.65f, 0f), new(0.9f, 0.03f, 0.9f), body));
        // The surface and the band are paintParts 0 and 1; drips follow as capsule, drop pairs
        // from index 2, which SetPaint relies on.
        can.paintParts.Add(Part(root, PrimitiveType.Cylinder, new(0f, 0.52f, 0f), new(1.025f, 0.07f, 1.025f), body));

        // Drips down the side facing the camera: a long capsule with a drop at its end.
        foreach (var drip in Drips)
        {
            // Puts the drip on the surface of the body, whose radius is 0.5; drip.x must stay
            // within -0.5..0.5 or the square root is NaN. The 0.01 lifts it just off the surface.
            var x = can.side * (Mathf.Sqrt(0.25f - drip.x * drip.x) + 0.01f);
            var d = drip.y;
            var r = drip.z;
            can.paintParts.Add(Part(root, PrimitiveType.Capsule,
                new(x, PaintTop - d * 0.5f, drip.x), new(r, d * 0.5f, r), body));
            can.paintParts.Add(Part(root, PrimitiveType.Sphere,
                new(x, PaintTop - d + r * 0.5f, drip.x), Vector3.one * r * 1.35f, body));
        }

        can.bail = BuildBail(root);

        // One box covers the whole can because every primitive part has its collider removed.
        go.AddComponent<BoxCollider>().size = new Vector3(1.07f, 1.28f, 1.07f);

        var rig = go.AddComponent<Rigidbody>();
        rig.mass = Plugin.CanMass;
        rig.drag = 0.3f;
        rig.angularDrag = 0.8f;
        // Position X is frozen and rotation only about X is allowed, so the can stays in the
        // lobby's play plane and tips only within it.
        rig.constraints = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ;
        rig.interpolation = RigidbodyInterpolation.Interpolate;
        rig.collisionDetectionMode = CollisionDetectionMode.Continuous;
        can.rig = rig;

        can.home = go.transform.position;
        can.PoseBail();
        // -1 asks the palette for its first offer.
        can.Offer(Palette.NextOffer(-1));
        Plugin.Log.LogInfo($"Paint can placed at {can.home} on layer {layer} using material '{baseMat.name}' ({baseMat.shader.name}).");
        return can;
    }

    private static Transform BuildBail(Transform can)
    {
        var bail = new GameObject("Bail").transform;
        bail.gameObject.layer = can.gameObject.layer;
        bail.SetParent(can, false);
        bail.localPosition = new Vector3(0f, PivotHeight, 0f);
        var wire = Tint(WireTone);

        // The handle: a half circle of short segments from one hub over to the other.
        var prev = new Vector3(0f, 0f, BailRadius);
        const int strands = 14;
        for (var i = 1; i <= strands; i++)
        {
            // Fourteen segments over a half turn, each spanning pi/14 of the arc from one hub
            // (angle 0) to the other (angle pi).
            var angle = Mathf.PI * i / strands;
            var next = new Vector3(0f, BailRadius * Mathf.Sin(angle), BailRadius * Mathf.Cos(angle));
            var d = next - prev;
            var c = Part(bail, PrimitiveType.Cylinder,
                (prev + next) * 0.5f, new Vector3(0.05f, d.magnitude * 0.5f + 0.012f, 0.05f), wire);
            c.transform.localRotation = Quaternion.FromToRotation(Vector3.up, d);
            prev = next;
        }

        // Grip at the top of the handle.
        var knob = Part(bail, PrimitiveType.Cylinder,
            new Vector3(0f, BailRadius, 0f), new Vector3(0.11f, 0.15f, 0.11f), Tint(GripTone));
        knob.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
        return bail;
    }

    // Look the material up by name rather than take whatever a scene object happens to have on it.
    private static void FindBaseMaterial(Transform map)
    {
        // Runs once; every later can reuses the material found here.
        if (baseMat != null) return;
        foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (m.name == "WeaponMaterial") { baseMat = m; break; }
        }

        if (baseMat == null)
        {
            Plugin.Log.LogWarning("WeaponMaterial not found; using the lobby's material for the can.");
            foreach (var mr in map.GetComponentsInChildren<MeshRenderer>())
                if (mr.sharedMaterial != null) { baseMat = mr.sharedMaterial; break; }
        }
        // Cached tints were copied from the old base material, so they are thrown away whenever a
        // new base is chosen.
        tinted.Clear();
    }

    private static Material Tint(Color c)
    {
        // A cached entry whose material Unity has destroyed compares equal to null and is rebuilt.
        if (tinted.TryGetValue(c, out var cached) && cached != null) return cached;

        var mat = new Material(baseMat)
        {
            name = $"PaintCan {ColorUtility.ToHtmlStringRGB(c)}",
            color = c,
            hideFlags = HideFlags.DontUnloadUnusedAsset,
        };
        tinted[c] = mat;
        return mat;
    }

    private static Renderer Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material mat, bool faceCamera = false)
    {
        var go = GameObject.CreatePrimitive(type);
        // DestroyImmediate takes the collider away before the part is parented, so it never
        // touches the can's own rigidbody.
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = pos;
        go.transform.localScale = scale;
        if (faceCamera) go.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
        var r = go.GetComponent<Renderer>();
        if (mat != null) r.sharedMaterial = mat;
        return r;
    }

    /// <summary>The lobby's own layer if it collides with the players and itself, else the first other layer
    /// that does.</summary>
    private static int PickLayer(Transform map)
    {
        var mapLayer = 0;
        foreach (var c in map.GetComponentsInChildren<Collider>())
        {
            // The first collider with no rigidbody is taken as the lobby's static geometry.
            if (c.GetComponent<Rigidbody>() == null) { mapLayer = c.gameObject.layer; break; }
        }

        if (Fits(mapLayer, mapLayer)) return mapLayer;

        for (var l = 0; l < 32; l++)
        {
            // Layers 8 to 11 are the player layers tested in Fits, so the can never takes one of
            // them.
            if (l is >= 8 and <= 11) continue;
            if (Fits(l, mapLayer)) return l;
        }
        Plugin.Log.LogWarning("No layer collides with both players and the lobby; using the lobby's.");
        return mapLayer;
    }

    private static bool Fits(int l, int mapLayer)
    {
        for (var p = 8; p <= 11; p++)
        {
            if (Physics.GetIgnoreLayerCollision(l, p)) return false;
        }
        return !Physics.GetIgnoreLayerCollision(l, mapLayer) && !Physics.GetIgnoreLayerCollision(l, l);
    }

    private void Update()
    {
        cooldown -= Time.deltaTime;

        var p = transform.position;
        // Falling off below the lobby or leaving it sideways sends the can home.
        if (p.y < -35f || Mathf.Abs(p.z) > 45f) Respawn();

        // Move on when the offered colour is no longer free.
        if (!Palette.IsFree(offer)) Offer(Palette.NextOffer(offer));

        SwingBail(Time.deltaTime);
    }

    /// <summary>Swings the handle like a pendulum driven by gravity and the can's acceleration, with a kick on
    /// sudden changes of velocity, damping and bounces at the limits.</summary>
    private void SwingBail(float dt)
    {
        if (dt <= 0f) return;
        var v = rig.velocity;
        var dv = v - lastVelocity;
        // Acceleration from the velocity change over this frame; ClampMagnitude below caps it at
        // 60.
        var accel = dv / dt;
        lastVelocity = v;
        var felt = transform.InverseTransformDirection(Physics.gravity - Vector3.ClampMagnitude(accel, 60f));
        var bail = new Vector3(side * Mathf.Cos(bailAngle), -Mathf.Sin(bailAngle), 0f);
        var leverI = 0.4f * transform.lossyScale.y;
        var matched = Vector3.Dot(felt, bail) / leverI;
        bailSpin += matched * dt;
        // A velocity jump of more than 3 per frame kicks the handle back towards its rest side,
        // capped at 25 times 0.6.
        if (dv.magnitude > 3f) bailSpin -= Mathf.Sign(bailAngle) * Mathf.Min(dv.magnitude, 25f) * 0.6f;
        // About 55 percent of the spin is lost per second, e.g. exp(-0.8) is 0.45.
        bailSpin *= Mathf.Exp(-0.8f * dt);
        bailAngle += bailSpin * dt;
        // At each limit the handle bounces back with 30 percent of its speed.
        if (bailAngle > MaxForward) { bailAngle = MaxForward; bailSpin = -bailSpin * 0.3f; }
        if (bailAngle < MaxBack) { bailAngle = MaxBack; bailSpin = -bailSpin * 0.3f; }
        PoseBail();
    }

    private void PoseBail()
    {
        bail.localRotation = Quaternion.Euler(0f, 0f, -side * bailAngle * Mathf.Rad2Deg);
    }

    private void Respawn()
    {
        rig.velocity = Vector3.zero;
        rig.angularVelocity = Vector3.zero;
        rig.position = home;
        rig.rotation = Quaternion.identity;
        // Both the rigidbody and the transform are set so the jump takes effect this frame and
        // interpolation does not smear it.
        transform.position = home;
        transform.rotation = Quaternion.identity;
        lastVelocity = Vector3.zero;
        // Matches the starting angle, so the handle never starts exactly at rest where the kick
        // sign would be zero.
        bailAngle = 0.05f;
        bailSpin = 0f;
    }

    private void Offer(int index)
    {
        offer = index;
        if (index >= 0) SetPaint(Palette.Get(index));
    }

    /// <summary>Paints the paint parts to show the offered material and returns the main paint material.</summary>
    private Material SetPaint(Material playerMat)
    {
        // The rainbow swirls are built once per run and shared by every can.
        if (playerMat == Palette.RainbowMat && rainbowPaint == null)
        {
            rainbowPaint = new Material[Drips.Length];
            for (var i = 0; i < Drips.Length; i++) rainbowPaint[i] = Palette.MakeSwirl((float)i / Drips.Length);
        }
        if (playerMat == Palette.RainbowMat && rainbowPaint[0] != null)
        {
            for (var i = 0; i < paintParts.Count; i++)
                // The surface and the band take the first swirl; each drip takes its own.
                paintParts[i].sharedMaterial = rainbowPaint[i >= 2 ? Mathf.Min((i - 2) / 2, Drips.Length - 1) : 0];
            return rainbowPaint[0];
        }

        var pattern = Pattern.Of(playerMat);
        if (pattern != null && pattern.Paint != null)
        {
            var rim = Tint(pattern.Base);
            for (var i = 0; i < paintParts.Count; i++)
                // The drop at the end of each drip takes the pattern's base colour, everything else the paint.
                paintParts[i].sharedMaterial = i >= 2 && (i - 2) % 2 == 1 ? rim : pattern.Paint;
            return pattern.Paint;
        }

        // Anything else gets a plain tint.
        var paintMat = Tint(playerMat == Palette.RainbowMat ? Palette.RainbowColour : playerMat.color);
        foreach (var r in paintParts) r.sharedMaterial = paintMat;
        return paintMat;
    }

    /// <summary>Eight tints around the hue wheel for the splash.</summary>
    private static Material[] RainbowSplash()
    {
        var mats = new Material[8];
        for (var i = 0; i < mats.Length; i++) mats[i] = Tint(Palette.Hue((float)i / mats.Length));
        return mats;
    }

    /// <summary>Gives the offered paint to the puncher, splashes it, moves on to the next offer and plays the
    /// punch sound.</summary>
    public void OnPunched(Controller who, PunchForce fist, Vector3 point)
    {
        if (cooldown > 0f) return;
        cooldown = 0.2f;
        // The cooldown still starts, so a taken offer cannot be spammed before Update moves on.
        if (!Palette.IsFree(offer)) return; // taken already; Update moves the offer on

        var mat = Palette.Give(who, offer);
        // With team colours on, a refusal moves the offer on so the can does not stay stuck on a
        // colour the team cannot take.
        if (mat == null) { if (TeamColours.On) Offer(Palette.NextOffer(offer)); return; }

        var pattern = Pattern.Of(mat);
        var colours = mat == Palette.RainbowMat ? RainbowSplash()
            : pattern != null ? new[] { Tint(pattern.Base), Tint(pattern.Accent) } : new[] { Tint(mat.color) };
        // The splash flies in the direction from the fist to the hit point; with no fist it has no
        // push.
        var launch = fist != null ? point - fist.transform.position : Vector3.zero;
        Splash.Burst(point, launch, colours, Plugin.CanSize, transform.parent);

        Offer(Palette.NextOffer(offer));

        if (fist != null && fist.clips != null && fist.clips.Length > 0)
        {
            var source = who.GetComponentInChildren<AudioSource>();
            if (source != null) source.PlayOneShot(fist.clips[Random.Range(0, fist.clips.Length)], 0.7f);
        }
    }
}
