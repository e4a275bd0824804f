// Stand-in for Valheim's (assembly_valheim) game side: Game with its portal prefabs and portal
// linking, ZNetScene's prefabs, ZNetView, TeleportWorld, the TextInput tag window with its panel,
// the Minimap with its pins, ZInput, the popups, tooltips and the message HUD. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Game : MonoBehaviour
{
    public static Game instance;
    public readonly HashSet<int> PortalPrefabHash = new HashSet<int> { "portal_wood".GetStableHashCode() };

    private void Awake() => instance = this;

    /// <summary>Links unlinked portals of equal tag in pairs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectPortals()
    {
        List<ZDO> portals = ZDOMan.instance.GetPortals().Values.SelectMany(l => l).Where(z => z.IsValid()).Distinct().ToList();
        foreach (ZDO portal in portals)
        {
            if (!portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone()) continue;
            string tag = portal.GetString(ZDOVars.s_tag);
            ZDO other = portals.FirstOrDefault(p => p != portal && p.GetString(ZDOVars.s_tag) == tag
                && p.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone());
            if (other != null) SetConnection(portal, other.m_uid, true);
        }
    }

    /// <summary>Sets the portal's link; with connectTarget the target links back.</summary>
    public void SetConnection(ZDO portal, ZDOID target, bool connectTarget)
    {
        portal.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
        if (connectTarget && !target.IsNone()) ZDOMan.instance.GetZDO(target)?.SetConnection(ZDOExtraData.ConnectionType.Portal, portal.m_uid);
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public ZNetScene() => instance = this;

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag);
    /// <summary>
    /// The tag is written straight into the ZDO, with no validity or ownership check. The game's
    /// TeleportWorld first checks that its view is valid, then sends the tag as a SetTag call that
    /// the object's owner stores.
    /// </summary>
    public void SetText(string text) => m_nview.GetZDO().Set(ZDOVars.s_tag, text);
}

/// <summary>The tag window: a 500 by 200 panel with its topic, input field and two buttons.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public TMP_InputField m_inputField;
    public Text m_topic;
    private TextReceiver m_queuedSign;

    private void Awake()
    {
        instance = this;
        m_panel = Child("panel", transform, typeof(Image), 0f, 500f, 200f);
        m_topic = Child("topic", m_panel.transform, typeof(Text), 60f, 460f, 30f).GetComponent<Text>();
        m_inputField = Child("InputField", m_panel.transform, typeof(TMP_InputField), 10f, 400f, 40f).GetComponent<TMP_InputField>();
        ((RectTransform)Child("OK", m_panel.transform, typeof(Button), -60f, 120f, 40f).transform).anchoredPosition += new Vector2(-70f, 0f);
        ((RectTransform)Child("Cancel", m_panel.transform, typeof(Button), -60f, 120f, 40f).transform).anchoredPosition += new Vector2(70f, 0f);
        m_panel.SetActive(false);
    }

    private static GameObject Child(string name, Transform parent, Type component, float y, float width, float height)
    {
        var go = new GameObject(name, typeof(RectTransform), component);
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = new Vector2(0f, y);
        rect.sizeDelta = new Vector2(width, height);
        return go;
    }

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic.text = topic;
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_panel.SetActive(true);
    }

    /// <summary>The OK button: the text goes to the receiver.</summary>
    public void OnEnter()
    {
        m_queuedSign?.SetText(m_inputField.text);
        Hide();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => m_panel.SetActive(false);
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public bool m_animate;
    }

    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    private readonly Dictionary<PinType, Sprite> m_icons = new Dictionary<PinType, Sprite>();
    public MapMode m_mode = MapMode.Small;
    public Vector3 m_mapCenter;

    /// <summary>The stand-in's map shows one world unit per screen unit: screen (x, y) is world (x, z).</summary>
    public float PinInteractRadius => 10f;

    private void Awake()
    {
        instance = this;
        foreach (PinType type in Enum.GetValues(typeof(PinType)))
            m_icons[type] = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0f, 0f, 32f, 32f), Vector2.zero, 100f);
    }

    private void Update() => UpdatePins();

    public Sprite GetSprite(PinType type) => m_icons[type];
    public Vector3 ScreenToWorldPoint(Vector3 screen) => new Vector3(screen.x, 0f, screen.y);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_icon = GetSprite(type) };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    /// <summary>Nothing is drawn here; the pins stay as they are.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
    }

    /// <summary>The game's right click: removes the nearest pin under the pointer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePinUnderPointer()
    {
        Vector3 world = ScreenToWorldPoint(ZInput.pointerPosition);
        PinData pin = m_pins.OrderBy(p => Distance(p.m_pos, world)).FirstOrDefault(p => Distance(p.m_pos, world) <= PinInteractRadius);
        if (pin == null) return false;
        RemovePin(pin);
        return true;
    }

    private static float Distance(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode) => m_mode = mode;

    public void ShowPointOnMap(Vector3 point)
    {
        SetMapMode(MapMode.Large);
        m_mapCenter = point;
    }
}

public static class ZInput
{
    public static Vector3 pointerPosition { get; set; }
    public static float m_mouseScrollWheel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => m_mouseScrollWheel;
}

public delegate void PopupButtonCallback();

public class PopupBase
{
}

public class YesNoPopup : PopupBase
{
    public readonly string header, text;
    public readonly PopupButtonCallback yesCallback, noCallback;

    /// <summary>
    /// localizeText and priority are ignored, so header and text stay exactly as passed. The game's
    /// popup localizes them when localizeText is set.
    /// </summary>
    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool priority = false)
    {
        this.header = header;
        this.text = text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

public static class UnifiedPopup
{
    private static readonly Stack<PopupBase> Popups = new Stack<PopupBase>();
    public static PopupBase Current => Popups.Count > 0 ? Popups.Peek() : null;
    public static void Push(PopupBase popup) => Popups.Push(popup);
    public static void Pop() { if (Popups.Count > 0) Popups.Pop(); }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid;

    private void Awake()
    {
        instance = this;
        m_playerGrid = new GameObject("PlayerGrid").AddComponent<InventoryGrid>();
        m_playerGrid.m_elementPrefab = new GameObject("element", typeof(RectTransform));
        m_playerGrid.m_elementPrefab.AddComponent<UITooltip>().m_tooltipPrefab = new GameObject("InventoryTooltip", typeof(RectTransform));
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
    public static MessageHud instance;
    public string m_lastCenterMessage = "";

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        if (type == MessageType.Center) m_lastCenterMessage = text;
        Console.WriteLine($"[{type}] {text}");
    }
}
