/*
 * Runs an aim-and-click placement mode for sponge items. With a dried sponge equipped, the player
 * aims a cube hologram at water and clicks to spawn a dry zone, trading one dried sponge for a wet
 * one. With a wet sponge equipped, the player aims at an existing zone and clicks to remove it,
 * trading a wet sponge back for a dried one. SyncEquippedSponge or BeginDry/BeginRefill starts a
 * session; Update then re-resolves the source item, reads rotation and snap keys, calls
 * UpdateTarget to set _target, _valid and _targetZone, and calls Confirm on a click. Confirm and
 * the drawing code read those fields, and Cancel resets them and hides the preview.
 */
namespace SpongeMod;

using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

internal sealed class SpongePlacementController : MonoBehaviour {
    /// <summary>
    /// Reads the player's private build distance by reflection; GetBuildRange checks this for null
    /// before calling GetValue.
    /// </summary>
    private static readonly FieldInfo BuildRangeField = AccessTools.Field(typeof(Player), "m_maxPlaceDistance");
    /// <summary>
    /// None means no session; Dry places a new zone, Refill removes an aimed zone.
    /// </summary>
    private enum Mode { None, Dry, Refill }
    /// <summary>
    /// Q/E in Update cycle through these members in declaration order, and the modulo 5 there
    /// depends on there being exactly five.
    /// </summary>
    private enum SnapMode { Auto, Top, Bottom, Side, Free }
    private Mode _mode;
    /// <summary>
    /// _sourceItem is the stack being consumed; _uiEquippedItem is the item whose equipped flag
    /// Begin clears when the session switches to a different item.
    /// </summary>
    private ItemDrop.ItemData? _sourceItem;
    private ItemDrop.ItemData? _uiEquippedItem;
    private Inventory? _sourceInventory;
    private GameObject? _preview;
    private Material? _previewMaterial;
    private Material? _placementFillMaterial;
    /// <summary>
    /// UpdateTarget writes _target, _targetZone and _valid each frame; Confirm and OnRenderObject
    /// read them, so a click acts on the most recent aim.
    /// </summary>
    private Vector3 _target;
    private SpongeDryZone? _targetZone;
    private bool _valid;
    /// <summary>
    /// Yaw in degrees, kept in [0, 360) by Mathf.Repeat and stepped 22.5 per scroll frame; it is
    /// not reset between sessions.
    /// </summary>
    private float _placementRotation;
    private SnapMode _snapMode = SnapMode.Auto;
    /// <summary>
    /// Holds one marker cube per zone; UpdateRefillMarkers creates them lazily and destroys them
    /// when their zone disappears or the session ends.
    /// </summary>
    private readonly Dictionary<SpongeDryZone, GameObject> _refillMarkers = new();
    private Material? _refillMaterial;
    private Material? _outlineMaterial;
    /// <summary>
    /// Each access parses the configured hex again, passing the literal colour as the fallback to
    /// Plugin.ReadHex.
    /// </summary>
    private static Color DryValid => Plugin.ReadHex(Plugin.DryPreviewColor, new(0.1f, 1f, 0.2f, 1f));
    private static Color RefillValid => Plugin.ReadHex(Plugin.RefillPreviewColor, new(0.15f, 0.55f, 1f, 1f));
    private static Color Invalid => Plugin.ReadHex(Plugin.InvalidPreviewColor, new(1f, 0.1f, 0.1f, 1f));

    /// <summary>
    /// The preview hierarchy is built once here; after that it is only toggled active.
    /// </summary>
    private void Awake() => CreatePreview();

    internal bool Active => _mode != Mode.None;
    /// <summary>
    /// Snap keys count as live only while not paused, which matches the timeScale early return in
    /// Update.
    /// </summary>
    internal bool SnappingInputActive => Active && Time.timeScale != 0f;

    internal void BeginDry(Inventory inventory, ItemDrop.ItemData item) => Begin(Mode.Dry, inventory, item);
    internal void BeginRefill(Inventory inventory, ItemDrop.ItemData item) => Begin(Mode.Refill, inventory, item);

    /// <summary>
    /// The first equipped item whose drop prefab is named DriedSponge or WetSponge decides the
    /// mode. If no sponge is equipped, any running session is cancelled.
    /// </summary>
    internal void SyncEquippedSponge(Player? player) {
        if (player == null) return;
        Inventory inventory = player.GetInventory();
        if (inventory == null) return;

        ItemDrop.ItemData? equipped = null;
        foreach (ItemDrop.ItemData candidate in inventory.GetAllItems()) {
            if (candidate == null || candidate.m_dropPrefab == null || !candidate.m_equipped) continue;
            string prefabName = candidate.m_dropPrefab.name;
            if (prefabName == "DriedSponge" || prefabName == "WetSponge") {
                equipped = candidate;
                break;
            }
        }

        if (equipped == null) {
            if (Active) Cancel();
            return;
        }

        string sourcePrefab = equipped.m_dropPrefab.name;
        Mode mode = sourcePrefab == "DriedSponge" ? Mode.Dry : Mode.Refill;
        // Calls Begin only when the mode or the exact item instance changed, so repeated calls
        // with the same equipped sponge keep the current session.
        if (!Active || _mode != mode || !ReferenceEquals(_sourceItem, equipped))
            Begin(mode, inventory, equipped);
    }

