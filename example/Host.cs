// The host's part, played over the stand-ins in stubs/: loads the plugin as BepInEx does, puts up
// the game's UI, starts a world as server (playing or dedicated) or as a client, places portals and
// runs frames. The example program and the tests both start the plugin through it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

public sealed class Host
{
    public const float Frame = 1f / 30f;
    public static readonly int PortalPrefab = "portal_wood".GetStableHashCode();

    public GameObject Root { get; private set; }
    public GameObject Game { get; private set; }
    public ZNet Net { get; private set; }

    /// <summary>The plugin first, as BepInEx does: every BaseUnityPlugin of the assembly is added, which calls Awake.</summary>
    public static Host Start(string saveFolder, bool server = true, bool dedicated = false)
    {
        var host = new Host { Root = new GameObject("BepInEx_Manager") };
        Assembly plugin = Assembly.Load("JALVATOR.PortalPins");
        foreach (Type type in plugin.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
        {
            host.Root.AddComponent(type);
        }

        GameObject game = host.Game = new GameObject("_GameMain");
        game.AddComponent<Game>();
        new ZNetScene().AddPrefab(new GameObject("portal_wood", typeof(TeleportWorld)));
        game.AddComponent<Minimap>();
        var ui = new GameObject("TextInput", typeof(RectTransform));
        ui.transform.SetParent(game.transform, false);
        ((RectTransform)ui.transform).sizeDelta = new Vector2(1920f, 1080f);
        ui.AddComponent<TextInput>();
        game.AddComponent<InventoryGui>();
        game.AddComponent<MessageHud>();

        Utils.SetSaveDataPath(saveFolder);
        ZNet.m_isServer = server;
        ZNet.m_isDedicated = dedicated;
        ZNet.m_world = new World("PortalPinsWorld", 12345);
        host.Net = new GameObject("ZNet").AddComponent<ZNet>();
        return host;
    }

    public ZDO AddPortal(string tag, float x, float z)
    {
        ZDO zdo = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), PortalPrefab);
        zdo.Set(ZDOVars.s_tag, tag);
        return zdo;
    }

    /// <summary>The portal's game object, as the game spawns it near the player.</summary>
    public TeleportWorld Spawn(ZDO zdo)
    {
        var go = new GameObject("portal_wood");
        go.AddComponent<ZNetView>().m_zdo = zdo;
        return go.AddComponent<TeleportWorld>();
    }

    public void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += Frame)
        {
            PlayerLoop.RunFrame(Frame);
        }
    }

    /// <summary>The game ends: the world goes, then the plugin (OnDestroy).</summary>
    public void Stop()
    {
        UnityEngine.Object.Destroy(Net.gameObject);
        UnityEngine.Object.Destroy(Game);
        UnityEngine.Object.Destroy(Root);
    }
}
