/*
 * After every Minimap.UpdatePins, the portal pin layer gets its turn, so its work follows the
 * game's own pin update.
 */
using JALVATOR.PortalPins.Client;
using HarmonyLib;

namespace JALVATOR.PortalPins.Patches;

[HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
internal static class Minimap_UpdatePins
{
    private static void Postfix()
    {
        PortalPinLayer.AfterUpdatePins();
    }
}
