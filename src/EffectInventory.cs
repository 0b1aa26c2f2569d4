/*
 * Builds a plain-text report of the game's effect assets and writes it once into the replay folder
 * as Beetleball_Effect_Inventory.txt. WriteOnce waits until both spawner singletons and the ball
 * prefab exist. It then fills one StringBuilder in three sections: a row per EffectType listing
 * the assets of its network effect, the effect components on the ball prefab, and the speed and
 * glide effect components of each beetle class. The helpers only append to that shared builder;
 * AppendComponent formats one component line and RelativePath gives that component's place under a
 * root transform.
 */
using System;
using System.IO;
using System.Text;
using Il2Cpp;
using Il2CppFMODUnity;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.VFX;

namespace BeetleballReplayMod;

internal static class EffectInventory
{
    /// <summary>
    /// Latch that makes the inventory a one-time write per process, unless the write fails.
    /// </summary>
    private static bool _written;

    public static void WriteOnce(string replayFolder)
    {
        if (_written || string.IsNullOrEmpty(replayFolder))
        {
            return;
        }

        // Returning here leaves _written false, so calls made before the spawners exist cost
        // little and the write happens on the first call after they are ready.
        if (NetworkPrefabSpawner.Instance == null ||
            NetworkPrefabSpawner.Instance.dungBallPrefab == null ||
            NetworkEffectSpawner.Instance == null)
        {
            return;
        }

        // Set before the work starts; the outer catch clears it only for exceptions that escape
        // the inner per-section catches, such as a failed file write, so a later call can retry.
        _written = true;
        try
        {
            var text = new StringBuilder();
            text.AppendLine("Beetleball effect inventory");
            text.AppendLine("Generated from the currently installed game assets.");
            text.AppendLine();

            text.AppendLine("NETWORK EFFECTS");
            NetworkEffectSpawner manager = NetworkEffectSpawner.Instance;
            // One row per enum value, in numeric order, even when the manager holds no effect for
            // it.
            foreach (EffectType type in Enum.GetValues(typeof(EffectType)))
            {
                NetworkEffectSO effect = null;
                // A lookup that throws is swallowed and leaves effect null, so the row still
                // prints its number and name.
                try
                {
                    if (manager != null && manager.effects != null)
                    {
                        effect = manager.effects[type];
                    }
                }
                catch
                {
                }

                // Each row stays on one line: the numeric value, the name, and for a found effect
                // " | asset=" plus each non-empty object list and the sound GUID.
                text.Append((int)type).Append(" | ").Append(type.ToString());
                if (effect != null)
                {
                    text.Append(" | asset=").Append(effect.name);
                    AppendObjects(text, "objects", effect.effectObjects);
                    AppendObjects(text, "particles", effect.particles);
                    AppendObjects(text, "vfx", effect.vfx);
                    AppendObjects(text, "skinned", effect.skinnedVfx);
                    // A failure reading the sound reference drops only the soundGuid field and
                    // keeps the rest of the row.
                    try
                    {
                        if (effect.sound != null)
                        {
                            text.Append(" | soundGuid=").Append(effect.sound.eventReference.Guid.ToString());
                        }
                    }
                    catch
                    {
                    }
                }

                text.AppendLine();
            }

            text.AppendLine();
            text.AppendLine("BALL PREFAB EFFECT COMPONENTS");
            DungBall ball = NetworkPrefabSpawner.Instance != null ? NetworkPrefabSpawner.Instance.dungBallPrefab : null;
            if (ball != null)
            {
                // One exception among the named fields skips the rest of this block, including the
                // ball.Data lines. The full component scans below sit outside this try and still
                // run.
                try
                {
                    if (ball.rollingVFX != null)
                    {
                        for (int i = 0; i < ball.rollingVFX.Length; i++)
                        {
                            AppendComponent(text, "rollingVFX[" + i + "]", ball.transform, ball.rollingVFX[i]);
                        }
                    }

                    if (ball.meshEffects != null)
                    {
                        for (int i = 0; i < ball.meshEffects.Length; i++)
                        {
                            AppendComponent(text, "meshEffects[" + i + "]", ball.transform, ball.meshEffects[i]);
                        }
                    }

                    AppendComponent(text, "highlightEffect", ball.transform, ball.highlightEffect);
                    AppendComponent(text, "groundIndicator", ball.transform, ball.groundIndicator);
                    if (ball.Data != null)
                    {
                        // These three lines are written unindented as key=value, unlike the
                        // two-space component lines.
                        text.AppendLine("meshEffectTimeToMax=" + ball.Data.MeshEffectTimeToMax);
                        text.AppendLine("meshEffectMaterial=" + (ball.Data.MeshEffectMaterialGlobal != null ? ball.Data.MeshEffectMaterialGlobal.name : "null"));
                        text.AppendLine("meshEffectMaterialGold=" + (ball.Data.MeshEffectMaterialGoldGlobal != null ? ball.Data.MeshEffectMaterialGoldGlobal.name : "null"));
                    }
                }
                catch
                {
                }

                // The scans include inactive children and the prefab root itself. Components
                // already printed from the named fields above therefore appear again under their
                // type label.
                AppendAllComponents<VisualEffect>(text, "VisualEffect", ball.gameObject);
                AppendAllComponents<ParticleSystem>(text, "ParticleSystem", ball.gameObject);
                AppendAllComponents<TrailRenderer>(text, "TrailRenderer", ball.gameObject);
                AppendAllComponents<MeshRenderer>(text, "MeshRenderer", ball.gameObject);
            }

            text.AppendLine();
            text.AppendLine("BEETLE SPEED / GLIDE EFFECT COMPONENTS");
            // The whole class loop shares one catch, so an exception on one class drops that class
            // and every later one.
            try
            {
                if (BeetleClassesSO.Data != null)
                {
                    Il2CppReferenceArray<BeetleActor> classes = BeetleClassesSO.Data.BeetleClasses;
                    for (int i = 0; i < classes.Length; i++)
                    {
                        BeetleActor actor = classes[i];
                        // Skipped classes get no header line, so the printed class indices can
                        // jump.
                        if (actor == null || actor.EffectsController == null)
                        {
                            continue;
                        }

                        BeetleEffectsController fx = actor.EffectsController;
                        text.AppendLine("class[" + i + "] " + actor.name);
                        AppendComponent(text, "windAura", actor.transform, fx._windAuraEffect);
                        AppendComponent(text, "windAuraParent", actor.transform, fx._windAuraEffectParent);
                        AppendComponent(text, "glideVfxL", actor.transform, fx._glideEffectL);
                        AppendComponent(text, "glideVfxR", actor.transform, fx._glideEffectR);
                        AppendComponent(text, "flutterVfxL", actor.transform, fx._flutterEffectL);
                        AppendComponent(text, "flutterVfxR", actor.transform, fx._flutterEffectR);
                        AppendComponent(text, "glideTrailL", actor.transform, fx._glideTrailL);
                        AppendComponent(text, "glideTrailR", actor.transform, fx._glideTrailR);
                    }
                }
            }
            catch
            {
            }

            string path = Path.Combine(replayFolder, "Beetleball_Effect_Inventory.txt");
            // File.WriteAllText replaces any existing inventory file with the same name.
            File.WriteAllText(path, text.ToString());
            MelonLogger.Msg("Effect inventory written: " + path);
        }
        catch (Exception ex)
        {
            _written = false;
            MelonLogger.Warning("Could not write effect inventory yet: " + ex.Message);
        }
    }

