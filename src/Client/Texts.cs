/*
 * The plain English texts of the removal popup, the portal list, its hover hints and the answers
 * to a hide request.
 */
namespace JALVATOR.PortalPins.Client;

/// <summary>Texts shown to the player.</summary>
internal static class Texts
{
    internal const string RemoveTitle = "Remove portal pin";
    internal const string ListEmpty = "This world has no portals yet.";
    internal const string NothingFound = "No portal matches that name.";
    internal const string ThisPortal = "this portal";
    internal const string PartnerPortal = "linked to this portal";
    internal const string TooltipLinked = "Linked to another portal.";
    internal const string TooltipNotLinked = "Not linked to any portal.";
    internal const string ShowOnMap = "Show on map";
    internal const string ShowOnMapText = "Opens the map at this portal.";
    /// <summary>
    /// PortalPinLayer.PortalName gives this for a tag that is null, empty or only whitespace, and
    /// pin names are built from it after the configured prefix.
    /// </summary>
    internal const string Unnamed = "Portal without a name";
    /// <summary>
    /// PortalPinLayer.OnHideResult puts up one of the last four texts as a centre message: this one
    /// for an ok answer, RemovingOff for the code "off", RemovingDenied for "denied" and
    /// PortalUnknown for any other code.
    /// </summary>
    internal const string PinRemoved = "The portal pin was removed for everybody.";
    internal const string RemovingOff = "Removing portal pins is switched off on this server.";
    internal const string RemovingDenied = "Only admins may remove portal pins on this server.";
    internal const string PortalUnknown = "The server does not know that portal.";

    internal static string RemoveQuestion(string name) => $"Remove the pin of portal \"{name}\" for every player? The portal itself stays.";

    internal static string TooltipLinkedTo(string name) => $"Linked to \"{name}\".";
}
