/*
 * Keeps each portal's hidden flag on its ZDO and mirrors the set of hidden portals into a text
 * file beside the world database. The host scan drives it: EnsureLoaded finds the file once per
 * world, and BeginScan, Keep for each flagged portal and EndScan bracket every scan. When the
 * world has no file yet, the first scan clears every flag it finds. From then on EndScan rewrites
 * the file only when the set of hidden ids changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace JALVATOR.PortalPins.Net;

/// <summary>The portals whose pin was removed for everybody, with a file of its own next to the world database.</summary>
/// <remarks>
/// Only the pin is removed, the portal itself stays (ModConfig.AllowRemoving).
/// The flag is on the portal's own object, so it reaches every client with the object
/// data. The file lists the hidden portals; while there is no file, the flags found are cleared.
/// </remarks>
internal static class HiddenPortals
{
    /// <summary>Extension of the mod's file next to the world database.</summary>
    internal const string FileSuffix = ".mod.portalpins.hidden";

    /// <summary>
    /// Stable hash of a fixed text, used as the ZDO key of the flag, so host and clients agree on
    /// it across runs.
    /// </summary>
    private static readonly int HiddenKey = "jalvator.portalpins.hidden".GetStableHashCode();

    /// <summary>The portals the file was written with; a rewrite happens only when the set differs.</summary>
    private static readonly HashSet<ZDOID> Written = new();

    /// <summary>The hidden portals the current scan found.</summary>
    private static readonly HashSet<ZDOID> Current = new();

    /// <summary>
    /// Stays null when the path could not be found, and EndScan then writes nothing.
    /// </summary>
    private static string? _file;
    private static string? _worldKey;
    /// <summary>A file was written, or the empty set confirmed, since the world was loaded.</summary>
    private static bool _writtenOnce;
    /// <summary>No file yet: the hidden flags found by the next scan are cleared (Keep).</summary>
    private static bool _showAll;

    /// <summary>True when the portal's pin was removed for everybody.</summary>
    internal static bool IsHidden(ZDO portal) => portal.GetBool(HiddenKey);

    /// <summary>Forgets the state of the last world.</summary>
    internal static void Reset()
    {
        Written.Clear();
        Current.Clear();
        _file = null;
        _worldKey = null;
        _writtenOnce = false;
        _showAll = false;
    }

    /// <summary>Finds the mod's file of the world once per world; the host scan (PortalServer.Tick) calls it every time.</summary>
    internal static void EnsureLoaded()
    {
        World? world = ZNet.instance != null && ZNet.instance.IsServer() ? ZNet.World : null;
        if (world == null)
        {
            return;
        }

        // Name plus seed identify the world, for example "Midgard|12345"; a different pair means
        // another world, so the whole state is reset before the file is looked for.
        string key = world.m_name + "|" + world.m_seed;
        if (_worldKey == key)
        {
            return;
        }

        Reset();
        _worldKey = key;
        try
        {
            _file = WorldFiles.BasePath(world) + FileSuffix;
            // A missing file sets _showAll, so the first scan clears the flags instead of keeping
            // them.
            _showAll = !File.Exists(_file);
        }
        catch (Exception e)
        {
            PortalPinsPlugin.Log.LogWarning("Could not find the place for the hidden portal pins file: " + e.Message);
        }
    }

    /// <summary>Sets a portal's hidden flag; returns whether it actually changed.</summary>
    internal static bool Set(ZDOID portal, bool hidden)
    {
        // An unknown id, a non-portal or a flag that already has the wanted value returns false
        // without any change, so a repeated request writes nothing.
        ZDOMan? zdoMan = ZDOMan.instance;
        ZDO? zdo = zdoMan?.GetZDO(portal);
        if (zdo == null || !PortalIndex.IsPortal(zdo) || IsHidden(zdo) == hidden)
        {
            return false;
        }

        // Taking ownership lets this peer write the object, and ForceSendZDO pushes the changed
        // object to the peers.
        if (!zdo.IsOwner())
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
        }

        zdo.Set(HiddenKey, hidden);
        zdoMan!.ForceSendZDO(portal);
        return true;
    }

    /// <summary>Start of a scan.</summary>
    internal static void BeginScan()
    {
        Current.Clear();
    }

    /// <summary>A hidden portal the scan found: it stays hidden and goes into the file, unless there is no file yet, then its flag is cleared.</summary>
    internal static bool Keep(ZDO portal)
    {
        // Without a file this clears the flag and reports the portal as shown, so its scan record
        // gets Hidden false.
        if (_showAll)
        {
            Set(portal.m_uid, false);
            return false;
        }

        Current.Add(portal.m_uid);
        return true;
    }

    /// <summary>End of a scan, the file is written when its portal set differs from the last one.</summary>
    internal static void EndScan()
    {
        // Only the first scan clears the flags, the file is written from then on.
        if (_showAll)
        {
            _showAll = false;
        }

        // The file is written on the first scan after load and afterwards only when the hidden set
        // changed. A failed write leaves _writtenOnce and Written as they were, so the next scan
        // tries again.
        if (_file != null && (!_writtenOnce || !Current.SetEquals(Written)))
        {
            try
            {
                if (Current.Count == 0 && !File.Exists(_file))
                {
                    // Nothing hidden and no file: there is nothing to write.
                    _writtenOnce = true;
                    Written.Clear();
                    return;
                }

                var text = new System.Text.StringBuilder();
                foreach (ZDOID id in Current)
                {
                    // One line per portal as UserID:ID in invariant culture; for example, 42 and 7
                    // give "42:7". An empty set truncates an existing file to nothing.
                    text.Append(id.UserID.ToString(CultureInfo.InvariantCulture)).Append(':')
                        .Append(id.ID.ToString(CultureInfo.InvariantCulture)).Append('\n');
                }

                File.WriteAllText(_file, text.ToString(), new System.Text.UTF8Encoding(false));
                _writtenOnce = true;
                Written.Clear();
                Written.UnionWith(Current);
            }
            catch (Exception e)
            {
                PortalPinsPlugin.Log.LogWarning("Could not write " + _file + ": " + e.Message);
            }
        }
    }
}
