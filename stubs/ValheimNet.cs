// Stand-in for Valheim's (assembly_valheim) world and network: ZDOs with their ids, data and
// sectors, the ZDOMan with its sector lists and portal index, ZNet with peers and the admin list,
// ZPackage, and a ZRoutedRpc that hands every call to the handler registered in this process.
// There is no network: nothing leaves this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same number in every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
}

public class ZDOConnection
{
    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target;
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
    public static readonly Dictionary<ZDOID, ZDOConnection> s_connections = new Dictionary<ZDOID, ZDOConnection>();
}

public class ZoneSystem
{
    public const float ZoneSize = 64f;

    /// <summary>A sector's place in ZDOMan.m_objectsBySector; uint.MaxValue outside the world.</summary>
    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public uint Sector;
        public SectorIndex(uint sector) { Sector = sector; }

        public static SectorIndex Of(Vector3 position)
        {
            int x = (int)Math.Floor((position.x + ZoneSize / 2f) / ZoneSize) + ZDOMan.HalfWidth;
            int y = (int)Math.Floor((position.z + ZoneSize / 2f) / ZoneSize) + ZDOMan.HalfWidth;
            bool inside = x >= 0 && y >= 0 && x < ZDOMan.Width && y < ZDOMan.Width;
            return new SectorIndex(inside ? (uint)(y * ZDOMan.Width + x) : uint.MaxValue);
        }

        public bool Equals(SectorIndex other) => Sector == other.Sector;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => (int)Sector;
        public static bool operator ==(SectorIndex a, SectorIndex b) => a.Equals(b);
        public static bool operator !=(SectorIndex a, SectorIndex b) => !a.Equals(b);
    }
}

public class ZDO
{
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
    private Vector3 _position;
    private int _prefab;
    private bool _valid = true;
    public ZDOID m_uid;
    public long m_owner;

    public ZDO(ZDOID id, int prefab, Vector3 position)
    {
        m_uid = id;
        _prefab = prefab;
        _position = position;
    }

    public bool IsValid() => _valid;
    internal void Invalidate() => _valid = false;
    public int GetPrefab() => _prefab;
    public Vector3 GetPosition() => _position;
    public ZoneSystem.SectorIndex GetSectorIndex() => ZoneSystem.SectorIndex.Of(_position);

    /// <summary>Moves the object into its new sector list; the portal index is left as it is.</summary>
    public void SetPosition(Vector3 position)
    {
        ZDOMan.instance?.RemoveFromSector(this, GetSectorIndex());
        _position = position;
        ZDOMan.instance?.AddToSector(this, GetSectorIndex());
    }

    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out string value) ? value : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => _bools.TryGetValue(hash, out bool value) ? value : defaultValue;
    /// <summary>
    /// The value is only stored here. The game's ZDO also raises its data revision when a value
    /// changes, which is what gets the change sent to other peers.
    /// </summary>
    public void Set(int hash, string value) => _strings[hash] = value;
    public void Set(int hash, bool value) => _bools[hash] = value;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        ZDOExtraData.s_connections.TryGetValue(m_uid, out ZDOConnection c) && c.m_type == type ? c.m_target : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) ZDOExtraData.s_connections.Remove(m_uid);
        else ZDOExtraData.s_connections[m_uid] = new ZDOConnection { m_type = type, m_target = target };
    }

    internal void Write(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(_prefab);
        pkg.Write(_position);
        pkg.Write(_strings.Count);
        foreach (KeyValuePair<int, string> pair in _strings) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(_bools.Count);
        foreach (KeyValuePair<int, bool> pair in _bools) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
    }

    internal static ZDO Read(ZPackage pkg)
    {
        var zdo = new ZDO(pkg.ReadZDOID(), pkg.ReadInt(), pkg.ReadVector3());
        for (int i = pkg.ReadInt(); i > 0; i--) zdo._strings[pkg.ReadInt()] = pkg.ReadString();
        for (int i = pkg.ReadInt(); i > 0; i--) zdo._bools[pkg.ReadInt()] = pkg.ReadBool();
        zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, pkg.ReadZDOID());
        return zdo;
    }
}

/// <summary>The world's objects, by id and by sector, and the index of portal objects by sector.</summary>
public class ZDOMan
{
    public const int Width = 512;
    public const int HalfWidth = Width / 2;
    private static long s_sessionID;
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _nextId;
    public List<ZDO>[] m_objectsBySector = new List<ZDO>[Width * Width];
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    public readonly HashSet<ZoneSystem.SectorIndex> m_dirtySectors = new HashSet<ZoneSystem.SectorIndex>();
    public bool DirtyPortalObjects { get; set; }

    public ZDOMan()
    {
        instance = this;
        s_sessionID = new System.Random().Next(1, int.MaxValue) * 1000L + 1L;
        ZDOExtraData.s_connections.Clear();
    }

    public static long GetSessionID() => s_sessionID;