    private static void AppendObjects<T>(StringBuilder text, string label, Il2CppSystem.Collections.Generic.List<T> objects)
        where T : Il2CppObjectBase
    {
        // A null or empty list adds nothing, so the row never carries an empty "label=" field.
        if (objects == null || objects.Count == 0)
        {
            return;
        }

        text.Append(" | ").Append(label).Append('=');
        for (int i = 0; i < objects.Count; i++)
        {
            if (i > 0)
            {
                text.Append(',');
            }

            // Each entry prints as its Unity object name. A null entry, or one that does not cast
            // to UnityEngine.Object, prints "null" so list positions are kept; three entries with
            // a null middle give "vfx=A,null,C".
            UnityEngine.Object unity = objects[i] != null ? objects[i].TryCast<UnityEngine.Object>() : null;
            text.Append(unity != null ? unity.name : "null");
        }
    }

    private static void AppendAllComponents<T>(StringBuilder text, string label, GameObject root)
        where T : Component
    {
        try
        {
            // The true argument includes inactive objects; any exception abandons the rest of this
            // type's list without output.
            Il2CppArrayBase<T> components = root.GetComponentsInChildren<T>(true);
            for (int i = 0; i < components.Length; i++)
            {
                AppendComponent(text, label, root.transform, components[i]);
            }
        }
        catch
        {
        }
    }

    private static void AppendComponent(StringBuilder text, string label, Transform root, Component component)
    {
        if (component == null)
        {
            return;
        }

        // Produces an indented line such as "  rollingVFX[0] | Dust | FX/Dust"; a null component
        // is left out.
        text.Append("  ").Append(label).Append(" | ").Append(component.name).Append(" | ").Append(RelativePath(root, component.transform)).AppendLine();
    }

    /// <summary>
    /// Builds a slash-separated path from the child up to, but excluding, root. With root Ball and
    /// hierarchy Ball/FX/Trail, the Trail transform gives "FX/Trail". The root itself gives its own
    /// name, and a transform outside root climbs to the top of its hierarchy.
    /// </summary>
    private static string RelativePath(Transform root, Transform child)
    {
        if (child == null)
        {
            return string.Empty;
        }

        string path = child.name;
        Transform parent = child.parent;
        while (parent != null && parent != root)
        {
            path = parent.name + "/" + path;
            parent = parent.parent;
        }

        return path;
    }
}