    private void Begin(Mode mode, Inventory inventory, ItemDrop.ItemData item) {
        // When switching to a different item, clears the equipped flag on the previously tracked
        // one so only the new item stays marked equipped.
        if (_uiEquippedItem != null && !ReferenceEquals(_uiEquippedItem, item)) _uiEquippedItem.m_equipped = false;
        _mode = mode;
        _sourceInventory = inventory;
        _sourceItem = item;
        _uiEquippedItem = item;
        // Shows the preview at once; Update also re-activates it every frame.
        if (_preview != null) _preview.SetActive(true);
        Plugin.Log?.LogInfo($"Sponge placement begin: mode={_mode}, item={item?.m_dropPrefab?.name ?? "<null>"}, inventory={(inventory != null ? "valid" : "null")}.");
    }

    private void ShowSnappingMode() {
        if (MessageHud.instance == null) return;
        string mode = _snapMode switch {
            SnapMode.Auto => "Auto", SnapMode.Top => "Top Center", SnapMode.Bottom => "Bottom Center",
            SnapMode.Side => "Side Center", _ => "Free"
        };
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Snapping: " + mode);
    }

    /// <summary>
    /// Chooses the border setting for the current mode; the Dry setting also applies when the mode
    /// is None.
    /// </summary>
    private bool ShowHologramBorders => _mode == Mode.Refill ? Plugin.WetHologramBorders.Value : Plugin.DryHologramBorders.Value;

    private Color WithOpacity(Color color) {
        // Clamps the mode's opacity setting to [0,1] and multiplies it into the existing alpha,
        // e.g. a fill alpha of 0.18 at opacity 0.5 becomes 0.09.
        color.a *= Mathf.Clamp01(_mode == Mode.Refill ? Plugin.WetHologramOpacity.Value : Plugin.DryHologramOpacity.Value);
        return color;
    }

    private void UpdateRefillMarkers() {
        bool active = Active && Player.m_localPlayer != null;
        // Iterates over a key snapshot because entries are removed inside the loop. A marker is
        // dropped when the session ended, its zone was destroyed, or the zone is no longer in
        // Instances.
        foreach (SpongeDryZone zone in _refillMarkers.Keys.ToArray()) {
            if (!active || zone == null || !SpongeDryZone.Instances.Contains(zone)) {
                UnityEngine.Object.Destroy(_refillMarkers[zone]);
                _refillMarkers.Remove(zone);
            }
        }
        if (!active) return;

        // Creates the material lazily; if the shader is missing, this frame makes no markers and
        // the next frame tries again.
        if (_refillMaterial == null) {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            _refillMaterial = new(shader) { renderQueue = 3001 };
        }

        // Reapplies the colour every frame so config and mode changes show immediately.
        _refillMaterial.color = WithOpacity(Plugin.ReadHex(
            _mode == Mode.Refill ? Plugin.WetAreaFillColor : Plugin.DryAreaFillColor,
            new(0.2f, 0.5f, 1f, 0.18f)));
        foreach (SpongeDryZone zone in SpongeDryZone.Instances) {
            if (zone == null || !zone.isActiveAndEnabled) continue;
            if (!_refillMarkers.TryGetValue(zone, out GameObject marker)) {
                marker = GameObject.CreatePrimitive(PrimitiveType.Cube);
                marker.name = "SpongeRefillArea_Blue";
                // Removes the collider so the marker cube takes no part in physics, such as the
                // RaycastAll in FindDryTarget.
                UnityEngine.Object.Destroy(marker.GetComponent<Collider>());
                Renderer renderer = marker.GetComponent<Renderer>();
                renderer.sharedMaterial = _refillMaterial;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                _refillMarkers.Add(zone, marker);
            }

            marker.transform.position = zone.transform.position;
            marker.transform.rotation = zone.transform.rotation;
            // Scales the unit cube uniformly, so zone.Size is treated as the full edge length,
            // consistent with the Size * 0.5 half-extents used in snapping.
            marker.transform.localScale = Vector3.one * zone.Size;
        }
    }

