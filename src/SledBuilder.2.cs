using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WinterSled.Older;

/// <summary>
/// Builds the sled by cloning the vanilla Cart and registers it as a hammer piece.
/// The cart's wheels are removed and replaced by a runner mesh, runner colliders and a seat.
/// </summary>
internal static class SledBuilder
{
    public const string PrefabName = "WinterSled";

    /// <summary>How far the whole body sits down on the bed, so the runners rest
    /// on the ground instead of floating above it.</summary>
    public const float BodyDrop = 0.1f;

    /// <summary>Where the bed top sits after dropping the body.</summary>
    public const float DeckTop = 0.582f - BodyDrop;

    private const float RunnerX = 0.7f, RunnerRadius = 0.05f;

    private const string MeshResource = "WinterSled.sled_undercarriage.obj";

    /// <summary>Layer mask for the sled's raycasts.</summary>
    public static int GroundMask { get; private set; }

    public static void Register()
    {
        // Runs once, when the vanilla prefabs are available.
        PrefabManager.OnVanillaPrefabsAvailable -= Register;
        try
        {
            GroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small", "vehicle");
            // The sled is a clone of the cart, so every later edit changes only the clone's
            // components, never the vanilla Cart.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Cart");
            if (prefab == null)
            {
                Plugin.Log.LogError("The vanilla Cart prefab is missing, the sled can't be built");
                return;
            }

            Build(prefab);

            // Render an icon from the finished prefab, falling back to the cart's own icon.
            var icon = RenderIcon(prefab) ?? prefab.GetComponent<Piece>().m_icon;

            var pieceConfig = new PieceConfig
            {
                Name = "$piece_wintersled",
                Description = "$piece_wintersled_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Icon = icon,
            };
            var recipe = Plugin.Cfg.ActiveRecipe(out var seasons);
            Plugin.Log.LogInfo($"Sled recipe ({(seasons ? "seasons mod found" : "regular")}): {recipe}");
            foreach (var requirement in Plugin.Cfg.ParseRecipe(recipe))
                pieceConfig.AddRequirement(new RequirementConfig(requirement.Key, requirement.Value, 0, true));
            PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, pieceConfig));

