/*
 * Cleans the host's table of portal objects by sector, so the game's portal linking and saving see
 * only live portals under their real sector. Repair walks every sector list backwards and drops
 * dead entries, non-portals, duplicates and misplaced portals. It then re-adds each live portal
 * under its current sector, undoes portal links touching non-portals, and removes emptied sector
 * keys. It runs as a light pass from the host scan and as a full pass before every save and before
 * Game.ConnectPortals. Sectors changed by a repair while LoadChunks runs are collected and marked
 * dirty afterwards.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JALVATOR.PortalPins.Net;

/// <summary>
/// Keeps the server's index of portal objects whole.
/// </summary>
/// <remarks>
/// The index of portal objects (ZDOMan.m_portalObjects) can hold entries of objects that
/// are no longer in the world or no longer portals, or list a portal under a sector it
/// has left, and a link can lead to an object that is no longer a portal.
///
/// Repair drops such entries, puts every live portal back under its own sector and
/// undoes the links between a portal and a non-portal.
///
/// Host only: with every portal scan (PortalServer.Tick), and fully before each save and
/// before the game links portals. Sectors changed while the world loads are marked for the save.
/// </remarks>
internal static class PortalIndex
{
    /// <summary>The live portals found while Repair is working.</summary>
    private static readonly HashSet<ZDO> Portals = new();

    /// <summary>Portals of the sector being worked on right now.</summary>
    private static readonly HashSet<ZDO> InList = new();

    /// <summary>Sectors that became empty in that work.</summary>
    private static readonly List<ZoneSystem.SectorIndex> EmptyKeys = new();

    /// <summary>Objects holding a portal link, checked for non-portals.</summary>
    private static readonly List<ZDOID> OddLinks = new();

    /// <summary>The sectors changed while the world loads; marked dirty after the load.</summary>
    private static readonly List<ZoneSystem.SectorIndex> DirtySectors = new();

    /// <summary>The portal-ness of every prefab the game did not register as a portal (Game.PortalPrefabHash).</summary>
    private static readonly Dictionary<int, bool> PortalPrefabs = new();

    /// <summary>
    /// _changed records that a Repair altered the index, for the LoadChunks postfix. _loading is
    /// true only between that prefix and the postfix or finalizer, and only then does NoteDirty
    /// collect sectors.
    /// </summary>
    private static bool _changed;
    private static bool _loading;

    /// <summary>True for an object that is a portal: registered by the game, or a
    /// prefab with a TeleportWorld, or one that cannot be checked.</summary>
    internal static bool IsPortal(ZDO zdo)
    {
        // Any case that cannot be checked counts as a portal, so Repair never drops or unlinks an
        // object it could not classify.
        var game = Game.instance;
        if (zdo == null || game == null)
        {
            return true;
        }

        int prefab = zdo.GetPrefab();
        if (game.PortalPrefabHash.Contains(prefab))
        {
            return true;
        }

        if (PortalPrefabs.TryGetValue(prefab, out bool known))
        {
            return known;
        }

        ZNetScene? scene = ZNetScene.instance;
        if (scene == null)
        {
            return true;
        }

        GameObject? go = scene.GetPrefab(prefab);
        // No prefab known: the object is taken for a portal, and not remembered.
        known = go == null || go.GetComponent<TeleportWorld>() != null;
        // Only a found prefab is cached, so a prefab not registered yet is checked again on the
        // next call.
        if (go != null)
        {
            PortalPrefabs[prefab] = known;
        }

        return known;
    }

    /// <summary>True for an object that is valid and still the one the ZDOMan holds under its id.</summary>
    internal static bool IsLive(ZDOMan zdoMan, ZDO zdo)
    {
        // The identity check also rejects a ZDO object that the manager has since replaced under
        // the same id.
        return zdo != null && zdo.IsValid() && zdoMan.GetZDO(zdo.m_uid) == zdo;
    }

    /// <summary>Rebuilds the host's index; see the remarks above. The full pass (true) also undoes links held by non-portals.</summary>
    internal static int Repair(bool full)
    {
        ZNet? net = ZNet.instance;
        ZDOMan? zdoMan = ZDOMan.instance;
        Game? game = Game.instance;
        if (net == null || !net.IsServer() || zdoMan == null || game == null)
        {
            return 0;
        }

        // stale counts dead entries, moved counts non-portals put back into their sector list,
        // tidied counts misplaced or duplicate portal entries, and odd counts undone links.
        var stale = 0;
        var moved = 0;
        var tidied = 0;
        var odd = 0;
        Portals.Clear();
        EmptyKeys.Clear();

        Dictionary<ZoneSystem.SectorIndex, List<ZDO>> index = zdoMan.m_portalObjects;
        foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> entry in index)
        {
            List<ZDO> list = entry.Value;
            InList.Clear();
            // Walking backwards keeps RemoveAt from shifting entries still to be visited.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                ZDO zdo = list[i];
                // No longer in the world.
                if (!IsLive(zdoMan, zdo))
                {
                    list.RemoveAt(i);
                    stale++;
                    continue;
                }

                // In the index but no longer a portal: it leaves the index and is put
                // back into its sector list when it is missing there.
                if (!IsPortal(zdo))
                {
                    list.RemoveAt(i);
                    if (KeepInSector(zdoMan, zdo))
                    {
                        NoteDirty(zdo.GetSectorIndex());
                        moved++;
                    }
                    else
                    {
                        stale++;
                    }

                    continue;
                }

                // A portal listed under the wrong sector or twice loses that entry.
                Portals.Add(zdo);
                // Portals gets every live portal even when this entry is removed, so the re-add
                // loop puts it under its real sector. InList catches a second copy in one list:
                // [A, B, A] walked from the end keeps the last A and removes the first.
                if (entry.Key != zdo.GetSectorIndex() || !InList.Add(zdo))
                {
                    list.RemoveAt(i);
                    tidied++;
                }
            }

            // Keys are only noted here, because removing them now would change the dictionary
            // during its enumeration.
            if (list.Count == 0)
            {
                EmptyKeys.Add(entry.Key);
            }
        }

        // A non-portal that still holds a portal link loses it.
        if (full)
        {
            // Holder ids are collected before any link is undone, so the connection table is not
            // changed while it is enumerated.
            OddLinks.Clear();
            foreach (KeyValuePair<ZDOID, ZDOConnection> pair in ZDOExtraData.s_connections)
            {
                ZDOConnection connection = pair.Value;
                if (connection != null && connection.m_type == ZDOExtraData.ConnectionType.Portal && !connection.m_target.IsNone())
                {
                    OddLinks.Add(pair.Key);
                }
            }

            foreach (ZDOID id in OddLinks)
            {
                ZDO? holder = zdoMan.GetZDO(id);
                if (holder != null && !IsPortal(holder))
                {
                    game.SetConnection(holder, ZDOID.None, false);
                    NoteDirty(holder.GetSectorIndex());
                    odd++;
                }
            }

            OddLinks.Clear();
        }

        // Every live portal is listed under its own sector, and a link of a portal
        // to a non-portal is undone.
        foreach (ZDO zdo in Portals)
        {
            ZoneSystem.SectorIndex sector = zdo.GetSectorIndex();
            // A portal dropped from a wrong sector gets a list under its current sector, created
            // when that sector has none.
            if (!index.TryGetValue(sector, out List<ZDO>? list))
            {
                index[sector] = list = new List<ZDO>();
            }

            // Contains keeps the re-add from listing a portal twice when it already sits in the
            // right list.
            if (!list.Contains(zdo))
            {
                list.Add(zdo);
            }

            // A link to an object that no longer exists is left alone; only a link to an existing
            // non-portal is undone.
            ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (!target.IsNone())
            {
                ZDO? other = zdoMan.GetZDO(target);
                if (other != null && !IsPortal(other))
                {
                    game.SetConnection(zdo, ZDOID.None, false);
                    NoteDirty(sector);
                    odd++;
                }
            }
        }

        foreach (ZoneSystem.SectorIndex sector in EmptyKeys)
        {
            if (index.TryGetValue(sector, out List<ZDO>? list) && list.Count == 0)
            {
                index.Remove(sector);
            }
        }

        Portals.Clear();
        InList.Clear();

        int repaired = stale + tidied + moved + odd;
        // Any change sets DirtyPortalObjects so the game treats the index as changed, and sets
        // _changed for the load postfix.
        if (repaired > 0)
        {
            zdoMan.DirtyPortalObjects = true;
            _changed = true;
        }

        if (stale + moved + odd > 0)
        {
            PortalPinsPlugin.Log.LogWarning(
                $"Portal index repaired: {stale} stale entries dropped, {moved} other objects moved out of it, " +
                $"{odd} links between a portal and a non-portal undone ({tidied} entries of moving portals tidied).");
        }

        return repaired;
    }

    /// <summary>Puts an object back into its sector list when it is missing there.</summary>
    /// <returns>Whether the sector list was there at all and the object got back in.</returns>
    private static bool KeepInSector(ZDOMan zdoMan, ZDO zdo)
    {
        ZoneSystem.SectorIndex sector = zdo.GetSectorIndex();
        List<ZDO>[]? lists = zdoMan.m_objectsBySector;
        // Returns false when there are no sector lists, the sector is beyond their range, or the
        // object is already listed. A null slot fails the pattern and goes on to AddToSector.
        if (lists == null || sector.Sector >= (uint)lists.Length || lists[sector.Sector] is { } list && list.Contains(zdo))
        {
            return false;
        }

        zdoMan.AddToSector(zdo, sector);
        return true;
    }

    /// <summary>Remembers a sector changed while the world loads, so that it is marked for the save.</summary>
    private static void NoteDirty(ZoneSystem.SectorIndex sector)
    {
        if (_loading)
        {
            DirtySectors.Add(sector);
        }
    }

    /// <summary>
    /// Runs the full repair and logs instead of throwing, so a failure cannot stop the save or
    /// portal linking that follows.
    /// </summary>
    private static void SafeRepair(string when)
    {
        try
        {
            Repair(true);
        }
        catch (Exception e)
        {
            PortalPinsPlugin.Log.LogError($"Repairing the portal index {when} failed: {e}");
        }
    }

    /// <summary>Around the world load: what a repair changed meanwhile is marked for the save.</summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.LoadChunks))]
    private static class ZDOMan_LoadChunks
    {
        private static void Prefix()
        {
            _loading = true;
            // Cleared here so that only repairs during this load cause sectors to be marked.
            _changed = false;
            DirtySectors.Clear();
        }

        private static void Postfix(ZDOMan __instance)
        {
            try
            {
                if (_changed)
                {
                    __instance.DirtyPortalObjects = true;
                    foreach (ZoneSystem.SectorIndex sector in DirtySectors)
                    {
                        __instance.SetDirtyChunks(sector);
                    }
                }
            }
            catch (Exception e)
            {
                PortalPinsPlugin.Log.LogError($"Marking the repaired portal index for the save failed: {e}");
            }

            _loading = false;
            _changed = false;
            DirtySectors.Clear();
        }

        /// <summary>
        /// Runs even when LoadChunks throws, so _loading cannot stay set after a failed load; the
        /// exception passes on unchanged.
        /// </summary>
        private static Exception? Finalizer(Exception __exception)
        {
            _loading = false;
            return __exception;
        }
    }

    /// <summary>Before every save.</summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.GetSaveClonePerChunk))]
    private static class ZDOMan_GetSaveClonePerChunk
    {
        /// <summary>
        /// First priority puts this repair ahead of other prefixes, so they and the save see the
        /// repaired index.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            SafeRepair("before the save");
        }
    }

    /// <summary>Before the portals are linked.</summary>
    [HarmonyPatch(typeof(Game), nameof(Game.ConnectPortals))]
    private static class Game_ConnectPortals
    {
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            SafeRepair("before linking portals");
        }
    }
}
