/*
 * Checks the rules the jobs depend on: how Protocol reads a portal list, how NameSearch matches
 * names, which hide requests the host refuses, and when stored hidden flags survive the first
 * scan. The list tests build packages by hand. The other tests run a world through TestWorld and
 * read the center message and the pin names.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JALVATOR.PortalPins.Client;
using JALVATOR.PortalPins.Net;
using UnityEngine;
using Xunit;

namespace JALVATOR.PortalPins.Tests;

/// <summary>The rules and error paths that the jobs rest on.</summary>
public class RuleTests : TestWorld
{
    /// <summary>
    /// Writes a list in wire order: schema and count, then for each entry an id, a position, the
    /// tag, an empty author, no target and false. Ids run 1, 2, 3 in entry order. The count is
    /// written as given, so it can be made to disagree with the entries.
    /// </summary>
    private static ZPackage List(int schema, int count, params (float x, string tag)[] entries)
    {
        var pkg = new ZPackage();
        pkg.Write(schema);
        pkg.Write(count);
        uint id = 0;
        foreach ((float x, string tag) in entries)
        {
            pkg.Write(new ZDOID(1L, ++id));
            pkg.Write(new Vector3(x, 0f, 0f));
            pkg.Write(tag);
            pkg.Write("");
            pkg.Write(ZDOID.None);
            pkg.Write(false);
        }

        // Rewinds the package so that reading starts at the schema.
        pkg.SetPos(0);
        return pkg;
    }

    [Fact]
    public void ProtocolRefusesBrokenListsAndDropsBrokenEntries()
    {
        var read = new List<PortalRecord>();
        // Entries with a NaN or infinite x are dropped while the rest of the list still reads. The
        // 300-character tag is cut to 256, so ids 1 and 4 remain.
        Assert.True(Protocol.TryReadList(List(3, 4, (1f, new string('a', 300)), (float.NaN, "n"), (float.PositiveInfinity, "i"), (2f, "b")), read, out _));
        Assert.Equal(new[] { 256, 1 }, read.Select(p => p.Tag.Length));
        Assert.Equal(new[] { 1u, 4u }, read.Select(p => p.Id.ID));

        // The failures are a wrong schema, a count above MaxPortals, a negative count, and a count
        // higher than the entries present. At the end read is empty, so a failed read leaves no
        // entries behind.
        Assert.False(Protocol.TryReadList(List(2, 1, (1f, "a")), read, out string? error));
        Assert.Contains("schema 2", error);
        Assert.False(Protocol.TryReadList(List(3, Protocol.MaxPortals + 1), read, out _));
        Assert.False(Protocol.TryReadList(List(3, -1), read, out _));
        Assert.False(Protocol.TryReadList(List(3, 2, (1f, "a")), read, out _));
        Assert.Empty(read);
    }

    [Fact]
    public void NameSearchMatchesSubstringsOrEqualShortNames()
    {
        // The pairs fix the rules: matching ignores case and trailing spaces. A filter like Home_2
        // matches only a name with the same short word followed by a separator, not a longer word.
        // A lone underscore matches nothing.
        Assert.True(NameSearch.Matches("Home North", "north "));
        Assert.True(NameSearch.Matches("home-north", "Home_2"));
        Assert.False(NameSearch.Matches("homestead", "Home_2"));
        Assert.True(NameSearch.Matches("_base-x", "_base_2"));
        Assert.False(NameSearch.Matches("base", "_base_2"));
        Assert.False(NameSearch.Matches("Home", "_"));
    }

    [Fact]
    public void HideRequestsAreRefusedOffDeniedOrUnknownAndOtherSchemasAreNotAnswered()
    {
        Start();
        ZDO home = Host.AddPortal("Home", 0f, 0f);
        // Guest 7 is not on the admin list.
        Host.Net.m_peers.Add(new ZNetPeer(new ZSocket("guest"), 7L, "guest"));
        Host.Run(2.1f);

        // Removing is off by default, so the first request is refused for that reason. The second
        // request is denied because the guest is not an admin.
        ZRoutedRpc.instance.HandleRoutedRPC(7L, Protocol.HideRpc, HideRequest(home.m_uid));
        Assert.Equal(Texts.RemovingOff, Message);
        ModConfig.AllowRemoving.Value = true;
        ZRoutedRpc.instance.HandleRoutedRPC(7L, Protocol.HideRpc, HideRequest(home.m_uid));
        Assert.Equal(Texts.RemovingDenied, Message);
        // The local session id with an unknown portal id is answered as unknown.
        ZRoutedRpc.instance.HandleRoutedRPC(ZDOMan.GetSessionID(), Protocol.HideRpc, HideRequest(new ZDOID(1L, 999U)));
        Assert.Equal(Texts.PortalUnknown, Message);
        // Schema 2 gets no answer, so the message still shows the earlier PortalUnknown.
        ZRoutedRpc.instance.HandleRoutedRPC(ZDOMan.GetSessionID(), Protocol.HideRpc, HideRequest(home.m_uid, schema: 2));
        Assert.Equal(Texts.PortalUnknown, Message);

        // None of the refused requests hid the pin. With AdminsOnly off, the guest may hide it.
        Host.Run(2.1f);
        Assert.Equal(new[] { "*Home" }, PinNames());
        ModConfig.AdminsOnly.Value = false;
        ZRoutedRpc.instance.HandleRoutedRPC(7L, Protocol.HideRpc, HideRequest(home.m_uid));
        Assert.Equal(Texts.PinRemoved, Message);
    }

    [Fact]
    public void AWorldWithoutTheHiddenFileHasItsFlagsClearedOnTheFirstScan()
    {
        Start();
        ZDO home = Host.AddPortal("Home", 0f, 0f);
        // With no hidden file for this world, a flag set before the first scan is cleared and the
        // pin shows.
        HiddenPortals.Set(home.m_uid, true);
        Host.Run(2.1f);
        Assert.False(HiddenPortals.IsHidden(home));
        Assert.Equal(new[] { "*Home" }, PinNames());
    }

    [Fact]
    public void AWorldWithTheHiddenFileKeepsItsFlags()
    {
        Start();
        // An existing hidden file, even an empty one, makes the scan keep the flag and write it
        // back.
        string file = Path.Combine(Folder, "saves", "worlds_local", "PortalPinsWorld" + HiddenPortals.FileSuffix);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, "");
        ZDO home = Host.AddPortal("Home", 0f, 0f);
        HiddenPortals.Set(home.m_uid, true);
        Host.Run(2.1f);
        Assert.Empty(PinNames());
        Assert.Equal($"{home.m_uid.UserID}:{home.m_uid.ID}\n", File.ReadAllText(file));
    }
}