            // Status effect for hauling the sled, with the sled's icon.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(
                SledHaulEffect.Create(icon), false));
            // Status effect for the cart in snow, with the cart's icon when available.
            var cartPrefab = PrefabManager.Instance.GetPrefab("Cart");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(
                CartSnowEffect.Create(cartPrefab != null ? cartPrefab.GetComponent<Piece>().m_icon : icon), false));

            // The vanilla cart gets a seat too, at its undropped bed height.
            if (cartPrefab != null && cartPrefab.TryGetComponent<Vagon>(out var vagon))
                BuildSeat(cartPrefab.transform, vagon, 0.582f);

            Plugin.Log.LogInfo("Winter sled registered");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Building the sled failed: {e}");
        }
    }

    /// <summary>Reshapes the cloned Cart prefab in place: new mesh, new colliders,
    /// no wheels.</summary>
    private static void Build(GameObject prefab)
    {
        var root = prefab.transform;
        var vagon = prefab.GetComponent<Vagon>();

        // Wheels go: the runners replace them.
        foreach (var wheel in vagon.m_wheels.Where(w => w != null))
            UnityEngine.Object.DestroyImmediate(wheel.gameObject);
        // The destroyed wheel bodies are replaced by an empty array, so the physics code never
        // touches a dead Rigidbody.
        vagon.m_wheels = Array.Empty<Rigidbody>();

        // Drop every child of the cloned root so the bed sits on the runners.
        // Only touches the cloned prefab, not the real cart.
        foreach (Transform child in root)
            child.localPosition += Vector3.down * BodyDrop;

        // Rope attach point.
        vagon.m_attachPoint.localPosition = new Vector3(
            0, 0.8f, vagon.m_attachPoint.localPosition.z + RunnerRadius);

        vagon.m_name = "$piece_wintersled";
        // Mass is configurable.
        vagon.m_baseMass = Plugin.Cfg.BaseMass.Value;
        // A sled is meant to slide, so drop the cart's slippery collider.
        vagon.m_slipperyCollider = null;

        // Hide the cart's load visuals.
        foreach (var load in vagon.m_loadVis)
            load.m_gameobject.SetActive(false);

        // The sled may be placed in deep snow.
        prefab.GetComponent<Piece>().m_allowedInDeepSnow = true;

        // Remove missing entries from the damage fragment roots.
        var wearNTear = prefab.GetComponent<WearNTear>();
        if (wearNTear != null && wearNTear.m_fragmentRoots != null)
            wearNTear.m_fragmentRoots = wearNTear.m_fragmentRoots
                .Where(r => r != null).ToArray();

        // Crash damage speeds come from the config.
        var impact = prefab.GetComponent<ImpactEffect>();
        if (impact != null)
        {
            impact.m_minVelocity = Plugin.Cfg.CrashMinSpeed.Value;
            impact.m_maxVelocity = Plugin.Cfg.CrashMaxSpeed.Value;
        }

        // The undercarriage mesh goes on the layer of the existing meshes, is added to the
        // LOD group, and capsule colliders stand in for the runners.
        var meshLayer = prefab.GetComponentsInChildren<MeshRenderer>(true)
            .Select(r => r.gameObject.layer).FirstOrDefault();
        var seatRenderer = BuildUndercarriage(root, meshLayer, vagon);
        AddToLods(prefab, seatRenderer);
        BuildRunnerColliders(root, vagon);
        BuildSeat(root, vagon, DeckTop);

        // Anything acting on the sled's physics sits on the prefab itself,
        // since it's this that gets instantiated when the piece is built.
        prefab.AddComponent<SledController>();
        prefab.AddComponent<SledAudio>();
    }

    /// <summary>
    /// Adds the undercarriage model loaded from the embedded OBJ. Each submesh gets a
    /// material resolved from its name, falling back to the cart's first material.
    /// </summary>
    private static Renderer BuildUndercarriage(Transform root, int layer, Vagon vagon)
    {
        var mesh = ObjMesh.Load(MeshResource, out var names);
        var host = new GameObject("sled_undercarriage") { layer = layer };
        host.transform.SetParent(root, false);
        host.AddComponent<MeshFilter>().sharedMesh = mesh;
        var render = host.AddComponent<MeshRenderer>();
        var fallback = root.GetComponentsInChildren<MeshRenderer>(true)
            .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
        render.sharedMaterials = SledMaterials.Resolve(names, fallback);
        Plugin.Log.LogInfo("Undercarriage materials: " +
            string.Join(", ", names.Zip(render.sharedMaterials, (n, m) => n + "=" + m?.name)));
        return render;
    }

    private static void AddToLods(GameObject prefab, Renderer renderer)
    {
        var group = prefab.GetComponent<LODGroup>();
        if (group == null) return;
        var lods = group.GetLODs();
        if (lods.Length == 0) return;
        // The undercarriage joins the nearest LOD; missing renderers are dropped from all.
        ref var near = ref lods[0];
        // The renderer array is rebuilt because LOD is a struct. Writing through the ref and
        // calling SetLODs is the only way the change reaches the group.
        near.renderers = near.renderers.Where(r => r != null).Concat(new[] { renderer }).ToArray();
        for (var i = 1; i < lods.Length; i++)
        {
            ref var lod = ref lods[i];
            // Removing the wheels leaves destroyed renderers in every LOD level, so each level is
            // filtered, not just the nearest.
            lod.renderers = lods[i].renderers.Where(r => r != null).ToArray();
        }
        group.SetLODs(lods);
    }

    /// <summary>
    /// Each runner gets three capsules: a straight section, a curl lifting toward +Z
    /// and a short tail toward -Z, plus a tail anchor object.
    /// </summary>
    private static void BuildRunnerColliders(Transform root, Vagon vagon)
    {
        var holder = new GameObject("sled_runners");
        // Take the layer from the clone's "Vagon" collider, or the root's.
        var container = root.Find("Vagon")?.GetComponent<Collider>();
        holder.layer = container != null ? container.gameObject.layer : root.gameObject.layer;
        holder.transform.SetParent(root, false);
        // Both sides sit 0.7 from the centre: the left value is written out literally and the
        // right one uses RunnerX.
        foreach (var x in new[] { -0.7f, RunnerX })
        {
            var side = x < 0 ? "left" : "right";
            // straight section
            AddCapsule(holder.transform, "runner_" + side, new Vector3(x, RunnerRadius, 0.02f), 2.12f, Quaternion.identity);
            // the lifted front end
            var curlStart = new Vector3(x, 0.06f, 1.0f);
            var curlEnd = new Vector3(x, 0.36f, 1.24f);
            AddCapsule(holder.transform, "runner_" + side + "_curl", (curlStart + curlEnd) / 2,
                Vector3.Distance(curlStart, curlEnd) + BodyDrop,
                Quaternion.LookRotation(curlEnd - curlStart));
            // back end: short trailing stub
            var tailStart = new Vector3(x, RunnerRadius, -1.0f);
            var tailEnd = new Vector3(x, 0.11f, -1.16f);
            // The tail start matches the height of the straight section and its end rises to 0.11,
            // so the back edge doesn't dig in when reversing.
            AddCapsule(holder.transform, "runner_" + side + "_tail", (tailStart + tailEnd) / 2,
                Vector3.Distance(tailStart, tailEnd) + BodyDrop,
                Quaternion.LookRotation(tailEnd - tailStart));
            // anchor at the runner's tail
            var anchor = new GameObject("runner_tail");
            anchor.transform.SetParent(holder.transform, false);
            anchor.transform.localPosition = new Vector3(x, RunnerRadius, -1.15f);
        }
    }

    private static void AddCapsule(Transform parent, string name, Vector3 center, float length, Quaternion rotation)
    {
        // every collider takes the layer off the clone too, see the runner holder
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = center;
        go.transform.localRotation = rotation;
        var capsule = go.AddComponent<CapsuleCollider>();
        // Direction 2 lays the capsule along local Z, which the LookRotation calls point down the
        // runner.
        capsule.direction = 2;
        capsule.radius = RunnerRadius;
        capsule.height = length;
    }

    /// <summary>
    /// Moves and shortens the container, then adds a seat trigger with an attach point
    /// just above the bed.
    /// </summary>
    private static void BuildSeat(Transform root, Vagon vagon, float deckTop)
    {
        // Shift the container forward and scale it down along Z.
        if (vagon.m_container != null)
        {
            var trans = vagon.m_container.transform;
            // On the sled, BuildSeat runs once on the clone after the body drop. On the Cart it
            // edits the shared vanilla prefab, so running it again would keep shifting and
            // shrinking the container.
            trans.localPosition += new Vector3(0, 0, 0.25f);
            trans.localScale = Vector3.Scale(trans.localScale, new Vector3(1, 1, 0.72f));
        }

        // Trigger box for the seat, on the container's layer when there is one.
        var chair = new GameObject("sled_seat") { layer = vagon.m_container != null
            ? vagon.m_container.gameObject.layer : root.gameObject.layer };
        chair.transform.SetParent(root, false);
        chair.transform.localPosition = new Vector3(0f, deckTop + 0.33f, -0.66f);
        var trigger = chair.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        // The trigger is 0.4 tall and centred 0.33 above the deck, so it covers from 0.13 to 0.53
        // above the bed.
        trigger.size = new Vector3(1.2f, 0.4f, 0.62f);
        var attach = new GameObject("attach");
        attach.transform.SetParent(chair.transform, false);
        // This sets a world position, so it is converted from root space to stay at bed height
        // even though the seat itself is raised 0.33 higher.
        attach.transform.position = root.TransformPoint(
            new Vector3(0f, deckTop + 0.02f, -0.58f));
        chair.AddComponent<SledSeat>().m_attachPoint = attach.transform;
    }

    private static Sprite RenderIcon(GameObject prefab)
    {
        try
        {
            // The camera tilts 25° down after the 145° yaw, so the icon shows the sled from above,
            // three-quarters on.
            var rotation = Quaternion.AngleAxis(25, Vector3.right) * Quaternion.Euler(0, 145, 0);
            return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
            {
                Rotation = rotation, Width = 128, Height = 128, UseCache = false,
            });
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Icon render failed, using the cart's icon: {e.Message}");
            return null;
        }
    }
}
