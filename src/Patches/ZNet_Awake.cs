/*
 * After ZNet.Awake, the host scan, the client pin layer and the hidden-pin state are cleared. Then
 * the mod's four routed RPCs are registered on the routed RPC instance of that session. A
 * registration failure is logged and leaves the mod without its network messages for that world.
 */
using System;
using JALVATOR.PortalPins.Client;
using JALVATOR.PortalPins.Net;
using HarmonyLib;

namespace JALVATOR.PortalPins.Patches;

[HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
internal static class ZNet_Awake
{
    private static void Postfix()
    {
        PortalServer.Reset();
        PortalPinLayer.Reset();
        // The hidden portal pins file is looked for later (HiddenPortals.EnsureLoaded),
        // once ZNet.World is there.
        HiddenPortals.Reset();

        // Routed RPCs, registered at the start of every world.
        try
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            rpc.Register<ZPackage>(Protocol.RequestRpc, PortalServer.OnRequest);
            rpc.Register<ZPackage>(Protocol.HideRpc, PortalServer.OnHide);
            rpc.Register<ZPackage>(Protocol.ListRpc, PortalPinLayer.OnList);
            rpc.Register<ZPackage>(Protocol.HideResultRpc, PortalPinLayer.OnHideResult);
        }
        catch (Exception e)
        {
            PortalPinsPlugin.Log.LogError($"Registering RPCs failed: {e}");
        }
    }
}
