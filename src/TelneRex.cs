/*
 * Turns a JSON text into a Meta record of collider boxes, snap points, render parts, hinged
 * interactive components, effect anchors, build cost and placement flags. Read parses the text
 * with Json.Parse, copies root scalars through the Json.S, F and B accessors, then walks each
 * object array and builds typed entries, using Box for every collider entry. Nested components
 * repeat the same part and box parsing at their own level. Read makes no further calls, so one
 * call per text gives a finished Meta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TelneRex
{
    // ############################################################################
    //  DATA
    // ############################################################################

    internal class MetaSnap
    { public string name; public float[] position_blender_z_up; public float facing_degrees; }

    /// <summary>
    /// Holds both the Blender-space values (center, size, quaternion, Z rotation) and the
    /// Unity-space copies exactly as given in the JSON, with no conversion between them.
    /// </summary>
    internal class MetaBox
    {
        public string name;
        public float[] center, size, rotation_quaternion_blender_wxyz;
        public float rotation_z_degrees;
        public float[] center_unity_xyz, size_unity_xyz, rotation_unity_xyzw;
    }

    internal class MetaPart
    { public string model, material_role; }

    /// <summary>
    /// One hinged interactive component: its own render parts and collider boxes plus the hinge
    /// point and how far it opens.
    /// </summary>
    internal class MetaLeaf
    {
        public string name;
        public MetaPart[] render_parts;
        public float[] hinge_blender_z_up;
        public float open_degrees;
        public MetaBox[] boxes;
    }

    internal class Meta
    {
        public string schema, name, label, import_contract_revision, kind, exact_collision_model;
        public float radius_m, height_m, angle_degrees, pitch_degrees, ground_offset;
        public bool inverse;
        public MetaSnap[] snap_points;
        public MetaBox[] box_colliders_blender_z_up;
        public MetaPart[] render_parts;
        public MetaLeaf[] interactive_components;
        public MetaSnap[] effect_anchors;
        public MetaBox cauldron_target;
        /// <summary>
        /// Created non-null, so a record with no valid cost entries ends up with an empty list
        /// rather than null.
        /// </summary>
        public List<KeyValuePair<string, int>> cost = new List<KeyValuePair<string, int>>();
        public string station, material;
        public float health;
        /// <summary>
        /// has_ground_only records whether the key was present at all, so callers can tell a
        /// missing flag apart from an explicit false in ground_only.
        /// </summary>
        public bool ground_only, has_ground_only;

        /// <summary>
        /// Reads every box key straight through the Json accessors; Read uses it for top-level
        /// colliders, component colliders and cauldron_target alike.
        /// </summary>
        internal static MetaBox Box(Dictionary<string, object> o)
        {
            return new MetaBox
            {
                name = Json.S(o, "name"),
                center = Json.Floats(o, "center"),
                size = Json.Floats(o, "size"),
                rotation_z_degrees = Json.F(o, "rotation_z_degrees"),
                rotation_quaternion_blender_wxyz = Json.Floats(o, "rotation_quaternion_blender_wxyz"),
                center_unity_xyz = Json.Floats(o, "center_unity_xyz"),
                size_unity_xyz = Json.Floats(o, "size_unity_xyz"),
                rotation_unity_xyzw = Json.Floats(o, "rotation_unity_xyzw")
            };
        }

        internal static Meta Read(string text)
        {
            var r = Json.Parse(text) as Dictionary<string, object>;
            // A root that is not a JSON object (an array, a number, or a failed parse) yields null
            // instead of a partial record.
            if (r == null) return null;
            // Pitch falls back to pitch_family_degrees only when pitch_degrees is absent; if both
            // keys are present, pitch_degrees wins.
            var m = new Meta
            {
                schema = Json.S(r, "schema"),
                name = Json.S(r, "name"),
                label = Json.S(r, "label"),
                import_contract_revision = Json.S(r, "import_contract_revision"),
                kind = Json.S(r, "kind"),
                exact_collision_model = Json.S(r, "exact_collision_model"),
                radius_m = Json.F(r, "radius_m"),
                height_m = Json.F(r, "height_m"),
                angle_degrees = Json.F(r, "angle_degrees"),
                pitch_degrees = r.ContainsKey("pitch_degrees") ? Json.F(r, "pitch_degrees") : Json.F(r, "pitch_family_degrees"),
                inverse = Json.B(r, "inverse"),
                ground_offset = Json.F(r, "placement_ground_offset_m")
            };
            var parts = new List<MetaPart>();
            foreach (var p in Json.Objects(r, "render_parts"))
                parts.Add(new MetaPart { model = Json.S(p, "model"), material_role = Json.S(p, "material_role") });
            m.render_parts = parts.ToArray();
            var snaps = new List<MetaSnap>();
            foreach (var s in Json.Objects(r, "snap_points"))
                snaps.Add(new MetaSnap { name = Json.S(s, "name"), position_blender_z_up = Json.Floats(s, "position_blender_z_up") });
            m.snap_points = snaps.ToArray();
            var boxes = new List<MetaBox>();
            foreach (var b in Json.Objects(r, "box_colliders_blender_z_up"))
                boxes.Add(Box(b));
            m.box_colliders_blender_z_up = boxes.ToArray();
            var leaves = new List<MetaLeaf>();
            foreach (var l in Json.Objects(r, "interactive_components"))
            {
                var lp = new List<MetaPart>();
                foreach (var p in Json.Objects(l, "render_parts"))
                    lp.Add(new MetaPart { model = Json.S(p, "model"), material_role = Json.S(p, "material_role") });
                var lb = new List<MetaBox>();
                foreach (var b in Json.Objects(l, "box_colliders_blender_z_up"))
                    lb.Add(Box(b));
                // A component without open_degrees opens to 90 degrees; an explicit 0 is kept as
                // 0.
                leaves.Add(new MetaLeaf { name = Json.S(l, "name"), render_parts = lp.ToArray(), hinge_blender_z_up = Json.Floats(l, "hinge_blender_z_up"), open_degrees = l.ContainsKey("open_degrees") ? Json.F(l, "open_degrees") : 90f, boxes = lb.ToArray() });
            }
            m.interactive_components = leaves.ToArray();
            // Anchors missing facing_degrees face 0 degrees.
            var ea = new List<MetaSnap>();
            foreach (var s in Json.Objects(r, "effect_anchors"))
                ea.Add(new MetaSnap { name = Json.S(s, "name"), position_blender_z_up = Json.Floats(s, "position_blender_z_up"), facing_degrees = s.ContainsKey("facing_degrees") ? Json.F(s, "facing_degrees") : 0f });
            m.effect_anchors = ea.ToArray();
            object ct;
            // Only an object value becomes a target; any other value leaves cauldron_target null.
            if (r.TryGetValue("cauldron_target", out ct) && ct is Dictionary<string, object>)
                m.cauldron_target = Box((Dictionary<string, object>)ct);
            foreach (var c in Json.Objects(r, "cost"))
            {
                string item = Json.S(c, "item");
                // Math.Round rounds halves to even, so 2.5 gives 2, 3.5 gives 4 and 0.4 gives 0,
                // which the check below then drops together with entries lacking an item name.
                int amount = (int)Math.Round(Json.F(c, "amount"));
                if (!string.IsNullOrEmpty(item) && amount > 0)
                    m.cost.Add(new KeyValuePair<string, int>(item, amount));
            }
            m.station = Json.S(r, "station");
            m.material = Json.S(r, "material");
            m.health = Json.F(r, "health");
            m.has_ground_only = r.ContainsKey("ground_only");
            m.ground_only = Json.B(r, "ground_only");
            return m;
        }
    }
}
