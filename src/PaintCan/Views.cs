using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PaintCan
{
    /// <summary>
    /// Paints one character in the current rainbow colour every frame. Refresh must be called
    /// before the lists hold anything; until then nothing is painted but the win counter.
    /// </summary>
    internal class Rainbow : MonoBehaviour
    {
        private readonly List<SpriteRenderer> sprites = new List<SpriteRenderer>();
        private readonly List<SetColorWhenDamaged> flashers = new List<SetColorWhenDamaged>();
        private readonly List<BlockAnimation> blocks = new List<BlockAnimation>();
        private readonly List<Image> images = new List<Image>();
        private readonly List<ParticleSystem> particles = new List<ParticleSystem>();

        private Controller controller;
        private WinCounterUI win;
        private float findWin;
        private SpriteRenderer head;
        private LineRenderer spine;

        /// <summary>
        /// Lists the character's renderers again, so the next frames paint what it
        /// has now.
        /// </summary>
        public void Refresh()
        {
            sprites.Clear();
            flashers.Clear();
            blocks.Clear();
            images.Clear();
            particles.Clear();
            controller = GetComponent<Controller>();
            head = null;
            spine = null;

            // Only the first renderer named "headRenderer" is taken as the head; a null head
            // leaves HeadColour returning the plain rainbow colour.
            foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>())
                if (r.name == "headRenderer") { head = r; break; }
            foreach (LineRenderer l in GetComponentsInChildren<LineRenderer>())
                if (l.name == "spineRenderer" && !Palette.InWeapons(l.transform)) { spine = l; break; }

            // Images driven by a BlockAnimation are left out of the plain image list, so they are
            // not painted twice with different rules.
            HashSet<Image> owned = new HashSet<Image>();
            foreach (BlockAnimation b in GetComponentsInChildren<BlockAnimation>(true))
            {
                blocks.Add(b);
                if (b.img1 != null) owned.Add(b.img1);
                if (b.img2 != null) owned.Add(b.img2);
            }
            //Renderers that flash on damage get their start colour set instead
            foreach (SetColorWhenDamaged s in GetComponentsInChildren<SetColorWhenDamaged>(true))
                if (s.GetComponent<SpriteRenderer>() != null
                    && !Palette.InWeapons(s.transform)
                    && s.transform.tag != "DontChangeColor")
                    flashers.Add(s);
            // Sprites under weapons, tagged DontChangeColor, or carrying SetColorWhenDamaged are
            // skipped; the last kind is painted through its start colour in the flashers list
            // instead.
            foreach (SpriteRenderer r in GetComponentsInChildren<SpriteRenderer>())
                if (!Palette.InWeapons(r.transform)
                    && r.transform.tag != "DontChangeColor"
                    && r.GetComponent<SetColorWhenDamaged>() == null)
                    sprites.Add(r);
            foreach (SetImageColor s in GetComponentsInChildren<SetImageColor>(true))
            {
                Image img = s.GetComponent<Image>();
                if (img != null && !owned.Contains(img)) images.Add(img);
            }
            foreach (SetParticleColor s in GetComponentsInChildren<SetParticleColor>(true))
            {
                ParticleSystem p = s.GetComponent<ParticleSystem>();
                // Particle systems that set a material instead of a colour are left alone, since
                // their start colour is not what shows.
                if (!s.setMaterialInstead && p != null) particles.Add(p);
            }
        }

        /// <summary>
        /// Runs after the game's own updates each frame, so the rainbow colour written here is what
        /// gets drawn and is not undone by the game in the same frame.
        /// </summary>
        private void LateUpdate()
        {
            Color c = Palette.RainbowColour;
            Color headColour = HeadColour(c);
            foreach (SpriteRenderer r in sprites)
                if (r != null) r.color = r == head ? headColour : c;
            foreach (SetColorWhenDamaged s in flashers)
                if (s != null)
                    s.startColor = head != null && s.gameObject == head.gameObject
                        ? headColour : c;
            foreach (BlockAnimation b in blocks)
            {
                if (b == null) continue;
                //Private in the game, so set by reflection
                Palette.blockStartColorField.SetValue(b, c);
                // Block images showing white are left white, so only images already tinted follow
                // the rainbow.
                if (b.img1 != null && b.img1.color != Color.white) b.img1.color = c;
                if (b.img2 != null && b.img2.color != Color.white) b.img2.color = c;
            }
            foreach (Image i in images)
                if (i != null) i.color = c;
            foreach (ParticleSystem p in particles)
            {
                if (p == null) continue;
                ParticleSystem.MainModule main = p.main;
                main.startColor = c;
            }

            //The win counter is coloured too; it is looked for once a second at most
            findWin -= Time.unscaledDeltaTime;
            if (win == null && findWin <= 0)
            {
                win = FindObjectOfType<WinCounterUI>();
                findWin = 1f;
            }
            // Only player IDs 0 to 3 have a win counter slot; others, and characters with no
            // Controller, leave the counter untouched.
            if (controller != null && controller.playerID >= 0 && controller.playerID <= 3)
                Palette.SetWinColour(win, controller.playerID, c);
        }

        /// <summary>
        /// The head takes the stripe colour of whichever end of the spine it is
        /// nearer to.
        /// </summary>
        private Color HeadColour(Color fallback)
        {
            // Falls back to the rainbow colour when there is no head, no spine, or a spine with
            // fewer than two points to compare.
            if (head == null || spine == null || spine.positionCount < 2) return fallback;
            Vector3 top = head.transform.position;
            Vector3 a = spine.GetPosition(0), b = spine.GetPosition(spine.positionCount - 1);
            // X is zeroed on all three points so only the Y/Z plane is measured, and depth does
            // not change which end is nearer.
            top.x = a.x = b.x = 0;
            float fromA = (a - top).sqrMagnitude, fromB = (b - top).sqrMagnitude;
            // Equal distances go to end 0.
            return Palette.StripeColourAt(fromA <= fromB ? 0 : 1);
        }
    }

    /// <summary>
    /// A drop of paint thrown from a hit: it flies, falls and shrinks, and leaves a
    /// splat where it lands on the level.
    /// </summary>
    internal class Splash : MonoBehaviour
    {
        private Vector3 velocity;
        private float life;
        private float age;
        private Vector3 startScale;
        private Material mat;
        private Transform parent;

        /// <summary>
        /// Turns a component off before destroying it, because Destroy only takes effect at the end
        /// of the frame and the collider or script would otherwise still act for the rest of it.
        /// </summary>
        internal static void Strip(Component c)
        {
            if (c == null) return;
            if (c is Collider collider) collider.enabled = false;
            if (c is Behaviour script) script.enabled = false;
            Destroy(c);
        }

        /// <summary>
        /// One hit: a spray of specks and a handful of drops thrown up from where it
        /// landed, each in one of the given paints.
        /// </summary>
        public static void Burst(Vector3 at, Vector3 push, Material[] mats, float size, Transform parent)
        {
            // mats must hold at least one material; both the specks and the drops index into it
            // and an empty array would throw.
            Spray.Emit(at, push, mats);
            for (int i = 0; i < 14; i++)
            {
                GameObject o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                Strip(o.GetComponent<Collider>());
                Splash s = o.AddComponent<Splash>();
                // Drops cycle through the paints in order, so with 3 paints drops 0, 3, 6 and so
                // on share the first one.
                s.mat = mats[i % mats.Length];
                s.parent = parent;
                o.GetComponent<Renderer>().sharedMaterial = s.mat;
                o.transform.position = at;
                o.transform.localScale = Vector3.one * UnityEngine.Random.Range(0.12f, 0.3f) * size;
                //Anywhere within 80 degrees of straight up
                float angle = UnityEngine.Random.Range(-80f, 80f) * Mathf.Deg2Rad;
                float speed = UnityEngine.Random.Range(5f, 11f);
                // X stays zero, so every drop moves in the Y/Z plane the level is played in.
                s.velocity = new Vector3(0, Mathf.Cos(angle), Mathf.Sin(angle)) * speed;
                s.life = UnityEngine.Random.Range(0.9f, 1.4f);
                s.startScale = o.transform.localScale;
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            age += dt;
            // A drop dies when its life runs out or when the level it belongs to is gone, so none
            // outlive their level.
            if (age >= life || parent == null) { Destroy(gameObject); return; }

            //Gravity
            velocity += Vector3.down * 30 * dt;
            float k = age / life;
            //Shrinks as it ages
            float fade = 1 - k * k;

            //Stretched along its own direction of travel, which is why the burst
            //looks like drops rather than beads.
            float speed = velocity.magnitude;
            // At 20 units a second the stretch is 1.7, the cap; the sideways scale divided by the
            // square root of stretch keeps the volume close to the unstretched drop.
            float stretch = Mathf.Min(1 + speed * 0.035f, 1.7f);
            if (speed > 0.01f)
                transform.rotation = Quaternion.FromToRotation(Vector3.up, velocity / speed);
            float across = startScale.x * fade;
            transform.localScale = new Vector3(across / Mathf.Sqrt(stretch),
                across * stretch, across / Mathf.Sqrt(stretch));

            Vector3 step = velocity * dt;
            // The cast covers the whole step before the move, so a fast drop lands on a thin
            // surface instead of passing through it.
            if (Surface(transform.position, step, parent, out RaycastHit hit))
            {
                Splat.Place(hit, mat, across, velocity, parent);
                Destroy(gameObject);
                return;
            }
            transform.position += step;
        }

        /// <summary>
        /// The nearest visible, static surface of the level along this step,
        /// leaving characters out.
        /// </summary>
        private static bool Surface(Vector3 from, Vector3 step, Transform level, out RaycastHit best)
        {
            best = default;
            float len = step.magnitude;
            if (len < 1e-5f) return false;
            //All hits, not the first: the nearest one that qualifies is kept.
            bool hit = false;
            foreach (RaycastHit r in Physics.RaycastAll(from, step / len, len,
                Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                // Hits no nearer than the one already kept are skipped before the costlier checks
                // below.
                if (hit && r.distance >= best.distance) continue;
                // Only colliders under the given level count, so nothing outside it is painted.
                if (!r.collider.transform.IsChildOf(level)) continue;
                //Physics structures are dynamic; the ground and the terrain are
                //static, and those are what a drop is meant to land on.
                if (r.rigidbody != null && !r.rigidbody.isKinematic) continue;
                if (r.collider.GetComponentInParent<Controller>() != null) continue;
                if (!Visible(r.collider)) continue;
                best = r;
                hit = true;
            }
            return hit;
        }

        private static bool Visible(Collider c)
        {
            Renderer r = c.GetComponentInParent<Renderer>();
            // Looks in the parent chain first, then in the children, since a collider and the
            // renderer that shows it may sit on either side.
            if (r == null || !r.enabled) r = c.GetComponentInChildren<Renderer>();
            return r != null && r.enabled;
        }
    }

    /// <summary>
    /// Quick specks of paint, emitted from a copy of the game's damage particles.
    /// </summary>
    internal static class Spray
    {
        private static ParticleSystem system;

        public static void Emit(Vector3 at, Vector3 push, Material[] mats)
        {
            if (!Ensure()) return;
            // X is dropped so the specks stay in the play plane; a push that is then too small
            // sends them straight up.
            push.x = 0;
            Vector3 dir = push.sqrMagnitude > 1e-4f ? push.normalized : Vector3.up;
            //Half along the push, half straight up
            ParticleSystem.EmitParams p = new ParticleSystem.EmitParams();
            for (int i = 0; i < 34; i++)
            {
                Vector3 aim = i % 2 == 0 ? dir : Vector3.up;
                Vector3 d = Quaternion.AngleAxis(UnityEngine.Random.Range(-40f, 40f), Vector3.right) * aim;
                // Nudged slightly towards negative X so the specks are drawn in front of the
                // character.
                p.position = at + new Vector3(-0.05f, 0, 0);
                p.velocity = d * UnityEngine.Random.Range(8f, 26f);
                // Colour is taken from each material's main colour, one paint picked at random per
                // speck.
                p.startColor = mats[UnityEngine.Random.Range(0, mats.Length)].color;
                p.startSize = UnityEngine.Random.Range(0.08f, 0.16f);
                p.startLifetime = UnityEngine.Random.Range(0.25f, 0.8f);
                system.Emit(p, 1);
            }
        }

        private static bool Ensure()
        {
            // The copy is made once and kept across scene loads; it returns false and emits
            // nothing until the game's handler and player prefab exist.
            if (system != null) return true;
            //A copy of the game's damage particles, with its scripts and children
            //taken away.
            ControllerHandler handler = ControllerHandler.Instance;
            if (handler == null || handler.playerPrefab == null) return false;
            DamageParticle part = handler.playerPrefab.GetComponentInChildren<DamageParticle>(true);
            if (part == null) return false;

            GameObject copy = UnityEngine.Object.Instantiate(part.gameObject);
            copy.name = "PaintCan Spray";
            UnityEngine.Object.DontDestroyOnLoad(copy);
            // The copy's scripts are removed, so it acts only as a plain particle system for Emit.
            foreach (MonoBehaviour s in copy.GetComponents<MonoBehaviour>())
                Splash.Strip(s);
            foreach (Transform child in copy.transform)
                UnityEngine.Object.Destroy(child.gameObject);
            // Reset to the world origin with no rotation or scale, so emit positions given in
            // world space land where asked.
            copy.transform.position = Vector3.zero;
            copy.transform.rotation = Quaternion.identity;
            copy.transform.localScale = Vector3.one;

            system = copy.GetComponent<ParticleSystem>();
            //Nothing is emitted on its own, only what Emit asks for
            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = false;
            // The copy may come from an inactive prefab child, so it is switched on and played
            // before any Emit.
            copy.SetActive(true);
            system.Play();
            return true;
        }
    }

    /// <summary>
    /// One splat on the level: flat discs and runs that pop in, hold, then shrink and fade, and are
    /// destroyed after Life seconds.
    /// </summary>
    internal class Splat : MonoBehaviour
    {
        private const float Life = 9f;
        private const float FadeTime = 1.6f;
        private const float PopTime = 0.14f;
        /// <summary>
        /// At most this many splats are live; older ones past the limit are sent into their fade.
        /// </summary>
        private const int MaxSplats = 50;
        /// <summary>
        /// Fading starts at this age, so with Life 9 a piece takes up to 1.6 seconds to fade, less
        /// by its own fade delay.
        /// </summary>
        private const float MaxAge = 7.4f;

        private static int placed = 0;
        private static readonly Queue<Splat> all = new Queue<Splat>();

        private class Piece
        {
            public Transform t; public Vector3 scale; public float fadeDelay;
        }

        private class Run
        {
            public Transform body, bead; public Vector3 anchor;
            public float length, width, growTime, delay, fadeDelay;
        }

        private readonly List<Piece> pieces = new List<Piece>();
        private readonly List<Run> runs = new List<Run>();
        private float age, unit = 1;
        private Vector3 downLocal;

        /// <summary>
        /// Leaves a splat where a drop hit: a blob, crumbs around it, small drops
        /// past its ends, and sometimes runs down from it.
        /// </summary>
        public static void Place(RaycastHit hit, Material mat, float blob,
            Vector3 velocity, Transform parent)
        {
            Vector3 n = hit.normal;
            n.x = 0;
            // A normal that lies mostly along X, or a drop smaller than 0.02, leaves no splat.
            if (n.sqrMagnitude < 0.01f || blob < 0.02f) return;
            n.Normalize();
            // The direction across the surface in the Y/Z plane, at a right angle to the normal.
            Vector3 across = new Vector3(0, -n.z, n.y);
            //On the face towards the camera
            float side = Camera.main != null && Camera.main.transform.position.x > 0 ? 1 : -1;
            float front = FrontX(hit.collider, hit.point - n * 0.05f, side)
                //Each new splat steps towards the camera, so two on the same spot
                //do not fight over which one draws on top.
                + side * 0.001f * (placed++ % 40);

            int layer = hit.collider.gameObject.layer;
            GameObject holder = new GameObject("PaintSplat");
            holder.layer = layer;
            holder.transform.SetParent(parent, true);
            holder.transform.position = new Vector3(front, hit.point.y, hit.point.z);
            holder.transform.rotation = Quaternion.LookRotation(across, n);

            Splat s = holder.AddComponent<Splat>();
            //The holder's world scale, so the runs can be sized in world units
            s.unit = Mathf.Max(0.01f, holder.transform.lossyScale.y);
            s.downLocal = holder.transform.InverseTransformDirection(Vector3.down);
            //A drop moving sideways is spread further, and its blob leans that way
            float lean = Mathf.Clamp(Vector3.Dot(velocity, across) / 12f, -1, 1);
            float enter = blob * UnityEngine.Random.Range(3f, 4.2f)
                * (1 + 0.6f * Mathf.Abs(lean));
            float width = blob * UnityEngine.Random.Range(1.0f, 1.35f);
            float sx = lean * enter * 0.2f;

            s.Disc(layer, mat, new Vector3(0, -width * 0.15f, sx),
                width, enter, UnityEngine.Random.Range(0.3f, 0.6f));

            //Crumbs around the blob
            int satellites = UnityEngine.Random.Range(3, 6);
            for (int i = 0; i < satellites; i++)
            {
                float d = blob * UnityEngine.Random.Range(0.6f, 1.15f);
                float x = sx + UnityEngine.Random.Range(-0.42f, 0.42f) * enter;
                float y = UnityEngine.Random.Range(-0.35f, 0.15f) * width;
                s.Disc(layer, mat, new Vector3(0, y, x), d,
                    d * UnityEngine.Random.Range(1.0f, 1.6f),
                    UnityEngine.Random.Range(0.1f, 0.5f));
            }

            //Small drops flung past the ends, more often on the side it leaned to
            int pinched = UnityEngine.Random.Range(2, 6);
            for (int i = 0; i < pinched; i++)
            {
                float d = blob * UnityEngine.Random.Range(0.14f, 0.34f);
                float x = sx + (UnityEngine.Random.value < 0.5f + 0.4f * lean ? 1 : -1)
                    * enter * UnityEngine.Random.Range(0.6f, 1.25f);
                s.Disc(layer, mat, new Vector3(0, -d * 0.2f, x), d, d,
                    UnityEngine.Random.Range(0f, 0.3f));
            }

            //Runs down from it: none, one or two, and none under a ceiling
            if (n.y > -0.3f)
            {
                float roll = UnityEngine.Random.value;
                int runs = roll < 0.25f ? 0 : roll < 0.75f ? 1 : 2;
                for (int i = 0; i < runs; i++)
                {
                    float x = sx + UnityEngine.Random.Range(-0.4f, 0.4f) * enter;
                    s.AddRun(layer, mat, new Vector3(0, -width * 0.1f, x),
                        blob * UnityEngine.Random.Range(0.28f, 0.5f),
                        blob * UnityEngine.Random.Range(1.5f, 6f));
                }
            }

            // Posed at once, so the first frame already shows the splat at its start size rather
            // than at full scale.
            s.Pose();
            all.Enqueue(s);
            while (all.Count > MaxSplats)
            {
                Splat oldest = all.Dequeue();
                // Splats destroyed already are skipped; they still count towards the limit until
                // dequeued.
                if (oldest == null) continue;
                //The oldest start fading now rather than vanishing at once
                oldest.age = Mathf.Max(oldest.age, MaxAge);
            }
        }

        private static float FrontX(Collider c, Vector3 inside, float side)
        {
            //From well past the front, which puts it in front of any depth the
            //level can have, then along: the first hit is the front surface.
            Ray ray = new Ray(new Vector3(side * 100, inside.y, inside.z), new Vector3(-side, 0, 0));
            // Falls back to the face of the bounds nearest the camera when the ray misses the
            // collider.
            if (c.Raycast(ray, out RaycastHit hit, 200)) return hit.point.x + side * 0.01f;
            Bounds b = c.bounds;
            return (side > 0 ? b.max.x : b.min.x) + side * 0.01f;
        }

        private static GameObject Primitive(PrimitiveType type, Transform parent, int layer, Material mat)
        {
            GameObject o = GameObject.CreatePrimitive(type);
            Splash.Strip(o.GetComponent<Collider>());
            o.layer = layer;
            o.GetComponent<Renderer>().sharedMaterial = mat;
            o.transform.SetParent(parent, false);
            return o;
        }

        private void Disc(int layer, Material mat, Vector3 pos,
            float across, float along, float fadeDelay)
        {
            GameObject o = Primitive(PrimitiveType.Cylinder, transform, layer, mat);
            o.transform.localPosition = pos;
            //Nearly flat against the wall, with only a little leaning
            o.transform.localRotation = Quaternion.Euler(UnityEngine.Random.Range(-12f, 12f), 0, 90);
            // The disc stays 0.005 thick; only its width and length are scaled in Pose.
            pieces.Add(new Piece { t = o.transform, scale = new Vector3(across, 0.005f, along), fadeDelay = fadeDelay });
        }

        private void AddRun(int layer, Material mat, Vector3 anchor, float width, float length)
        {
            Run r = new Run
            {
                anchor = anchor,
                width = width, length = length,
                growTime = UnityEngine.Random.Range(0.7f, 2f),
                delay = UnityEngine.Random.Range(0f, 0.45f),
                fadeDelay = UnityEngine.Random.Range(0f, 0.3f)
            };
            r.body = Primitive(PrimitiveType.Capsule, transform, layer, mat).transform;
            // Run pieces are set to world rotation identity, so they hang straight down whatever
            // way the holder is turned.
            r.body.rotation = Quaternion.identity;
            r.bead = Primitive(PrimitiveType.Sphere, transform, layer, mat).transform;
            r.bead.rotation = Quaternion.identity;
            runs.Add(r);
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= Life)
            {
                Destroy(gameObject);
                return;
            }
            Pose();
        }

        private void Pose()
        {
            // For the first 0.14 seconds the pieces overshoot past full size and settle back to 1.
            float pop = age < PopTime ? Overshoot(age / PopTime) : 1f;

            foreach (Piece p in pieces)
            {
                float v = pop * (1 - Fade(age, MaxAge + p.fadeDelay));
                p.t.localScale = new Vector3(p.scale.x * v, p.scale.y, p.scale.z * v);
            }
            foreach (Run r in runs)
            {
                float grown = Mathf.Clamp01((age - r.delay) / r.growTime);
                // Ease-out: runs grow fast at first and slow down near their full length.
                grown = 1 - (1 - grown) * (1 - grown) * (1 - grown);
                float fade = Fade(age, MaxAge + r.fadeDelay);
                float len = r.length * grown * (1 - fade);
                float w = r.width * (1 - 0.5f * fade);
                //Hidden while it is too short to read as a run
                bool shown = len > w * 0.25f;
                r.body.gameObject.SetActive(shown);
                r.bead.gameObject.SetActive(shown);
                if (!shown) continue;
                //Hangs down in world space; sizes are divided by the holder's scale
                r.body.localPosition = r.anchor + downLocal * (len * 0.5f / unit);
                // Sizes are in world units and divided by the holder's scale, so a run is as long
                // in the world however the surface it sits on is scaled.
                r.body.localScale = new Vector3(0.01f, len * 0.5f, w) / unit;
                //The tip swells a little as the run grows
                float tip = w * Mathf.Lerp(1, 1.4f, grown);
                r.bead.localPosition = r.anchor + downLocal * ((len - tip * 0.3f) / unit);
                r.bead.localScale = new Vector3(0.01f, tip, tip) / unit;
            }
        }

        /// <summary>
        /// Starts at 0 at t = 0 and ends at 1 at t = 1, passing above 1 just before the end.
        /// </summary>
        private static float Overshoot(float t)
        {
            t--;
            return 1 + t * t * (2.7f * t + 1.7f);
        }

        private static float Fade(float age, float start)
        {
            float span = Life - start;
            // When a piece's fade start is at or past Life it counts as fully faded at once.
            if (span <= 0) return 1f;
            float t = Mathf.Clamp01((age - start) / span);
            return t * t * (3 - 2 * t);
        }
    }
}
