using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PaintCan
{
    internal static class Palette
    {
        // P1-P4 are the game's own player colours; RAINBOW is the rainbow as a colour to take.
        public const string DefaultList =
            "P1, P2, P3, P4, #FF6A00, #9B4DFF, #707070, #33E6FF, #F2F2F2, #262626, #7B3F00, #06402B, " +
            "RAINBOW, ZEBRA, CANDY, BEE, LEOPARD, MISSING";
        private const int FixedOffers = 4;
        private const string RainbowToken = "RAINBOW";
        private const float RainbowPeriod = 6f;

        private static Material[] mats;     // the palette's entries, then the team shades
        private static string[] tokens;     // each entry's name, as written to the save file
        private static int[] cycle;         // palette indices in offer order
        private static int normalCount;     // how many entries come before the team shades
        private static string[] savedTokens; // what was worn last session, waiting for Ensure to build the list

        // What each seat wears, by token, kept in its own file; seats without a pick are written as "-".
        private static readonly int[] slotColour = { -1, -1, -1, -1 };
        private static string SavePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "PaintCan.colours.txt"); }
        }
        public static Material RainbowMat { get; private set; }
        /// <summary>
        /// Unscaled time, so the rainbow keeps cycling while the game is paused or slowed. One full
        /// turn takes 6 seconds.
        /// </summary>
        public static Color RainbowColour { get { return Hue(Time.unscaledTime / RainbowPeriod); } }

        // The rainbow's stops, in order round the hue circle.
        private static readonly Color[] RainbowStops = {
            new Color32(255,  59,  59, 255), new Color32(255, 140,  26, 255),
            new Color32(255, 224,  26, 255), new Color32(59,  224,  74, 255),
            new Color32( 26, 217, 255, 255), new Color32(59,  107, 255, 255),
            new Color32(155,  77, 255, 255), new Color32(255,  59, 200, 255),
        };

        // Hue h in turns, blended between the rainbow stops in OkLab.
        public static Color Hue(float h)
        {
            return Blend(h, 0f);
        }

        private static Color Blend(float h, float hold)
        {
            // The stops are converted to OkLab once, on first use, and reused for every blend
            // after that.
            if (stopsLab == null)
                stopsLab = Array.ConvertAll(RainbowStops, c => ToOkLab(c));
            // The fraction of a turn is spread over the stops. With 8 stops, h = 1.3 gives seg =
            // 0.3 * 8 = 2.4, which is stop 2 blending toward stop 3. The modulo keeps i in range
            // if float rounding pushes seg up to the stop count.
            float seg = (h - Mathf.Floor(h)) * stopsLab.Length;
            int i = Mathf.FloorToInt(seg) % stopsLab.Length;
            // Hold makes each stop stay flat for the first `hold` of its segment before blending.
            // With hold 0.45, a fraction of 0.3 clamps to 0, and 0.725 gives (0.725 - 0.45) / 0.55
            // = 0.5. A hold of 0 is a plain linear blend.
            float t = Mathf.Clamp01((seg - Mathf.Floor(seg) - hold) / (1f - hold));
            // Half linear and half smoothstep, which softens the joins at each stop without
            // stalling there fully.
            t = Mathf.Lerp(t, t * t * (3f - 2f * t), 0.5f);
            return FromOkLab(Vector3.Lerp(stopsLab[i], stopsLab[(i + 1) % stopsLab.Length], t));
        }
        private static Vector3[] stopsLab;

        // The rainbow for line renderers, as a scrolling diagonal stripe.
        public static Material RainbowLines { get; private set; }
        private const float StripeRepeats = 0.6f; // hue turns across the texture's width
        private const float StripeLean = 0.14f;   // hue added per row up the texture - slope across it
        private const float StripeScroll = 0.3f;  // hue turns per second the colours slide along
        private const int StripeW = 128, StripeH = 8; // beams are thin - 8 rows is plenty
        private const int TableSize = 512;
        private static Texture2D stripeTex;
        private static Color32[] stripeTable, stripePixels;
        private static float stripeShift;
        private static int stripeFrame = -1; // the texture only needs drawing once per frame, not per beam
        private static Material MakeStripes(Material from)
        {
            stripeTable = new Color32[TableSize];
            for (int i = 0; i < TableSize; i++)
                stripeTable[i] = Blend((i + 0.5f) / TableSize, 0.45f); // the same blend as RainbowColour

            stripePixels = new Color32[StripeW * StripeH];
            stripeTex = new Texture2D(StripeW, StripeH, TextureFormat.RGBA32, false);
            stripeTex.name = "PaintCan stripes";
            // Clamp mode, because the scroll is done by redrawing the pixels, not by moving UVs.
            stripeTex.wrapMode = TextureWrapMode.Clamp;
            stripeTex.filterMode = FilterMode.Bilinear;
            stripeTex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            DrawStripes(0f);
            Material m = new Material(from);
            m.name = "PaintCan rainbow stripes";
            m.mainTexture = stripeTex;
            m.color = Color.white;  // tinting makes the set a flat colour again
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        // A material whose texture is a rainbow swirl, starting at hue `start`.
        public static Material MakeSwirl(float start)
        {
            var ch = ControllerHandler.Instance;
            if (ch == null || ch.colors == null || ch.colors.Length == 0) return null;
            var tex = new Texture2D(StripeW, StripeW, TextureFormat.RGBA32, false);
            tex.name = "PaintCan swirl";
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var px = new Color32[StripeW * StripeW];
            for (int y = 0; y < StripeW; y++)
                for (int x = 0; x < StripeW; x++)
                {
                    float u = (x + 0.5f) / StripeW, v = (y + 0.5f) / StripeW;
                    // Hue runs up the texture, with a slight wave across it.
                    px[y * StripeW + x] = Blend(start + 0.35f * v + 0.06f * Mathf.Sin(u * 2f * Mathf.PI), 0.45f);
                }
            tex.SetPixels32(px);
            // Passing true frees the CPU copy. The swirl is drawn once and never written again.
            tex.Apply(false, true);
            Material m = new Material(ch.colors[0]);
            m.name = "PaintCan rainbow swirl";
            m.mainTexture = tex;
            m.color = Color.white;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        // The stripes' colour at u (0 to 1) along a line, from the same table as the texture.
        public static Color StripeColourAt(float u)
        {
            if (stripeTable == null) return RainbowColour;
            // Same mapping as DrawStripes uses for the bottom row, so points sampled along a line
            // match the texture colours.
            float x = 0.07f + stripeShift + StripeRepeats * Mathf.Clamp01(u);
            int i = (int)((x - Mathf.Floor(x)) * TableSize);
            // Float rounding can make i equal to TableSize, which wraps to entry 0 just as the hue
            // circle does.
            return stripeTable[i < TableSize ? i : 0];
        }

        private static void DrawStripes(float shift)
        {
            stripeShift = shift;
            for (int y = 0; y < StripeH; y++)
            {
                // Each row leans a little further along the hue.
                float b = StripeLean * (y + 0.5f) / StripeH + shift;
                for (int x = 0; x < StripeW; x++)
                {
                    float u = b + StripeRepeats * (x + 0.5f) / StripeW;
                    int i = (int)((u - Mathf.Floor(u)) * TableSize);
                    // Same wrap as in StripeColourAt: an index of TableSize means hue 1, which is
                    // hue 0.
                    stripePixels[y * StripeW + x] = stripeTable[i < TableSize ? i : 0];
                }
            }
            stripeTex.SetPixels32(stripePixels);
            // The texture stays readable because DrawStripes writes into it again every frame.
            stripeTex.Apply(false);
        }

        // sRGB <-> linear.
        private static float ToLinear(float c) { return c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f); }
        /// <summary>
        /// Clamps first, because blends in OkLab can land slightly outside the sRGB range and Pow
        /// of a negative number would give NaN.
        /// </summary>
        private static float ToGamma(float c) { c = Mathf.Clamp01(c); return c <= 0.0031308f ? c * 12.92f : 1.055f * Mathf.Pow(c, 1f / 2.4f) - 0.055f; }

        // Ottosson's OkLab conversions.
        private static Vector3 ToOkLab(Color c)
        {
            float r = ToLinear(c.r), g = ToLinear(c.g), b = ToLinear(c.b);
            float l = Cbrt(0.4122214708f * r + 0.5363325363f * g + 0.0514459929f * b);
            float m = Cbrt(0.2119034982f * r + 0.6806995451f * g + 0.1073969566f * b);
            float s = Cbrt(0.0883024619f * r + 0.2817188376f * g + 0.6299787005f * b);
            return new Vector3(
                 0.2104542553f * l + 0.7936177850f * m - 0.0040720468f * s,
                 1.9779984951f * l - 2.4285922050f * m + 0.4505937099f * s,
                 0.0259040371f * l + 0.7827717662f * m - 0.8086757660f * s);
        }
        private static Color FromOkLab(Vector3 lab)
        {
            float l = lab.x + 0.3963377774f * lab.y + 0.2158037573f * lab.z; l = l * l * l;
            float m = lab.x - 0.1055613458f * lab.y - 0.0638541728f * lab.z; m = m * m * m;
            float s = lab.x - 0.0894841775f * lab.y - 1.2914855480f * lab.z; s = s * s * s;
            return new Color(
                ToGamma( 4.0767416621f * l - 3.3077115913f * m + 0.2309699292f * s),
                ToGamma(-1.2684380046f * l + 2.6097574011f * m - 0.3413193965f * s),
                ToGamma(-0.0041960863f * l - 0.7034186147f * m + 1.7076147010f * s));
        }
        private static float Cbrt(float x)
        {
            // Mathf.Pow of a negative base gives NaN, so the sign is taken off and put back.
            // OkLab's a and b axes go negative.
            return x < 0f ? -Mathf.Pow(-x, 1f / 3f) : Mathf.Pow(x, 1f / 3f);
        }

        public static void Tick()
        {
            TeamColours.Tick();
            // All rainbow seats share RainbowMat, so one assignment recolours every one of them.
            if (RainbowMat != null) RainbowMat.color = RainbowColour;
            // Several rainbow beams may call Tick in the same frame. The frame check means the
            // texture is drawn only once per frame.
            if (stripeTex != null && stripeFrame != Time.frameCount)
            {
                stripeFrame = Time.frameCount;
                // A negative shift makes the colours slide toward higher u, at 0.3 of a turn per
                // second.
                DrawStripes(-Time.unscaledTime * StripeScroll);
            }
        }

        public static void Load()
        {
            // With remembering off, nothing is read, and any picks come only from this session.
            if (!Plugin.RememberColours.Value) return;
            try
            {
                if (!File.Exists(SavePath)) return;
                string[] lines = File.ReadAllLines(SavePath);
                // Fewer than 4 lines in the file leaves the missing seats null, and ApplySaved
                // skips them.
                savedTokens = new string[4];
                for (int s = 0; s < 4 && s < lines.Length; s++)
                    savedTokens[s] = lines[s].Trim();
                // If the palette is already built, apply now; otherwise Ensure does it.
                if (mats != null) ApplySaved();
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't read saved colours: " + e.Message); }
        }

        private static void ApplySaved()
        {
            for (int s = 0; s < 4; s++)
            {
                string tok = savedTokens[s];
                if (string.IsNullOrEmpty(tok) || tok == "-") continue;
                int i = Array.IndexOf(tokens, tok);
                if (i >= 0) slotColour[s] = i;
            }
            // Cleared so that a later rebuild in Ensure doesn't reapply stale picks over newer
            // ones.
            savedTokens = null;
        }

        private static void Save()
        {
            // Nothing is written before the palette is built, because indices can't be turned into
            // tokens yet.
            if (!Plugin.RememberColours.Value || tokens == null) return;
            try
            {
                var lines = new string[4];
                for (int s = 0; s < 4; s++)
                    lines[s] = slotColour[s] >= 0 && slotColour[s] < tokens.Length ? tokens[slotColour[s]] : "-";
                File.WriteAllText(SavePath, string.Join("\n", lines) + "\n");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Couldn't save colours: " + e.Message); }
        }

        public static void OnRememberChanged()
        {
            // Turning it off writes nothing more; turning it on saves what's worn now
            // rather than reading anything back in.
            if (Plugin.RememberColours.Value) Save();
        }

        private static System.Reflection.FieldInfo WinField(string name)
        {
            return Private(typeof(WinCounterUI), name);
        }

        private static System.Reflection.FieldInfo Private(Type type, string name)
        {
            return type.GetField(name, System.Reflection.BindingFlags.NonPublic |
                                            System.Reflection.BindingFlags.Instance);
        }

        private static readonly System.Reflection.FieldInfo winColorsField  = WinField("mPlayerColors");
        private static readonly System.Reflection.FieldInfo winTextsField   = WinField("mPlayerWinTexts");

        /// <summary>
        /// 0 until the game's controller handler and its colours exist.
        /// </summary>
        public static int Count { get { return Ensure() ? mats.Length : 0; } }

        public static Material Make(Color c, string name)
        {
            if (!Ensure()) return null;
            // Same shader as the stock four.
            Material m = new Material(ControllerHandler.Instance.colors[0]);
            m.name = name;
            m.color = c;
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        public static Material Get(int index)
        {
            return Ensure() ? mats[index] : null;
        }

        private static bool Ensure()
        {
            // A Unity material that has been destroyed compares equal to null. If the last entry
            // is gone, the whole list is rebuilt from the game's current colours.
            if (mats != null && mats.Length != 0 && mats[mats.Length - 1] != null) return true;
            var ch = ControllerHandler.Instance;
            if (ch == null || ch.colors == null || ch.colors.Length == 0) return false;

            var list = new List<Material>();
            var names = new List<string>();
            RainbowMat = null;
            foreach (string raw in DefaultList.Split(','))
            {
                string entry = raw.Trim();
                if (entry.Length == 0) continue;
                // P1-P4 - the game's own colours, same objects every match.
                if (entry.Length == 2 && (entry[0] == 'P' || entry[0] == 'p') && entry[1] >= '1' && entry[1] <= '4')
                {
                    int gi = entry[1] - '1';
                    if (gi >= ch.colors.Length) continue; // the game has fewer colours than that
                    list.Add(ch.colors[gi]);
                    names.Add(entry);
                    continue;
                }
                // RAINBOW isn't a colour to parse - it's the rainbow, taken as one.
                // Named patterns don't parse either, so they're looked up by token.
                bool rainbow = entry == RainbowToken;
                Pattern named = Pattern.ByToken(entry);
                Color c;
                if (rainbow) c = RainbowColour;
                else if (named != null) c = named.Base;
                else if (!ColorUtility.TryParseHtmlString(entry, out c))
                {
                    Plugin.Log.LogWarning("Bad palette colour '" + entry + "', skipping it."); continue;
                }
                Material m = new Material(ch.colors[0]); // same shader as the stock four
                m.name = "PaintCan " + entry;
                m.color = c;
                m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                if (rainbow)
                {
                    RainbowMat = m;
                    if (RainbowLines == null) RainbowLines = MakeStripes(ch.colors[0]);
                }
                if (named != null) named.Mat = m;
                list.Add(m);
                names.Add(entry);
            }
            if (list.Count == 0)
            {
                // Nothing valid in the list - fall back to the game's own colours.
                list.AddRange(ch.colors);
                foreach (var c in ch.colors) names.Add(c.name);
            }
            // Team shades start at normalCount, in order family * 2 + shade. TeamMat, TeamEntry
            // and NextTeamOffer all rely on this layout of 5 families with 2 shades each.
            normalCount = list.Count;

            // Team shades where a team plays in a game colour, plain ones where it doesn't.
            // They go in last, so the palette's own indices don't move.
            for (int fam = 0; fam < SFQoL.TeamPalette.Families; fam++)
                for (int shade = 0; shade < 2; shade++)
                {
                    int gs = SFQoL.TeamPalette.GameSlot(fam);
                    Material m;
                    if (shade == 0 && gs >= 0 && gs < ch.colors.Length)
                        m = ch.colors[gs];
                    else
                    {
                        m = new Material(ch.colors[0]);
                        m.name = "PaintCan team " + SFQoL.TeamPalette.Names[fam] + " " + shade;
                        m.color = SFQoL.TeamPalette.Shade(fam, shade);
                        m.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                    list.Add(m);
                    names.Add("TEAM-" + SFQoL.TeamPalette.Names[fam] + "-" + shade);
                }

            mats = list.ToArray();
            tokens = names.ToArray();
            // Only the palette's own entries are offered. Team shades never appear in the cycle.
            cycle = new int[normalCount];
            for (int i = 0; i < cycle.Length; i++) cycle[i] = i;
            // -1 never matches an index, so the first build has no "just offered" entry to avoid.
            Shuffle(-1);
            // Saved picks are matched by token, so they can only be applied once the token list
            // exists.
            if (savedTokens != null && tokens.Length == mats.Length) ApplySaved();
            return true;
        }

        // The palette index of the game's own colour for this slot.
        private static int IndexOfGameColour(int slot)
        {
            var ch = ControllerHandler.Instance;
            if (ch != null && slot < ch.colors.Length)
            {
                int i = Array.IndexOf(mats, ch.colors[slot]);
                if (i >= 0) return i;
            }
            // Used when the game colour isn't in the palette. With 6 entries, slot 3 maps to index
            // 3.
            return slot % normalCount;
        }

        public static int Current(int slot)
        {
            if (!Ensure()) return 0;
            int i = slotColour[slot];
            // A seat with no pick, or a stale index, falls back to the game's own colour for that
            // seat.
            return i >= 0 && i < mats.Length ? i : IndexOfGameColour(slot);
        }

        private static bool UsedByOther(int index, Controller self)
        {
            foreach (var p in ControllerHandler.Instance.ActivePlayers)
                if (p != self && p.playerID >= 0 && p.playerID <= 3 && Current(p.playerID) == index)
                    return true;
            return false;
        }

        private static int FreeFrom(int start, Controller self)
        {
            for (int i = 0; i < normalCount; i++)
            {
                // Wraps round the palette from start, so the seat's current colour is tried first.
                int c = (start + i) % normalCount;
                if (!UsedByOther(c, self)) return c;
            }
            return -1;
        }

        private static void Shuffle(int last)
        {
            // Fisher-Yates on the extras only, so P1-P4 keep their places at the front.
            int extras = cycle.Length;
            // Positions 0 to 3 of the cycle never move. Random.Range with ints excludes its upper
            // bound, so i + 1 lets an entry stay where it is.
            for (int i = extras - 1; i > FixedOffers; i--)
            {
                int j = UnityEngine.Random.Range(FixedOffers, i + 1);
                int t = cycle[i]; cycle[i] = cycle[j]; cycle[j] = t;
            }
            // The first extra after a reshuffle isn't the one just offered.
            if (extras > FixedOffers + 1 && cycle[FixedOffers] == last)
            {
                int j = UnityEngine.Random.Range(FixedOffers + 1, extras);
                cycle[FixedOffers] = cycle[j]; cycle[j] = last;
            }
        }

        // The next free colour after `current` in offer order, reshuffling when the end is reached.
        public static int NextOffer(int current)
        {
            if (!Ensure() || ControllerHandler.Instance == null) return -1;
            if (TeamColours.On) return NextTeamOffer(current);
            // If current is -1 or isn't in the cycle, the search starts from the front.
            int at = current < 0 ? -1 : Array.IndexOf(cycle, current);
            for (int i = at + 1; i < cycle.Length; i++)
                if (!UsedByOther(cycle[i], null)) return cycle[i];
            // Reaching the end reshuffles the extras, then searches again from the start. It
            // returns -1 only when every entry is worn by someone.
            Shuffle(current);
            for (int i = 0; i < cycle.Length; i++)
                if (!UsedByOther(cycle[i], null)) return cycle[i];
            return -1;
        }

        public static bool IsFree(int index)
        {
            if (!Ensure() || ControllerHandler.Instance == null || index < 0 || index >= mats.Length) return false;
            if (TeamColours.On)
            {
                int shade;
                int fam = TeamEntry(index, out shade);
                return fam >= 0 && !TeamColours.LeadWears(fam, shade);
            }
            return index < normalCount && !UsedByOther(index, null);
        }

        // The material for a team family's shade.
        public static Material TeamMat(int family, int shade)
        {
            // The shade must be 0 or 1. Any other value reads outside this family's pair.
            if (!Ensure() || family < 0 || family >= SFQoL.TeamPalette.Families) return null;
            return mats[normalCount + family * 2 + shade];
        }

        // Which team family an index belongs to, with its shade; -1 for a non-team entry.
        private static int TeamEntry(int index, out int shade)
        {
            int rel = index - normalCount;
            // Shade is meaningful only when the return value is 0 or more.
            shade = rel >= 0 ? rel % 2 : 0;
            return rel >= 0 && rel / 2 < SFQoL.TeamPalette.Families ? rel / 2 : -1;
        }

        private static int NextTeamOffer(int current)
        {
            // 5 families with 2 shades each, matching the layout built in Ensure.
            int span = SFQoL.TeamPalette.Families * 2;
            int cur = TeamEntry(current, out _) >= 0 ? current - normalCount : -1;
            for (int i = 1; i <= span; i++)
            {
                // The double modulo keeps t at 0 or above. When current isn't a team entry, cur is
                // -1, so the search starts at family 0, shade 0.
                int t = ((cur + i) % span + span) % span;
                if (!TeamColours.LeadWears(t / 2, t % 2)) return normalCount + t;
            }
            return -1;
        }

        // What a seat has picked, as a plain colour; null for the game's default,
        // team shades, the rainbow and patterns.
        public static Color? OwnColour(int slot)
        {
            if (!Ensure() || slot < 0 || slot > 3) return null;
            int i = slotColour[slot];
            // Only the palette's own entries count. Team indices and "no pick" give null.
            if (i < 0 || i >= normalCount) return null;
            var mat = mats[i];
            return mat != null && mat != RainbowMat && Pattern.Of(mat) == null ? (Color?)mat.color : null;
        }

        // Put back the seat's own colour.
        public static void Restore(Controller player)
        {
            if (!Ensure() || player.playerID < 0 || player.playerID > 3) return;
            Apply(player, mats[Current(player.playerID)]);
        }

        public static void Wear(Controller player, Material mat)
        {
            if (mat != null) Apply(player, mat);
        }

        public static void OnJoined(Controller player)
        {
            if (!Ensure() || player.playerID < 0 || player.playerID > 3) return;
            // With teams on, colours come from team shades, not the seat's own pick.
            if (TeamColours.On) { TeamColours.Tick(); return; }

            int cur = Current(player.playerID);
            // A newly joined seat keeps its colour unless someone else already wears it. In that
            // case it moves to the next free entry, and the move is saved.
            int next = FreeFrom(cur, player);
            if (next < 0) return; // nothing free (shouldn't happen) - keep the game's colour
            if (next != cur)
            {
                slotColour[player.playerID] = next;
                Save();
            }
            // A seat on its default game colour with no pick is left untouched, so the game's own
            // colouring stays in place.
            if (next != IndexOfGameColour(player.playerID) || slotColour[player.playerID] >= 0)
                Apply(player, mats[next]);
        }

        public static Material Give(Controller player, int index)
        {
            if (!Ensure() || player.playerID < 0 || player.playerID > 3 || index < 0 || index >= mats.Length)
                return null;

            if (TeamColours.On)
            {
                // With teams on, a pick is a claim on a team shade, refused if it can't be taken.
                int shade;
                int fam = TeamEntry(index, out shade);
                if (fam < 0 || !TeamColours.Take(player, fam, shade))
                {
                    Plugin.Log.LogDebug("P" + (player.playerID + 1) + " can't take team " + (fam >= 0 ? SFQoL.TeamPalette.ShadeNames[fam, shade] : "?") + " (only a team's lead picks, never too close to the other team)");
                    return null;
                }
                Plugin.Log.LogDebug("P" + (player.playerID + 1) + " took team " + SFQoL.TeamPalette.ShadeNames[fam, shade]);
                // A team claim is neither stored in slotColour nor saved. Applying it is left to
                // TeamColours.
                return mats[index];
            }

            // With teams off, only the palette's own entries can be picked. Team shade indices are
            // refused.
            if (index >= normalCount) return null;
            var sw = Stopwatch.StartNew();
            // The pick is recorded before Apply, so Current already reports it while the materials
            // are being changed.
            slotColour[player.playerID] = index;
            Save();
            Apply(player, mats[index]);
            Plugin.Log.LogDebug("P" + (player.playerID + 1) + " took " + tokens[index] + " (" + sw.Elapsed.TotalMilliseconds.ToString("0.0") + " ms)");
            return mats[index];
        }

        private static void Apply(Controller player, Material mat)
        {
            var root = player.gameObject;
            Color col = mat.color;

            // The rainbow cycles through its own component.
            var rainbow = root.GetComponent<Rainbow>();
            if (mat == RainbowMat && mat != null)
            {
                if (rainbow == null) rainbow = root.AddComponent<Rainbow>();
                rainbow.enabled = true;
                rainbow.Refresh();
            }
            else if (rainbow != null)
            {
                // Destroy only takes effect at the end of the frame, so the component is disabled
                // first to stop it recolouring during this frame.
                rainbow.enabled = false;
                UnityEngine.Object.Destroy(rainbow);
            }

            // Lines wear the rainbow stripes or the pattern's own line material.
            Pattern pat = Pattern.Of(mat);
            // Line renderers take the stripe material for the rainbow. Otherwise they use the body
            // material, unless the pattern has its own line material.
            Material line = (mat == RainbowMat && RainbowLines != null) ? RainbowLines : mat;
            if (pat != null && pat.Lines != null) line = pat.Lines;

            // Weapons are left alone.
            foreach (var c in root.GetComponentsInChildren<LineRenderer>())
                if (!InWeapons(c.transform)) c.sharedMaterial = line;
            foreach (var c in root.GetComponentsInChildren<SpriteRenderer>())
                if (!InWeapons(c.transform) && c.tag != "DontChangeColor") c.color = col;

            // Later gear - teleporter, police tape, particles - re-applies from myMaterial.
            root.GetComponent<CharacterInformation>().myMaterial = mat;

            // Hits flash via the start color/material, not the current ones.
            foreach (var c in root.GetComponentsInChildren<SetColorWhenDamaged>(true))
            {
                // Sprites flash from a start colour and meshes from a start material, so each gets
                // its own kind.
                if (c.GetComponent<SpriteRenderer>() != null && !InWeapons(c.transform) && c.tag != "DontChangeColor") c.startColor = col;
                if (c.GetComponent<MeshRenderer>() != null) c.startMat = mat;
            }

            // These cache their start material or colour.
            foreach (var c in root.GetComponentsInChildren<SetLinePositions>(true))
                if (!InWeapons(c.transform)) lineStartMatField.SetValue(c, line);
            foreach (var c in root.GetComponentsInChildren<BlockAnimation>(true))
                blockStartColorField.SetValue(c, col);
            foreach (var c in root.GetComponentsInChildren<SetImageColor>(true))
            {
                var img = c.GetComponent<Image>();
                if (img != null) img.color = col;
            }
            foreach (var c in root.GetComponentsInChildren<SetParticleColor>(true))
            {
                var psr = c.GetComponent<ParticleSystemRenderer>();
                var ps = c.GetComponent<ParticleSystem>();
                if (c.setMaterialInstead && psr != null) psr.sharedMaterial = mat;
                else if (ps != null) { var m = ps.main; m.startColor = col; }
            }

            Pattern.WearHead(root, pat);
            SetWinColour(UnityEngine.Object.FindObjectOfType<WinCounterUI>(), player.playerID, col, pat);
        }

        internal static void SetWinColour(WinCounterUI win, int slot, Color col, Pattern pattern = null)
        {
            // The fields are private and looked up by name. If either is missing, the win counter
            // is left as it is.
            if (win == null || winColorsField == null || winTextsField == null) return;
            Color[] colors = winColorsField.GetValue(win) as Color[];
            TextMeshProUGUI[] texts = winTextsField.GetValue(win) as TextMeshProUGUI[];
            if (colors != null && slot < colors.Length)
                colors[slot] = col;
            if (texts != null && slot < texts.Length && texts[slot] != null)
                texts[slot].color = Pattern.Digits(texts[slot], pattern, col);
        }

        internal static bool InWeapons(Transform t) { return t.GetComponentInParent<Weapons>() != null; }
        private static readonly System.Reflection.FieldInfo lineStartMatField  = Private(typeof(SetLinePositions), "startMat");
        internal static readonly System.Reflection.FieldInfo blockStartColorField = Private(typeof(BlockAnimation), "startColor");
    }

    [HarmonyPatch(typeof(ControllerHandler), "CreatePlayer")]
    internal static class CreatePlayerPatch
    {
        /// <summary>
        /// This runs after the game creates a player, so the seat's playerID is already set.
        /// </summary>
        static void Postfix(Controller __result)
        {
            if (__result == null) return;

            // Online matches are left to the game's own colouring.
            if (MatchmakingHandler.IsNetworkMatch) return;

            Palette.OnJoined(__result);
        }
    }

    [HarmonyPatch(typeof(PunchForce), "OnCollisionEnter")]
    internal static class PunchPatch
    {
        // Remembers whether this is the punch's first touch on a can.
        static void Prefix(Collision collision, Fighting ___fighting, out bool __state)
        {
            if (___fighting == null || collision.rigidbody == null)
            { __state = false; return; }
            if (collision.rigidbody.GetComponent<Can>() == null)
            { __state = false; return; }
            // True only when this rigidbody isn't yet in the hit list, which makes this contact
            // the punch's first touch on the can.
            __state = !___fighting.attackedNonTargetRigs.Contains(collision.rigidbody);
        }

        static void Postfix(PunchForce __instance, Collision collision,
                            Fighting ___fighting, bool __state)
        {
            // Counts the punch only if the game itself added the can to its hit list during this
            // contact. A single punch is therefore counted once at most.
            if (!__state || !___fighting.attackedNonTargetRigs.Contains(collision.rigidbody)) return;

            if (MatchmakingHandler.IsNetworkMatch) return;

            Controller by = __instance.transform.root.GetComponent<Controller>();
            // Only human players in the handler's list count.
            if (by == null || by.isAI || ControllerHandler.Instance == null
                || !ControllerHandler.Instance.players.Contains(by)) return;
            // Falls back to the can's position when the collision reports no contact points.
            Vector3 at = collision.contacts.Length > 0 ? collision.contacts[0].point : collision.transform.position;
            collision.rigidbody.GetComponent<Can>().OnPunched(by, __instance, at);
        }
    }
}