    private void OnRenderObject() {
        // Draws only for the main camera, so other cameras rendering the scene don't also get the
        // lines.
        if (!Active || Camera.current == null || Camera.current != Camera.main) return;
        if (_outlineMaterial == null) {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return;
            // Uses alpha blending, no culling, no depth write and ZTest Always, so outlines stay
            // visible through terrain and water.
            _outlineMaterial = new(shader) { hideFlags = HideFlags.HideAndDontSave };
            _outlineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _outlineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _outlineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _outlineMaterial.SetInt("_ZWrite", 0);
            _outlineMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        }
        // If the pass can't be set, nothing is drawn this frame.
        if (!_outlineMaterial.SetPass(0)) return;
        GL.PushMatrix();
        // An identity model matrix means the vertices DrawOutline emits are in world space.
        GL.MultMatrix(Matrix4x4.identity);
        GL.Begin(GL.LINES);
        if (ShowHologramBorders) {
            foreach (SpongeDryZone zone in SpongeDryZone.Instances) {
                if (zone == null || !zone.isActiveAndEnabled) continue;
                DrawOutline(new(zone.transform.position, Vector3.one * zone.Size), WithOpacity(Plugin.ReadHex(
                    _mode == Mode.Refill ? Plugin.WetAreaOutlineColor : Plugin.DryAreaOutlineColor,
                    new(0.25f, 0.65f, 1f, 0.8f))), zone.transform.rotation);
            }
        }
        // The preview root is a unit cube scaled uniformly, so its localScale equals its edge
        // lengths and serves as the bounds size.
        if (ShowHologramBorders && _preview != null && _preview.activeSelf) DrawOutline(
            new Bounds(_preview.transform.position, _preview.transform.localScale),
            WithOpacity(_valid ? _mode == Mode.Dry ? Plugin.ReadHex(Plugin.DryOverlayColor, Color.green) : Plugin.ReadHex(Plugin.RefillOverlayColor, Color.cyan) : Plugin.ReadHex(Plugin.InvalidOverlayColor, Color.red)),
            _preview.transform.rotation);
        GL.End();
        GL.PopMatrix();
    }

    /// <summary>
    /// Emits a box's 12 edges as GL line pairs. For each axis there are four parallel edges, one
    /// for each min/max combination on the other two axes. Endpoints are built axis-aligned and
    /// then rotated about the bounds centre. For example, axis 0 with a=1 and b=0 gives the edge
    /// from (min.x, max.y, min.z) to (max.x, max.y, min.z).
    /// </summary>
    private static void DrawOutline(Bounds bounds, Color color, Quaternion rotation) {
        GL.Color(color);
        for (int axis = 0; axis < 3; axis++) for (int a = 0; a < 2; a++) for (int b = 0; b < 2; b++) {
            Vector3 start = bounds.min, end;
            int a1 = (axis + 1) % 3, a2 = (axis + 2) % 3;
            start[a1] = a == 0 ? bounds.min[a1] : bounds.max[a1];
            start[a2] = b == 0 ? bounds.min[a2] : bounds.max[a2];
            end = start; end[axis] = bounds.max[axis];
            GL.Vertex(bounds.center + rotation * (start - bounds.center)); GL.Vertex(bounds.center + rotation * (end - bounds.center));
        }
    }

    /// <summary>
    /// Builds the hologram as an empty root holding 12 thin edge cubes and one fill cube, with
    /// colliders removed and shadows off. It tries three shaders in order; if none is found, it
    /// logs an error and leaves the root inactive without children.
    /// </summary>
    private void CreatePreview() {
        _preview = new GameObject("SpongePlacementPreview");
        // Keeps the preview across scene loads; OnDestroy destroys it explicitly.
        DontDestroyOnLoad(_preview);
        Shader? shader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Unlit/Color");
        if (shader == null) {
            Plugin.Log?.LogError("Could not find a shader for Sponge placement hologram.");
            _preview.SetActive(false);
            return;
        }
        // A higher render queue draws later: edges at 4000 draw after the fill at 3002, which
        // draws after the refill markers at 3001.
        _previewMaterial = new(shader) { name = "SpongePlacementPreviewMaterial", renderQueue = 4000 };
        CreatePreviewEdges(_preview.transform, _previewMaterial);
        _placementFillMaterial = new(shader) { name = "SpongePlacementFill", renderQueue = 3002 };
        GameObject fill = GameObject.CreatePrimitive(PrimitiveType.Cube);
        fill.name = "Fill";
        fill.transform.SetParent(_preview.transform, false);
        Destroy(fill.GetComponent<Collider>());
        Renderer fillRenderer = fill.GetComponent<Renderer>();
        fillRenderer.sharedMaterial = _placementFillMaterial;
        fillRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        fillRenderer.receiveShadows = false;
        // Stays hidden until a session begins.
        _preview.SetActive(false);
        Plugin.Log?.LogInfo($"Created Sponge placement hologram: shader={shader.name}, supported={shader.isSupported}, renderers=12.");
    }

    /// <summary>
    /// Lays out the 12 edges of a unit cube centred on root, each at ±0.5 on the two axes it
    /// doesn't run along. Each edge is 1 long along its axis and 0.0125 thick on the others in
    /// root-local units, so the thickness scales with the preview. For example, axis 1 with a=-1
    /// and b=1 gives a vertical edge at local (-0.5, 0, 0.5).
    /// </summary>
    private static void CreatePreviewEdges(Transform root, Material material) {
        for (int axis = 0; axis < 3; axis++) {
            for (int a = -1; a <= 1; a += 2) {
                for (int b = -1; b <= 1; b += 2) {
                    GameObject edge = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    edge.name = "Edge";
                    edge.transform.SetParent(root, false);
                    Collider collider = edge.GetComponent<Collider>();
                    if (collider != null) UnityEngine.Object.Destroy(collider);

                    Vector3 position = Vector3.zero;
                    Vector3 scale = Vector3.one * 0.025f * 0.5f;
                    if (axis == 0) { position = new(0f, a * 0.5f, b * 0.5f); scale.x = 1f; }
                    else if (axis == 1) { position = new(a * 0.5f, 0f, b * 0.5f); scale.y = 1f; }
                    else { position = new(a * 0.5f, b * 0.5f, 0f); scale.z = 1f; }

                    edge.transform.localPosition = position;
                    edge.transform.localRotation = Quaternion.identity;
                    edge.transform.localScale = scale;
                    MeshRenderer renderer = edge.GetComponent<MeshRenderer>();
                    renderer.sharedMaterial = material;
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }
            }
        }
    }

