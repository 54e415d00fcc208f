/*
 * Implements an in-game light editor as an IMGUI overlay over the light override store `_lightOv`.
 * All edits go through the shared selection `_editSel`, which holds either a scene `Light` (edited
 * through an override entry) or an added light entry. Key handlers select, aim, rotate, add,
 * delete and reset lights. `StepParam` reads a numbered parameter slot through `ParamValue`,
 * changes it, and writes it back through `SetParam`; each handler then calls `Edited()`.
 * `DrawLightEditor` draws world-space markers and gizmos through `Project` and `Line3`, and
 * `DrawEditorPanel` renders the text panel with each slot formatted by `ParamText`.
 */
using BepInEx;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// With toGame false, only the user's own entry is removed, so shipped values can take
        /// effect again. With toGame true, the entry is reset to the game's values. Added lights
        /// have no game values, so they are not reset here.
        /// </summary>
        private void ResetSelected(bool toGame)
        {
            if (this._editSel == null)
            {
                return;
            }
            if (this._editSel.IsAdded)
            {
                Toast("Keypad 3 deletes an added light");
                return;
            }
            var identity = LightIdentity(this._editSel.Light);
            string key = LightOverrides.KeyOf(identity.Item1, identity.Item2);
            if (toGame)
            {
                this._lightOv.ResetToGame(EditEntryFor(this._editSel.Light));
                Toast("Reset to the game's values (Shift+Keypad 0)");
            }
            else
            {
                // Looks up the user entry first by the light's identity key. If none exists, it
                // falls back to the key of the effective entry; with no effective entry, it passes
                // an empty key.
                LightOverrideEntry entry = this._lightOv.UserEntry(key) ?? this._lightOv.UserEntry(EffectiveEntry(this._editSel.Light)?.Key ?? "");
                bool removed = entry != null && this._lightOv.ResetUser(entry.Key);
                Toast(removed ? "Your edit removed (shipped values, if any, apply again)" : "No edit of yours on this light (Shift+Keypad 0: back to the game's values)");
            }
            Edited();
        }

        private void AimSelected()
        {
            if (this._editSel == null)
            {
                return;
            }
            // The camera's forward vector becomes the stored emission normal, rounded
            // component-wise by `Arr`.
            Vector3 forward = this._camera.transform.forward;
            if (this._editSel.IsAdded)
            {
                // The selection is re-pointed to whatever `EditAdded` returns, so this edit and
                // later ones land on that same entry.
                LightAddEntry added = this._lightOv.EditAdded(this._editSel.Added);
                this._editSel.Added = added;
                added.Normal = Arr(forward);
            }
            else
            {
                EditEntryFor(this._editSel.Light).Normal = Arr(forward);
            }
            Toast("Emission direction = view direction");
            Edited();
        }

        /// <summary>
        /// Rotates the stored tangent by deg degrees about the light's normal, which turns a rect
        /// light around its facing direction. When no tangent is stored, the rotation starts from
        /// the default tangent for that normal.
        /// </summary>
        private void RotateSelected(float deg)
        {
            if (this._editSel == null)
            {
                return;
            }
            if (this._editSel.IsAdded)
            {
                LightAddEntry added = this._lightOv.EditAdded(this._editSel.Added);
                this._editSel.Added = added;
                // An added light with no stored normal is treated as facing straight down.
                Vector3 normal = LightOverrides.Vec(added.Normal, Vector3.down).normalized;
                added.Tangent = Arr(Quaternion.AngleAxis(deg, normal) * LightOverrides.Vec(added.Tangent, LightOverrides.DefaultTangent(normal)));
            }
            else
            {
                LightOverrideEntry entry = EditEntryFor(this._editSel.Light);
                // A game spot light defaults its normal to its own forward axis; every other game
                // light defaults to down. `DrawSelected` uses the same defaults.
                Vector3 fallback = this._editSel.Light.type == LightType.Spot ? this._editSel.Light.transform.forward : Vector3.down;
                Vector3 normal = LightOverrides.Vec(entry.Normal, fallback).normalized;
                entry.Tangent = Arr(Quaternion.AngleAxis(deg, normal) * LightOverrides.Vec(entry.Tangent, LightOverrides.DefaultTangent(normal)));
            }
            Edited();
        }

        private void AddLightAtCrosshair()
        {
            Transform view = this._camera.transform;
            Vector3 position;
            Vector3 normal;
            RaycastHit hit;
            // The raycast reaches up to 200 m, hits all layers (mask -1) and ignores trigger
            // colliders.
            if (Physics.Raycast(view.position, view.forward, out hit, 200f, -1, QueryTriggerInteraction.Ignore))
            {
                // Offsetting 2 cm along the surface normal keeps the light just in front of the
                // hit surface, facing away from it.
                position = hit.point + hit.normal * 0.02f;
                normal = hit.normal;
            }
            else
            {
                // On a miss, the light is placed 3 m ahead and faces back toward the camera.
                position = view.position + view.forward * 3f;
                normal = -view.forward;
            }
            LightAddEntry entry = new LightAddEntry
            {
                Id = string.Format("user-{0:HHmmss}-{1:D3}", DateTime.Now, UnityEngine.Random.Range(0, 1000)),
                Kind = "area",
                Pos = Arr(position),
                Shape = "rect",
                Size = new float[] { 0.5f, 0.5f },
                Normal = Arr(normal),
                Color = new float[] { 1f, 1f, 1f },
                Intensity = 1f,
                Range = 8f,
                Note = "added in the editor"
            };
            this._lightOv.AddUserLight(entry);
            // The new light becomes the selection at once, so the parameter keys act on it
            // immediately.
            this._editSel = new Plugin.EditTarget { Added = entry };
            Toast("Added a 0.5 m rect light at the crosshair (Keypad 3 deletes it)");
            Edited();
        }

        private void DeleteSelectedAdded()
        {
            if (this._editSel == null || !this._editSel.IsAdded)
            {
                Toast("Select an added light first");
                return;
            }
            // When `RemoveUserAdded` does not remove the light, the toast treats it as shipped. It
            // is then kept and marked Disabled through the entry returned by `EditAdded`.
            if (this._lightOv.RemoveUserAdded(this._editSel.Added.Id))
            {
                Toast("Deleted '" + this._editSel.Added.Id + "'");
            }
            else
            {
                LightAddEntry added = this._lightOv.EditAdded(this._editSel.Added);
                added.Disabled = true;
                Toast("Shipped light '" + added.Id + "' disabled (your file)");
            }
            // The selection is cleared after both deleting and disabling.
            this._editSel = null;
            Edited();
        }

        private static float[] Arr(Vector3 v)
        {
            // Each component is rounded by `LightOverrides.Round` before it is stored.
            return new float[] { LightOverrides.Round(v.x), LightOverrides.Round(v.y), LightOverrides.Round(v.z) };
        }

        /// <summary>
        /// Slot map: 0 intensity, 1–3 red/green/blue, 4 range, 5 shadows, 6 disabled, 7 shape code,
        /// 8 and 9 width and height, 13 reach, 14 surfaces, 15 medium. Any other slot is axis p - 10
        /// of the position (added light) or offset (game light).
        /// </summary>
        private float ParamValue(int p)
        {
            if (this._editSel == null)
            {
                // With nothing selected, slots 6, 7 and those from 10 on read 0, and the
                // rest read 1.
                if (p == 7)
                {
                    return 0f;
                }
                return (p < 10 && p != 6) ? 1f : 0f;
            }
            // An added light reports absolute stored values with fixed defaults: intensity 1,
            // colour 1, range 10, size 0.5.
            if (this._editSel.IsAdded)
            {
                LightAddEntry added = this._editSel.Added;
                switch (p)
                {
                    case 0:
                        // Slots 13 to 15 do not apply to added lights and read as fixed values;
                        // `SetParam` ignores writes to them.
                        return added.Intensity ?? 1f;
                    case 1:
                    case 2:
                    case 3:
                        if (added.Color == null || added.Color.Length < 3)
                        {
                            return 1f;
                        }
                        return added.Color[p - 1];
                    case 4:
                        return added.Range ?? 10f;
                    case 5:
                        return added.Shadows == false ? 0f : 1f;
                    case 6:
                        return added.Disabled == true ? 1f : 0f;
                    case 7:
                        // Shape code 0 is lifted to 1, so an added light always reports a shape.
                        return Mathf.Max(LightOverrides.ShapeCode(added.Shape), 1);
                    case 8:
                        if (added.Size == null || added.Size.Length == 0)
                        {
                            return 0.5f;
                        }
                        return added.Size[0];
                    case 9:
                        // A one-element Size counts as square: height falls back to the width. For
                        // example, Size [0.8] reads 0.8 for both slot 8 and slot 9.
                        if (added.Size != null && added.Size.Length > 1)
                        {
                            return added.Size[1];
                        }
                        if (added.Size == null || added.Size.Length == 0)
                        {
                            return 0.5f;
                        }
                        return added.Size[0];
                    case 13:
                    case 15:
                        return 1f;
                    case 14:
                        return 0f;
                    default:
                        return added.Position[p - 10];
                }
            }
            // For game lights, slots 0 to 6 and 13 to 15 come from the resolved result, while
            // shape, size and offset come from the effective entry.
            LightOverrideEntry entry = EffectiveEntry(this._editSel.Light);
            Plugin.LightResolved resolved = ResolvedFor(this._editSel.Light);
            switch (p)
            {
                case 0:
                    return resolved.Intensity;
                case 1:
                case 2:
                case 3:
                    return resolved.Color[p - 1];
                case 4:
                    return resolved.Range;
                case 5:
                    return resolved.Shadows == false ? 0f : 1f;
                case 6:
                    return resolved.Disabled ? 1f : 0f;
                case 13:
                    return resolved.Reach;
                case 14:
                    // This mapping is inverted: Surfaces true reads 0. `SetParam` stores `Surfaces
                    // = v <= 0.5`, so the round trip is consistent.
                    return resolved.Surfaces ? 0f : 1f;
                case 15:
                    return resolved.Medium;
                case 7:
                    return LightOverrides.ShapeCode(entry?.Shape);
                case 8:
                    if (entry?.Size == null || entry.Size.Length == 0)
                    {
                        // A game light with no stored size reads 0.3 m, unlike the 0.5 m used for
                        // added lights.
                        return 0.3f;
                    }
                    return entry.Size[0];
                case 9:
                    if (entry?.Size != null && entry.Size.Length > 1)
                    {
                        return entry.Size[1];
                    }
                    if (entry?.Size == null || entry.Size.Length == 0)
                    {
                        return 0.3f;
                    }
                    return entry.Size[0];
                default:
                    if (entry == null)
                    {
                        return 0f;
                    }
                    // Slots 10 to 12 read the x, y and z of the stored offset, and read 0 when no
                    // entry exists.
                    return LightOverrides.Vec(entry.Offset, Vector3.zero)[p - 10];
            }
        }

        private void SetParam(int p, float v)
        {
            if (this._editSel == null || this._lightOv == null)
            {
                return;
            }

            if (this._editSel.IsAdded)
            {
                // `EditAdded` returns the entry that will be edited, and the selection is moved
                // onto it before any field changes.
                LightAddEntry added = this._lightOv.EditAdded(this._editSel.Added);
                this._editSel.Added = added;
                switch (p)
                {
                    case 13:
                    case 14:
                    case 15:
                        break;
                    case 0:
                        added.Intensity = Mathf.Max(0f, v);
                        break;
                    case 1:
                    case 2:
                    case 3:
                        // A missing or short colour array is replaced by white before the single
                        // channel is written, so the other channels read 1.
                        added.Color = (added.Color != null && added.Color.Length >= 3) ? added.Color : new float[] { 1f, 1f, 1f };
                        added.Color[p - 1] = Mathf.Max(0f, v);
                        break;
                    case 4:
                        // Added lights keep range at least 0.1; game lights keep it at least 0.05.
                        added.Range = Mathf.Max(0.1f, v);
                        break;
                    case 5:
                        // Shadows on is stored as null and off as false. Disabled is stored as
                        // true or null. Only non-default states are written.
                        added.Shadows = v > 0.5f ? (bool?)null : false;
                        break;
                    case 6:
                        added.Disabled = v > 0.5f ? true : (bool?)null;
                        break;
                    case 7:
                        // Added lights are clamped to shape codes 1 to 3, so they can never lose
                        // their shape.
                        added.Shape = LightOverrides.ShapeNames[Mathf.Clamp(Mathf.RoundToInt(v), 1, 3)];
                        break;
                    case 8:
                    case 9:
                        {
                            // When no two-element size exists yet, both values are seeded from the
                            // current reads. Changing one dimension then keeps the other at its
                            // displayed value.
                            float[] size = (added.Size != null && added.Size.Length >= 2) ? added.Size : new float[] { ParamValue(8), ParamValue(9) };
                            size[p - 8] = Mathf.Max(0.01f, v);
                            added.Size = size;
                            break;
                        }
                    default:
                        {
                            // The position is changed on one axis (p - 10) and written back to Pos
                            // as a rounded array.
                            Vector3 position = added.Position;
                            position[p - 10] = v;
                            added.Pos = Arr(position);
                            break;
                        }
                }
                Edited();
                return;
            }

            Light light = this._editSel.Light;
            LightOverrideEntry entry = EditEntryFor(light);
            switch (p)
            {
                case 0:
                    entry.Intensity = Mathf.Max(0f, v);
                    break;
                case 1:
                case 2:
                case 3:
                    {
                        // The colour array is seeded from the resolved colour, so editing one
                        // channel keeps the other two at their current resolved values.
                        Vector3 color = ResolvedFor(light).Color;
                        entry.Color = (entry.Color != null && entry.Color.Length >= 3) ? entry.Color : new float[] { color.x, color.y, color.z };
                        entry.Color[p - 1] = Mathf.Max(0f, v);
                        break;
                    }
                case 4:
                    entry.Range = Mathf.Max(0.05f, v);
                    break;
                case 5:
                    entry.Shadows = v > 0.5f;
                    break;
                case 6:
                    entry.Disabled = v > 0.5f;
                    break;
                case 13:
                    // Reach is clamped to 0..1 and snapped to quarters. For example, 0.6 becomes
                    // round(2.4)/4 = 0.5.
                    entry.Reach = Mathf.Round(Mathf.Clamp01(v) * 4f) / 4f;
                    break;
                case 14:
                    entry.Surfaces = v <= 0.5f;
                    break;
                case 15:
                    entry.Medium = Mathf.Max(0f, v);
                    break;
                case 7:
                    {
                        // Shape 0 clears the stored shape. When another shape is chosen and no
                        // size exists yet, `ShapeDefaults` supplies one.
                        int shape = Mathf.Clamp(Mathf.RoundToInt(v), 0, 3);
                        entry.Shape = shape == 0 ? null : LightOverrides.ShapeNames[shape];
                        if (shape != 0 && entry.Size == null)
                        {
                            ShapeDefaults(light, entry, shape);
                        }
                        break;
                    }
                case 8:
                case 9:
                    {
                        float[] size = (entry.Size != null && entry.Size.Length >= 2) ? entry.Size : new float[] { ParamValue(8), ParamValue(9) };
                        size[p - 8] = Mathf.Max(0.01f, v);
                        entry.Size = size;
                        break;
                    }
                default:
                    {
                        Vector3 offset = LightOverrides.Vec(entry.Offset, Vector3.zero);
                        offset[p - 10] = v;
                        entry.Offset = Arr(offset);
                        break;
                    }
            }
            // Every game-light edit marks the entry as user-sourced.
            entry.Source = "user";
            Edited();
        }

        /// <summary>
        /// Sizes a newly shaped game light from its fixture bounds when `_proxies` has them;
        /// otherwise it falls back to 0.3 m for shape 1 and 0.5 m for the others.
        /// </summary>
        private void ShapeDefaults(Light l, LightOverrideEntry e, int shape)
        {
            Bounds bounds;
            if (this._proxies != null && this._proxies.FixtureBounds.TryGetValue(l, out bounds))
            {
                // Both horizontal extents are clamped to 0.05..4 m. Shape 2 (drawn as a rectangle)
                // uses x by z; other shapes use a square of the smaller side. For example, bounds
                // of 1.2 by 0.4 give [1.2, 0.4] for shape 2 and [0.4, 0.4] otherwise.
                float sizeX = Mathf.Clamp(bounds.size.x, 0.05f, 4f);
                float sizeZ = Mathf.Clamp(bounds.size.z, 0.05f, 4f);
                float side = Mathf.Min(sizeX, sizeZ);
                e.Size = shape == 2
                    ? new float[] { LightOverrides.Round(sizeX), LightOverrides.Round(sizeZ) }
                    : new float[] { LightOverrides.Round(side), LightOverrides.Round(side) };
                // With no offset yet, the light moves to the bounds' centre in x and z and
                // 3 cm below its lowest point, relative to the light's own
                // position.
                if (shape >= 2 && e.Offset == null)
                {
                    Vector3 origin = l.transform.position;
                    e.Offset = Arr(new Vector3(bounds.center.x - origin.x, bounds.min.y - 0.03f - origin.y, bounds.center.z - origin.z));
                }
                // The tangent is reset to world right, aligning the rectangle's width with the
                // bounds' x extent.
                e.Tangent = Arr(Vector3.right);
                return;
            }
            e.Size = shape == 1 ? new float[] { 0.3f, 0.3f } : new float[] { 0.5f, 0.5f };
        }

        /// <summary>
        /// Steps one parameter by one key press: dir gives the direction, and fine scales the step
        /// for the fine modifier.
        /// </summary>
        private void StepParam(int p, int dir, float fine)
        {
            if (this._editSel == null)
            {
                Toast("No light selected (Keypad 5 aims, 4/6 cycle)");
                return;
            }
            float current = ParamValue(p);
            switch (p)
            {
                case 0:
                case 4:
                    // Intensity and range change by a factor rather than a fixed amount. With fine
                    // 1 and dir +1, the factor is 1.1, so 2 becomes 2.2. Zero is lifted to 0.01
                    // first, because a product of zero would never grow.
                    current = Mathf.Max(current, 0.01f) * Mathf.Pow(1f + 0.1f * fine, dir);
                    break;
                case 1:
                case 2:
                case 3:
                    current = Mathf.Max(0f, current + 0.05f * fine * dir);
                    break;
                case 5:
                case 6:
                case 14:
                    // Slots 5, 6 and 14 ignore dir and simply flip between 0 and 1.
                    current = (current > 0.5f) ? 0f : 1f;
                    break;
                case 13:
                    // Reach moves in quarter steps regardless of fine, staying within 0..1.
                    current = Mathf.Clamp01(current + 0.25f * dir);
                    break;
                case 15:
                    current = Mathf.Max(0f, current + 0.1f * fine * dir);
                    break;
                case 7:
                    // Shape cycles through 0 to 3 with wraparound; the +4 keeps the result
                    // non-negative when stepping down from 0. Added lights skip code 0: from 1
                    // going down they land on 3, and from 3 going up they land on 1.
                    current = ((int)current + dir + 4) % 4;
                    if (this._editSel.IsAdded && current == 0f)
                    {
                        current = (dir > 0) ? 1 : 3;
                    }
                    break;
                case 8:
                case 9:
                    current = Mathf.Max(0.01f, current + 0.05f * fine * dir);
                    break;
                default:
                    // Position and offset axes move 5 cm per step, times fine.
                    current += 0.05f * fine * dir;
                    break;
            }
            SetParam(p, current);
        }

        private void DrawLightEditor()
        {
            // While the bench-safety mode is active, the editor draws only when `_editorBenchShow`
            // is set.
            if (!this._editorOn || this._camera == null || (Bench.BenchSafety.Active && !this._editorBenchShow))
            {
                return;
            }

            // Auto-selection happens only on the Layout event, so the selection is in place before
            // the Repaint event of the same GUI pass.
            if (this._editSel == null && this._editorBenchShow && Event.current.type == EventType.Layout)
            {
                this.CycleLight(1);
            }
            // The styles are built lazily on the first call, because `GUI.skin` is only available
            // while IMGUI code is running.
            if (this._editStyle == null)
            {
                this._editStyle = new GUIStyle(GUI.skin.label);
                this._editStyle.fontSize = 17;
                this._editStyle.richText = true;
                this._editStyle.normal.textColor = Color.white;
                this._editSmall = new GUIStyle(GUI.skin.label);
                this._editSmall.fontSize = 13;
                this._editSmall.richText = true;
                this._editSmall.normal.textColor = new Color(1f, 1f, 1f, 0.85f);
            }

            // The caller's `GUI.color` is saved and restored in the finally block, because marker
            // and panel drawing change it.
            Color color = GUI.color;
            try
            {
                if (this._editShowAll)
                {
                    foreach (var candidate in EditCandidates())
                    {
                        Plugin.EditTarget target = candidate.Item1;
                        // Candidates whose second value is above 40, and the currently selected
                        // target, get no marker.
                        if (candidate.Item2 > 40f || SameTarget(target, this._editSel))
                        {
                            continue;
                        }
                        // Directional lights have no meaningful position, so they get no marker.
                        bool directional = target.IsAdded ? string.Equals(target.Added.Kind, "directional", StringComparison.OrdinalIgnoreCase) : target.Light.type == LightType.Directional;
                        if (directional)
                        {
                            continue;
                        }
                        Vector3 v = TargetPosition(target);
                        Vector2 screenPos;
                        if (Project(v, out screenPos))
                        {
                            // Added lights have no resolved data. The `changed` and `off` tests
                            // and the label avoid dereferencing the null result for them.
                            Plugin.LightResolved lightResolved = target.IsAdded ? null : ResolvedFor(target.Light);
                            bool changed = target.IsAdded || lightResolved.Changes;
                            bool off = lightResolved != null && (lightResolved.Disabled || lightResolved.Intensity * lightResolved.Toggle <= 0f);
                            // Marker colours: cyan for added lights, red for disabled lights or
                            // lights whose intensity times toggle is zero or less, amber for
                            // changed lights, faint white for the rest.
                            Color markColor = target.IsAdded ? new Color(0.4f, 1f, 1f, 0.8f) : (off ? new Color(1f, 0.35f, 0.35f, 0.8f) : (changed ? new Color(1f, 0.8f, 0.2f, 0.8f) : new Color(1f, 1f, 1f, 0.55f)));
                            Cross(screenPos, 6f, markColor);
                            GUI.color = markColor;
                            GUI.Label(new Rect(screenPos.x + 6f, screenPos.y - 8f, 420f, 20f), target.IsAdded ? target.Added.Id : target.Light.name + "  [" + lightResolved.Class + (changed ? ": " + lightResolved.PolicyText() : "") + "]", this._editSmall);
                        }
                    }
                }
                if (this._editSel != null && (this._editSel.IsAdded || this._editSel.Light != null))
                {
                    this.DrawSelected();
                }
                this.DrawEditorPanel();
            }
            finally
            {
                GUI.color = color;
            }
        }

        /// <summary>
        /// Draws the selected light's gizmo: its shape outline in its own tangent frame, its facing
        /// normal, an offset line, spot cone rays and a screen-space range circle.
        /// </summary>
        private void DrawSelected()
        {
            Plugin.EditTarget editTarget = this._editSel;
            Color color = new Color(0.3f, 1f, 0.3f, 1f);
            Vector3 center = TargetPosition(editTarget);

            int shape;
            Vector3 normal;
            Vector3 tangent;
            float width;
            float height;
            float range;
            if (editTarget.IsAdded)
            {
                LightAddEntry added = editTarget.Added;
                // Added lights use the same defaults as `ParamValue` and `RotateSelected`: at
                // least shape 1, a downward normal and a range of 10.
                shape = Mathf.Max(LightOverrides.ShapeCode(added.Shape), 1);
                normal = LightOverrides.Vec(added.Normal, Vector3.down).normalized;
                tangent = LightOverrides.Vec(added.Tangent, LightOverrides.DefaultTangent(normal));
                width = ParamValue(8);
                height = ParamValue(9);
                range = added.Range ?? 10f;
            }
            else
            {
                Light light = editTarget.Light;
                LightOverrideEntry entry = EffectiveEntry(light);
                shape = light.type == LightType.Directional ? 0 : LightOverrides.ShapeCode(entry?.Shape);
                normal = LightOverrides.Vec(entry?.Normal, light.type == LightType.Spot ? light.transform.forward : Vector3.down).normalized;
                tangent = LightOverrides.Vec(entry?.Tangent, LightOverrides.DefaultTangent(normal));
                width = ParamValue(8);
                height = ParamValue(9);
                // A game light's stored range is a factor on the light's own range; with no entry,
                // the factor is 1.
                range = light.range * (entry?.Range ?? 1f);
                if (entry != null && entry.HasOffset)
                {
                    // The orange line joins the light's real position to the offset centre it is
                    // drawn at.
                    Line3(light.transform.position, center, new Color(1f, 0.5f, 0.2f, 0.9f));
                }
                if (light.type == LightType.Spot && shape == 0)
                {
                    Vector3 forward = light.transform.forward;
                    Vector3 side = LightOverrides.DefaultTangent(forward);
                    Vector3 up = Vector3.Cross(forward, side);
                    // Eight rays trace the cone edge at 45-degree steps around the axis. Each ray
                    // is forward times cos(half angle) plus a unit direction across the axis times
                    // sin(half angle), drawn out to the range.
                    float halfAngle = light.spotAngle * 0.5f * Mathf.Deg2Rad;
                    for (int i = 0; i < 8; i++)
                    {
                        float around = i * Mathf.PI / 4f;
                        Vector3 ray = (forward * Mathf.Cos(halfAngle) + (side * Mathf.Cos(around) + up * Mathf.Sin(around)) * Mathf.Sin(halfAngle)).normalized;
                        Line3(center, center + ray * range, new Color(1f, 1f, 0.3f, 0.5f));
                    }
                }
            }

            bool directional = editTarget.IsAdded ? string.Equals(editTarget.Added.Kind, "directional", StringComparison.OrdinalIgnoreCase) : editTarget.Light.type == LightType.Directional;
            if (directional)
            {
                return;
            }

            // The tangent is projected onto the plane perpendicular to the normal. If it was
            // nearly parallel to the normal, the remainder normalises to zero and the default
            // tangent is used instead.
            tangent = (tangent - normal * Vector3.Dot(tangent, normal)).normalized;
            if (tangent.sqrMagnitude < 0.5f)
            {
                tangent = LightOverrides.DefaultTangent(normal);
            }
            Vector3 bitangent = Vector3.Cross(normal, tangent);

            // Shape 2 is drawn as a width by height rectangle with one diagonal.
            if (shape == 2)
            {
                Vector3 c1 = center + tangent * (0.5f * width) + bitangent * (0.5f * height);
                Vector3 c2 = center - tangent * (0.5f * width) + bitangent * (0.5f * height);
                Vector3 c3 = center - tangent * (0.5f * width) - bitangent * (0.5f * height);
                Vector3 c4 = center + tangent * (0.5f * width) - bitangent * (0.5f * height);
                Line3(c1, c2, color);
                Line3(c2, c3, color);
                Line3(c3, c4, color);
                Line3(c4, c1, color);
                Line3(c1, c3, new Color(0.3f, 1f, 0.3f, 0.4f));
            }
            else if (shape == 3 || shape == 1)
            {
                // Shape 1 is drawn as three orthogonal circles (a sphere), and shape 3 as one
                // circle in the tangent plane. Both use a radius of half the width and 24 segments
                // of 15 degrees.
                float radius = 0.5f * width;
                var planes = shape == 1
                    ? new[] { (tangent, bitangent), (tangent, normal), (bitangent, normal) }
                    : new[] { (tangent, bitangent) };
                foreach (var plane in planes)
                {
                    Vector3 axisA = plane.Item1;
                    Vector3 axisB = plane.Item2;
                    for (int seg = 0; seg < 24; seg++)
                    {
                        float from = seg * Mathf.PI / 12f;
                        float to = (seg + 1) * Mathf.PI / 12f;
                        Line3(center + (axisA * Mathf.Cos(from) + axisB * Mathf.Sin(from)) * radius, center + (axisA * Mathf.Cos(to) + axisB * Mathf.Sin(to)) * radius, color);
                    }
                }
            }
            // Only shapes 2 and 3 get the 0.5 m blue normal line, since these are the ones with a
            // facing.
            if (shape >= 2)
            {
                Line3(center, center + normal * 0.5f, new Color(0.3f, 0.6f, 1f, 1f));
            }

            Vector2 screen;
            if (!Project(center, out screen))
            {
                return;
            }
            Cross(screen, 10f, color);
            float depth = Vector3.Dot(center - this._camera.transform.position, this._camera.transform.forward);
            // Points at 0.1 or closer in depth are skipped, which avoids dividing by zero or a
            // negative depth below.
            if (depth <= 0.1f)
            {
                return;
            }
            // Converts the world range to pixels at this depth. For example, range 10 m at depth
            // 20 m with a 60° field of view gives 10 / (20 × 0.577) ≈ 0.87, times half of a 1080
            // px height ≈ 468 px. Circles wider than twice the screen width are not drawn.
            float pixels = range / (depth * Mathf.Tan(this._camera.fieldOfView * 0.5f * Mathf.Deg2Rad)) * (Screen.height * 0.5f);
            if (pixels < Screen.width * 2f)
            {
                Circle2(screen, pixels, new Color(0.3f, 1f, 0.3f, 0.55f));
            }
        }

        private void DrawEditorPanel()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("<b>UltraRT light editor</b>  ");
            // The override state reads green when the relight path is active, orange when
            // overrides are on but the relight path is not active, and red when overrides are off.
            sb.Append(this._lightOverrides ? (this._relightActive ? "<color=#8f8>overrides on</color>" : "<color=#fa4>overrides on (relight / pathtrace only)</color>") : "<color=#f66>overrides OFF (Keypad *)</color>");
            if (this._editSolo)
            {
                sb.Append("  <color=#ff8>SOLO</color>");
            }
            if (this.LightTogglesActive)
            {
                // Lists each class toggle as "off" when its factor is 0 or less, and otherwise as
                // "x" with the factor formatted in invariant culture.
                sb.Append("  <color=#ff8>classes: " + ((this._classSolo != null) ? ("only " + this._classSolo + " ") : "")
                + string.Join(" ", from kv in this._classToggles
                                   select kv.Key + ((kv.Value <= 0f) ? " off" : (" x" + kv.Value.ToString("0.##", CultureInfo.InvariantCulture)))) + "</color>");
            }
            // The `?.` and `?? 0` operators let the panel render even before `_lightOv` exists.
            sb.Append(string.Format("\n{0}: {1} overrides ({2} shipped, {3} yours), {4} added; this frame {5} changed, {6} added on, {7} packed", new object[]
            {
            this._lightOv?.Scene,
            this._lightOv?.EffectiveCount ?? 0,
            this._lightOv?.ShippedCount ?? 0,
            this._lightOv?.UserCount ?? 0,
            this._lightOv?.Added.Count ?? 0,
            OverriddenLightCount,
            AddedLightCount,
            this._lightCount
            }));
            Plugin.EditTarget editTarget = this._editSel;
            if (editTarget == null)
            {
                sb.Append("\n\nNo light selected: Keypad 5 selects the light at the crosshair, 4/6 cycle nearby lights.");
            }
            else
            {
                if (editTarget.IsAdded)
                {
                    LightAddEntry lightAddEntry = editTarget.Added;
                    sb.Append("\n\n<b>" + lightAddEntry.Id + "</b>  (added " + (lightAddEntry.Kind ?? "area") + " light, " + lightAddEntry.Origin
                        + (lightAddEntry.Bind != null ? ", bound to " + lightAddEntry.Bind : "") + ")");
                    if (lightAddEntry.Note != null)
                    {
                        sb.Append("\n<i>" + lightAddEntry.Note + "</i>");
                    }
                }
                else
                {
                    Light light = editTarget.Light;
                    var identity = LightIdentity(light);
                    LightOverrideEntry lightOverrideEntry = EffectiveEntry(light);
                    sb.Append(string.Format("\n\n<b>{0}</b>  {1}, {2:F1} m away\n<size=12>{3}</size>", new object[]
                    {
                    light.name,
                    light.type,
                    Vector3.Distance(light.transform.position, this._camera.transform.position),
                    identity.Item1
                    }));
                    sb.Append(string.Format("\ngame: colour ({0:F2}, {1:F2}, {2:F2}) x {3:F2}, range {4:F1} m{5}", new object[]
                    {
                    light.color.r,
                    light.color.g,
                    light.color.b,
                    light.intensity,
                    light.range,
                    (light.type == LightType.Spot) ? string.Format(", spot {0:F0} deg", light.spotAngle) : ""
                    }));
                    Plugin.LightResolved lightResolved = ResolvedFor(light);
                    // An empty Rule string is shown as "(no rule)", and the toggle factor appears
                    // only when it differs from 1.
                    sb.Append("\nclass <b>" + lightResolved.Class + "</b>"
                        + ((lightResolved.Rule != "") ? (" (rule: " + lightResolved.Rule + ")") : " (no rule)")
                        + "; RT: " + lightResolved.PolicyText()
                        + ((lightResolved.Toggle != 1f) ? string.Format("; switch x{0:0.##}", lightResolved.Toggle) : ""));
                    if (lightOverrideEntry != null)
                    {
                        sb.Append("\nentry: " + lightOverrideEntry.Origin
                            + ((lightOverrideEntry.Source != null) ? (", " + lightOverrideEntry.Source) : "")
                            + ((lightOverrideEntry.Class != null) ? (", class " + lightOverrideEntry.Class) : "")
                            + (lightOverrideEntry.Confidence.HasValue ? string.Format(", confidence {0:F2}", lightOverrideEntry.Confidence) : ""));
                        if (lightOverrideEntry.Note != null)
                        {
                            sb.Append("\n<i>" + lightOverrideEntry.Note + "</i>");
                        }
                    }
                    else
                    {
                        sb.Append("\nno override (the game's values)");
                    }
                }
                sb.Append('\n');
                for (int i = 0; i < EditParams.Length; i++)
                {
                    string paramText = ParamText(i);
                    // The slot at `_editParam` is highlighted in green with a ">" marker.
                    sb.Append((i == this._editParam) ? ("\n<color=#8f8><b>> " + EditParams[i] + ": " + paramText + "</b></color>") : ("\n   " + EditParams[i] + ": " + paramText));
                }
            }
            sb.Append("\n\n<size=12>Numpad: 5 aim-select  4/6 prev/next  8/2 parameter  +/- change (Shift fine)  7 rotate rect  9 face view direction\n0 drop your edit (Shift: game values)  1 add rect light at crosshair  3 delete added  / solo  * overrides on/off  . labels  Enter save\nCtrl + /  only this light's class   Ctrl + 0  this class off / on   Ctrl + .  clear class switches</size>");
            string content = sb.ToString();
            // Panel width is the text's natural width, at least 560, plus 24 px padding, capped at
            // 60% of the screen width. Height is measured at the inner width (10 px inset on each
            // side) plus 8 px above and below.
            float width = Mathf.Min(Mathf.Max(this._editStyle.CalcSize(new GUIContent(content)).x, 560f) + 24f, Screen.width * 0.6f);
            float height = this._editStyle.CalcHeight(new GUIContent(content), width - 20f) + 16f;
            Rect panel = new Rect(20f, Screen.height - height - 40f, width, height);
            GUI.color = new Color(0f, 0f, 0f, 0.6f);
            // The white texture is tinted by `GUI.color` into a 60%-opaque black background.
            GUI.DrawTexture(panel, Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(panel.x + 10f, panel.y + 8f, panel.width - 20f, panel.height - 16f), content, this._editStyle);
        }

        private string ParamText(int p)
        {
            float value = ParamValue(p);
            bool added = this._editSel != null && this._editSel.IsAdded;
            switch (p)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                    // Added lights show absolute values. Game lights show intensity, colour and
                    // range as "x" multipliers.
                    return added ? value.ToString("F2") : string.Format("x{0:F2}", value);
                case 4:
                    return added ? string.Format("{0:F1} m", value) : string.Format("x{0:F2}", value);
                case 5:
                    return value > 0.5f ? "on" : "off";
                case 6:
                case 14:
                    return value > 0.5f ? "yes" : "no";
                case 13:
                    return value.ToString("F2");
                case 15:
                    return string.Format("x{0:F2}", value);
                case 7:
                    // The clamp keeps the index within the four shape names.
                    return LightOverrides.ShapeNames[Mathf.Clamp((int)value, 0, 3)];
                case 8:
                case 9:
                    return string.Format("{0:F2} m", value);
                default:
                    // Game-light offsets are shown signed in metres. For example, 0.25 shows as
                    // "+0.25 m", -0.1 as "-0.10 m" and 0 as "0.00 m".
                    return added ? string.Format("{0:F2}", value) : string.Format("{0:+0.00;-0.00;0.00} m", value);
            }
        }

        private bool Project(Vector3 world, out Vector2 screen)
        {
            Vector3 viewport = this._camera.WorldToViewportPoint(world);
            // Viewport y runs bottom-up while GUI y runs top-down, so y is flipped.
            screen = new Vector2(viewport.x * Screen.width, (1f - viewport.y) * Screen.height);
            // The screen point is always filled in; the result is true only for points more than
            // 0.05 in front of the camera.
            return viewport.z > 0.05f;
        }

        private void Line3(Vector3 a, Vector3 b, Color c)
        {
            Transform view = this._camera.transform;
            // Depth is measured from a plane 0.1 in front of the camera, so segments are clipped
            // where they would project unreliably.
            float depthA = Vector3.Dot(a - view.position, view.forward) - 0.1f;
            float depthB = Vector3.Dot(b - view.position, view.forward) - 0.1f;
            if (depthA < 0f && depthB < 0f)
            {
                return;
            }
            if (depthA < 0f)
            {
                // The clipped end moves to the plane crossing at t = dA / (dA - dB). For example,
                // dA = -1 and dB = 3 give t = 0.25, where the depth is exactly zero.
                a = Vector3.Lerp(a, b, depthA / (depthA - depthB));
            }
            else if (depthB < 0f)
            {
                b = Vector3.Lerp(a, b, depthA / (depthA - depthB));
            }
            Vector2 from;
            Project(a, out from);
            Vector2 to;
            Project(b, out to);
            // The clipped ends lie on or in front of the plane, so both project in front of the
            // camera. The 2D line is drawn 2 px wide.
            Line2(from, to, c, 2f);
        }
    }
}
