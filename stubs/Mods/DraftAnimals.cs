// Stand-in for the Draft Animals mod (draftanimals): its patch on ZNetScene.Awake gives the Cart a
// CartHitch and a da_seat bench; a CartHitch joins an animal to its cart and reports IsHitched.
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DraftAnimals
{
    [BepInPlugin("draftanimals", "DraftAnimals", "1.0.0")]
    public class DraftAnimalsPlugin : BaseUnityPlugin
    {
        private void Awake() => new Harmony("draftanimals").CreateClassProcessor(typeof(FitCart)).Patch();
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class FitCart
    {
        private static void Postfix(ZNetScene __instance)
        {
            var cart = __instance.GetPrefab("Cart");
            if (cart == null || cart.GetComponent<CartHitch>() != null) return;
            cart.AddComponent<CartHitch>();
            var bench = new GameObject("da_seat");
            bench.transform.SetParent(cart.transform, false);
            bench.transform.localPosition = new Vector3(0f, 1.1f, 0.9f);
        }
    }

    public class CartHitch : MonoBehaviour
    {
        private ConfigurableJoint m_joint;

        private bool IsHitched => m_joint != null && m_joint.connectedBody != null;

        /// <summary>Stand-in only: harnesses the animal to this vehicle.</summary>
        public void Hitch(Character animal)
        {
            m_joint = gameObject.AddComponent<ConfigurableJoint>();
            m_joint.connectedBody = animal.GetComponent<Rigidbody>();
            m_joint.connectedAnchor = new Vector3(0f, 0.8f, -1.2f);
        }

        public void Unhitch()
        {
            if (m_joint != null) DestroyImmediate(m_joint);
            m_joint = null;
        }
    }
}