    /// <summary>
    /// Gives the edge material the passed colour with mode opacity and the fill its mode-specific
    /// fill colour, then shows or hides edges according to the border setting. Update enables every
    /// renderer just before UpdateTarget calls this method, so this is where edges get switched off
    /// again.
    /// </summary>
    private void SetPreviewColor(Color color) {
        if (_previewMaterial == null) return;
        if (_previewMaterial.HasProperty("_Color")) _previewMaterial.color = WithOpacity(color);
        if (_placementFillMaterial != null) {
            Color area = Plugin.ReadHex(_mode == Mode.Refill ? Plugin.WetPlacementFillColor : Plugin.DryPlacementFillColor,
                _mode == Mode.Refill ? new(0.15f, 0.55f, 1f, 0.18f) : new(0.1f, 1f, 0.2f, 0.18f));
            // When invalid, takes the invalid colour's RGB but keeps the fill's alpha, so the fill
            // stays as translucent as configured.
            if (!_valid) { Color invalid = Invalid; area = new(invalid.r, invalid.g, invalid.b, area.a); }
            _placementFillMaterial.color = WithOpacity(area);
        }
        if (_preview == null) return;
        foreach (Renderer renderer in _preview.GetComponentsInChildren<Renderer>(true)) {
            // Edges are recognised by the name CreatePreviewEdges gives them.
            if (renderer.gameObject.name == "Edge") renderer.enabled = ShowHologramBorders;
        }
    }

    private void Update() {
        // These run before the mode check, so they update even when no session is active.
        SpongeWaterVisuals.Tick();
        UpdateRefillMarkers();
        if (_mode == Mode.None) return;
        Player? player = Player.m_localPlayer;
        if (player == null) { Cancel(); return; }
        // Falls back to the local player's inventory when Begin was given none.
        _sourceInventory ??= player.GetInventory();
        if (_sourceInventory == null) { Cancel(); return; }

        // If the tracked stack is gone from the inventory, takes the first item with the mode's
        // prefab name, so placing can continue from another stack. If none is left, the session
        // ends.
        if (_sourceItem == null || !_sourceInventory.ContainsItem(_sourceItem)) {
            string sourcePrefab = _mode == Mode.Dry ? "DriedSponge" : "WetSponge";
            _sourceItem = null;
            foreach (ItemDrop.ItemData item in _sourceInventory.GetAllItems()) {
                if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != sourcePrefab) continue;
                _sourceItem = item;
                _uiEquippedItem = item;
                break;
            }
            if (_sourceItem == null) { Cancel(); return; }
        }

        // While paused, the session stays but input and targeting are skipped.
        if (Time.timeScale == 0f) return;
        Camera? camera = Camera.main;
        if (camera != null) {
            Vector3 horizontal = camera.transform.forward;
            horizontal.y = 0f;
            // Turns the player to the camera's yaw, skipping near-vertical looks where the
            // flattened vector is too short to give a direction.
            if (horizontal.sqrMagnitude > 0.0001f) player.transform.rotation = Quaternion.LookRotation(horizontal.normalized, Vector3.up);
        }
        float scroll = Input.GetAxis("Mouse ScrollWheel");
        // Any scroll this frame moves one fixed 22.5 step whatever its magnitude, e.g. 337.5 +
        // 22.5 wraps to 0.
        if (Mathf.Abs(scroll) > 0.001f) _placementRotation = Mathf.Repeat(_placementRotation + (scroll > 0f ? 22.5f : -22.5f), 360f);
        // Adding 4 modulo 5 steps back one mode, so Q from Auto gives Free; E steps forward.
        if (Input.GetKeyDown(KeyCode.Q)) { _snapMode = (SnapMode)(((int)_snapMode + 4) % 5); ShowSnappingMode(); }
        if (Input.GetKeyDown(KeyCode.E)) { _snapMode = (SnapMode)(((int)_snapMode + 1) % 5); ShowSnappingMode(); }
        if (_preview != null) {
            if (!_preview.activeSelf) _preview.SetActive(true);
            // Re-enables every renderer each frame; SetPreviewColor in UpdateTarget then hides
            // edges when borders are off.
            foreach (Renderer renderer in _preview.GetComponentsInChildren<Renderer>(true)) renderer.enabled = true;
        }
        UpdateTarget();

