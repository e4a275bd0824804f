/*
 * Binds the mod's five settings from the BepInEx config file, and Bind must run before any entry
 * is read. Jotunn synchronises the two entries marked IsAdminOnly, AllowRemoving and AdminsOnly,
 * from the server. ConfirmRemoval, NamePrefix and ShowPortalList stay per machine. The server
 * entries decide who may hide a portal pin for everybody, and the client entries only change how
 * this machine asks, labels and lists.
 */
using BepInEx.Configuration;

namespace JALVATOR.PortalPins;

/// <summary>The mod's settings.</summary>
internal static class ModConfig
{
    /// <summary>
    /// Every entry stays null until Bind runs, which the plugin does in Awake before applying its
    /// patches, so nothing may read them earlier.
    /// </summary>
    internal static ConfigEntry<bool> AllowRemoving = null!;
    internal static ConfigEntry<bool> AdminsOnly = null!;
    internal static ConfigEntry<bool> ConfirmRemoval = null!;
    internal static ConfigEntry<string> NamePrefix = null!;
    internal static ConfigEntry<bool> ShowPortalList = null!;

    /// <summary>
    /// Section and key pairs are the names in the config file, so renaming one makes BepInEx create
    /// a fresh entry with its default value.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        AllowRemoving = config.Bind("Pins", "AllowRemoving", false,
            new ConfigDescription(
                "Server: right click (long touch) on a portal pin removes it for EVERY player; the portal itself stays. " +
                "The server remembers it next to the world, so it also survives a restart. Off: portal pins cannot be removed at all.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        AdminsOnly = config.Bind("Pins", "AdminsOnly", true,
            new ConfigDescription(
                "Server: only admins (adminlist.txt) and whoever hosts the world may remove a portal pin. " +
                "Off: every player may, and it applies to everybody.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        ConfirmRemoval = config.Bind("Pins", "ConfirmRemoval", true,
            "Client: ask before a portal pin is removed. Local to this machine.");
        NamePrefix = config.Bind("Pins", "NamePrefix", "*",
            "Client: put in front of every pin name of this mod, so a portal pin is recognisable among your own pins. Empty: no prefix.");
        ShowPortalList = config.Bind("Portals", "ShowPortalList", true,
            "Client: in the portal's tag window, clicking the name field opens the list of every portal of the world with a mark whether it is linked to another one. " +
            "Clicking an entry writes its name into the field.");
    }
}
