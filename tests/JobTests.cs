/*
 * Runs each job of the plugin end to end inside TestWorld. Every test calls Start with a config
 * text, moves time forward with Host.Run, and then reads the result from the minimap pins, the
 * center message, the popup, the tag window rows or files in the test folder. The Run lengths are
 * set around the periods the asserts show: a change reaches peers and pins within about two
 * seconds, and a client repeats its request between 9.1 and 10.6 seconds after the first one.
 * TestWorld stops Host at the end unless a test has already stopped it and set it to null.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using JALVATOR.PortalPins.Client;
using JALVATOR.PortalPins.Net;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace JALVATOR.PortalPins.Tests;

/// <summary>One test a job of shared/JOBS.md, through the plugin as the example's host starts it.</summary>
public class JobTests : TestWorld
{
    [Fact]
    public void PluginStartBindsTheSettingsAndAppliesThePatchesUntilDestroyed()
    {
        // The config sets only two keys, so the AdminsOnly assert checks that setting's default.
        // The file check expects a key that is absent, ShowPortalList, to be written back with its
        // default value.
        Start("[Pins]\nAllowRemoving = true\nNamePrefix = P:\n");
        Assert.True(ModConfig.AllowRemoving.Value);
        Assert.Equal("P:", ModConfig.NamePrefix.Value);
        Assert.True(ModConfig.AdminsOnly.Value);
        Assert.Contains("ShowPortalList = true", File.ReadAllText(ConfigPath));
        // UpdatePins is found by reflection so that Harmony's owner list for that method can be
        // read.
        var updatePins = AccessTools.Method(typeof(Minimap), nameof(Minimap.UpdatePins));
        Assert.Contains("jalvator.portalpins", Harmony.GetPatchInfo(updatePins).Owners);

        // Host is set to null after Stop so that Dispose does not stop it a second time. The last
        // assert then checks that Stop removed every patch under the plugin's Harmony id.
        Host.Stop();
        Host = null;
        Assert.False(Harmony.HasAnyPatches("jalvator.portalpins"));
    }

    [Fact]
    public void DedicatedHostPublishesChangesToReadyPeersOnly()
    {
        Start(dedicated: true);
        // The peer with UID 5 is ready and the peer with UID 0 is still connecting. A count of one
        // per change shows that only the ready peer is sent the list.
        Host.Net.m_peers.Add(new ZNetPeer(new ZSocket("a"), 5L, "ready"));
        Host.Net.m_peers.Add(new ZNetPeer(new ZSocket("b"), 0L, "connecting"));
        var sent = 0;
        ZRoutedRpc.instance.Register<ZPackage>(Protocol.ListRpc, (_, _) => sent++);
        Host.AddPortal("Home", 0f, 0f);

        // 2.5 s is past the first publish. The next 4 s bring no change, so nothing may be sent. A
        // new portal must then be sent within 2.1 s.
        Host.Run(2.5f);
        Assert.Equal(1, sent);
        Host.Run(4f);
        Assert.Equal(1, sent);
        Host.AddPortal("Mine", 100f, 0f);
        Host.Run(2.1f);
        Assert.Equal(2, sent);
        // The dedicated host is expected to create no pins at all.
        Assert.Empty(Minimap.instance.m_pins);
    }

    [Fact]
    public void ClientAsksUntilAListComesAndKeepsItsListOnABrokenPackage()
    {
        Start(server: false);
        // Peer 9 acts as the server: the client's requests go to it, and the list below comes from
        // it.
        Host.Net.m_peers.Add(new ZNetPeer(new ZSocket("server"), 9L, "server"));
        var asked = 0;
        ZRoutedRpc.instance.Register<ZPackage>(Protocol.RequestRpc, (_, _) => asked++);
        // After 9.1 s exactly one request has gone out. 1.5 s more passes the retry period and
        // brings the second request.
        Host.Run(0.1f);
        Host.Run(9f);
        Assert.Equal(1, asked);
        Host.Run(1.5f);
        Assert.Equal(2, asked);

        // A pin name is a star followed by the tag, so the tag Far shows as *Far.
        var portal = new PortalRecord { Id = new ZDOID(9L, 1U), Position = new Vector3(5f, 0f, 5f), Tag = "Far", Author = "", Target = ZDOID.None };
        ZRoutedRpc.instance.InvokeRoutedRPC(9L, Protocol.ListRpc, Protocol.WriteList(new() { portal }));
        Host.Run(0.1f);
        Assert.Equal(new[] { "*Far" }, PinNames());

        // This package holds only the int 2, so it is cut short and carries an old schema. The
        // client must log it and keep its earlier pins. Because a list has already arrived, it
        // must also stop asking, even across 20 s.
        var broken = new ZPackage();
        broken.Write(2);
        ZRoutedRpc.instance.InvokeRoutedRPC(9L, Protocol.ListRpc, broken);
        Host.Run(20f);
        Assert.Equal(new[] { "*Far" }, PinNames());
        Assert.Contains("Broken portal list", Log.ToString());
        Assert.Equal(2, asked);
    }

    [Fact]
    public void PinsFollowThePortalsAndLeaveOnTeardown()
    {
        Start();
        // The empty tag is shown as Texts.Unnamed. The order of the two pins is not fixed, so the
        // sort puts *Home first before comparing.
        ZDO home = Host.AddPortal("Home", 0f, 0f);
        Host.AddPortal("", 100f, 0f);
        Host.Run(2.1f);
        Assert.Equal(new[] { "*Home", "*" + Texts.Unnamed }, PinNames().OrderByDescending(n => n == "*Home"));
        // Every portal pin uses the plugin's map icon and has m_save set to false.
        Assert.All(Minimap.instance.m_pins, p => Assert.Same(Icons.MapPin(), p.m_icon));
        Assert.All(Minimap.instance.m_pins, p => Assert.False(p.m_save));

        ZDOMan.instance.DestroyZDO(home);
        Host.Run(2.1f);
        Assert.Equal(new[] { "*" + Texts.Unnamed }, PinNames());

        // Destroying the ZNet object counts as teardown, and the pins must be gone at once,
        // without any Run.
        Object.Destroy(Host.Net.gameObject);
        Assert.Empty(Minimap.instance.m_pins);
    }

    [Fact]
    public void RightClickOnAPortalPinAsksAndSendsTheHideRequestOnlyOnYes()
    {
        // ConfirmRemoval stays at its default, so removing a pin goes through a yes/no popup.
        Start("[Pins]\nAllowRemoving = true\n");
        Host.AddPortal("Home", 50f, 50f);
        Host.Run(2.1f);
        // The pointer is placed just off the pin at (50, 50), close enough to hit it.
        ZInput.pointerPosition = new Vector3(52f, 49f, 0f);

        // A hit on a portal pin returns false, so the game's own removal does nothing. Instead a
        // popup appears that names the portal.
        Assert.True(Minimap.instance.RemovePinUnderPointer() == false);
        var popup = Assert.IsType<YesNoPopup>(UnifiedPopup.Current);
        Assert.Contains("Home", popup.text);
        // Answering no leaves the pin in place.
        popup.noCallback();
        Host.Run(0.1f);
        Assert.Equal(new[] { "*Home" }, PinNames());

        // Answering yes sends the hide request. After one step the popup is closed, the pin is
        // gone and the center message reports the removal.
        Minimap.instance.RemovePinUnderPointer();
        ((YesNoPopup)UnifiedPopup.Current).yesCallback();
        Host.Run(0.1f);
        Assert.Null(UnifiedPopup.Current);
        Assert.Empty(PinNames());
        Assert.Equal(Texts.PinRemoved, Message);
    }

    [Fact]
    public void WithoutConfirmationTheRequestGoesAtOnceAndAMissLeavesTheGamesRemoval()
    {
        Start("[Pins]\nAllowRemoving = true\nConfirmRemoval = false\n");
        Host.AddPortal("Home", 50f, 50f);
        Host.Run(2.1f);
        // A player pin far from any portal tests the miss case. RemovePinUnderPointer returns
        // true, which leaves the removal to the game, and the portal pin stays.
        Minimap.instance.AddPin(new Vector3(300f, 0f, 300f), Minimap.PinType.Icon0, "mine", true, false);

        ZInput.pointerPosition = new Vector3(300f, 300f, 0f);
        Assert.True(Minimap.instance.RemovePinUnderPointer());
        Assert.Equal(new[] { "*Home" }, PinNames());

        // On the portal pin, with no confirmation, no popup opens and the request goes out at
        // once, so one step clears the pins.
        ZInput.pointerPosition = new Vector3(50f, 50f, 0f);
        Minimap.instance.RemovePinUnderPointer();
        Assert.Null(UnifiedPopup.Current);
        Host.Run(0.1f);
        Assert.Empty(PinNames());
    }

    [Fact]
    public void HostHidesAPortalForAPermittedPeerAndWritesTheHiddenFile()
    {
        Start("[Pins]\nAllowRemoving = true\n");
        ZDO home = Host.AddPortal("Home", 0f, 0f);
        Host.AddPortal("Mine", 100f, 0f);
        // Peer 7 gets admin rights because its host name is on the admin list, which AdminsOnly
        // requires by default.
        Host.Net.m_peers.Add(new ZNetPeer(new ZSocket("admin-host"), 7L, "admin"));
        Host.Net.m_adminList.Add("admin-host");
        Host.Run(2.1f);

        // The request is handled immediately: the message and the Hidden flag change before any
        // Run. The pin disappears on the next step.
        ZRoutedRpc.instance.HandleRoutedRPC(7L, Protocol.HideRpc, HideRequest(home.m_uid));
        Assert.Equal(Texts.PinRemoved, Message);
        Assert.True(PortalServer.Portals.Single(p => p.Id == home.m_uid).Hidden);
        Host.Run(0.1f);
        Assert.Equal(new[] { "*Mine" }, PinNames());

        // The hidden file is stored with the world saves under the world name plus FileSuffix. It
        // holds one UserID:ID line per hidden portal.
        string file = Path.Combine(Folder, "saves", "worlds_local", "PortalPinsWorld" + HiddenPortals.FileSuffix);
        Assert.Equal($"{home.m_uid.UserID}:{home.m_uid.ID}\n", File.ReadAllText(file));
        // Clearing the flag directly empties the file on the next refresh and brings both pins
        // back.
        HiddenPortals.Set(home.m_uid, false);
        Host.Run(2.1f);
        Assert.Equal("", File.ReadAllText(file));
        Assert.Equal(2, PinNames().Count);
    }

    [Fact]
    public void PortalIndexIsRepairedInTheLightAndFullPassesAndDuringALoad()
    {
        Start();
        var chest = new GameObject("piece_chest");
        ZNetScene.instance.AddPrefab(chest);
        ZDO home = Host.AddPortal("Home", 0f, 0f);
        ZDO dead = Host.AddPortal("Dead", 100f, 0f);
        ZDO moved = Host.AddPortal("Moved", 200f, 0f);
        // The chest is a non-portal object. It is put into the portal index by mistake and removed
        // from its sector list, so the repair must handle both.
        ZDO box = ZDOMan.instance.CreateNewZDO(new Vector3(300f, 0f, 0f), "piece_chest".GetStableHashCode());
        var index = ZDOMan.instance.m_portalObjects;
        // Set up the faults: home is listed twice in its sector, dead is destroyed, moved leaves
        // its old sector, and home is linked to the chest.
        index[home.GetSectorIndex()].Add(home);
        index[box.GetSectorIndex()] = new() { box };
        ZDOMan.instance.RemoveFromSector(box, box.GetSectorIndex());
        ZDOMan.instance.DestroyZDO(dead);
        var oldSector = moved.GetSectorIndex();
        moved.SetPosition(new Vector3(900f, 0f, 900f));
        Game.instance.SetConnection(home, box.m_uid, false);

        // After one pass, each live portal is listed once in its current sector and emptied
        // sectors are dropped. The chest is back in its sector, home loses its link to a
        // non-portal, and the index is marked dirty.
        Host.Run(2.1f);
        Assert.Equal(new[] { home }, index[home.GetSectorIndex()]);
        Assert.Equal(new[] { moved }, index[moved.GetSectorIndex()]);
        Assert.False(index.ContainsKey(dead.GetSectorIndex()) || index.ContainsKey(box.GetSectorIndex()) || index.ContainsKey(oldSector));
        Assert.Contains(box, ZDOMan.instance.m_objectsBySector[box.GetSectorIndex().Sector]);
        Assert.True(home.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
        Assert.True(ZDOMan.instance.DirtyPortalObjects);

        // A chest holding a portal link loses it in the full pass of a load, and its sector is marked for the save.
        Game.instance.SetConnection(box, home.m_uid, false);
        // Loading an empty chunk list still runs the full pass.
        ZDOMan.instance.LoadChunks(new());
        Assert.True(box.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
        Assert.Contains(box.GetSectorIndex(), ZDOMan.instance.m_dirtySectors);

        // A cut-short chunk makes LoadChunks throw. The private _loading flag is read by
        // reflection to check that it is reset anyway.
        var broken = new ZPackage();
        broken.Write(1);
        Assert.ThrowsAny<EndOfStreamException>(() => ZDOMan.instance.LoadChunks(new() { broken }));
        Assert.False((bool)AccessTools.Field(typeof(PortalIndex), "_loading").GetValue(null));
    }

    [Fact]
    public void PortalListInTheTagWindowOrdersFiltersPicksAndRestoresThePanel()
    {
        Start();
        ZDO home = Host.AddPortal("Home", 0f, 0f);
        Host.AddPortal("Home", 100f, 0f);
        ZDO beta = Host.AddPortal("beta", 200f, 0f);
        Host.AddPortal("", 300f, 0f);
        Host.AddPortal("Alpha", 400f, 0f);
        Host.AddPortal("Alpha", 500f, 0f);
        // ConnectPortals pairs portals that have equal tags, so the second Home becomes the
        // partner of the first.
        Game.instance.ConnectPortals();
        Host.Run(2.1f);
        var panel = (RectTransform)TextInput.instance.m_panel.transform;
        // The anchored positions of all panel children are saved to check that Hide puts the panel
        // back exactly.
        var before = panel.gameObject.GetComponentsInChildren<RectTransform>(true).Select(r => r.anchoredPosition).ToList();

        // The list shows the edited portal first, its partner second, then the others in the order
        // of this setup.
        TextInput.instance.RequestText(Host.Spawn(home), "$piece_portal_tag", 10);
        TextInput.instance.m_inputField.text = "";
        Assert.Equal(new[] { "Home  (this portal)", "Home  (" + Texts.PartnerPortal + ")", "beta", Texts.Unnamed, "Alpha", "Alpha" },
            Rows().Select(Label));
        // The edited portal's own row and the unnamed row cannot be clicked. Every other row can.
        Assert.Equal(new[] { false, true, true, false, true, true }, Rows().Select(r => r.interactable));
        // While the list is shown, the panel grows past its 200 height and the scroll wheel reads
        // zero to the game.
        Assert.True(panel.sizeDelta.y > 200f);
        Assert.Equal(0f, ZInput.GetMouseScrollWheel());

        // Filtering ignores case and always keeps the two top rows.
        TextInput.instance.m_inputField.text = "alp";
        Assert.Equal(new[] { "Home  (this portal)", "Home  (" + Texts.PartnerPortal + ")", "Alpha", "Alpha" }, Rows().Select(Label));
        TextInput.instance.m_inputField.text = "";
        // Row 2 is beta, so clicking it copies that tag into the input field.
        Rows()[2].onClick.Invoke();
        Assert.Equal("beta", TextInput.instance.m_inputField.text);

        // A portal built while the window is open shows up after the next refresh.
        Host.AddPortal("gamma", 600f, 0f);
        Host.Run(2.1f);
        TextInput.instance.m_inputField.text = "";
        Assert.Contains("gamma", Rows().Select(Label));

        // Hide restores the child positions and the 200 height, and hands the scroll wheel back to
        // the game.
        TextInput.instance.Hide();
        Assert.Equal(before, panel.gameObject.GetComponentsInChildren<RectTransform>(true).Select(r => r.anchoredPosition).ToList());
        Assert.Equal(200f, panel.sizeDelta.y);
        ZInput.m_mouseScrollWheel = 1f;
        Assert.Equal(1f, ZInput.GetMouseScrollWheel());
        ZInput.m_mouseScrollWheel = 0f;

        // The edited card alone is no hit.
        TextInput.instance.RequestText(Host.Spawn(beta), "$piece_portal_tag", 10);
        // Only the edited card is left, so the viewport message reports that nothing was found.
        TextInput.instance.m_inputField.text = "zzz";
        Assert.Equal(new[] { "beta  (this portal)" }, Rows().Select(Label));
        Assert.Equal(Texts.NothingFound, ListMessage());
    }

    [Fact]
    public void ShowOnMapOpensTheLargeMapWithAPulsingPinAndLeavingItReopensTheTagWindow()
    {
        Start();
        ZDO home = Host.AddPortal("Home", 0f, 0f);
        Host.AddPortal("Mine", 120f, 40f);
        Host.Run(2.1f);
        TextInput.instance.RequestText(Host.Spawn(home), "$piece_portal_tag", 10);
        TextInput.instance.m_inputField.text = "Mi";
        // The filter Mi leaves home's own row and Mine, so row 1 is Mine. Its ShowOnMap button is
        // used here.
        Button mapButton = Rows()[1].gameObject.GetComponentsInChildren<Button>(true).Single(b => b.gameObject.name == "ShowOnMap");

        // The button hides the tag window and opens the large map centred on (120, 0, 40). The pin
        // pulses after one step and stops within 6 s.
        mapButton.onClick.Invoke();
        Assert.False(TextInput.IsVisible());
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Assert.Equal(new Vector3(120f, 0f, 40f), Minimap.instance.m_mapCenter);
        Host.Run(0.1f);
        Assert.True(Minimap.instance.m_pins.Single(p => p.m_name == "*Mine").m_animate);
        Host.Run(6f);
        Assert.False(Minimap.instance.m_pins.Single(p => p.m_name == "*Mine").m_animate);

        // Returning to the small map reopens the tag window with the same filter and the same two
        // rows.
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        Assert.True(TextInput.IsVisible());
        Assert.Equal("Mi", TextInput.instance.m_inputField.text);
        Assert.Equal(2, Rows().Count);
    }
}
