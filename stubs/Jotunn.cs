// Stand-in for Jotunn: its GUID, the network compatibility attribute, the ConfigurationManager
// attributes (admin-only entries are not synchronised here: there is no server) and the
// GUIManager that builds texts and styles scrollbars.
using System;
using UnityEngine;
using UnityEngine.UI;

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibility(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod;
            EnforceSameVersion = enforceVersion;
        }
    }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");

        /// <summary>
        /// The outline, its colour and addContentSizeFitter are ignored: no Outline or
        /// ContentSizeFitter component is added, where Jotunn's CreateText adds them when asked.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            Text label = go.GetComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return go;
        }

        public void ApplyScrollbarStyle(Scrollbar scrollbar)
        {
            // Only the normal colour is changed; Jotunn also sets the scrollbar's sprites.
            ColorBlock colors = scrollbar.colors;
            colors.normalColor = new Color(0.8f, 0.6f, 0.3f);
            scrollbar.colors = colors;
        }
    }
}
