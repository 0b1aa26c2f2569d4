/*
 * Turns the scene into a green screen and back. Enable switches the camera to a solid green clear,
 * removes the skybox, and disables scene renderers, terrains and outline, decal and visual-effect
 * behaviours. It leaves alone those that IsProtected accepts: goals, some Egypt pyramids, named
 * goal scenery and configured root hierarchies. Each changed object's prior enabled flag is stored
 * under its instance ID, and Disable restores those flags and the camera and skybox settings.
 * Protection is evaluated only during Enable's passes, so SetProtectedRoots must be called before
 * Enable to take effect.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace BeetleballReplayMod;

internal sealed class ChromaKeyController
{
    /// <summary>
    /// Instance ID to the enabled flag a renderer had before this controller hid it. Only renderers
    /// actually hidden appear here, and Disable uses it to restore them.
    /// </summary>
    private readonly Dictionary<int, bool> _rendererStates = new();
    /// <summary>
    /// Objects under any of these roots, including the roots themselves, stay visible.
    /// </summary>
    private readonly List<GameObject> _protectedRoots = new();

    /// <summary>
    /// Saved on Enable and written back on Disable, even if it was null.
    /// </summary>
    private Material? _originalSkybox;
    private Camera? _camera;
    /// <summary>
    /// Only meaningful while _camera is non-null; they are captured and restored only in that case.
    /// </summary>
    private CameraClearFlags _originalClearFlags;
    private Color _originalBackground;
    private bool _preserveGoalScenery;
    private bool _preserveGoals;
    /// <summary>
    /// Same role as _rendererStates but for Terrain components. _disabledBehaviours holds the
    /// outline, decal and visual-effect behaviours.
    /// </summary>
    private readonly Dictionary<int, bool> _terrainStates = new Dictionary<int, bool>();
    private readonly Dictionary<int, bool> _disabledBehaviours = new Dictionary<int, bool>();

    public bool Enabled { get; private set; }

    /// <summary>
    /// Replaces the whole list, and null simply clears it. Objects already hidden keep their state
    /// until Disable.
    /// </summary>
    public void SetProtectedRoots(List<GameObject>? roots)
    {
        _protectedRoots.Clear();
        if (roots != null)
        {
            _protectedRoots.AddRange(roots);
        }
    }

    public void Toggle(Camera? camera, bool preserveGoalScenery, bool preserveGoals)
    {
        if (Enabled)
        {
            Disable();
            return;
        }

        Enable(camera, preserveGoalScenery, preserveGoals);
    }

    public void Tick()
    {
    }

    /// <summary>
    /// A second call while enabled is ignored, so the saved originals are never overwritten by
    /// already-modified values. With a null camera, only the skybox and the object passes apply.
    /// </summary>
    public void Enable(Camera? camera, bool preserveGoalScenery, bool preserveGoals)
    {
        if (Enabled)
        {
            return;
        }

        _camera = camera;
        _preserveGoalScenery = preserveGoalScenery;
        _preserveGoals = preserveGoals;

        if (_camera != null)
        {
            _originalClearFlags = _camera.clearFlags;
            _originalBackground = _camera.backgroundColor;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            // Opaque pure green: red 0, green 1, blue 0, alpha 1.
            _camera.backgroundColor = new Color(0f, 1f, 0f, 1f);
        }

        _originalSkybox = RenderSettings.skybox;
        RenderSettings.skybox = null;

        // Must be set before ApplyToNewRenderers, which returns immediately while Enabled is
        // false.
        Enabled = true;
        ApplyToNewRenderers();
        ApplyToTerrains();
        DisableOutlinesAndDecals();
    }

    /// <summary>
    /// Each stored ID is looked up through Resources.InstanceIDToObject. Objects destroyed
    /// meanwhile yield null and are skipped, and a per-entry try keeps one failure from stopping
    /// the rest.
    /// </summary>
    public void Disable()
    {
        if (!Enabled)
        {
            return;
        }

        foreach (var pair in _rendererStates)
        {
            try
            {
                var obj = Resources.InstanceIDToObject(pair.Key);
                var renderer = obj != null ? obj.TryCast<Renderer>() : null;
                if (renderer != null)
                {
                    renderer.enabled = pair.Value;
                }
            }
            catch { }
        }
        // Clearing the maps lets the next Enable record fresh original states.
        _rendererStates.Clear();

        foreach (var pair in _terrainStates)
        {
            try
            {
                var obj = Resources.InstanceIDToObject(pair.Key);
                var terrain = obj != null ? obj.TryCast<Terrain>() : null;
                if (terrain != null)
                {
                    terrain.enabled = pair.Value;
                }
            }
            catch { }
        }
        _terrainStates.Clear();

        foreach (var pair in _disabledBehaviours)
        {
            try
            {
                var obj = Resources.InstanceIDToObject(pair.Key);
                var behaviour = obj != null ? obj.TryCast<Behaviour>() : null;
                if (behaviour != null)
                {
                    behaviour.enabled = pair.Value;
                }
            }
            catch { }
        }
        _disabledBehaviours.Clear();

        if (_camera != null)
        {
            _camera.clearFlags = _originalClearFlags;
            _camera.backgroundColor = _originalBackground;
        }

        RenderSettings.skybox = _originalSkybox;
        // The camera is released after restore, so a later Enable may target a different camera.
        _camera = null;
        Enabled = false;
    }

    private void ApplyToNewRenderers()
    {
        if (!Enabled)
        {
            return;
        }

        try
        {
            // FindObjectsOfTypeAll also returns assets and prefabs that are not in any scene. The
            // scene.IsValid check below drops those so only live scene objects are hidden.
            var renderers = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Renderer>());
            for (var i = 0; i < renderers.Count; i++)
            {
                var renderer = renderers[i] != null ? renderers[i].TryCast<Renderer>() : null;
                if (renderer == null || renderer.gameObject == null)
                {
                    continue;
                }

                if (!renderer.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (IsProtected(renderer.transform))
                {
                    continue;
                }

                var id = renderer.GetInstanceID();
                // Only the first recorded state is kept, and a renderer is disabled only when it
                // is newly recorded.
                if (!_rendererStates.ContainsKey(id))
                {
                    _rendererStates.Add(id, renderer.enabled);
                    renderer.enabled = false;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The checks run in a fixed order and the first one that applies decides. A Goal component
    /// anywhere up the hierarchy returns _preserveGoals, overriding every later rule including
    /// protected roots. A nonzero Egypt pyramid result comes next, then the gamba card exclusion,
    /// then named goal scenery, and protected roots last. For example, a card object in a gamba
    /// scene under a protected root is still hidden.
    /// </summary>
    private bool IsProtected(Transform transform)
    {
        try
        {
            // GetComponentInParent also checks the object itself, not only its ancestors.
            var goal = transform.GetComponentInParent<Il2Cpp.Goal>();
            if (goal != null)
            {
                return _preserveGoals;
            }
        }
        catch
        {
        }

        var egyptPyramidDisposition = GetEgyptPyramidDisposition(transform);
        if (egyptPyramidDisposition != 0)
        {
            // A negative disposition is always hidden. A positive one stays visible only when goal
            // scenery is preserved.
            return _preserveGoalScenery && egyptPyramidDisposition > 0;
        }

        if (IsExcludedSpecialMapDecoration(transform))
        {
            return false;
        }

        if (_preserveGoalScenery && IsNamedGoalScenery(transform))
        {
            return true;
        }

        for (var i = 0; i < _protectedRoots.Count; i++)
        {
            var root = _protectedRoots[i];
            if (root == null)
            {
                continue;
            }

            if (transform == root.transform || transform.IsChildOf(root.transform))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsExcludedSpecialMapDecoration(Transform transform)
    {
        if (transform == null || transform.gameObject == null)
        {
            return false;
        }

        var sceneName = string.Empty;
        try
        {
            sceneName = transform.gameObject.scene.name ?? string.Empty;
        }
        catch
        {
        }

        // The scene name must contain "gamba" in any letter case, else nothing is excluded.
        var isGamba = sceneName.IndexOf("gamba", System.StringComparison.OrdinalIgnoreCase) >= 0;
        if (!isGamba)
        {
            return false;
        }

        var touchesCardObject = false;
        // Walks from the object up to the root. Any ancestor whose name contains card, poker or
        // deck marks the whole object as excluded.
        for (var current = transform; current != null; current = current.parent)
        {
            var name = current.name ?? string.Empty;
            if (name.IndexOf("card", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("poker", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("deck", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                touchesCardObject = true;
            }
        }

        return isGamba && touchesCardObject;
    }

    /// <summary>
    /// Returns 0 when the rule does not apply (non-Egypt scene or no pyramid ancestor), 1 for a
    /// pyramid that may be kept, and -1 for one that is always hidden.
    /// </summary>
    private static int GetEgyptPyramidDisposition(Transform transform)
    {
        if (transform == null || transform.gameObject == null)
        {
            return 0;
        }

        var sceneName = string.Empty;
        try
        {
            sceneName = transform.gameObject.scene.name ?? string.Empty;
        }
        catch
        {
        }

        if (sceneName.IndexOf("egypt", System.StringComparison.OrdinalIgnoreCase) < 0)
        {
            return 0;
        }

        Transform? outermostPyramid = null;
        var isSurroundings = false;
        for (var current = transform; current != null; current = current.parent)
        {
            var name = current.name ?? string.Empty;
            if (name.Equals("Surroundings", System.StringComparison.OrdinalIgnoreCase))
            {
                isSurroundings = true;
            }

            if (name.IndexOf("pyramid", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Later iterations are higher ancestors and overwrite this, so it ends as the
                // outermost ancestor whose name contains "pyramid".
                outermostPyramid = current;
            }
        }

        if (outermostPyramid == null)
        {
            return 0;
        }

        // A "Surroundings" ancestor anywhere in the chain makes a pyramid hidden, whatever its
        // name.
        if (isSurroundings)
        {
            return -1;
        }

        var rootName = outermostPyramid.name ?? string.Empty;
        if (rootName.Equals("Goal_Pyramid", System.StringComparison.OrdinalIgnoreCase) ||
            rootName.Equals("Goal_Pyramid_1", System.StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (rootName.Equals("Goal_Pyramid_2", System.StringComparison.OrdinalIgnoreCase) ||
            rootName.Equals("Goal_Pyramid_3", System.StringComparison.OrdinalIgnoreCase))
        {
            return -1;
        }

        // Other Goal_Pyramid variants are classified by their largest absolute local scale axis.
        // For example, scale (1.5, 3, 1.5) gives 3 > 2, so -1; scale (1, 1, 1) gives 1.
        if (rootName.StartsWith("Goal_Pyramid", System.StringComparison.OrdinalIgnoreCase))
        {
            var scale = outermostPyramid.localScale;
            var maximumScaleMagnitude = Mathf.Max(
                Mathf.Abs(scale.x),
                Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
            return maximumScaleMagnitude > 2f ? -1 : 1;
        }

        // Any other pyramid name, such as one not starting with Goal_Pyramid, is hidden.
        return -1;
    }

    private void ApplyToTerrains()
    {
        try
        {
            var terrains = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Terrain>());
            for (var i = 0; i < terrains.Count; i++)
            {
                var terrain = terrains[i] != null ? terrains[i].TryCast<Terrain>() : null;
                if (terrain == null || terrain.gameObject == null)
                {
                    continue;
                }

                if (!terrain.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (IsProtected(terrain.transform))
                {
                    continue;
                }

                var id = terrain.GetInstanceID();
                if (!_terrainStates.ContainsKey(id))
                {
                    // Unlike renderers, the original state is recorded once but the terrain is
                    // disabled on every pass regardless.
                    _terrainStates[id] = terrain.enabled;
                }

                terrain.enabled = false;
            }
        }
        catch
        {
        }
    }

    private void DisableOutlinesAndDecals()
    {
        try
        {
            var behaviours = Resources.FindObjectsOfTypeAll(Il2CppType.Of<Behaviour>());
            for (var i = 0; i < behaviours.Count; i++)
            {
                var behaviour = behaviours[i] != null ? behaviours[i].TryCast<Behaviour>() : null;
                if (behaviour == null || behaviour.gameObject == null)
                {
                    continue;
                }

                if (!behaviour.gameObject.scene.IsValid())
                {
                    continue;
                }

                if (IsProtected(behaviour.transform))
                {
                    continue;
                }

                // The wrapper from the cast is a plain Behaviour, so the name is the IL2CPP class
                // name of the object itself.
                var name = behaviour.GetIl2CppType().Name;
                var isOutline = name.IndexOf("Highlight", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                                name.IndexOf("Outline", System.StringComparison.OrdinalIgnoreCase) >= 0;

                // Decals and visual effects are not Renderers, so the renderer pass does not hide them.
                var isDecal = name.IndexOf("Decal", System.StringComparison.OrdinalIgnoreCase) >= 0;
                var isVisualEffect = name.IndexOf("VisualEffect", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (isOutline || isDecal || isVisualEffect)
                {
                    // Only the first seen enabled flag is kept, so restore returns the behaviour
                    // to its state before this controller touched it.
                    var id = behaviour.GetInstanceID();
                    if (!_disabledBehaviours.ContainsKey(id))
                    {
                        _disabledBehaviours[id] = behaviour.enabled;
                    }

                    behaviour.enabled = false;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks the object and every ancestor for any of these substrings, ignoring case; a single
    /// match anywhere in the chain counts.
    /// </summary>
    private static bool IsNamedGoalScenery(Transform transform)
    {
        for (var current = transform; current != null; current = current.parent)
        {
            var name = current.name ?? string.Empty;
            if (name.IndexOf("goal", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("igloo", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("sandcastle", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("goalpost", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("goal_log", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("goallog", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

}
