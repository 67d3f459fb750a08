/*
 * Builds the car's driving spec from a base variant plus one picked part per slot, and previews
 * its performance. The static constructor fills the part catalogue and sets each slot to option 0.
 * Load reads the variants resource and saved choices once, and Save writes the choices back.
 * Resolve adds each picked part's deltas to the variant's figures, and QuickStats turns the result
 * into 0-60 time, top speed and cornering grip.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HypercarX
{
    // One variant line (mirrors Resources/variants.json; that file is the editable source of truth).
    [Serializable]
    public class VariantData
    {
        public string id, name;
        public float mass, powerKW, torque, gear, wheelD, mu, cd, cl, area, crr, spring, travel, clearance;
        public float battery, zero60, topKmh, rangeKm;
    }

    /// <summary>
    /// Wrapper object, since JsonUtility parses an object rather than a bare top-level array.
    /// </summary>
    [Serializable] public class VariantList { public VariantData[] variants; }

    // A modification catalogue entry: the change plus the trade-off it forces.
    public class PartOption
    {
        public string name, pro, con;
        /// <summary>
        /// Added to the variant's figures in Resolve; zero means no change. dBrake adds to a brake
        /// scale that starts at 1.
        /// </summary>
        public float dMass, dPowerKW, dTorque, dMu, dCd, dCl, dCrr, dBrake;
        public Color tint = Color.clear;
        public PartOption(string n, string p, string c) { name = n; pro = p; con = c; }
    }

    public static class Garage
    {
        public static VariantData[] Variants;
        /// <summary>
        /// Index into Variants; Resolve clamps it, so an out-of-range saved value picks the nearest
        /// end.
        /// </summary>
        public static int variant = 2;
        public static readonly Dictionary<string, PartOption[]> Parts = new Dictionary<string, PartOption[]>();
        /// <summary>
        /// Slot name mapped to an index into that slot's Parts array.
        /// </summary>
        public static readonly Dictionary<string, int> Picked = new Dictionary<string, int>();
        public static readonly string[] Slots = { "Wheels", "Tyres", "Aero", "Motors", "Battery", "Brakes" };

        // Paint catalogue.
        public static readonly Color[] Paints =
        {
            new Color(0.05f, 0.55f, 0.55f), // teal pearl (default)
            new Color(0.75f, 0.05f, 0.05f), // rosso
            new Color(0.95f, 0.6f, 0.05f),  // orange
            new Color(0.1f, 0.2f, 0.75f),   // cobalt
            new Color(0.9f, 0.9f, 0.92f),   // white
            new Color(0.06f, 0.06f, 0.07f), // stealth black
            new Color(0.45f, 0.1f, 0.6f)    // ultraviolet
        };
        /// <summary>
        /// Matches Paints entry for entry, seven each.
        /// </summary>
        public static readonly string[] PaintNames = { "Teal Pearl", "Rosso", "Solar Orange", "Cobalt", "Ice White", "Stealth Black", "Ultraviolet" };
        public static int paint = 0;                 // persisted
        public static int p2Variant = 1, p2Paint = 1; // second player: rosso

        static Garage()
        {
            Parts["Wheels"] = new[]
            {
                new PartOption("20\" Forged Al", "Balanced unsprung mass, good ride", "Not the lightest option"),
                new PartOption("21\" Carbon", "-18 kg unsprung, sharper response", "$22k per set, cracks on kerbs"){dMass=-18, dMu=0.03f},
                new PartOption("18\" Rally", "Tall sidewalls soak up rough roads", "+22 kg, slower steering, less grip"){dMass=22, dMu=-0.15f}
            };
            Parts["Tyres"] = new[]
            {
                new PartOption("Performance", "All-weather, 40k km life", "Grip fades on track"),
                new PartOption("Semi-slick", "+15% grip, faster laps", "Unsafe in rain, 8k km life"){dMu=0.20f, dCrr=0.002f},
                new PartOption("Eco low-RR", "+8-10% range", "Longer braking, less cornering grip"){dMu=-0.20f, dCrr=-0.004f}
            };
            Parts["Aero"] = new[]
            {
                new PartOption("Active wing", "DRS on straights, downforce in turns", "Actuators add complexity"),
                new PartOption("Track pack", "2.5x downforce, 3 g+ corners", "More drag: lower top speed and range"){dCl=1.2f, dCd=0.13f, dMass=18},
                new PartOption("Slick / no wing", "Lowest drag, best range", "Rear goes light at speed"){dCl=-0.7f, dCd=-0.05f, dMass=-28}
            };
            Parts["Motors"] = new[]
            {
                new PartOption("Stock quad", "Torque vectoring on every wheel", "Heavy, heat at full power"),
                new PartOption("Overboost +350 kW", "Sub-2 s 0-60 potential", "Traction-limited, +35 kg, thermal derate"){dPowerKW=350, dTorque=300, dMass=35},
                new PartOption("Dual 600 kW", "-48 kg, cheaper, simpler", "Half the power, no per-wheel vectoring"){dPowerKW=-500, dTorque=-600, dMass=-48}
            };
            Parts["Battery"] = new[]
            {
                new PartOption("110 kWh NMC", "~750 km range", "~525 kg pack"),
                new PartOption("80 kWh LFP", "-90 kg, long cycle life", "Range drops ~25%"){dMass=-90},
                new PartOption("130 kWh solid-state", "Lighter and more energy (2035 tech)", "Not production-ready, very expensive"){dMass=-120}
            };
            Parts["Brakes"] = new[]
            {
                new PartOption("Carbon-ceramic", "Fade-free, -20 kg vs iron", "$15k to replace, weak when cold"),
                new PartOption("Cast iron", "Cheap, strong cold bite", "+20 kg unsprung, fades on track"){dMass=20, dBrake=-0.15f}
            };
            // Gives Picked a key for every slot from the start.
            foreach (var s in Slots) Picked[s] = 0;
        }

        public static void Load()
        {
            // Runs once; later calls keep the in-memory choices instead of re-reading PlayerPrefs.
            if (Variants != null) return;
            var txt = Resources.Load<TextAsset>("variants");
            Variants = JsonUtility.FromJson<VariantList>(txt.text).variants;
            variant = PlayerPrefs.GetInt("hx_variant", 2);
            paint = PlayerPrefs.GetInt("hx_paint", 0);
            // Clamped so a saved index beyond a slot's options falls back to the last one: a
            // stored 2 for Brakes, which has two options, becomes 1.
            foreach (var s in Slots) Picked[s] = Mathf.Clamp(PlayerPrefs.GetInt("hx_part_" + s, 0), 0, Parts[s].Length - 1);
        }

        public static void Save()
        {
            PlayerPrefs.SetInt("hx_variant", variant);
            PlayerPrefs.SetInt("hx_paint", paint);
            foreach (var s in Slots) PlayerPrefs.SetInt("hx_part_" + s, Picked[s]);
            PlayerPrefs.Save();
        }

        public static ResolvedSpec Resolve()
        {
            return Resolve(variant, true);
        }

        public static ResolvedSpec Resolve(int variantIndex, bool withParts)
        {
            Load();
            // Load is called first so Variants is filled; the index clamp keeps any value in
            // range.
            var v = Variants[Mathf.Clamp(variantIndex, 0, Variants.Length - 1)];
            float mass = v.mass, pKW = v.powerKW, torque = v.torque, mu = v.mu, cd = v.cd, cl = v.cl, crr = v.crr;
            float brake = 1f;
            // With withParts false, the bare variant is returned with brake scale 1.
            if (withParts) foreach (var s in Slots)
                {
                    var p = Parts[s][Picked[s]];
                    mass += p.dMass; pKW += p.dPowerKW; torque += p.dTorque; mu += p.dMu; cd += p.dCd; cl += p.dCl; crr += p.dCrr; brake += p.dBrake;
                }
            // Downforce is floored at 0 and rolling resistance at 0.004, so stacked negative
            // deltas stop there; the slick pack's -0.7 on a base cl below 0.7 gives 0. Cast iron
            // brakes give brakeScale 0.85.
            return new ResolvedSpec
            {
                title = v.id + " · " + v.name,
                mass = mass, powerW = pKW * 1000f, torque = torque, gear = v.gear,
                radius = v.wheelD * 0.5f, mu = mu, cd = cd, cl = Mathf.Max(0, cl),
                area = v.area, crr = Mathf.Max(0.004f, crr), brakeScale = brake,
                travel = v.travel, rpmMax = 21000, wheelD = v.wheelD
            };
        }

        // Physics preview for the garage: 0-60 mph (s), top speed, cornering g at 250 km/h.
        public static Vector3 QuickStats(ResolvedSpec s)
        {
            float g = 9.81f;
            // Launch acceleration when grip is the limit.
            float a0 = s.mu * g;
            float wheelPower = s.powerW * 0.92f;
            // 26.82 m/s is 60 mph. The first term is the time at full grip. The second, m·v²/(2P),
            // is the time at constant wheel power, and only its excess over the grip time is
            // added, weighted by 0.6.
            float zero60 = 26.82f / a0 + Mathf.Max(0, (26.82f * 26.82f / 2f / (wheelPower / s.mass) - 26.82f / a0)) * 0.6f;
            // Top speed: drag balance.
            float lo = 1f, hi = 200f;
            // Bisects 60 times over 1 to 200 m/s. Where wheel power still exceeds drag force times
            // speed, the car can go faster, so lo rises. Drag is an aero term in speed squared
            // plus rolling resistance crr·m·g.
            for (int i = 0; i < 60; i++) { float mid = (lo + hi) / 2; float drag = 0.6125f * mid * mid * s.cd * s.area + s.crr * s.mass * g; if (wheelPower > drag * mid) lo = mid; else hi = mid; }
            // Top speed is also capped by the motor's highest rpm through the gear ratio to wheel
            // speed; with a 0.35 m radius and a gear of 10, that gives about 77 m/s.
            float topMs = Mathf.Min(lo, (s.rpmMax * 2 * Mathf.PI / 60f / s.gear) * s.radius);
            // Downforce at 250 km/h, about 69.4 m/s, from the same aero term using cl instead of
            // cd.
            float fAero = 0.6125f * (250f / 3.6f) * (250f / 3.6f) * s.cl * s.area;
            // Cornering grip in g: mu scaled by how much downforce adds to the car's weight.
            float grip250 = s.mu * (s.mass * g + fAero) / (s.mass * g);
            // x holds 0-60 seconds, y top speed in km/h, z cornering g.
            return new Vector3(zero60, topMs * 3.6f, grip250);
        }
    }
}
