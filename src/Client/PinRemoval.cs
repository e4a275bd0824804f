/*
 * Decides, on each map right-click, whether the click lands on a portal pin; if so, it hides that
 * portal through PortalPinLayer, either at once or from a yes/no popup's confirm callback, and
 * blocks the game's own pin removal. With removing disabled, on a miss, or on an exception, the
 * game's removal runs unchanged.
 */
using JALVATOR.PortalPins.Net;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.PortalPins.Client
{
    /// <summary>
    /// Lets a player remove a portal pin from the map with a right-click, optionally after a
    /// confirmation prompt.
    /// A right-click over a portal is intercepted before the game's generic map-note removal.
    /// </summary>
    internal static class PinRemoval
    {
        private static void Remove(PortalRecord portal) => Remove(portal.Id);

        private static void Remove(ZDOID portal) => PortalPinLayer.RequestHide(portal);

        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePinUnderPointer))]
        private static class RightClick
        {
            // Returns false to stop the game's own removal when the click is on one of our portals;
            // empty space keeps the generic removal.
            private static bool Prefix(Minimap __instance)
            {
                try
                {
                    if (!ModConfig.AllowRemoving.Value) return true;

                    // Converts the pointer's screen position into map world coordinates; the
                    // minimap's PinInteractRadius then serves as the hit tolerance.
                    Vector3 world = __instance.ScreenToWorldPoint(ZInput.pointerPosition);
                    if (!PortalPinLayer.TryGetPortalAt(world, __instance.PinInteractRadius, out PortalRecord record)) return true;

                    if (!ModConfig.ConfirmRemoval.Value)
                    {
                        Remove(record);
                        return false;
                    }

                    // The callback runs after Prefix has returned, outside this try block, and
                    // keeps only the portal's id.
                    ZDOID id = record.Id;
                    UnifiedPopup.Push(new YesNoPopup(Texts.RemoveTitle, Texts.RemoveQuestion(PortalPinLayer.PortalName(record)),
                        delegate
                        {
                            UnifiedPopup.Pop();
                            Remove(id);
                        }, UnifiedPopup.Pop, false, false));
                    // The game's removal is skipped even before the player answers, so cancelling
                    // removes nothing.
                    return false;
                }
                catch (System.Exception ex)
                {
                    PortalPinsPlugin.Log.LogError("Removing a portal pin failed: " + ex);
                    return true;
                }
            }
        }
    }
}