        // Escape wins over a click in the same frame; it unequips the sponge and ends the session.
        if (Input.GetKeyDown(KeyCode.Escape)) { player.UnequipItem(_sourceItem, true); Cancel(); }
        else if (Input.GetMouseButtonDown(0)) Confirm();
    }

    private void UpdateTarget() {
        Camera? camera = Camera.main;
        if (camera == null) { _valid = false; return; }
        Ray ray = new(camera.transform.position, camera.transform.forward);
        Player? player = Player.m_localPlayer;
        float buildRange = GetBuildRange(player);
        // Reach is measured from the camera, so the camera-to-player distance is added to the
        // range; e.g. range 5 with the camera 3 m back casts up to 8 m.
        float maxDistance = buildRange + (player != null ? Vector3.Distance(camera.transform.position, player.transform.position) : 0f);

        float size = Mathf.Max(0.01f, Plugin.AbsorptionSize.Value);
        if (_mode == Mode.Refill) {
            // Refill is valid only when the ray hits an existing zone, and the preview then takes
            // that zone's position and size. Otherwise the preview sits at the ray's far end at
            // the default size and shows as invalid.
            _targetZone = WaterExclusionManager.RaycastZone(ray, maxDistance);
            _valid = _targetZone != null;
            _target = _valid ? _targetZone!.transform.position : ray.GetPoint(maxDistance);
            _preview!.transform.localScale = _valid ? Vector3.one * _targetZone!.Size : Vector3.one * size;
        } else {
            _targetZone = null;
            _target = FindDryTarget(Player.m_localPlayer, ray, maxDistance, size);
            // With surface following on, Left Control not held, and snap mode Auto or Side, the
            // cube drops so its top face meets the liquid surface. For example, surface 30 and
            // size 2 give a centre y of 29; levels at or below -10000 or non-finite are ignored.
            if (Plugin.FollowWaterSurface.Value && !Input.GetKey(KeyCode.LeftControl)
                && _snapMode != SnapMode.Top && _snapMode != SnapMode.Bottom && _snapMode != SnapMode.Free) {
                float surface = WaterExclusionManager.GetVanillaLiquidLevel(_target);
                if (surface > -10000f && !float.IsNaN(surface) && !float.IsInfinity(surface)) _target.y = surface - size * 0.5f;
            }
            // Snapping runs after surface following, so a snapped position replaces the
            // surface-adjusted one.
            _target = ApplySnapMode(_target, size, ray, maxDistance);
            _valid = WaterExclusionManager.CubeContainsAvailableWater(_target, size, _placementRotation);
            _preview!.transform.localScale = Vector3.one * size;
        }
        // Checks the point of the rotated preview cube nearest the player against the build range,
        // with 0.01 tolerance. The player is moved into the cube's local frame, clamped to the
        // cube, and moved back. For example, a size-2 cube centred 6 m ahead has its nearest face
        // at 5 m, which passes a range of 5.
        float previewSize = _mode == Mode.Refill && _targetZone != null ? _targetZone.Size : size;
        Quaternion previewRotation = _mode == Mode.Refill && _targetZone != null ? _targetZone.transform.rotation : Quaternion.Euler(0f, _placementRotation, 0f);
        Vector3 playerPosition = player != null ? player.transform.position : _target;
        Vector3 localPoint = Quaternion.Inverse(previewRotation) * (playerPosition - _target);
        Vector3 nearestHologramPoint = _target + previewRotation * new Bounds(Vector3.zero, Vector3.one * previewSize).ClosestPoint(localPoint);
        if (player != null && Vector3.Distance(playerPosition, nearestHologramPoint) > buildRange + 0.01f) _valid = false;

        _preview!.transform.position = _target;
        _preview.transform.rotation = previewRotation;
        SetPreviewColor(_valid ? (_mode == Mode.Dry ? DryValid : RefillValid) : Invalid);
    }

    /// <summary>
    /// Leaves the target unchanged when snapping is off, in Free mode, for a tiny size, or with no
    /// zones. If the ray hits a zone, the result is placed against that zone according to the mode.
    /// Otherwise the nearest mode-allowed face position of any zone is used, if within 0.5 of the
    /// target.
    /// </summary>
    private Vector3 ApplySnapMode(Vector3 target, float size, Ray aimRay, float maxDistance) {
        if (!Plugin.PlacementSnapping.Value || _snapMode == SnapMode.Free || size <= 0.001f || SpongeDryZone.Instances.Count == 0)
            return target;

        SpongeDryZone? aimedZone = WaterExclusionManager.RaycastZone(aimRay, maxDistance);
        if (aimedZone != null) {
            Vector3 aimedCenter = aimedZone.transform.position;
            // Top and Bottom stack along world up by half of both sizes, e.g. a zone of 2 and a
            // sponge of 1 give a centre 1.5 above or below.
            float verticalOffset = (aimedZone.Size + size) * 0.5f;
            if (_snapMode == SnapMode.Bottom) return aimedCenter - Vector3.up * verticalOffset;
            if (_snapMode == SnapMode.Top) return aimedCenter + Vector3.up * verticalOffset;
            // Auto finds the face the ray enters, using the slab method in the zone's local frame:
            // the latest near-plane hit over all axes is the entry, and the earliest far-plane hit
            // is the exit.
            if (_snapMode == SnapMode.Auto) {
                Quaternion inverseRotation = Quaternion.Inverse(aimedZone.transform.rotation);
                Vector3 localOrigin = inverseRotation * (aimRay.origin - aimedCenter);
                Vector3 localDirection = inverseRotation * aimRay.direction;
                float halfSize = aimedZone.Size * 0.5f;
                float entry = float.NegativeInfinity, exit = float.PositiveInfinity;
                Vector3 entryNormal = Vector3.up, exitNormal = Vector3.up;
                for (int axis = 0; axis < 3; axis++) {
                    // An axis the ray runs parallel to gives no plane crossings and is skipped.
                    if (Mathf.Abs(localDirection[axis]) < 0.000001f) continue;
                    float first = (-halfSize - localOrigin[axis]) / localDirection[axis];
                    float second = (halfSize - localOrigin[axis]) / localDirection[axis];
                    Vector3 firstNormal = Vector3.zero, secondNormal = Vector3.zero;
                    firstNormal[axis] = -1f; secondNormal[axis] = 1f;
                    // Orders the pair so first is the nearer plane, swapping the normals to match.
                    if (first > second) { (first, second) = (second, first); (firstNormal, secondNormal) = (secondNormal, firstNormal); }
                    if (first > entry) { entry = first; entryNormal = firstNormal; }
                    if (second < exit) { exit = second; exitNormal = secondNormal; }
                }
                // Uses the entry face when it lies ahead of the origin; when the origin is inside
                // the zone the entry is behind, so the exit face is used. The normal is rotated
                // back to world space.
                Vector3 normal = aimedZone.transform.rotation * (entry >= 0f ? entryNormal : exitNormal);
                Quaternion placementRotation = Quaternion.Euler(0f, _placementRotation, 0f);
                // Half the new cube's extent along the normal is half its size times the summed
                // absolute dots with its three axes. For example, for a normal along the zone's x
                // at a placement yaw of 45, the offset is 0.5 * size * (0.707 + 0 + 0.707), about
                // 0.707 * size, so the rotated cube's edge touches the face.
                float normalOffset = size * 0.5f * (Mathf.Abs(Vector3.Dot(normal, placementRotation * Vector3.right))
                    + Mathf.Abs(Vector3.Dot(normal, Vector3.up))
                    + Mathf.Abs(Vector3.Dot(normal, placementRotation * Vector3.forward)));
                return aimedCenter + normal * (halfSize + normalOffset);
            }
            // Side uses the four horizontal faces only and picks the one whose centre is nearest
            // the ray's impact point; the offset uses just the cube's horizontal axes.
            if (_snapMode == SnapMode.Side) {
                aimedZone.Raycast(aimRay, maxDistance, out float impactDistance);
                Vector3 impact = aimRay.GetPoint(impactDistance);
                Quaternion placementRotation = Quaternion.Euler(0f, _placementRotation, 0f);
                Vector3 currentRight = placementRotation * Vector3.right;
                Vector3 currentForward = placementRotation * Vector3.forward;
                Vector3[] normals = {
                    aimedZone.transform.right, -aimedZone.transform.right,
                    aimedZone.transform.forward, -aimedZone.transform.forward
                };
                Vector3 sideTarget = aimedCenter;
                float bestImpactDistance = float.PositiveInfinity;
                foreach (Vector3 normal in normals) {
                    float normalOffset = size * 0.5f * (Mathf.Abs(Vector3.Dot(normal, currentRight))
                        + Mathf.Abs(Vector3.Dot(normal, currentForward)));
                    Vector3 snapFace = aimedCenter + normal * (aimedZone.Size * 0.5f);
                    float faceDistance = (snapFace - impact).sqrMagnitude;
                    if (faceDistance >= bestImpactDistance) continue;
                    bestImpactDistance = faceDistance;
                    sideTarget = aimedCenter + normal * (aimedZone.Size * 0.5f + normalOffset);
                }
                return sideTarget;
            }
        }

        // For each zone, builds six touching positions (above, below and four sides) and keeps the
        // one nearest the target that the snap mode allows.
        SpongeDryZone? nearest = null;
        Vector3 best = target;
        float bestDistance = float.PositiveInfinity;
        foreach (SpongeDryZone zone in SpongeDryZone.Instances) {
            if (zone == null || !zone.isActiveAndEnabled) continue;
            Bounds zoneBounds = zone.Bounds;
            Vector3 zoneCenter = zone.transform.position;
            float halfSize = size * 0.5f;
            Quaternion zoneRotation = zone.transform.rotation;
            Vector3 zoneX = zoneRotation * Vector3.right;
            Vector3 zoneZ = zoneRotation * Vector3.forward;
            Quaternion placementRotation = Quaternion.Euler(0f, _placementRotation, 0f);
            Vector3 currentX = placementRotation * Vector3.right;
            Vector3 currentZ = placementRotation * Vector3.forward;
            // Side offsets project the yawed cube onto the zone's horizontal axes, as in the aimed
            // Side case.
            float xOffset = zone.Size * 0.5f + halfSize
                * (Mathf.Abs(Vector3.Dot(zoneX, currentX)) + Mathf.Abs(Vector3.Dot(zoneX, currentZ)));
            float zOffset = zone.Size * 0.5f + halfSize
                * (Mathf.Abs(Vector3.Dot(zoneZ, currentX)) + Mathf.Abs(Vector3.Dot(zoneZ, currentZ)));
            Vector3 above = zoneCenter + Vector3.up * (zone.Size * 0.5f + halfSize);
            Vector3 below = zoneCenter - Vector3.up * (zone.Size * 0.5f + halfSize);
            Vector3 left = zoneCenter - zoneX * xOffset;
            Vector3 right = zoneCenter + zoneX * xOffset;
            Vector3 back = zoneCenter - zoneZ * zOffset;
            Vector3 forward = zoneCenter + zoneZ * zOffset;
            if (_snapMode == SnapMode.Auto || _snapMode == SnapMode.Top) ConsiderSnap(target, above, zone, ref nearest, ref best, ref bestDistance);
            if (_snapMode == SnapMode.Auto || _snapMode == SnapMode.Bottom) ConsiderSnap(target, below, zone, ref nearest, ref best, ref bestDistance);
            if (_snapMode == SnapMode.Auto || _snapMode == SnapMode.Side) {
                ConsiderSnap(target, left, zone, ref nearest, ref best, ref bestDistance);
                ConsiderSnap(target, right, zone, ref nearest, ref best, ref bestDistance);
                ConsiderSnap(target, back, zone, ref nearest, ref best, ref bestDistance);
                ConsiderSnap(target, forward, zone, ref nearest, ref best, ref bestDistance);
            }
        }
        float snapDistance = GetHammerSnapDistance();
        // The best candidate applies only within the snap radius; otherwise the target stays
        // unsnapped.
        return nearest != null && bestDistance <= snapDistance ? best : target;
    }

    /// <summary>
    /// Updates the running best when this candidate is strictly closer, so on a tie the earlier
    /// candidate stays. Above and below candidates use plain 3D distance. Side candidates, at the
    /// zone centre's height, ignore vertical offset up to zone.Size; e.g. a target 0.3 m out and
    /// 1.5 m below a size-2 zone's side position scores 0.3.
    /// </summary>
    private static void ConsiderSnap(Vector3 target, Vector3 candidate, SpongeDryZone zone, ref SpongeDryZone? nearest, ref Vector3 best, ref float bestDistance) {
        float distance = Vector3.Distance(target, candidate);
        if (Mathf.Abs(candidate.y - zone.transform.position.y) < 0.001f) {
            Vector2 horizontal = new(target.x - candidate.x, target.z - candidate.z);
            distance = Mathf.Max(horizontal.magnitude, Mathf.Max(0f, Mathf.Abs(target.y - candidate.y) - zone.Size));
        }
        if (distance >= bestDistance) return;
        bestDistance = distance;
        best = candidate;
        nearest = zone;
    }

    private static float GetHammerSnapDistance() {
        // Fixed 0.5 m radius for fallback snapping.
        return 0.5f;
    }

    /// <summary>
    /// A positive configured distance wins, then the player's own positive build distance, then 5.
    /// </summary>
    private static float GetBuildRange(Player player) {
        if (Plugin.PlacementDistance.Value > 0f) return Plugin.PlacementDistance.Value;
        if (player != null && BuildRangeField != null && BuildRangeField.GetValue(player) is float distance && distance > 0f) return distance;
        return 5f;
    }

    /// <summary>
    /// Starts at the ray's far end and moves to the nearest solid hit, ignoring triggers and the
    /// player's own colliders. It then steps along the ray in 0.05 increments up to that hit,
    /// taking the first step that crosses from above the liquid surface to at or below it, so water
    /// in front of ground wins. Last, the horizontal distance from the player is clamped to the
    /// build range; e.g. 7 m out with a range of 5 moves the point to 5 m in the same direction, at
    /// the same height.
    /// </summary>
    private static Vector3 FindDryTarget(Player? player, Ray ray, float maxDistance, float size) {
        Vector3 target = ray.GetPoint(maxDistance);
        float nearestSolid = maxDistance;
        // RaycastAll gives hits in no guaranteed order, so the nearest is kept by comparison.
        foreach (RaycastHit hit in Physics.RaycastAll(ray, maxDistance, ~0, QueryTriggerInteraction.Ignore)) {
            if (player != null && hit.collider.transform.IsChildOf(player.transform)) continue;
            if (hit.distance >= nearestSolid) continue;
            nearestSolid = hit.distance;
            target = hit.point;
        }

        float previousSurface = WaterExclusionManager.GetVanillaLiquidLevel(ray.origin);
        // A crossing needs the previous sample to be above the surface; a NaN level here makes
        // that comparison false for the first step.
        float previousDistance = ray.origin.y - previousSurface;
        for (float distance = 0.05f; distance <= nearestSolid; distance += 0.05f) {
            Vector3 point = ray.GetPoint(distance);
            float surface = WaterExclusionManager.GetVanillaLiquidLevel(point);
            float currentDistance = point.y - surface;
            if (!float.IsNaN(surface) && !float.IsInfinity(surface) && previousDistance > 0f && currentDistance <= 0f) {
                target = point;
                break;
            }
            previousDistance = currentDistance;
        }
        if (player != null) {
            Vector3 horizontalOffset = target - player.transform.position;
            horizontalOffset.y = 0f;
            float buildRange = GetBuildRange(player);
            if (horizontalOffset.magnitude > buildRange) {
                horizontalOffset = horizontalOffset.normalized * buildRange;
                target.x = player.transform.position.x + horizontalOffset.x;
                target.z = player.transform.position.z + horizontalOffset.z;
            }
        }
        return target;
    }

    /// <summary>
    /// Lets another caller trigger a placement; it does nothing outside a session.
    /// </summary>
    internal void ConfirmFromUseItem() { if (_mode != Mode.None) Confirm(); }

    /// <summary>
    /// Dry rechecks water, spawns the zone, then swaps one dried sponge for a wet one; if the swap
    /// fails, the new zone is destroyed. Refill swaps first and removes the aimed zone only after
    /// the swap succeeds. Both paths use the aim from the last UpdateTarget.
    /// </summary>
    private void Confirm() {
        if (!_valid) return;
        if (_mode == Mode.Dry) {
            float size = Mathf.Max(0.01f, Plugin.AbsorptionSize.Value);
            if (!WaterExclusionManager.CubeContainsAvailableWater(_target, size, _placementRotation)) return;
            if (!CanExchange(_sourceInventory, _sourceItem, Plugin.WetSpongePrefab)) return;
            GameObject created = Instantiate(Plugin.DryZonePrefab, _target, Quaternion.Euler(0f, _placementRotation, 0f));
            SpongeDryZone zone = created.GetComponent<SpongeDryZone>();
            zone.Initialize(Mathf.Max(0.01f, Plugin.AbsorptionSize.Value));
            if (!ExchangeOne(_sourceInventory, _sourceItem, Plugin.WetSpongePrefab)) { zone.DestroyNetworked(); return; }
        } else {
            if (_targetZone == null || !CanExchange(_sourceInventory, _sourceItem, Plugin.DriedSpongePrefab)) return;
            if (!ExchangeOne(_sourceInventory, _sourceItem, Plugin.DriedSpongePrefab)) return;
            _targetZone.DestroyNetworked();
        }

        // If sponges remain in the tracked stack, the session continues with the target cleared
        // until the next UpdateTarget; otherwise it ends.
        if (_sourceItem != null && _sourceItem.m_stack > 0 && _sourceInventory != null && _sourceInventory.ContainsItem(_sourceItem)) {
            _targetZone = null;
            _valid = false;
            _preview!.SetActive(true);
        }
        else Cancel();
    }

    /// <summary>
    /// ExchangeOne relies on these checks, since it reads the result prefab's ItemDrop without a
    /// null test.
    /// </summary>
    private static bool CanExchange(Inventory inventory, ItemDrop.ItemData? source, GameObject resultPrefab) {
        return inventory != null && source != null && source.m_stack > 0
            && resultPrefab != null && resultPrefab.GetComponent<ItemDrop>() != null;
    }

    /// <summary>
    /// Builds a one-count result from the prefab's item template, and clones a one-count copy of
    /// the source before removing one. If AddItem returns false for the result, the copy is added
    /// back and false is returned.
    /// </summary>
    private static bool ExchangeOne(Inventory inventory, ItemDrop.ItemData source, GameObject resultPrefab) {
        ItemDrop resultDrop = resultPrefab.GetComponent<ItemDrop>();
        ItemDrop.ItemData result = resultDrop.m_itemData.Clone();
        result.m_dropPrefab = resultPrefab;
        result.m_stack = 1;
        ItemDrop.ItemData restore = source.Clone();
        restore.m_stack = 1;

        inventory.RemoveItem(source, 1);
        if (inventory.AddItem(result)) return true;

        inventory.AddItem(restore);
        return false;
    }

    /// <summary>
    /// Sets the mode to None before UpdateRefillMarkers, so that call destroys every marker.
    /// Rotation and snap mode are kept for the next session.
    /// </summary>
    internal void Cancel() {
        if (_mode != Mode.None) Plugin.Log?.LogInfo($"Sponge placement cancelled: previousMode={_mode}.");
        _uiEquippedItem = null;
        _mode = Mode.None;
        UpdateRefillMarkers();
        _sourceItem = null;
        _sourceInventory = null;
        _targetZone = null;
        _valid = false;
        if (_preview != null) _preview.SetActive(false);
    }

    /// <summary>
    /// Releases the preview hierarchy, all markers and the four materials this component created at
    /// runtime.
    /// </summary>
    private void OnDestroy() {
        if (_preview != null) UnityEngine.Object.Destroy(_preview);
        foreach (GameObject marker in _refillMarkers.Values) UnityEngine.Object.Destroy(marker);
        _refillMarkers.Clear();
        if (_refillMaterial != null) UnityEngine.Object.Destroy(_refillMaterial);
        if (_outlineMaterial != null) UnityEngine.Object.Destroy(_outlineMaterial);
        if (_previewMaterial != null) UnityEngine.Object.Destroy(_previewMaterial);
        if (_placementFillMaterial != null) UnityEngine.Object.Destroy(_placementFillMaterial);
    }
}
