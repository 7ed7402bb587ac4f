/*
 * Harmony prefix that tells the chest registry about each destroyed Container before its own
 * OnDestroy runs.
 */
using HarmonyLib;

namespace ChestAPI
{
    [HarmonyPatch(typeof(Container), "OnDestroy")]
    static class Container_OnDestroy_Patch
    {
        static void Prefix(Container __instance)
        {
            ChestRegistry.Instance.OnContainerUnloaded(__instance);
        }
    }
}
