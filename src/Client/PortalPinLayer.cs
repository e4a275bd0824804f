/*
 * The client's side of the portal list. It keeps the latest list (from the host directly, or from
 * the server as ListRpc), asks a server for it while none came, and after every Minimap.UpdatePins
 * keeps one pin per shown portal on the map. It sends hide requests, tells the player the answer,
 * and opens the large map at a portal with its pin pulsing for a while.
 */
using System;
using System.Collections.Generic;
using JALVATOR.PortalPins.Net;
using UnityEngine;

namespace JALVATOR.PortalPins.Client;

/// <summary>The portal pins on this machine's minimap.</summary>
internal static class PortalPinLayer
{
    private const float RequestInterval = 10f;
    private const float PulseTime = 5f;

    /// <summary>The latest list of every portal, hidden ones included.</summary>
    internal static readonly List<PortalRecord> Current = new();

    private static readonly List<PortalRecord> Received = new();
    private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new();
    private static readonly Dictionary<ZDOID, PortalRecord> Shown = new();
    private static readonly List<ZDOID> Stale = new();

    private static bool _haveList;
    /// <summary>Set by a new list, so the next pin update brings the pins in line with it.</summary>
    private static bool _dirty;
    private static float _nextRequestAt;
    private static ZDOID _pulse = ZDOID.None;
    private static float _pulseUntil;

    /// <summary>Forgets the list and takes this layer's pins off the map.</summary>
    internal static void Reset()
    {
        Minimap? map = Minimap.instance;
        if (map != null)
        {
            foreach (Minimap.PinData pin in Pins.Values)
            {
                map.RemovePin(pin);
            }
        }

        Pins.Clear();
        Current.Clear();
        _haveList = false;
        _dirty = false;
        _nextRequestAt = 0f;
        _pulse = ZDOID.None;
    }

    /// <summary>Takes a copy of a new list, and the pins and an open portal list follow it.</summary>
    internal static void Apply(List<PortalRecord> portals)
    {
        Current.Clear();
        Current.AddRange(portals);
        _haveList = true;
        _dirty = true;
        PortalListUi.Refresh();
    }

    /// <summary>The list from the server (ListRpc); a broken package leaves the old list.</summary>
    internal static void OnList(long sender, ZPackage pkg)
    {
        if (!Protocol.TryReadList(pkg, Received, out string? error))
        {
            PortalPinsPlugin.Log.LogWarning($"Broken portal list from {sender}: {error}");
            return;
        }

        Apply(Received);
    }

    /// <summary>A client without a list asks the server for it, again every few seconds until it comes.</summary>
    internal static void Tick()
    {
        ZNet? net = ZNet.instance;
        ZRoutedRpc? rpc = ZRoutedRpc.instance;
        if (net == null || net.IsServer() || rpc == null || _haveList || net.GetPeers().Count == 0 || Time.time < _nextRequestAt)
        {
            return;
        }

        _nextRequestAt = Time.time + RequestInterval;
        rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), Protocol.RequestRpc, new ZPackage());
    }

    /// <summary>After the game's pin update: one pin per portal not hidden, none for the rest.</summary>
    internal static void AfterUpdatePins()
    {
        Minimap? map = Minimap.instance;
        if (map == null || !_dirty)
        {
            return;
        }

        _dirty = false;
        Shown.Clear();
        foreach (PortalRecord portal in Current)
        {
            if (!portal.Hidden)
            {
                Shown[portal.Id] = portal;
            }
        }

        // Pins of portals gone, hidden, renamed or moved leave the map.
        Stale.Clear();
        foreach (KeyValuePair<ZDOID, Minimap.PinData> pair in Pins)
        {
            if (!Shown.TryGetValue(pair.Key, out PortalRecord portal) || pair.Value.m_name != PinName(portal) || pair.Value.m_pos != portal.Position)
            {
                Stale.Add(pair.Key);
            }
        }

        foreach (ZDOID id in Stale)
        {
            map.RemovePin(Pins[id]);
            Pins.Remove(id);
        }

        // Not saved with the player's own pins.
        foreach (PortalRecord portal in Shown.Values)
        {
            if (!Pins.ContainsKey(portal.Id))
            {
                Minimap.PinData pin = map.AddPin(portal.Position, Minimap.PinType.Icon4, PinName(portal), false, false);
                pin.m_icon = Icons.MapPin();
                Pins[portal.Id] = pin;
            }
        }
    }

    private static string PinName(PortalRecord portal) => ModConfig.NamePrefix.Value + PortalName(portal);

    /// <summary>The portal's tag, or a name for a portal without one.</summary>
    internal static string PortalName(PortalRecord portal)
    {
        return string.IsNullOrWhiteSpace(portal.Tag) ? Texts.Unnamed : portal.Tag;
    }

    /// <summary>The shown portal nearest to the map point, within the radius.</summary>
    internal static bool TryGetPortalAt(Vector3 point, float radius, out PortalRecord portal)
    {
        portal = default;
        var found = false;
        float best = radius;
        foreach (PortalRecord candidate in Current)
        {
            float distance = new Vector2(candidate.Position.x - point.x, candidate.Position.z - point.z).magnitude;
            if (!candidate.Hidden && distance <= best)
            {
                best = distance;
                portal = candidate;
                found = true;
            }
        }

        return found;
    }

    /// <summary>Asks the server to remove the portal's pin for everybody, in the layout PortalServer.OnHide reads.</summary>
    internal static void RequestHide(ZDOID portal)
    {
        ZRoutedRpc? rpc = ZRoutedRpc.instance;
        if (rpc == null)
        {
            return;
        }

        var pkg = new ZPackage();
        pkg.Write(Protocol.Schema);
        pkg.Write(portal);
        pkg.Write(true);
        rpc.InvokeRoutedRPC(rpc.GetServerPeerID(), Protocol.HideRpc, pkg);
    }

    /// <summary>The server's answer to a hide request (PortalServer.Result), told to the player.</summary>
    internal static void OnHideResult(long sender, ZPackage pkg)
    {
        if (pkg.ReadInt() != Protocol.Schema)
        {
            return;
        }

        bool ok = pkg.ReadBool();
        string code = pkg.ReadString();
        string text = ok ? Texts.PinRemoved
            : code == "off" ? Texts.RemovingOff
            : code == "denied" ? Texts.RemovingDenied
            : Texts.PortalUnknown;
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
    }

    /// <summary>Opens the large map at the portal and lets its pin pulse.</summary>
    internal static void ShowOnMap(PortalRecord portal)
    {
        Minimap? map = Minimap.instance;
        if (map == null)
        {
            return;
        }

        map.ShowPointOnMap(portal.Position);
        _pulse = portal.Id;
        _pulseUntil = Time.time + PulseTime;
    }

    /// <summary>Every frame: the pin shown on the map pulses until its time is up.</summary>
    internal static void AnimatePulse()
    {
        if (_pulse == ZDOID.None)
        {
            return;
        }

        bool pulsing = Time.time < _pulseUntil;
        if (Pins.TryGetValue(_pulse, out Minimap.PinData pin))
        {
            pin.m_animate = pulsing;
        }

        if (!pulsing)
        {
            _pulse = ZDOID.None;
        }
    }
}
