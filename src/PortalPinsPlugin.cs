/*
 * Awake stores the logger and instance, binds the settings and only then applies every Harmony
 * patch of the assembly, so no patch runs with unbound settings. Update drives the host scan and
 * the client pin layer every frame, and each of them throttles itself. OnDestroy removes the
 * patches again.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using JALVATOR.PortalPins.Client;
using JALVATOR.PortalPins.Net;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace JALVATOR.PortalPins;

[BepInPlugin("jalvator.portalpins", "JALVATOR.PortalPins", "0.2.2")]
[BepInDependency(Jotunn.Main.ModGuid)]
[NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.None)]
public sealed class PortalPinsPlugin : BaseUnityPlugin
{
    internal static ManualLogSource Log = null!;
    internal static PortalPinsPlugin? Instance;

    private Harmony? _harmony;

    private void Awake()
    {
        Log = Logger;
        Instance = this;
        ModConfig.Bind(Config);
        _harmony = new Harmony("jalvator.portalpins");
        _harmony.PatchAll(Assembly.GetExecutingAssembly());
    }

    private void Update()
    {
        // Each of them decides itself whether anything is due.
        PortalServer.Tick();
        PortalPinLayer.Tick();
        PortalPinLayer.AnimatePulse();
    }

    private void OnDestroy()
    {
        _harmony?.UnpatchSelf();
    }
}
