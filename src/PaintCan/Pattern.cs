/*
 * Builds patterned textures from a per-pattern sampling function and turns them into cached
 * materials, head sprites and font materials for players and a win counter. Each pattern pairs two
 * colours with repeat counts. Draw averages the sampling function over each pixel through a
 * coordinate map, and Lines, Paint, Head, DigitTexture and DigitMaterial each build one kind of
 * output on first use and then keep it. WarmUp builds these ahead of use, one piece per call, and
 * then heads for the shapes queued by QueueShape. Materials and warm-up steps wait until the
 * game's ControllerHandler has player colours and are retried later. WearHead and Digits put a
 * pattern on or take it off, keeping the originals so they can be put back.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace PaintCan
{
    internal class Pattern
    {
        /// <summary>
        /// Matched exactly by ByToken, and used in every texture, material and sprite name and log
        /// message for this pattern.
        /// </summary>
        public readonly string Token;
        /// <summary>
        /// Base and Accent are the only two colours the sampling functions return, apart from
        /// LeopardInner; Base is also the start colour handed to PatternHead and the top of the
        /// digit gradient.
        /// </summary>
        public readonly Color Base;
        public readonly Color Accent;

        // How many copies of the pattern the lines, head and digit textures hold.
        private readonly float lineAlong;
        private readonly float lineAcross;
        private readonly float head;
        private readonly float digit;

        /// <summary>
        /// paintAlong scales v on the paint texture, paintAcross is the height of the sine wave
        /// laid across u, and paintPhase shifts that wave; MISSING's PI/2 turns the sine into a
        /// cosine.
        /// </summary>
        private readonly float paintAlong;
        private readonly float paintAcross;
        private readonly float paintPhase;

        // Where a pixel's colour comes from, given its pattern coordinates.
        private readonly Func<Pattern, float, float, int, Color> sample;
        /// <summary>
        /// Falls back to sample when the constructor gets no paint sampler, so only LEOPARD draws
        /// its paint differently.
        /// </summary>
        private readonly Func<Pattern, float, float, int, Color> paintSample;

        /// <summary>
        /// Of looks a pattern up by comparing this field by reference; it stays null until
        /// assigned.
        /// </summary>
        public Material Mat;

        /// <summary>
        /// Built on first access by Lines, Paint and DigitTexture, and null until then.
        /// </summary>
        private Material lines;
        private Material paint;
        private Texture2D digitTex;

        /// <summary>
        /// Width of the lines texture and the default largest side of a painted head.
        /// </summary>
        private const int HeadSize = 128;
        /// <summary>
        /// Counts WarmUp steps from 0 to All.Length * 4; warmTotal and warmWorst are the summed and
        /// slowest step times for the final debug line.
        /// </summary>
        private static int warmStep;
        private static float warmTotal;
        private static float warmWorst;
        /// <summary>
        /// Largest side used for the heads of queued shapes.
        /// </summary>
        internal const int ApiSpriteSize = 192;
        /// <summary>
        /// Walks all queued shapes times all patterns, one head per WarmShapes call.
        /// </summary>
        private static int shapeStep;

        /// <summary>
        /// Keyed by the unpainted source sprite. A null entry is stored when painting fails, but
        /// Head treats it as a miss and tries again.
        /// </summary>
        private readonly Dictionary<Sprite, Sprite> heads = new Dictionary<Sprite, Sprite>();
        /// <summary>
        /// Keyed by the font's own material. Unlike heads, a null entry here is returned as is, so
        /// a font without a face texture is tried and warned about once.
        /// </summary>
        private readonly Dictionary<Material, Material> digitMats = new Dictionary<Material, Material>();

        private Pattern(string token, Color baseColour, Color accent, float lineAlong, float lineAcross,
                        float head, float digit, float paintAlong, float paintAcross,
                        Func<Pattern, float, float, int, Color> sample,
                        Func<Pattern, float, float, int, Color> paintSample = null, float paintPhase = 0f)
        {
            Token = token;
            Base = baseColour;
            Accent = accent;
            this.lineAlong = lineAlong;
            this.lineAcross = lineAcross;
            this.head = head;
            this.digit = digit;
            this.paintAlong = paintAlong;
            this.paintAcross = paintAcross;
            this.sample = sample;
            this.paintSample = paintSample ?? sample;
            this.paintPhase = paintPhase;
        }

        /// <summary>
        /// The order matters: WarmUp picks the pattern with warmStep / 4 and WarmShapes with
        /// shapeStep % All.Length. Arguments after the colours are lineAlong, lineAcross, head,
        /// digit, paintAlong and paintAcross, so ZEBRA repeats 5 times along its lines and 0.5
        /// across. BEE's paintAcross of 0 is harmless because Bee ignores q.
        /// </summary>
        public static readonly Pattern[] All =
        {
            new Pattern("ZEBRA", new Color32(242, 242, 242, 255), new Color32(20, 20, 20, 255), 5f, .5f, 2.2f, 2.5f, 2f, .3f, Zebra),
            new Pattern("CANDY", new Color32(227, 32, 46, 255), new Color32(247, 242, 242, 255), 4f, 1f, 2f, 2f, 2f, .15f, Candy),
            new Pattern("BEE", new Color32(255, 196, 20, 255), new Color32(26, 26, 26, 255), 3.5f, .5f, 1.8f, 2f, 2f, 0, Bee),
            new Pattern("LEOPARD", new Color32(178, 108, 44, 255), new Color32(32, 19, 10, 255), 7f, .9f, 3.2f, 2.4f, 3f, .15f, Leopard, LeopardPaint),
            new Pattern("MISSING", new Color32(255, 0, 220, 255), new Color32(0, 0, 0, 255), 8f, 2f, 4f, 3f, 3f, 1f, Missing, null, Mathf.PI / 2)
        };

        // The colour inside a leopard rosette.
        private static readonly Color LeopardInner = new Color32(138, 80, 30, 255);

        /// <summary>
        /// Linear search with exact, case-sensitive comparison; the first match wins and an unknown
        /// token gives null.
        /// </summary>
        public static Pattern ByToken(string token)
        {
            foreach (Pattern p in All) if (p.Token == token) return p;
            return null;
        }

        public static Pattern Of(Material mat)
        {
            if (mat == null) return null;
            foreach (Pattern p in All) if (p.Mat == mat) return p;
            return null;
        }

        /// <summary>
        /// Fractional part in [0, 1), negatives included: Frac(-0.25) is 0.75, so patterns continue
        /// past zero without a mirror.
        /// </summary>
        private static float Frac(float x) { return x - Mathf.Floor(x); }

        // Diagonal stripes with a slight wobble along q.
        private static Color Zebra(Pattern pat, float p, float q, int wrapQ)
        {
            // About 42% of each period is Accent. At p = 0.3 and q = 0, Frac(0.3) = 0.3 < 0.42
            // gives Accent; the sine term moves the edge by up to 0.08 as q changes.
            return Frac(p + 0.5f * q + 0.08f * Mathf.Sin(Mathf.PI * 2f * q)) < 0.42f
                 ? pat.Accent : pat.Base;
        }

        private static Color Candy(Pattern pat, float p, float q, int wrapQ)
        {
            // Diagonal bands of equal width: p = 0.2 and q = 0.4 sum to 0.6, which is past half,
            // so Accent.
            return Frac(p + q) < 0.5f ? pat.Base : pat.Accent;
        }

        private static Color Bee(Pattern pat, float p, float q, int wrapQ)
        {
            // Bands along p only, 45% Accent; q and wrapQ play no part.
            return Frac(p) < 0.45f ? pat.Accent : pat.Base;
        }

        private static Color Missing(Pattern pat, float p, float q, int wrapQ)
        {
            // Checkerboard. C#'s % keeps the sign, but any nonzero remainder counts as odd, so at
            // p = -1, q = 0 the sum -1 gives -1 % 2 = -1 and Accent, and the board keeps
            // alternating below zero.
            return (Mathf.FloorToInt(p) + Mathf.FloorToInt(q)) % 2 != 0 ? pat.Accent : pat.Base;
        }

        // Rosettes on a jittered grid: each ring is broken into petals, some
        // cells carry a small ink spot, and the inside of a ring is darker.
        private static Color Leopard(Pattern pat, float p, float q, int wrapQ)
        {
            // Checks the 3 by 3 cells around the point, so petals and spots that reach over a cell
            // edge are still found.
            int row0 = Mathf.FloorToInt(q);
            float d = 9f;       // the nearest rosette petal
            float core = 9f;    // the nearest ink spot
            bool center = false;
            for (int j = -1; j <= 1; j++)
            {
                int row = row0 + j;
                // Wraps the row into 0..wrapQ-1 so the hashes repeat every wrapQ rows; with wrapQ
                // 4, row -1 becomes ((-1 % 4) + 4) % 4 = 3. Every Draw call here passes 0, so rows
                // are used as they are.
                int wq = wrapQ > 0 ? ((row % wrapQ) + wrapQ) % wrapQ : row;
                // Alternate rows start half a spot over.
                float shift = (wq & 1) * 0.5f;
                // Floors after taking the shift off, so the three columns tried are the ones
                // around p on this shifted row.
                int col0 = Mathf.FloorToInt(p - shift);
                for (int i = -1; i <= 1; i++)
                {
                    int col = col0 + i;
                    // The rosette centre sits mid-cell and is moved by up to 0.12 either way along
                    // each axis.
                    float cx = col + shift + 0.5f + 0.24f * (Hash(col, wq, 1) - .5f);
                    float cy = row + 0.5f + 0.24f * (Hash(col, wq, 2) - .5f);

                    // Some cells also get a small ink spot of their own.
                    if (Hash(col, wq, 8) > .35f)
                    {
                        // The ink spot sits near the cell's corner rather than its middle, with a
                        // radius from 0.04 to 0.08.
                        float ax = col + shift + 0.12f * (Hash(col, wq, 9) - .5f);
                        float ay = row + 0.12f * (Hash(col, wq, 10) - .5f);
                        float rInk = 0.04f + 0.04f * Hash(col, wq, 11);
                        // Dividing by 1 to 1.5 stretches the spot sideways by its own amount.
                        float inkDx = (p - ax) / (1f + 0.5f * Hash(col, wq, 12));
                        float inkDy = q - ay;
                        // core is a signed distance: below zero means the point is inside an ink
                        // spot.
                        core = Mathf.Min(core, Mathf.Sqrt(inkDx * inkDx + inkDy * inkDy) - rInk);
                    }

                    float dx = p - cx, dy = q - cy;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Skipping is safe at 0.52: the largest ring reaches 0.32 × 1.19 ≈ 0.381, plus
                    // a thickness of at most about 0.109 and a wobble of 0.012, about 0.502 in
                    // all.
                    if (dist > 0.52f) continue;
                    float baseAngle = Mathf.Atan2(dy, dx);
                    float phase = 2f * Mathf.PI * Hash(col, wq, 3);
                    // Base radius 0.24 to 0.32. The two- and three-lobed sines bend it by up to
                    // 19% either way, so rosettes aren't round.
                    float r0 = 0.24f + 0.08f * Hash(col, wq, 4);
                    float r = r0 * (1f + 0.12f * Mathf.Sin(2f * baseAngle + phase)
                                       + 0.07f * Mathf.Sin(3f * baseAngle + 2f * phase));
                    // Anything within 85% of the bent radius counts as inside the rosette and gets
                    // LeopardInner, unless a petal or ink spot covers it.
                    if (dist < r * 0.85f) center = true;
                    // Hash is below 1, so times 2.999 and truncated gives 0 to 2, meaning 3 to 5
                    // petals.
                    int petals = 3 + (int)(Hash(col, wq, 5) * 2.999f);
                    float petalAngle = 2f * Mathf.PI / petals;
                    int k = Mathf.FloorToInt((baseAngle - phase) / petalAngle);
                    // Floor of a negative angle gives a negative index; this wraps it into
                    // 0..petals-1 so each petal gets its own hash.
                    k = ((k % petals) + petals) % petals;
                    // The angle within the current petal's sector, in [0, petalAngle).
                    float ang = baseAngle - phase - Mathf.Floor((baseAngle - phase) / petalAngle) * petalAngle;
                    // Each petal covers 60% to 88% of its sector, and the gaps between petals
                    // break up the ring.
                    float halfArc = 0.5f * petalAngle * (0.6f + 0.28f * Hash(col * 7 + k, wq, 6));
                    // How far the angle is from the middle of its sector.
                    float da = Mathf.Abs(ang - 0.5f * petalAngle);
                    // Thickness scales with the base radius; at r0 = 0.28 it runs from 0.06 to
                    // 0.095.
                    float thick = (0.06f + 0.035f * Hash(col * 7 + k, wq, 7)) * r0 / 0.28f;
                    // A slight wobble, so the ring isn't a perfect curve.
                    float u = dist - r + 0.012f * Mathf.Sin(11f * baseAngle + phase);
                    float petal;
                    // Along the arc the band thins from full thickness in the middle to 55% at the
                    // ends (b = 1 gives 1 - 0.45). The else branch starts from the same value, |u|
                    // - 0.55 × thick, so the ends are rounded with no jump.
                    if (da < halfArc)
                    {
                        float b = da / halfArc;
                        petal = Mathf.Abs(u) - thick * (1f - 0.45f * b * b);
                    }
                    else
                    {
                        // Beyond the arc, s turns the angle gap into a length along the ring, and
                        // the distance is measured to a round cap.
                        float s = r * (da - halfArc);
                        petal = Mathf.Sqrt(u * u + s * s) - thick * 0.55f;
                    }
                    d = Mathf.Min(d, petal);
                }
            }
            // Petals and ink spots beat the inside colour, and the inside colour beats Base.
            if (d < 0f || core < 0f) return pat.Accent;
            return center ? LeopardInner : pat.Base;
        }

        // The leopard on the paint texture: plain spots on a coarser grid.
        private static Color LeopardPaint(Pattern pat, float p, float q, int wrapQ)
        {
            // Rows here are 0.3 apart in q; rounding picks the nearest row and the loop checks it
            // and its two neighbours. wrapQ plays no part in this sampler.
            int row = Mathf.RoundToInt(q / 0.3f);
            for (int j = -1; j <= 1; j++)
            {
                int r = row + j;
                float shift = (r & 1) * 0.5f;
                int c0 = Mathf.FloorToInt(p - shift);
                for (int i = -1; i <= 1; i++)
                {
                    int c = c0 + i;
                    // Spot centres move by up to 0.15 along p and 0.04 along q, and the radius
                    // runs from 0.13 to 0.2.
                    float cx = c + shift + 0.5f + 0.3f * (Hash(c, r, 21) - .5f);
                    float cy = r * 0.3f + 0.08f * (Hash(c, r, 22) - .5f);
                    float rad = 0.13f + 0.07f * Hash(c, r, 23);
                    // Stretch each spot by its own amount, so the grid does
                    // not read as rows of identical dots.
                    float a = (p - cx) * (0.8f + 0.4f * Hash(c, r, 24));
                    float b = q - cy;
                    float ang = Mathf.Atan2(b, a);
                    // A three-lobed wobble of up to 10% on the radius.
                    rad *= 1f + 0.1f * Mathf.Sin(3f * ang + 6.28f * Hash(c, r, 25));
                    // Returns at the first spot that holds the point, so overlapping spots don't
                    // blend.
                    if (a * a + b * b < rad * rad) return pat.Accent;
                }
            }
            return pat.Base;
        }

        // A hash that depends only on its inputs, so every rewrite of a texture
        // and every wear of a pattern draws the same leopard.
        private static float Hash(int x, int y, int salt)
        {
            // unchecked lets the multiplications wrap around instead of throwing if the build
            // checks overflow.
            unchecked
            {
                uint h = (uint)(x * 374761393 + y * 668265263 + salt * -2048144777);
                h = (h ^ (h >> 13)) * 1274126177;
                h = h ^ (h >> 16);
                // Keeps the low 24 bits and divides by 2^24, so the result lies in [0, 1) and
                // never reaches 1.
                return (h & 0xFFFFFF) / 16777216f;
            }
        }

        // Supersampled, so a stripe's edge is a blend between the two colours
        // rather than a step.
        private Color Pixel(float x0, float x1, float y0, float y1, int wrapQ,
                            Func<float, float, Vector2> map, Func<Pattern, float, float, int, Color> fn, int ss)
        {
            // Samples an ss by ss grid at the middles of sub-cells: with ss = 2 that is 0.25 and
            // 0.75 across the pixel. map is called twice for each sample, once for p and once for
            // q.
            Color sum = Color.clear;
            for (int j = 0; j < ss; j++)
                for (int i = 0; i < ss; i++)
                    sum += fn(this, map(Mathf.Lerp(x0, x1, (i + 0.5f) / ss),
                                        Mathf.Lerp(y0, y1, (j + 0.5f) / ss)).x,
                              map(Mathf.Lerp(x0, x1, (i + 0.5f) / ss),
                                        Mathf.Lerp(y0, y1, (j + 0.5f) / ss)).y, wrapQ);
            // Alpha is forced to 1, so drawn textures are opaque; Head takes its alpha from the
            // sprite instead.
            Color c = sum / (ss * ss); c.a = 1f; return c;
        }

        // Draws the pattern into a mipmapped texture, one supersampled pixel at a time.
        private Texture2D Draw(string name, int w, int h, TextureWrapMode wrap, int wrapQ,
                               Func<float, float, Vector2> map, Func<Pattern, float, float, int, Color> fn = null, int ss = 2)
        {
            // The last argument asks for mipmaps, which go with the trilinear filtering set below.
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
            tex.name = "PaintCan " + name;
            tex.wrapMode = wrap;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // Keeps the texture loaded when unused assets are unloaded.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            fn = fn ?? sample;
            Color32[] pix = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pix[y * w + x] = Pixel(x / (float)w, (x + 1f) / w, y / (float)h, (y + 1f) / h, wrapQ, map, fn, ss);
            tex.SetPixels32(pix);
            // Builds the mipmaps and keeps the texture readable, which Head needs so it can read
            // the pixels back.
            tex.Apply(true);
            return tex;
        }

        // A copy of the game's first player material holding the texture with a
        // white tint, so the texture reads straight.
        private static Material Textured(Texture2D tex, string name)
        {
            ControllerHandler handler = ControllerHandler.Instance;
            // Returns null until the game's player colours exist, destroying the texture drawn for it;
            // Lines and Paint then stay null and are retried on the next access.
            if (handler == null || handler.colors == null || handler.colors.Length == 0) { UnityEngine.Object.Destroy(tex); return null; }
            // Copies the first player colour material so the pattern keeps that material's shader
            // and settings.
            Material m = new Material(handler.colors[0]);
            m.name = name;
            m.mainTexture = tex;
            m.color = Color.white;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        public Material Lines
        {
            get
            {
                // A 128 by 16 clamped strip, with u across lineAlong copies and v across
                // lineAcross. While it stays null, every access draws the texture again and
                // Textured destroys it again.
                if (lines == null) lines = Textured(Draw(Token + " lines", HeadSize, 16, TextureWrapMode.Clamp, 0, (u, v) => new Vector2(u * lineAlong, v * lineAcross)), "PaintCan " + Token + " lines");
                return lines;
            }
        }

        public Material Paint
        {
            get
            {
                // A 64 by 64 repeating texture with no supersampling. p runs along v and q follows
                // a sine of u, so stripes bend into one wave across the width. For ZEBRA, p = 2v
                // and q = 0.3 sin(2πu).
                if (paint == null)
                    paint = Textured(Draw(Token + " paint", 64, 64, TextureWrapMode.Repeat, 0, (u, v) => new Vector2(v * paintAlong, paintAcross * Mathf.Sin(2f * Mathf.PI * u + paintPhase)), paintSample, 1), "PaintCan " + Token + " paint");
                return paint;
            }
        }

        // A pattern head: the drawn pattern multiplied into the head sprite's own
        // pixels. Cached per source sprite; null when the head can't be read back,
        // so the head keeps its plain colour.
        public Sprite Head(Sprite original, int maxSize = HeadSize)
        {
            // A null sprite returns null and nothing is cached.
            if (original == null) return null;
            if (heads.TryGetValue(original, out Sprite cached) && cached != null) return cached;
            cached = null;
            try
            {
                // Null when the sprite's pixels couldn't be read, and Source remembers that for
                // good.
                HeadSource src = Source(original, maxSize);
                if (src != null)
                {
                    int w = src.w, h = src.h;
                    // Scaling u by the aspect gives both axes the same pattern step per pixel:
                    // along y it is head / h, and along x it is head × aspect / w, which is also
                    // head / h.
                    float aspect = (float)w / h;
                    Texture2D hTex = Draw(Token + " head", w, h, TextureWrapMode.Clamp, 0,
                                          (u, v) => new Vector2(v * head, u * head * aspect), null, 1);
                    Color32[] pix = hTex.GetPixels32();
                    for (int i = 0; i < pix.Length; i++)
                    {
                        Color32 m = src.px[i], d = pix[i];
                        // Multiplies each channel with the sprite's: a pattern value of 200 over a
                        // sprite value of 128 gives 200 × 128 / 255 = 100. Alpha comes from the
                        // sprite alone, so the head keeps its outline.
                        pix[i] = new Color32((byte)(d.r * m.r / 255), (byte)(d.g * m.g / 255), (byte)(d.b * m.b / 255), m.a);
                    }
                    hTex.SetPixels32(pix);
                    // The second argument makes the texture unreadable and drops its CPU copy of
                    // the pixels.
                    hTex.Apply(true, true);
                    cached = Sprite.Create(hTex, new Rect(0, 0, w, h), src.pivot, src.ppu);
                    cached.name = "PaintCan " + Token + " head";
                    cached.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't paint the " + Token + " head, it gets the plain colour: " + e.Message); cached = null; }
            // A null is stored too, but the lookup above skips null entries, so the next call
            // tries again.
            heads[original] = cached; return cached;
        }

        // A head sprite's pixels, shrunk to at most maxSize across, with its
        // pivot and pixels per unit to match.
        private class HeadSource
        {
            /// <summary>
            /// Row by row from the bottom, the same w by h layout as a texture from Draw, so Head
            /// can pair pixels by index.
            /// </summary>
            public Color32[] px;
            public int w, h;
            public Vector2 pivot;
            public float ppu;
        }

        /// <summary>
        /// Shared by all patterns and keyed by sprite alone, so the first call's maxSize fixes the
        /// size for that sprite. A null entry means the sprite couldn't be read and isn't tried
        /// again.
        /// </summary>
        private static readonly Dictionary<Sprite, HeadSource> sources = new Dictionary<Sprite, HeadSource>();
        /// <summary>
        /// Each sprite is listed only once; WarmShapes works through them in order.
        /// </summary>
        private static readonly List<Sprite> warmShapes = new List<Sprite>();

        private static HeadSource Source(Sprite original, int maxSize)
        {
            if (sources.TryGetValue(original, out HeadSource cached)) return cached;
            cached = null;
            Rect r = original.textureRect;
            int ow = Mathf.RoundToInt(r.width), oh = Mathf.RoundToInt(r.height);
            Color32[] all = ReadPixels(original.texture, r, ow, oh);
            if (all != null)
            {
                // Only ever shrinks. A 300 by 150 sprite with maxSize 128 gives t ≈ 0.427 and a
                // 128 by 64 result.
                float t = Mathf.Min(1f, maxSize / (float)Mathf.Max(ow, oh));
                int w = Mathf.Max(1, Mathf.RoundToInt(ow * t)), h = Mathf.Max(1, Mathf.RoundToInt(oh * t));
                Color32[] px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        // Box filter: output column x averages source columns x·ow/w up to
                        // (x+1)·ow/w, and always at least one, so n is never zero. With ow 300 and
                        // w 128, column 0 covers 0..1 and column 1 covers 2..3.
                        int x0 = x * ow / w, x1 = Mathf.Max(x0 + 1, (x + 1) * ow / w);
                        int y0 = y * oh / h, y1 = Mathf.Max(y0 + 1, (y + 1) * oh / h);
                        int rt = 0, gn = 0, bl = 0, al = 0, n = 0;
                        for (int j = y0; j < y1; j++)
                            for (int i = x0; i < x1; i++)
                            {
                                Color32 c = all[j * ow + i];
                                rt += c.r; gn += c.g; bl += c.b; al += c.a; n++;
                            }
                        px[y * w + x] = new Color32((byte)(rt / n), (byte)(gn / n), (byte)(bl / n), (byte)(al / n));
                    }
                // The pivot is measured in pixels from the packed rect, then divided by its size
                // to get the 0..1 pivot Sprite.Create expects. Scaling pixels per unit by w / ow
                // keeps the world size: 100 at 300 wide becomes about 42.7 at 128.
                Vector2 glyph = original.pivot - original.textureRectOffset;
                cached = new HeadSource { px = px, w = w, h = h, pivot = new Vector2(glyph.x / ow, glyph.y / oh),
                                          ppu = original.pixelsPerUnit * w / ow };
            }
            sources[original] = cached;
            return cached;
        }

        // Builds one piece of one pattern per call, so the work is spread over
        // frames: lines, paint, digits and a head for each pattern, then the
        // queued shapes.
        public static void WarmUp()
        {
            // Four steps per pattern (lines, paint, digits, head), 20 for the five patterns.
            int steps = All.Length * 4;
            if (warmStep >= steps)
            {
                WarmShapes();
                return;
            }
            ControllerHandler handler = ControllerHandler.Instance;
            // Returns without advancing, so the same step is tried again on the next call.
            if (handler == null || handler.colors == null || handler.colors.Length == 0) return;
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            Pattern pat = All[warmStep / 4];
            switch (warmStep % 4)
            {
                case 0:
                    // A null material leaves warmStep where it was, and the step isn't timed.
                    if (pat.Lines == null) return;
                    break;
                case 1:
                    if (pat.Paint == null) return;
                    break;
                case 2:
                    // Doesn't depend on the game, so this step always advances.
                    pat.DigitTexture();
                    break;
                case 3:
                    // With no head sprite to paint yet, the step waits; once one is found, a
                    // failed paint still advances.
                    Sprite any = AnyHead(handler);
                    if (any == null) return;
                    pat.Head(any, HeadSize);
                    break;
            }
            // Only steps that advance are counted in the totals.
            float ms = (float)watch.Elapsed.TotalMilliseconds;
            warmTotal += ms;
            warmWorst = Mathf.Max(warmWorst, ms);
            // Logs once, on the step that finishes the last pattern.
            if (++warmStep == steps)
                Plugin.Log.LogDebug("Patterns ready: " + warmTotal.ToString("0") + " ms over " + steps + " frames, slowest " + warmWorst.ToString("0.0") + " ms");
        }

        internal static void QueueShape(Sprite shape)
        {
            // Shapes can be queued at any time; WarmShapes checks the count on every call, so
            // later additions are still warmed.
            if (shape != null && !warmShapes.Contains(shape)) warmShapes.Add(shape);
        }

        private static void WarmShapes()
        {
            if (shapeStep >= warmShapes.Count * All.Length) return;
            // With five patterns, shapeStep 7 paints shape 1 with pattern 2, BEE.
            Sprite shape = warmShapes[shapeStep / All.Length];
            // A null or destroyed shape is skipped but still counted.
            if (shape != null) All[shapeStep % All.Length].Head(shape, ApiSpriteSize);
            shapeStep++;
        }

        // The first player's own head sprite, unpainted.
        private static Sprite AnyHead(ControllerHandler handler)
        {
            if (handler.players == null) return null;
            foreach (Controller player in handler.players)
            {
                if (player == null) continue;
                PatternHead wearing = player.GetComponent<PatternHead>();
                // An existing PatternHead's stored sprite comes first, so a head already painted
                // still yields its unpainted sprite.
                if (wearing != null && wearing.original != null) return wearing.original;
                foreach (SpriteRenderer sr in player.GetComponentsInChildren<SpriteRenderer>())
                    if (sr.name == "headRenderer" && !Palette.InWeapons(sr.transform) && sr.sprite != null && !sr.sprite.name.StartsWith("PaintCan"))
                        return sr.sprite;
            }
            return null;
        }

        // A texture's pixels, read straight when it is readable and otherwise
        // through a temporary render texture.
        private static Color32[] ReadPixels(Texture2D src, Rect r, int w, int h)
        {
            if (src == null || w <= 0 || h <= 0) return null;
            try
            {
                // Throws UnityException when the texture isn't readable on the CPU; the catch
                // falls through to copying on the GPU.
                Color[] px = src.GetPixels(Mathf.RoundToInt(r.x), Mathf.RoundToInt(r.y), w, h);
                Color32[] c = new Color32[px.Length];
                for (int i = 0; i < px.Length; i++) c[i] = px[i];
                return c;
            }
            catch (UnityException) { }
            // Copies the whole texture, then reads back only the sprite's rect from it.
            RenderTexture staging = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            // Saved and put back in finally, so the active render target is the same afterwards
            // even if the copy throws.
            RenderTexture prev = RenderTexture.active;
            try
            {
                Graphics.Blit(src, staging);
                RenderTexture.active = staging;
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // Reads the rect from the active render texture into the bottom-left corner of t.
                t.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                t.Apply(false);
                Color32[] c = t.GetPixels32();
                // Only the pixel array is kept; the temporary texture is destroyed right away.
                UnityEngine.Object.Destroy(t);
                return c;
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(staging);
            }
        }

        // The digits' own font materials, handed back when the pattern leaves,
        // and the digits currently shown with a gradient.
        private static readonly Dictionary<TextMeshProUGUI, Material> digitOriginals = new Dictionary<TextMeshProUGUI, Material>();
        /// <summary>
        /// Digits clears the gradient on these texts on every call before deciding again.
        /// </summary>
        private static readonly HashSet<TextMeshProUGUI> gradientDigits = new HashSet<TextMeshProUGUI>();

        // The win counter's digits with the pattern texture as their font's face,
        // or a gradient of the pattern's two colours when the font has no face
        // texture. White leaves the pattern as drawn.
        public static Color Digits(TextMeshProUGUI text, Pattern pat, Color plain)
        {
            // The colour returned is the one the caller should show: plain without a pattern, and
            // white with one so the pattern or gradient isn't tinted.
            bool remembered = digitOriginals.TryGetValue(text, out Material original);
            if (gradientDigits.Remove(text)) text.enableVertexGradient = false;
            if (pat == null)
            {
                // Puts the font's own material back and forgets it, so a later pattern records it
                // afresh.
                if (remembered) { text.fontSharedMaterial = original; digitOriginals.Remove(text); }
                return plain;
            }
            // Recorded only the first time, so every pattern's copy comes from the font's own
            // material, never from another pattern's copy.
            if (!remembered) { original = text.fontSharedMaterial; digitOriginals[text] = original; }
            // Null when no face texture can be had, which leads to the gradient.
            Material m = pat.DigitMaterial(original);
            if (m != null)
            {
                if (text.fontSharedMaterial != m) text.fontSharedMaterial = m;
                return Color.white;
            }
            if (remembered) text.fontSharedMaterial = original; // this renderer's material, ready for a gradient again
            text.enableVertexGradient = true;
            // VertexGradient takes top left, top right, bottom left, bottom right, so Base runs
            // across the top and Accent across the bottom.
            text.colorGradient = new VertexGradient(pat.Base, pat.Base, pat.Accent, pat.Accent);
            gradientDigits.Add(text);
            return Color.white;
        }

        // A 64 pixel digit texture, drawn once per pattern.
        private Texture2D DigitTexture()
        {
            // p runs along v and q along u, each repeating digit times, with 2 by 2 supersampling.
            if (digitTex == null)
                digitTex = Draw(Token + " digits", 64, 64, TextureWrapMode.Repeat, 0, (u, v) => new Vector2(v * digit, u * digit), null, 2);
            return digitTex;
        }

        // A copy of the font's own material with the pattern as its face texture.
        internal Material DigitMaterial(Material original)
        {
            if (original == null) return null;
            // Null entries are returned too, so the shader swap and warning happen once per font
            // material.
            if (digitMats.TryGetValue(original, out Material m)) return m;
            m = new Material(original);
            if (!m.HasProperty("_FaceTex"))
            {
                // A material without a face texture falls back to the font's
                // distance field shader.
                Shader df = Shader.Find("TextMeshPro/Distance Field");
                // If Shader.Find gives null, the copy keeps its shader and the check below fails.
                if (df != null) m.shader = df;
            }
            if (m.HasProperty("_FaceTex"))
            {
                m.name = original.name + " (PaintCan " + Token + ")";
                m.SetTexture("_FaceTex", DigitTexture());
                // One copy of the texture across the face's UVs, with no offset.
                m.SetTextureScale("_FaceTex", Vector2.one);
                m.SetTextureOffset("_FaceTex", Vector2.zero);
                // A white face colour leaves the texture's colours as drawn.
                if (m.HasProperty("_FaceColor")) m.SetColor("_FaceColor", Color.white);
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            else
            {
                Plugin.Log.LogWarning("The win counter's font shader has no face texture; " + Token + " digits use a gradient.");
                UnityEngine.Object.Destroy(m);
                m = null;
            }
            // Stores the result even when it is null.
            digitMats[original] = m;
            return m;
        }

        // Puts the pattern on a player's head, or takes it off again when pat is
        // null or the head can't be painted.
        public static void WearHead(GameObject player, Pattern pat)
        {
            PatternHead wearing = player.GetComponent<PatternHead>();
            if (pat == null)
            {
                // Restore comes before Destroy so the original sprite and damage colouring are
                // back at once.
                if (wearing != null) { wearing.Restore(); UnityEngine.Object.Destroy(wearing); }
                return;
            }
            if (wearing == null)
            {
                SpriteRenderer rend = null;
                foreach (SpriteRenderer sr in player.GetComponentsInChildren<SpriteRenderer>())
                    if (sr.name == "headRenderer" && !Palette.InWeapons(sr.transform)) { rend = sr; break; }
                if (rend == null) return;
                wearing = player.AddComponent<PatternHead>();
                wearing.head = rend;
                // Recorded only when the component is added, so changing patterns always paints
                // the unpainted sprite, never a painted one.
                wearing.original = rend.sprite;
            }
            Sprite painted = pat.Head(wearing.original, HeadSize);
            if (painted == null)
            {
                // Without a painted sprite the pattern comes off, as if pat were null.
                wearing.Restore();
                UnityEngine.Object.Destroy(wearing);
                return;
            }
            wearing.head.sprite = painted;
            wearing.head.color = Color.white;
            wearing.baseColour = pat.Base;
            // Called at once so the hit colouring is set and the game's damage colouring is off
            // from this frame on.
            wearing.LateUpdate();
        }
    }
}
