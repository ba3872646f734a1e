/*
 * Builds the sled as a Jotunn hammer piece by cloning the vanilla Cart prefab once vanilla prefabs
 * are available. Build strips the wheels, lowers the body, and adds an undercarriage mesh loaded
 * from an embedded OBJ, capsule runner colliders, a seat trigger and the SledController and
 * SledAudio components. Register then renders an icon, adds the recipe chosen by the config,
 * registers the piece and two status effects, and gives the vanilla Cart prefab itself a seat.
 * Inside Build the body drop runs before any new child is added, so the new parts keep exactly the
 * root-space positions written for them.
 */
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace WinterSled
{
    internal static class SledBuilder
    {
        public const string PrefabName = "WinterSled";

        /// <summary>How far the cart prefab's children are dropped below the root.</summary>
        public const float BodyDrop = 0.1f;

        /// <summary>Deck height (clone-local) with the drop applied: where the seat goes.</summary>
        public const float DeckTop = 0.582f - BodyDrop;

        /// <summary>Lateral position of the two runners.</summary>
        private const float RunnerX = 0.7f;
        /// <summary>
        /// Radius of every runner capsule; it is also the straight runner's center height, putting
        /// that runner's bottom at y 0.
        /// </summary>
        private const float RunnerRadius = 0.05f;

        /// <summary>Embedded undercarriage mesh.</summary>
        private const string MeshResource = "WinterSled.sled_undercarriage.obj";

        /// <summary>
        /// Mask of the six layers named in Register, set once the build starts.
        /// </summary>
        public static int GroundMask { get; private set; }

        /// <summary>
        /// Since the handler is removed before the try block, a build that fails is not retried on
        /// a later raise of the event.
        /// </summary>
        public static void Register()
        {
            // Static handler unsubscribes itself after the first registration pass.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;

            try
            {
                GroundMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small", "vehicle");

                // Clones the vanilla Cart under the name "WinterSled"; null means no Cart prefab
                // exists and nothing is registered.
                var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, "Cart");
                if (prefab == null)
                {
                    Plugin.Log.LogError("The vanilla Cart prefab is missing, the sled can't be built");
                    return;
                }

                Build(prefab);

                // A failed render returns null, so the clone's inherited cart icon is used
                // instead.
                var icon = RenderIcon(prefab) ?? prefab.GetComponent<Piece>().m_icon;

                var config = new PieceConfig
                {
                    Name = "$piece_wintersled",
                    Description = "$piece_wintersled_desc",
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc,
                    CraftingStation = CraftingStations.Workbench,
                    Icon = icon,
                };

                // The regular recipe generally; the seasons-mod recipe when a supported seasons mod is installed.
                string recipe = Plugin.Cfg.ActiveRecipe(out bool seasonMod);
                Plugin.Log.LogInfo($"Sled recipe ({(seasonMod ? "seasons mod found" : "regular")}): {recipe}");
                // Each parsed item and amount becomes a requirement with 0 extra per level and
                // recovery when the piece is removed.
                foreach (var req in Plugin.Cfg.ParseRecipe(recipe))
                    config.AddRequirement(new RequirementConfig(req.Key, req.Value, 0, true));
                PieceManager.Instance.AddPiece(new CustomPiece(prefab, false, config));

                // Haul effect while riding
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(SledHaulEffect.Create(icon), false));

                // Snow effect for carts, with the cart's icon when available
                var cart = PrefabManager.Instance.GetPrefab("Cart");
                // The cart snow effect shows the vanilla cart's icon when that prefab exists,
                // otherwise the sled's icon.
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(
                    CartSnowEffect.Create(cart != null ? cart.GetComponent<Piece>().m_icon : icon), false));

                // The vanilla cart gets the seat too
                if (cart != null && cart.TryGetComponent<Vagon>(out var cartV))
                    BuildSeat(cart.transform, cartV, 0.582f);

                Plugin.Log.LogInfo("Winter sled registered");
            }
            catch (Exception e)
            {
                // This runs from Jotunn's PrefabManager callback; log instead of letting it escape.
                Plugin.Log.LogError($"Building the sled failed: {e}");
            }
        }

        // ------------------------------------------------------------------
        // geometry
        // ------------------------------------------------------------------

        private static void Build(GameObject prefab)
        {
            var root = prefab.transform;
            var vagon = prefab.GetComponent<Vagon>();

            // Vanilla wheels go.
            foreach (var wheel in vagon.m_wheels.Where(w => w != null))
                UnityEngine.Object.DestroyImmediate(wheel.gameObject);
            // Replaced with an empty array so the vagon keeps no references to the destroyed
            // wheels.
            vagon.m_wheels = Array.Empty<Rigidbody>();

            // Every child of the root drops by BodyDrop.
            foreach (Transform child in root)
                child.localPosition += Vector3.down * BodyDrop;

            // Attach point
            vagon.m_attachPoint.localPosition = new Vector3(0f, 0.8f, vagon.m_attachPoint.localPosition.z + RunnerRadius);
            vagon.m_name = "$piece_wintersled";
            // Mass and crash speeds are read from the config once, at build time; later config
            // changes do not reach this prefab.
            vagon.m_baseMass = Plugin.Cfg.BaseMass.Value;

            // No slippery collider.
            vagon.m_slipperyCollider = null;

            // Load visuals off
            foreach (var load in vagon.m_loadVis)
                load.m_gameobject.SetActive(false);

            // Lets the piece be placed in deep snow.
            prefab.GetComponent<Piece>().m_allowedInDeepSnow = true;

            // Drop missing fragment roots.
            var wearNTear = prefab.GetComponent<WearNTear>();
            if (wearNTear != null && wearNTear.m_fragmentRoots != null)
                wearNTear.m_fragmentRoots = wearNTear.m_fragmentRoots.Where(r => r != null).ToArray();

            // Crash speeds from the config.
            var impact = prefab.GetComponent<ImpactEffect>();
            if (impact != null)
            {
                impact.m_minVelocity = Plugin.Cfg.CrashMinSpeed.Value;
                impact.m_maxVelocity = Plugin.Cfg.CrashMaxSpeed.Value;
            }

            // Undercarriage layer: the layer of the prefab's first mesh renderer
            int layer = prefab.GetComponentsInChildren<MeshRenderer>(true)
                              .Select(r => r.gameObject.layer)
                              .FirstOrDefault();

            // layer is 0 when the prefab has no mesh renderer, since FirstOrDefault returns the
            // default int.
            var renderer = BuildUndercarriage(root, layer, vagon);
            // The undercarriage joins the LOD group so it appears and hides with the cart body.
            AddToLods(prefab, renderer);
            BuildRunnerColliders(root, vagon);
            // The sled's deck is DeckTop = 0.582 - 0.1 = 0.482, the vanilla deck height lowered by
            // the body drop.
            BuildSeat(root, vagon, DeckTop);
            // SledAudio's Start looks up the SledController on this same object.
            prefab.AddComponent<SledController>();
            prefab.AddComponent<SledAudio>();
        }

        private static Renderer BuildUndercarriage(Transform root, int layer, Vagon vagon)
        {
            // The OBJ's material names are resolved against a template material taken from the
            // cart's own renderers.
            var mesh = ObjMesh.Load(MeshResource, out var materialNames);

            var go = new GameObject("sled_undercarriage") { layer = layer };
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            var renderer = go.AddComponent<MeshRenderer>();
            // Template is the first non-null shared material under root; the new renderer has no
            // material yet, so it is skipped by the filter.
            var template = root.GetComponentsInChildren<MeshRenderer>(true)
                               .Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
            renderer.sharedMaterials = SledMaterials.Resolve(materialNames, template);
            // Pairs each name with the resolved material's name; Zip stops at the shorter of the
            // two lists.
            Plugin.Log.LogInfo("Undercarriage materials: " + string.Join(", ",
                materialNames.Zip(renderer.sharedMaterials, (n, m) => n + "=" + m?.name)));

            return renderer;
        }

        /// <summary>Adds the undercarriage to LOD 0 of the whole vehicle, so it travels with the sled.</summary>
        private static void AddToLods(GameObject prefab, Renderer renderer)
        {
            var group = prefab.GetComponent<LODGroup>();
            if (group == null) return;

            // GetLODs returns a copy, so the edited array takes effect only through SetLODs below.
            var lods = group.GetLODs();
            if (lods.Length == 0) return;

            // Appended only to LOD 0, so the undercarriage shows at the closest level and hides at
            // the others; null entries, such as renderers destroyed with the wheels, are dropped
            // at every level.
            lods[0].renderers = lods[0].renderers.Where(r => r != null).Concat(new[] { renderer }).ToArray();
            for (int i = 1; i < lods.Length; i++)
                lods[i].renderers = lods[i].renderers.Where(r => r != null).ToArray();

            group.SetLODs(lods);
        }

        /// <summary>
        /// Capsule colliders per runner: straight length under the body, a curl up the nose, a kick
        /// on the tail end.
        /// </summary>
        private static void BuildRunnerColliders(Transform root, Vagon vagon)
        {
            var go = new GameObject("sled_runners");
            var bodyCollider = root.Find("Vagon")?.GetComponent<Collider>();
            // Runners take the layer of the "Vagon" child's collider, or the root's layer when
            // that child or collider is absent.
            go.layer = bodyCollider != null ? bodyCollider.gameObject.layer : root.gameObject.layer;
            go.transform.SetParent(root, false);

            foreach (var side in new[] { -RunnerX, RunnerX })
            {
                string name = side < 0 ? "left" : "right";

                // Straight runner centered at z 0.02 and 2.12 long including its caps, so it spans
                // z -1.04 to 1.08 with its bottom at y 0.
                AddCapsule(go.transform, "runner_" + name,
                    new Vector3(side, RunnerRadius, 0.02f), 2.12f, Quaternion.identity);
                // Curl from (y 0.06, z 1.0) to (y 0.36, z 1.24): about 0.384 long, 0.484 with
                // BodyDrop added; LookRotation aims the capsule's Z axis along that segment.
                var p0c = new Vector3(side, 0.06f, 1.0f);
                var p1c = new Vector3(side, 0.36f, 1.24f);
                AddCapsule(go.transform, "runner_" + name + "_curl",
                    (p0c + p1c) / 2f, Vector3.Distance(p0c, p1c) + BodyDrop, Quaternion.LookRotation(p1c - p0c));
                // Tail kick from (y 0.05, z -1.0) to (y 0.11, z -1.16): about 0.171 long, 0.271
                // with BodyDrop added.
                var p0t = new Vector3(side, RunnerRadius, -1.0f);
                var p1t = new Vector3(side, 0.11f, -1.16f);
                AddCapsule(go.transform, "runner_" + name + "_tail",
                    (p0t + p1t) / 2f, Vector3.Distance(p0t, p1t) + BodyDrop, Quaternion.LookRotation(p1t - p0t));

                // Marker at the runner's tail end
                var tail = new GameObject("runner_tail");
                tail.transform.SetParent(go.transform, false);
                // Empty transform named "runner_tail" at z -1.15, within the tail kick, one per
                // side, with no collider.
                tail.transform.localPosition = new Vector3(side, RunnerRadius, -1.15f);
            }
        }

        private static void AddCapsule(Transform parent, string name, Vector3 center, float length, Quaternion rotation)
        {
            // Each capsule takes the layer of the sled_runners parent set above.
            var capsule = new GameObject(name) { layer = parent.gameObject.layer };
            capsule.transform.SetParent(parent, false);
            capsule.transform.localPosition = center;
            capsule.transform.localRotation = rotation;
            var c = capsule.AddComponent<CapsuleCollider>();
            // Direction 2 is the local Z axis, which the passed rotation aims along the runner;
            // height includes both hemispherical caps, so it must stay at least twice the radius
            // of 0.05.
            c.direction = 2;
            c.radius = RunnerRadius;
            c.height = length;
        }

        /// <summary>
        /// Moves and shortens the cart's container and adds a seat trigger with an attach point
        /// at deck height.
        /// </summary>
        private static void BuildSeat(Transform root, Vagon vagon, float deckTop)
        {
            // Container moved back and shortened.
            if (vagon.m_container != null)
            {
                // For the vanilla cart this edits the Cart prefab returned by GetPrefab, so carts
                // get the container moved 0.25 forward and shortened to 0.72 of its depth.
                var cartCon = vagon.m_container.transform;
                cartCon.localPosition += new Vector3(0f, 0f, 0.25f);
                cartCon.localScale = Vector3.Scale(cartCon.localScale, new Vector3(1f, 1f, 0.72f));
            }

            var go = new GameObject("sled_seat") { layer = vagon.m_container != null ? vagon.m_container.gameObject.layer : root.gameObject.layer };
            go.transform.SetParent(root, false);
            // Trigger center sits 0.33 above the deck and 0.66 behind the root: y 0.812 on the
            // sled, 0.912 on the vanilla cart.
            go.transform.localPosition = new Vector3(0f, deckTop + 0.33f, -0.66f);
            var trigger = go.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(1.2f, 0.4f, 0.62f);

            var attach = new GameObject("attach");
            attach.transform.SetParent(go.transform, false);
            // Set in world space through root.TransformPoint, so the attach point lands at
            // root-local (0, deckTop + 0.02, -0.58) whatever the seat's own offset; on the sled
            // that is y 0.502.
            attach.transform.position = root.TransformPoint(new Vector3(0f, deckTop + 0.02f, -0.58f));

            // The seat component on the trigger object gets the attach transform as its attach
            // point.
            var seat = go.AddComponent<SledSeat>();
            seat.m_attachPoint = attach.transform;
        }

        /// <summary>Renders a menu icon for the prefab.</summary>
        private static Sprite RenderIcon(GameObject prefab)
        {
            try
            {
                // Tilt back 25°, then turn 145°
                var rotation = Quaternion.AngleAxis(25f, Vector3.right) * Quaternion.Euler(0f, 145f, 0f);
                // A fresh 128×128 render each time, without the render cache; any exception is
                // caught below and gives null.
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = rotation,
                    Width = 128,
                    Height = 128,
                    UseCache = false,
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Icon render failed, using the cart's icon: {e.Message}");
                return null;
            }
        }
    }
}