    /// <summary>A new object of this session; a portal prefab also enters the portal index.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++_nextId), prefabHash, position) { m_owner = s_sessionID };
        Add(zdo);
        return zdo;
    }

    private void Add(ZDO zdo)
    {
        _objects[zdo.m_uid] = zdo;
        AddToSector(zdo, zdo.GetSectorIndex());
        if (Game.instance != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
        {
            if (!m_portalObjects.TryGetValue(zdo.GetSectorIndex(), out List<ZDO> list))
                m_portalObjects[zdo.GetSectorIndex()] = list = new List<ZDO>();
            list.Add(zdo);
        }
    }

    /// <summary>Takes the object out of the world; the portal index is left as it is.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        _objects.Remove(zdo.m_uid);
        RemoveFromSector(zdo, zdo.GetSectorIndex());
        zdo.Invalidate();
    }

    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals() => m_portalObjects;

    public void AddToSector(ZDO zdo, ZoneSystem.SectorIndex sector)
    {
        if (sector.Sector >= m_objectsBySector.Length) return;
        (m_objectsBySector[sector.Sector] ??= new List<ZDO>()).Add(zdo);
    }

    public void RemoveFromSector(ZDO zdo, ZoneSystem.SectorIndex sector)
    {
        if (sector.Sector < m_objectsBySector.Length) m_objectsBySector[sector.Sector]?.Remove(zdo);
    }

    public void SetDirtyChunks(ZoneSystem.SectorIndex sector) => m_dirtySectors.Add(sector);

    /// <summary>No other machine here: the object stays as it is.</summary>
    public void ForceSendZDO(ZDOID id)
    {
    }

    /// <summary>One package per sector with the objects in it, for the world file.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ZPackage> GetSaveClonePerChunk()
    {
        var chunks = new List<ZPackage>();
        foreach (List<ZDO> sector in m_objectsBySector.Where(s => s != null && s.Count > 0))
        {
            var pkg = new ZPackage();
            pkg.Write(sector.Count);
            foreach (ZDO zdo in sector) zdo.Write(pkg);
            chunks.Add(pkg);
        }

        m_dirtySectors.Clear();
        return chunks;
    }

    /// <summary>Puts the saved objects into the world, then the game links the portals.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadChunks(List<ZPackage> chunks)
    {
        foreach (ZPackage pkg in chunks)
        {
            pkg.SetPos(0);
            for (int count = pkg.ReadInt(); count > 0; count--) Add(ZDO.Read(pkg));
        }

        Game.instance?.ConnectPortals();
    }
}

public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public void Write(int value) => _writer.Write(value);
    public void Write(long value) => _writer.Write(value);
    public void Write(bool value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value ?? "");
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(ZPackage pkg) { byte[] data = pkg.GetArray(); _writer.Write(data.Length); _writer.Write(data); }
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    public ZPackage ReadPackage()
    {
        int length = _reader.ReadInt32();
        byte[] data = _reader.ReadBytes(length);
        if (data.Length != length) throw new EndOfStreamException();
        return new ZPackage(data);
    }

    public byte[] GetArray() => _stream.ToArray();
    public void SetPos(int pos) => _stream.Position = pos;
}

/// <summary>Routed calls by name; each call reaches the handler registered in this process.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> _functions = new Dictionary<string, Action<long, ZPackage>>();
    private readonly bool _server;

    public ZRoutedRpc(bool server)
    {
        _server = server;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) where T : class =>
        _functions[name] = (sender, pkg) => f(sender, pkg.ReadPackage() as T);

    /// <summary>The parameters travel as bytes, so every receiver reads its own copy from the start.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object parameter in parameters) pkg.Write((ZPackage)parameter);
        HandleRoutedRPC(ZDOMan.GetSessionID(), methodName, pkg);
    }

    /// <summary>A call arriving from the sender; the host uses it to play a peer.</summary>
    public void HandleRoutedRPC(long sender, string methodName, ZPackage parameters)
    {
        parameters.SetPos(0);
        if (_functions.TryGetValue(methodName, out Action<long, ZPackage> f)) f(sender, parameters);
    }

    public long GetServerPeerID() => _server ? ZDOMan.GetSessionID() : ZNet.instance?.GetPeers().FirstOrDefault()?.m_uid ?? 0L;
}

public interface ISocket
{
    string GetHostName();
}

public class ZSocket : ISocket
{
    private readonly string _host;
    public ZSocket(string host) { _host = host; }
    public string GetHostName() => _host;
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ISocket m_socket;

    public ZNetPeer(ISocket socket, long uid, string playerName)
    {
        m_socket = socket;
        m_uid = uid;
        m_playerName = playerName;
    }

    /// <summary>A peer whose handshake has not given it an id yet is not ready.</summary>
    public bool IsReady() => m_uid != 0L;
}

/// <summary>The session: server or client, dedicated or playing, the world, the peers and the admin list.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_isServer = true;
    public static bool m_isDedicated;
    public static World m_world;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly HashSet<string> m_adminList = new HashSet<string>();

    public static World World => m_world;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc(m_isServer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    /// <summary>Writes the world's objects into its database file.</summary>
    public void Save()
    {
        var pkg = new ZPackage();
        List<ZPackage> chunks = ZDOMan.instance.GetSaveClonePerChunk();
        pkg.Write(chunks.Count);
        foreach (ZPackage chunk in chunks) pkg.Write(chunk);
        string path = m_world.GetDBPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, pkg.GetArray());
    }
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

public static class Utils
{
    private static string s_saveDataPath;

    /// <summary>The -savedir folder; without one, SaveData under the working folder.</summary>
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;

    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) =>
        fileSource == FileHelpers.FileSource.Cloud ? "" : s_saveDataPath ?? Path.Combine(Environment.CurrentDirectory, "SaveData");
}

public class World
{
    public string m_name;
    public int m_seed;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, int seed)
    {
        m_name = name;
        m_seed = seed;
    }

    public string GetDBPath() => GetDBPath(m_fileSource);

    public string GetDBPath(FileHelpers.FileSource fileSource)
    {
        string folder = fileSource == FileHelpers.FileSource.Local ? "worlds_local" : "worlds";
        return Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), folder, m_name + ".db");
    }
}
