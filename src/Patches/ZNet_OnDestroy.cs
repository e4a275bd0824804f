/*
 * On ZNet teardown the host portal list and client pins are cleared, so nothing carries into
 * another world.
 */
using JALVATOR.PortalPins.Client;
using JALVATOR.PortalPins.Net;
using HarmonyLib;

namespace JALVATOR.PortalPins.Patches;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
internal static class ZNet_OnDestroy
{
    private static void Postfix()
    {
        PortalServer.Reset();
        PortalPinLayer.Reset();
    }
}
