/*
 * Checks the sled piece built from the game's cart: the finished prefab's parts, physics, meshes,
 * colliders and registrations, and what happens when the cart is absent. It also checks that
 * recipe and body settings take effect on the prefab and on placed sleds as soon as a value is
 * assigned, that every translation key is filled, and how the undercarriage OBJ is loaded. Helpers
 * such as Place and Logged are reached through the Host base class, and the Cfg entries are
 * changed directly.
 */
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using WinterSled;
using Xunit;

public class SledPieceTests : Host
{
    /// <summary>
    /// The prefab is looked up again on every read, so an assertion made after a setting change
    /// sees the prefab's current state.
    /// </summary>
    private static GameObject Prefab => PrefabManager.Instance.GetPrefab(SledBuilder.PrefabName);

    /// <summary>
    /// Each requirement is turned into an "item:amount" string, so a whole recipe can be compared
    /// as one ordered array.
    /// </summary>
    private static string[] Resources(GameObject prefab) =>
        prefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount).ToArray();

    [Fact]
    public void VanillaPrefabs_BuildTheSledPieceFromTheCart()
    {
        var sled = Prefab;
        var vagon = sled.GetComponent<Vagon>();
        Assert.Empty(vagon.m_wheels);
        Assert.Null(sled.transform.Find("Wheel"));
        // The Vagon body child sits BodyDrop below the root, compared to 4 decimal places.
        Assert.Equal(-SledBuilder.BodyDrop, sled.transform.Find("Vagon").localPosition.y, 4);
        Assert.Equal(new Vector3(0f, 0.8f, 1.65f), vagon.m_attachPoint.localPosition);
        Assert.Equal("$piece_wintersled", vagon.m_name);
        Assert.Equal(40f, vagon.m_baseMass);
        // Every load visual stays hidden on the prefab.
        Assert.All(vagon.m_loadVis, l => Assert.False(l.m_gameobject.activeSelf));
        Assert.True(sled.GetComponent<Piece>().m_allowedInDeepSnow);
        Assert.Null(vagon.m_slipperyCollider);
        Assert.Equal((6f, 14f), (sled.GetComponent<ImpactEffect>().m_minVelocity, sled.GetComponent<ImpactEffect>().m_maxVelocity));
        // Uses r != null rather than Assert.NotNull because Unity's overloaded == also treats
        // destroyed objects as null.
        Assert.All(sled.GetComponent<WearNTear>().m_fragmentRoots, r => Assert.True(r != null));

        // The undercarriage has a mesh, a wood and a metal material, and is in LOD 0 only, so the
        // farther LOD does not draw it.
        var undercarriage = sled.transform.Find("sled_undercarriage");
        Assert.NotNull(undercarriage.GetComponent<MeshFilter>().sharedMesh);
        var renderer = undercarriage.GetComponent<MeshRenderer>();
        Assert.Equal(new[] { "DarkWood_mat", "metalwall (Instance)" }, renderer.sharedMaterials.Select(m => m.name));
        var lods = sled.GetComponent<LODGroup>().GetLODs();
        Assert.Contains(renderer, lods[0].renderers);
        Assert.DoesNotContain(renderer, lods[1].renderers);
        Assert.All(lods.SelectMany(l => l.renderers), r => Assert.True(r != null));

        // Six capsule runners are expected, named in hierarchy order, plus two runner_tail
        // transforms that the spray test later uses as emission points.
        var runners = sled.GetComponentsInChildren<CapsuleCollider>(true).Select(c => c.name).ToArray();
        Assert.Equal(new[] { "runner_left", "runner_left_curl", "runner_left_tail", "runner_right", "runner_right_curl", "runner_right_tail" }, runners);
        Assert.Equal(2, sled.GetComponentsInChildren<Transform>(true).Count(t => t.name == "runner_tail"));
        var seat = sled.GetComponentInChildren<SledSeat>(true);
        // The seat's world height is 0.02 above DeckTop.
        Assert.Equal(SledBuilder.DeckTop + 0.02f, seat.m_attachPoint.position.y, 4);
        Assert.NotNull(sled.GetComponent<SledController>());
        Assert.NotNull(sled.GetComponent<SledAudio>());

        // The piece is on the Hammer table with its own icon, and both status effects are
        // registered in ObjectDB.
        var piece = PieceManager.Instance.GetPiece(SledBuilder.PrefabName);
        Assert.Equal(PieceTables.Hammer, piece.PieceTable);
        Assert.Equal("WinterSled_icon", piece.Piece.m_icon.name);
        Assert.NotNull(ObjectDB.instance.GetStatusEffect(SledHaulEffect.Hash));
        Assert.NotNull(ObjectDB.instance.GetStatusEffect(CartSnowEffect.Hash));

        // The cart prefab keeps both its wheels, so the sled was built without stripping the cart,
        // yet the cart also carries a SledSeat.
        var cart = ZNetScene.instance.GetPrefab("Cart");
        Assert.Equal(2, cart.GetComponent<Vagon>().m_wheels.Count(w => w != null));
        Assert.NotNull(cart.GetComponentInChildren<SledSeat>(true));
    }

    [Fact]
    public void Register_WithoutTheCart_LogsAnErrorAndBuildsNothing()
    {
        var scene = ZNetScene.instance;
        // Destroying the scene makes the Cart lookup inside Register fail.
        Object.Destroy(scene.gameObject);
        try
        {
            SledBuilder.Register();
            Assert.Contains(Logged(LogLevel.Error), e => e.Contains("Cart prefab is missing"));
            // Exactly one object with the sled's name exists, the one built at startup, so the
            // failed Register added nothing.
            Assert.Single(UnityEngine.Resources.FindObjectsOfTypeAll<GameObject>(), g => g.name == SledBuilder.PrefabName);
        }
        finally
        {
            // A fresh ZNetScene is created even if an assertion fails, so later tests still have a
            // scene.
            new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        }
    }

    [Fact]
    public void Recipe_IsParsedIntoTheResourcesAtOnce()
    {
        Assert.Equal(new[] { "Wood:20", "FineWood:10", "Iron:4", "WolfPelt:2" }, Resources(Prefab));

        // Among the blank, "Iron:x", "Stone:0" and "A:B:3" entries, exactly three log "Ignoring
        // recipe entry". Gold gets its own warning, and " FineWood : 2 " is trimmed into a valid
        // entry.
        Cfg.Recipe.Value = "Wood:5, ,Iron:x,Stone:0,Gold:3, FineWood : 2 ,A:B:3";
        Assert.Equal(new[] { "Wood:5", "FineWood:2" }, Resources(Prefab));
        var warnings = Logged(LogLevel.Warning).ToList();
        Assert.Equal(3, warnings.Count(w => w.StartsWith("Ignoring recipe entry")));
        Assert.Contains("Recipe item 'Gold' doesn't exist, skipped", warnings);

        // A recipe with no usable entry leaves the previous resources in place instead of emptying
        // them.
        Cfg.Recipe.Value = "Gold:3";
        Assert.Equal(new[] { "Wood:5", "FineWood:2" }, Resources(Prefab));
        // With no seasonal mod present, the active recipe is the plain setting and seasonal is
        // false.
        Assert.False(Cfg.ActiveRecipe(out var seasonal) != Cfg.Recipe.Value || seasonal);
    }

    [Fact]
    public void BodySettings_ReachPlacedSledsAndThePrefab()
    {
        var owned = Place(SledBuilder.PrefabName, Vector3.zero);
        var remote = Place(SledBuilder.PrefabName, new Vector3(5f, 0f, 0f));
        // The second sled is handed to peer 2, so this client no longer owns it.
        remote.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        var cargo = new ItemDrop.ItemData { m_shared = { m_weight = 50f } };
        owned.GetComponent<Vagon>().m_container.GetInventory().AddItem(cargo);

        Cfg.BaseMass.Value = 80f;
        Cfg.CrashMinSpeed.Value = 3f;
        Cfg.CrashMaxSpeed.Value = 9f;

        // The owned sled's body mass is recomputed: 80 base plus 5 from the 50-weight cargo gives
        // 85.
        Assert.Equal(85f, owned.GetComponent<Rigidbody>().mass);
        Assert.Equal(80f, remote.GetComponent<Vagon>().m_baseMass);
        // The remote sled's field takes the new 80, but its Rigidbody keeps the old 40 because
        // only the owner recomputes mass.
        Assert.Equal(40f, remote.GetComponent<Rigidbody>().mass);
        foreach (var sled in new[] { owned, remote, Prefab })
        {
            Assert.Equal(80f, sled.GetComponent<Vagon>().m_baseMass);
            Assert.Equal((3f, 9f), (sled.GetComponent<ImpactEffect>().m_minVelocity, sled.GetComponent<ImpactEffect>().m_maxVelocity));
        }
    }

    [Fact]
    public void Translations_AreRegisteredForEveryKeyInEveryLanguage()
    {
        // A key counts as translated when localizing "$key" returns something other than the raw
        // key.
        foreach (var language in Translations.Languages)
        {
            Localization.instance.SetLanguage(language);
            Assert.All(Translations.Keys, k => Assert.NotEqual("$" + k, Localization.instance.Localize("$" + k)));
        }
        Localization.instance.SetLanguage("German");
        Assert.Equal("Winterschlitten", Localization.instance.Localize("$piece_wintersled"));
        // English is set last so later tests localize in English.
        Localization.instance.SetLanguage("English");
        Assert.Equal("Winter Sled", Localization.instance.Localize("$piece_wintersled"));
    }

    [Fact]
    public void Undercarriage_IsReadMirroredWithFanTrianglesPerMaterial()
    {
        // The embedded resource name is given, and material names come back in the order they are
        // used.
        var mesh = ObjMesh.Load("WinterSled.sled_undercarriage.obj", out var materials);
        Assert.Equal(new[] { "wood", "iron" }, materials);
        Assert.Equal(2, mesh.subMeshCount);
        Assert.Equal(new Vector3(-0.75f, 0.32f, -1f), mesh.vertices[0]);
        Assert.Equal(new Vector3(-1f, 0f, 0f), mesh.normals[0]);
        // The first quad 0,1,2,3 becomes the fan (0,2,1),(0,3,2), with winding reversed. 36 and 72
        // indices are 12 wood and 24 iron triangles.
        Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, mesh.GetTriangles(0).Take(6));
        Assert.Equal((36, 72), (mesh.GetTriangles(0).Length, mesh.GetTriangles(1).Length));
        Assert.Equal(new Vector3(-0.75f, 0f, -1.1f), mesh.bounds.min);

        Assert.Throws<FileNotFoundException>(() => ObjMesh.Load("WinterSled.missing.obj", out _));
    }
}
