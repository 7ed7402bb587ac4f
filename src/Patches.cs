/*
 * Uses Harmony postfixes to feed the registry from game lifecycle methods. The scene's Awake
 * builds the container prefab index, and each container's Awake and Save rebuild its live
 * snapshot. A tracker component added on Awake marks the snapshot unloaded when the object is
 * destroyed.
 */
using HarmonyLib;
using UnityEngine;

namespace ChestAPI
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        private static void Postfix(ZNetScene __instance)
        {
            ChestRegistry.Instance.BuildContainerPrefabIndex(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class Container_Awake_Patch
    {
        private static void Postfix(Container __instance)
        {
            ChestRegistry.Instance.OnContainerLoaded(__instance);
            // The check keeps a second tracker from being added if Awake runs again on the same
            // object.
            if (__instance.GetComponent<ContainerUnloadTracker>() == null)
            {
                __instance.gameObject.AddComponent<ContainerUnloadTracker>();
            }
        }
    }

    [HarmonyPatch(typeof(Container), "Save")]
    internal static class Container_Save_Patch
    {
        private static void Postfix(Container __instance)
        {
            ChestRegistry.Instance.OnContainerLoaded(__instance);
        }
    }

    /// <summary>
    /// Attached to every live container so its snapshot is flagged unloaded when the
    /// Unity object goes away.
    /// </summary>
    internal sealed class ContainerUnloadTracker : MonoBehaviour
    {
        private void OnDestroy()
        {
            Container container = GetComponent<Container>();
            if (container != null)
            {
                ChestRegistry.Instance.OnContainerUnloaded(container);
            }
        }
    }
}
