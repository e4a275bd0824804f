/*
 * Runs on the host. Every two seconds Tick does a light index repair, rebuilds the sorted portal
 * list and, when its signature changed, sends it to every ready peer and to the host's own pin
 * layer. OnRequest answers one peer's request for the list. OnHide checks settings and rights,
 * changes a portal's hidden flag, answers with a result package and republishes. Protocol writes
 * and reads these packages under a schema number, and WorldFiles gives the path beside the world
 * database that HiddenPortals uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JALVATOR.PortalPins.Client;
using UnityEngine;

namespace JALVATOR.PortalPins.Net;

/// <summary>The host's list of portals, sent to every player when it changes.</summary>
internal static class PortalServer
{
    private const float ScanInterval = 2f;

    internal static readonly List<PortalRecord> Portals = new();

    private static readonly HashSet<ZDOID> Seen = new();

    /// <summary>
    /// Orders by UserID, then ID, so the list and its signature do not depend on the sector
    /// dictionary's order.
    /// </summary>
    private static readonly Comparison<PortalRecord> ById = (left, right) =>
    {
        int byUser = left.Id.UserID.CompareTo(right.Id.UserID);
        if (byUser == 0)
        {
            return left.Id.ID.CompareTo(right.Id.ID);
        }

        return byUser;
    };

    /// <summary>
    /// While _haveList is false the next scan always publishes, even if its signature equals the
    /// initial zero.
    /// </summary>
    private static float _nextScanAt;
    private static long _lastSignature;
    private static bool _haveList;

    internal static void Reset()
    {
        Portals.Clear();
        _nextScanAt = 0f;
        _lastSignature = 0L;
        _haveList = false;
    }

    /// <summary>Scans the portals every few seconds on the host and sends the list when it changed.</summary>
    internal static void Tick()
    {
        ZNet? net = ZNet.instance;
        if (net == null || !net.IsServer() || ZDOMan.instance == null || Game.instance == null || Time.time < _nextScanAt)
        {
            return;
        }

        // The next time is set before the work, so even a failing scan waits, and the catch below
        // pushes the retry to 30 seconds.
        _nextScanAt = Time.time + ScanInterval;
        try
        {
            HiddenPortals.EnsureLoaded();
            PortalIndex.Repair(false);
            long signature = Scan();
            // Equal signatures are taken as an unchanged list, and nothing is sent.
            if (_haveList && signature == _lastSignature)
            {
                return;
            }

            _haveList = true;
            _lastSignature = signature;
            Publish(0L);
        }
        catch (Exception e)
        {
            PortalPinsPlugin.Log.LogError($"Portal scan failed: {e}");
            _nextScanAt = Time.time + 30f;
        }
    }

    /// <summary>A player asks to remove (or bring back) a portal's pin for everybody.</summary>
    internal static void OnHide(long sender, ZPackage pkg)
    {
        try
        {
            ZNet? net = ZNet.instance;
            // The schema is read first, and a package of another schema is dropped without an
            // answer.
            if (net == null || !net.IsServer() || pkg.ReadInt() != Protocol.Schema)
            {
                return;
            }

            ZDOID portal = pkg.ReadZDOID();
            bool hidden = pkg.ReadBool();
            // Settings are checked before the id is looked up, and each refusal answers the sender
            // with a code: off, denied or unknown.
            if (!ModConfig.AllowRemoving.Value)
            {
                Answer(sender, false, "off");
                return;
            }

            if (!MayChange(sender, out string who))
            {
                PortalPinsPlugin.Log.LogInfo(who + " may not remove portal pins (AdminsOnly).");
                Answer(sender, false, "denied");
                return;
            }

            // The id must be in the last scanned list, so only a portal the host currently lists
            // can be changed.
            var known = false;
            foreach (PortalRecord record in Portals)
            {
                known |= record.Id == portal;
            }

            if (!known)
            {
                Answer(sender, false, "unknown");
                return;
            }

            // Set returns false for an unchanged flag, so a repeated request is answered as a
            // success but not logged.
            if (HiddenPortals.Set(portal, hidden))
            {
                PortalPinsPlugin.Log.LogInfo($"{who} removed the pin of portal {portal} for everybody.");
            }

            Answer(sender, true, "hidden");
            // Rescanning at once sends the new hidden state to everyone without waiting for the
            // next tick.
            Refresh();
        }
        catch (Exception e)
        {
            PortalPinsPlugin.Log.LogError($"Hiding a portal pin for peer {sender} failed: {e}");
        }
    }

    /// <summary>True when the sender may remove portal pins: the host always, others when AdminsOnly is off or they are admins.</summary>
    private static bool MayChange(long sender, out string who)
    {
        ZNet net = ZNet.instance;
        // The host's own session id grants the right without any admin lookup.
        if (sender == ZDOMan.GetSessionID())
        {
            who = "the host";
            return true;
        }

        ZNetPeer? peer = net.GetPeer(sender);
        who = peer?.m_playerName ?? sender.ToString();
        if (!ModConfig.AdminsOnly.Value)
        {
            return true;
        }

        // The peer's socket host name is matched against the server's admin list, and a missing
        // peer or name means no right.
        string? host = peer?.m_socket?.GetHostName();
        return !string.IsNullOrEmpty(host) && net.IsAdmin(host);
    }

    private static void Answer(long sender, bool ok, string code)
    {
        // For the host itself the result is handed straight to the client handler, and SetPos(0)
        // rewinds it so the handler reads from the start.
        if (sender == ZDOMan.GetSessionID())
        {
            ZPackage result = Result(ok, code);
            result.SetPos(0);
            PortalPinLayer.OnHideResult(sender, result);
            return;
        }

        ZRoutedRpc.instance?.InvokeRoutedRPC(sender, Protocol.HideResultRpc, Result(ok, code));
    }

    /// <summary>
    /// The client handler reads this layout: schema int, ok bool, code string.
    /// </summary>
    private static ZPackage Result(bool ok, string code)
    {
        var result = new ZPackage();
        result.Write(Protocol.Schema);
        result.Write(ok);
        result.Write(code);
        return result;
    }

    private static void Refresh()
    {
        // Publishes even when the signature is unchanged.
        _lastSignature = Scan();
        _haveList = true;
        Publish(0L);
    }

    /// <summary>A player asks for the list of portals.</summary>
    internal static void OnRequest(long sender, ZPackage pkg)
    {
        try
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            // A request before the first tick gets a fresh list, and the stored signature lets the
            // next tick skip sending an unchanged list.
            if (!_haveList)
            {
                Scan();
                _haveList = true;
                _lastSignature = Signature();
            }

            Publish(sender);
        }
        catch (Exception e)
        {
            PortalPinsPlugin.Log.LogError($"Answering the portal request of peer {sender} failed: {e}");
        }
    }

    /// <summary>Sends the list to one peer, or to every ready peer for target 0; a host that plays gets it directly.</summary>
    private static void Publish(long target)
    {
        // A host that plays gets the list directly in its pin layer; a dedicated server has no map
        // to draw.
        if (!ZNet.instance.IsDedicated())
        {
            if (target == 0L || target == ZDOMan.GetSessionID())
            {
                PortalPinLayer.Apply(Portals);
            }
        }

        ZRoutedRpc? rpc = ZRoutedRpc.instance;
        // No RPC goes out when nobody is connected or the target is the host itself, which already
        // got the list above.
        if (rpc == null || ZNet.instance.GetPeers().Count == 0 || target == ZDOMan.GetSessionID())
        {
            return;
        }

        // One package is built for all ready peers, and peers not ready yet are skipped here.
        ZPackage list = Protocol.WriteList(Portals);
        if (target == 0L)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady())
                {
                    rpc.InvokeRoutedRPC(peer.m_uid, Protocol.ListRpc, list);
                }
            }
        }
        else
        {
            rpc.InvokeRoutedRPC(target, Protocol.ListRpc, list);
        }
    }

    /// <summary>Reads every live portal from the index into Portals, sorted by id; returns the list's signature.</summary>
    internal static long Scan()
    {
        Portals.Clear();
        Seen.Clear();
        HiddenPortals.BeginScan();
        ZDOMan zdoMan = ZDOMan.instance;
        foreach (KeyValuePair<ZoneSystem.SectorIndex, List<ZDO>> entry in zdoMan.GetPortals())
        {
            List<ZDO> list = entry.Value;
            for (var i = 0; i < list.Count; i++)
            {
                ZDO zdo = list[i];
                // Each portal enters once: IsLive drops dead entries, IsPortal drops non-portals,
                // and Seen drops a portal listed in two sectors.
                if (PortalIndex.IsLive(zdoMan, zdo) && PortalIndex.IsPortal(zdo) && Seen.Add(zdo.m_uid))
                {
                    // Keep is called only for flagged portals, and it may clear the flag when the
                    // world has no file yet, leaving the record shown.
                    bool hidden = HiddenPortals.IsHidden(zdo) && HiddenPortals.Keep(zdo);
                    Portals.Add(new PortalRecord
                    {
                        Id = zdo.m_uid,
                        Position = zdo.GetPosition(),
                        Tag = zdo.GetString(ZDOVars.s_tag, ""),
                        Author = zdo.GetString(ZDOVars.s_tagauthor, ""),
                        Target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal),
                        Hidden = hidden
                    });
                }
            }
        }

        HiddenPortals.EndScan();
        Seen.Clear();
        Portals.Sort(ById);
        return Signature();
    }

    private static long Signature()
    {
        // Order-sensitive hash over every field, seeded with 17 and folded with 31, only compared
        // within this host process. An empty list gives 17*31+0 = 527.
        long hash = 17L;
        foreach (PortalRecord portal in Portals)
        {
            hash = hash * 31L + portal.Id.GetHashCode();
            hash = hash * 31L + portal.Position.GetHashCode();
            hash = hash * 31L + (portal.Tag ?? "").GetHashCode();
            hash = hash * 31L + (portal.Author ?? "").GetHashCode();
            hash = hash * 31L + portal.Target.GetHashCode();
            hash = hash * 31L + (portal.Hidden ? 1 : 0);
        }

        return hash * 31L + Portals.Count;
    }
}

/// <summary>A portal found in the index.</summary>
internal struct PortalRecord
{
    public ZDOID Id;
    public Vector3 Position;
    public string Tag;
    public string Author;
    /// <summary>
    /// ZDOID.None when unlinked, which is what Linked tests.
    /// </summary>
    public ZDOID Target;
    /// <summary>The portal's pin is removed for EVERYBODY (HiddenPortals) and shown on nobody's minimap.</summary>
    public bool Hidden;

    /// <summary>True when the portal is linked to another one.</summary>
    public bool Linked => Target != ZDOID.None;
}

/// <summary>The agreed RPC contract of the mod.</summary>
/// <remarks>
/// A list of portals is one ZPackage: the schema, the count, then every portal's fields in a row.
/// </remarks>
internal static class Protocol
{
    /// <summary>Version of this protocol, independent of the version of the mod.</summary>
    internal const int Schema = 3;
    /// <summary>
    /// Routed RPC names that both sides register, so peers using different texts do not reach each
    /// other.
    /// </summary>
    internal const string RequestRpc = "JALVATOR_PortalPins_Request";
    internal const string HideRpc = "JALVATOR_PortalPins_Hide";
    internal const string HideResultRpc = "JALVATOR_PortalPins_HideResult";
    internal const string ListRpc = "JALVATOR_PortalPins_List";
    /// <summary>More portals than this means a broken list.</summary>
    internal const int MaxPortals = 20000;
    /// <summary>Longest tag or author name that is sent or read.</summary>
    internal const int MaxTagLength = 256;

    /// <summary>
    /// Per portal it writes id, position, clipped tag, clipped author, target and hidden flag, and
    /// TryReadList reads them in exactly this order.
    /// </summary>
    internal static ZPackage WriteList(List<PortalRecord> portals)
    {
        var list = new ZPackage();
        list.Write(Schema);
        list.Write(portals.Count);
        foreach (PortalRecord portal in portals)
        {
            list.Write(portal.Id);
            list.Write(portal.Position);
            list.Write(Clip(portal.Tag));
            list.Write(Clip(portal.Author));
            list.Write(portal.Target);
            list.Write(portal.Hidden);
        }

        return list;
    }

    /// <summary>Reads a list of portals, dropping entries with a broken position.</summary>
    internal static bool TryReadList(ZPackage pkg, List<PortalRecord> portals, out string? error)
    {
        portals.Clear();
        try
        {
            int schema = pkg.ReadInt();
            if (schema != Schema)
            {
                error = $"schema {schema}, expected {Schema}";
                return false;
            }

            int count = pkg.ReadInt();
            // A negative or oversized count rejects the whole package before any entry is read.
            if (count < 0 || count > MaxPortals)
            {
                error = $"{count} portals, limit {MaxPortals}";
                return false;
            }

            for (var i = 0; i < count; i++)
            {
                var portal = new PortalRecord
                {
                    Id = pkg.ReadZDOID(),
                    Position = pkg.ReadVector3(),
                    Tag = Clip(pkg.ReadString()),
                    Author = Clip(pkg.ReadString()),
                    Target = pkg.ReadZDOID(),
                    Hidden = pkg.ReadBool()
                };
                // Entries with NaN or infinite coordinates are read but skipped, so the rest stays
                // aligned and only that entry is lost.
                if (!float.IsNaN(portal.Position.x) && !float.IsNaN(portal.Position.y) && !float.IsNaN(portal.Position.z)
                    && !float.IsInfinity(portal.Position.x) && !float.IsInfinity(portal.Position.y) &&
                    !float.IsInfinity(portal.Position.z))
                {
                    portals.Add(portal);
                }
            }

            error = null;
            return true;
        }
        catch (Exception e)
        {
            // A read past the end or any other failure empties the output, so a partial list is
            // never returned.
            portals.Clear();
            error = $"{e.GetType().Name}: {e.Message}";
            return false;
        }
    }

    /// <summary>Cuts a text to MaxTagLength; null becomes empty.</summary>
    private static string Clip(string? text)
    {
        if (text == null)
        {
            return "";
        }

        // For example, a 300-character tag keeps its first 256 characters.
        return text.Length <= MaxTagLength ? text : text.Substring(0, MaxTagLength);
    }
}

/// <summary>Where the mod's files next to the world database are.</summary>
internal static class WorldFiles
{
    internal static string BasePath(World world)
    {
        // A world without a save data path of its own uses its legacy database path.
        bool steamDb = string.IsNullOrEmpty(Utils.GetSaveDataPath(world.m_fileSource));
        string dbPath = steamDb ? world.GetDBPath(FileHelpers.FileSource.Legacy) : world.GetDBPath();
        // The extension is dropped so the mod's suffix follows the database's name: "Foo.db"
        // becomes "Foo", then "Foo.mod.portalpins.hidden".
        string basePath = Path.ChangeExtension(dbPath, null);
        string? directory = Path.GetDirectoryName(basePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory); // the folder need not exist yet
        }

        return basePath;
    }
}
