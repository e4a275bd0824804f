/*
 * Adds a filtered, scrolling list of portals inside the game's text-input panel whenever that
 * panel is requested for a portal, and takes it away again whenever the panel hides or is
 * requested anew. Build enlarges the panel, records every child it shifts, and creates the shade,
 * scroll view and message text. Fill then builds the rows from the sorted snapshot in _all, and it
 * runs again on every change to the typed text. Refresh either refills the rows in place or closes
 * and rebuilds everything. A card's map button hides the panel and records the portal and typed
 * text, and the SetMapMode postfix uses them to reopen the panel once the large map is left. All
 * state is static and shared, and Close resets it and puts the panel back as it was.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using JALVATOR.PortalPins.Net;

namespace JALVATOR.PortalPins.Client
{
    // The portal list. NOT a dropdown: a plain scroll area, and the name can still be typed
    // beside it. It opens under the text box while the portal's tag window is up, is filtered
    // by what has been typed, and a click on a name PUTS it in that box.
    //
    // The list shows every portal in the world, named or not. The portal being edited comes
    // first, then those without a link, then the linked ones, each by name.
    internal static class PortalListUi
    {
        /// <summary>
        /// Preferred height of one row; also feeds the first height estimate, e.g. 3 portals give 3
        /// * (30 + 4) + 4 = 106, and 7 give 242, which MaxListHeight caps at 220.
        /// </summary>
        private const float RowHeight = 30f;
        private const float MaxListHeight = 220f;
        private const float ScrollbarWidth = 10f;
        private const float MarkSize = 22f;
        private const float RowGap = 4f;
        // Paired cards show their own link strip at the left edge; a lone card keeps a plain row.
        private const int PairBarWidth = 3;
        private const float MapButtonSize = 24f;
        /// <summary>
        /// Space kept above and below the list; it is counted twice in the height the panel grows
        /// by.
        /// </summary>
        private const float Gap = 10f;

        /// <summary>
        /// Colour of the strip that joins a linked pair.
        /// </summary>
        private static readonly Color Orange = new Color(1f, 0.71f, 0.29f);
        /// <summary>
        /// Used for the centred message and for the labels of rows that cannot be picked.
        /// </summary>
        private static readonly Color Hint = new Color(0.78f, 0.72f, 0.62f);

        /// <summary>
        /// Root of the list under the panel; being non-null is what IsOpen means.
        /// </summary>
        private static GameObject _list;
        /// <summary>
        /// Sits beside the panel under its parent rather than inside it, so it has to be destroyed
        /// on its own.
        /// </summary>
        private static GameObject _shade;
        private static RectTransform _content;
        /// <summary>
        /// ZDO id of the portal whose tag is being edited, or None when its view was not valid; it
        /// drives the sort order, the "this portal" note and whether a row can be picked.
        /// </summary>
        private static ZDOID _editing = ZDOID.None;
        /// <summary>
        /// The portal the panel is showing; a map button click copies it into _reopenFor.
        /// </summary>
        private static TeleportWorld _portal;
        private static TeleportWorld _reopenFor;   // the portal whose tag window was hidden for the map
        private static string _reopenText;         // what was typed in it when that happened
        /// <summary>
        /// The sorted snapshot that Fill, TryGetPartner, IsPartnerOfEdited and LinkedText all read;
        /// it is replaced on refresh and emptied by Close.
        /// </summary>
        private static List<PortalRecord> _all = new List<PortalRecord>();
        private static TextInput _input;
        private static float _rowWidth;
        private static Text _message;
        /// <summary>
        /// Kept so that Close can hand RemoveListener the same delegate instance that was added.
        /// </summary>
        private static UnityAction<string> _filter;
        private static RectTransform _panel;
        /// <summary>
        /// The panel's size and position from before Build changed them, which Close restores.
        /// </summary>
        private static Vector2 _panelSize;
        private static Vector2 _panelPosition;
        // Everything in the panel that was moved to make room for the list, with where it was,
        // so it can be put back when the list goes.
        private static readonly List<RectTransform> Moved = new List<RectTransform>();
        /// <summary>
        /// Runs parallel to Moved: entry i holds the original anchoredPosition of Moved[i].
        /// </summary>
        private static readonly List<Vector2> MovedFrom = new List<Vector2>();

        internal static bool IsOpen
        {
            get { return _list != null; }
        }

        // While the list is open, the mouse wheel is kept from the game, so it scrolls the
        // list alone.
        [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
        private static class BlockZoom
        {
            /// <summary>
            /// Returning false skips the game's own method, so every caller reads a wheel value of
            /// 0 while the list exists.
            /// </summary>
            private static bool Prefix(ref float __result)
            {
                if (!IsOpen) return true;
                __result = 0f;
                return false;
            }
        }

        /// <summary>
        /// After each text request: first undo any earlier list, then build a new one if the
        /// receiver is a portal.
        /// </summary>
        [HarmonyPatch(typeof(TextInput), "RequestText")]
        private static class Requested
        {
            private static void Postfix(TextInput __instance, TextReceiver sign)
            {
                // Close comes first so the panel is back at its original size before Build records
                // it; otherwise the enlarged size would be saved as the original and the panel
                // would grow again on each request.
                Close();
                try
                {
                    // Checked after Close, so switching the option off still clears a list that is
                    // already showing.
                    if (!ModConfig.ShowPortalList.Value) return;
                    TeleportWorld portal = sign as TeleportWorld;
                    // Any other text receiver, such as a sign, gets no list.
                    if (portal == null || __instance.m_inputField == null || __instance.m_panel == null) return;
                    if (GUIManager.Instance == null) return;

                    ZNetView view = portal.m_nview;
                    // Set before Build, because Sorted inside Build reads it to put this portal
                    // first.
                    _editing = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
                    _portal = portal;
                    Build(__instance);
                }
                catch (Exception ex)
                {
                    // must not stop the tag box it is bolted onto
                    PortalPinsPlugin.Log.LogError("Portal list could not be built: " + ex);
                    Close();
                }
            }
        }

        /// <summary>
        /// Any hide of the panel takes the list away with it, including the hide done by a map
        /// button.
        /// </summary>
        [HarmonyPatch(typeof(TextInput), "Hide")]
        private static class Hidden
        {
            private static void Postfix()
            {
                Close();
            }
        }

        // When the large map opened from a card is put away, the portal's tag window is
        // opened again with what had been typed in it.
        [HarmonyPatch(typeof(Minimap), "SetMapMode")]
        private static class MapClosed
        {
            /// <summary>
            /// Leaving Large for any other mode reopens the panel; the fields are cleared before
            /// the request so it can happen only once, even if the request throws.
            /// </summary>
            private static void Postfix(Minimap.MapMode mode)
            {
                if (mode == Minimap.MapMode.Large || _reopenFor == null) return;

                TeleportWorld portal = _reopenFor;
                string typed = _reopenText;
                _reopenFor = null;
                _reopenText = null;
                try
                {
                    ZNetView view = portal.m_nview;
                    if (TextInput.instance == null || view == null || !view.IsValid()) return;
                    // This request runs the Requested postfix, which closes and rebuilds the list
                    // for this portal.
                    TextInput.instance.RequestText(portal, "$piece_portal_tag", 10);
                    // The saved text is written after the request so it replaces whatever the
                    // request put in the field; the change also reaches the newly added filter
                    // listener, so the list is filtered by it.
                    if (typed != null && TextInput.instance.m_inputField != null)
                    {
                        TextInput.instance.m_inputField.text = typed;
                        TextInput.instance.m_inputField.caretPosition = typed.Length;
                    }
                }
                catch (Exception ex)
                {
                    PortalPinsPlugin.Log.LogError("The portal's tag window could not be opened again: " + ex);
                }
            }
        }

        // ----- build -----

        private static void Build(TextInput input)
        {
            // Sorted relies on _editing, which the caller has already set.
            List<PortalRecord> portals = Sorted();

            // one row per card up to a fixed height; more scroll
            float viewportHeight = portals.Count == 0
                ? RowHeight + 2f + 16f
                : Mathf.Min(MaxListHeight, portals.Count * (RowHeight + RowGap) + RowGap);
            // The panel grows by the estimate plus a Gap above and below, e.g. 106 + 20 = 126 for
            // three portals.
            float height = viewportHeight + 2f * Gap;

            // The original values are saved before anything changes, so Close can restore them.
            _panel = (RectTransform)input.m_panel.transform;
            _panelSize = _panel.sizeDelta;
            _panelPosition = _panel.anchoredPosition;

            // The dialog is built around its centre, so growing it downwards would throw out
            // the button row below the tag line. The panel itself is made tall, and everything
            // that was centred on it moves up by half the height the list added, while the
            // buttons go down to the new bottom edge.
            _panel.sizeDelta = new Vector2(_panelSize.x, _panelSize.y + height);
            // Only a panel anchored at the vertical middle is recentred in its parent.
            if (Mathf.Approximately(_panel.anchorMin.y, 0.5f) && Mathf.Approximately(_panel.anchorMax.y, 0.5f))
                _panel.anchoredPosition = Vector2.zero;

            // Any record left from earlier is dropped so that Close restores only this build's
            // moves.
            Moved.Clear();
            MovedFrom.Clear();
            // The panel grew evenly about its centre, so its top edge rose by height / 2; moving
            // each middle-anchored child up by the same amount, e.g. 63 for a growth of 126, keeps
            // it at its old distance from the top.
            foreach (Transform child in _panel)
            {
                RectTransform rect = child as RectTransform;
                if (rect == null) continue;
                if (!(Mathf.Approximately(rect.anchorMin.y, 0.5f) && Mathf.Approximately(rect.anchorMax.y, 0.5f)))
                    continue;
                Moved.Add(rect);
                MovedFrom.Add(rect.anchoredPosition);
                rect.anchoredPosition += new Vector2(0f, height / 2f);
            }

            // The top of the button row, which the list has to stay above.
            float lowest = -_panel.rect.height / 2f;
            // lowest starts at the new bottom edge and ends as the top of the highest button
            // directly under the panel; each such button drops by the full growth, which together
            // with the earlier lift of height / 2 leaves it the same distance from the new bottom
            // as before.
            foreach (Button button in input.m_panel.GetComponentsInChildren<Button>(true))
            {
                RectTransform rect = (RectTransform)button.transform;
                if (rect.parent != _panel || !Mathf.Approximately(rect.anchorMin.y, 0.5f)) continue;
                // A button already moved in the loop above already has its true original recorded;
                // recording it again would store the shifted position instead.
                if (!Moved.Contains(rect))
                {
                    Moved.Add(rect);
                    MovedFrom.Add(rect.anchoredPosition);
                }
                rect.anchoredPosition -= new Vector2(0f, height);
                lowest = Mathf.Max(lowest, rect.anchoredPosition.y + rect.rect.height / 2f);
            }

            // A dim layer behind the panel keeps the list legible over the world.
            _shade = new GameObject("JALVATOR_PortalListShade", typeof(RectTransform), typeof(Image));
            RectTransform shadeRect = (RectTransform)_shade.transform;
            shadeRect.SetParent(_panel.parent, false);
            shadeRect.SetSiblingIndex(_panel.GetSiblingIndex());
            shadeRect.anchorMin = Vector2.zero;
            shadeRect.anchorMax = Vector2.one;
            shadeRect.offsetMin = shadeRect.offsetMax = Vector2.zero;
            Image shade = _shade.GetComponent<Image>();
            shade.color = new Color(0f, 0f, 0f, 0.55f);
            shade.raycastTarget = false;

            // The list goes just below the text box and fills the room down to the buttons,
            // as wide as the text box.
            RectTransform inputRect = (RectTransform)input.m_inputField.transform;
            float inputY = inputRect.anchoredPosition.y;
            float top = inputY - inputRect.rect.height / 2f - Gap;
            // The height is measured again from the actual room: from Gap below the text box down
            // to Gap above the buttons, never less than one row.
            viewportHeight = Mathf.Max(RowHeight, top - lowest - Gap);

            // Falls back to the saved panel width less a margin when the text box is no wider than
            // a scrollbar.
            float width = inputRect.rect.width > ScrollbarWidth
                ? inputRect.rect.width
                : _panelSize.x - 56f;

            _list = new GameObject("JALVATOR_PortalList", typeof(RectTransform));
            RectTransform rootRect = (RectTransform)_list.transform;
            rootRect.SetParent(_panel, false);
            rootRect.anchorMin = rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            // With the pivot at the top, the list hangs downward from top.
            rootRect.pivot = new Vector2(0.5f, 1f);
            rootRect.anchoredPosition = new Vector2(0f, top);
            rootRect.sizeDelta = new Vector2(width, viewportHeight);

            // RectMask2D clips rows that are scrolled outside the viewport.
            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            RectTransform viewportRect = (RectTransform)viewport.transform;
            viewportRect.SetParent(rootRect, false);
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = viewportRect.offsetMax = Vector2.zero;
            Image viewportImage = viewport.GetComponent<Image>();
            viewportImage.color = new Color(0f, 0f, 0f, 0.25f);
            // the mouse over the list is taken by it
            viewportImage.raycastTarget = true;

            GameObject content = new GameObject("Content", typeof(RectTransform));
            _content = (RectTransform)content.transform;
            _content.SetParent(viewportRect, false);
            _content.anchorMin = new Vector2(0f, 1f);
            _content.anchorMax = new Vector2(1f, 1f);
            _content.pivot = new Vector2(0.5f, 1f);
            // Content stretches across the viewport; the negative width leaves 12 units on the
            // right for the scrollbar.
            _content.sizeDelta = new Vector2(-ScrollbarWidth - 2f, 0f);

            // The layout group stacks the rows, and the size fitter makes the content as tall as
            // they are, which is what gives ScrollRect its scroll range.
            VerticalLayoutGroup layout = content.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(0, 0, (int)RowGap, (int)RowGap);
            layout.spacing = RowGap;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            ContentSizeFitter fitter = content.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = _list.AddComponent<ScrollRect>();
            scroll.viewport = viewportRect;
            scroll.content = _content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 272f;
            scroll.verticalScrollbar = Scrollbar(rootRect);
            // AutoHide shows the scrollbar only when the content is taller than the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // The message is placed in the viewport rather than in the content, so it stays
            // centred and is not cleared when Fill destroys the rows.
            GameObject messageObject = GUIManager.Instance.CreateText(
                "", viewportRect,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                GUIManager.Instance.AveriaSerif, 17, Hint, true, Color.black,
                width - 20f, viewportHeight, false);
            _message = messageObject.GetComponent<Text>();
            _message.alignment = TextAnchor.MiddleCenter;
            _message.raycastTarget = false;

            // These are set before Fill, which returns early without _input and reads _all and
            // _rowWidth.
            _all = portals;
            _input = input;
            _rowWidth = width;
            // The first fill uses whatever text the box already holds.
            Fill(input.m_inputField.text);

            // After this, every change to the text refills the rows, including changes made in
            // code.
            _filter = text => Fill(text);
            input.m_inputField.onValueChanged.AddListener(_filter);
        }

        internal static void Refresh()
        {
            // Does nothing unless a list is open.
            if (!IsOpen || _input == null || _list == null) return;
            try
            {
                List<PortalRecord> portals = Sorted();
                float viewportHeight = portals.Count == 0
                    ? RowHeight + 2f + 16f
                    : Mathf.Min(MaxListHeight, portals.Count * (RowHeight + RowGap) + RowGap);

                // Rows can simply be replaced while the list keeps its height, but cards coming
                // and going change how tall the dialog is - and the buttons were put where they
                // are on the strength of the height measured first. Then it is all put away and
                // built again. The same adjustment is undone and done again, so nothing about
                // the dialog itself moves.
                bool fits = Mathf.Abs(((RectTransform)_list.transform).rect.height - viewportHeight) < 1f
                    || (((RectTransform)_list.transform).rect.height >= MaxListHeight
                        && viewportHeight >= MaxListHeight);
                // "Fits" means the list's current height is within 1 of the new estimate, or both
                // are at the 220 cap; e.g. going from 10 to 12 portals refills in place, while
                // going from 2 to 3 changes the estimate by 34 and needs a rebuild.
                if (fits)
                {
                    _all = portals;
                    Fill(_input.m_inputField != null ? _input.m_inputField.text : "");
                    return;
                }

                // Close clears these fields, so they are saved first and put back before Build.
                TextInput input = _input;
                ZDOID editing = _editing;
                TeleportWorld portal = _portal;
                // Close also restores the panel, so Build measures and enlarges it from its
                // original state, with no growth stacked on top.
                Close();
                _editing = editing;
                _portal = portal;
                Build(input);
            }
            catch (Exception ex)
            {
                PortalPinsPlugin.Log.LogError("Portal list could not be refreshed: " + ex);
                Close();
            }
        }

        private static void Fill(string search)
        {
            if (_content == null || _input == null) return;

            // Each row is detached before Destroy, which Unity carries out only at the end of the
            // frame, so old rows leave the layout at once.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                Transform child = _content.GetChild(i);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // A null search is treated as empty, and surrounding spaces are ignored.
            string needle = (search ?? "").Trim();
            int shown = 0;
            // Each id is listed at most once: a portal already shown as someone's partner is
            // skipped when the loop reaches it.
            HashSet<ZDOID> placed = new HashSet<ZDOID>();
            foreach (PortalRecord portal in _all)
            {
                if (!placed.Add(portal.Id)) continue;   // already listed as a partner

                bool edited = _editing != ZDOID.None && portal.Id == _editing;
                PortalRecord partner;
                // A partner is found only if the target is itself in _all.
                bool paired = TryGetPartner(portal, out partner);
                // The partner is marked placed even when the filter hides the pair, so it never
                // appears later on a row of its own.
                if (paired) placed.Add(partner.Id);

                // the card being edited is always listed, whatever has been typed: backing up
                // and deleting part of the name would otherwise take it off its own list.
                // The pair is listed on whatever either of its names matches - putting a name
                // into the box would otherwise change which portal the partner shows.
                if (edited || needle.Length <= 0 || Matches(portal, needle) || (paired && Matches(partner, needle)))
                {
                    // A linked pair is two cards in one tinted block with the link strip
                    // beside them, so it reads as the single thing it is. A lone card is an
                    // ordinary row.
                    RectTransform host = paired ? PairBlock() : _content;
                    AddRow(_input, portal, _rowWidth, host, paired);
                    // The edited portal does not count as a hit, so if the typed text matches
                    // nothing but that card is still shown, shown stays 0 and the "nothing found"
                    // message appears over it.
                    if (!edited) shown++;
                    if (paired)
                    {
                        AddRow(_input, partner, _rowWidth, host, true);
                        if (_editing == ZDOID.None || partner.Id != _editing) shown++;
                    }
                }
            }

            // ListEmpty when the world has no portals, NothingFound when nothing but the edited
            // card is shown, otherwise no message.
            if (_message != null)
                _message.text = _all.Count == 0
                    ? Texts.ListEmpty
                    : (shown == 0 ? Texts.NothingFound : "");
        }

        /// <summary>
        /// Matching is done on the display name from PortalPinLayer, not on the raw tag.
        /// </summary>
        private static bool Matches(PortalRecord portal, string needle)
        {
            return NameSearch.Matches(PortalPinLayer.PortalName(portal), needle);
        }

        /// <summary>
        /// A linear search of _all; it returns false when there is no target or the target is not
        /// in the list.
        /// </summary>
        private static bool TryGetPartner(PortalRecord portal, out PortalRecord partner)
        {
            partner = default(PortalRecord);
            if (portal.Target == ZDOID.None) return false;
            foreach (PortalRecord candidate in _all)
                if (candidate.Id == portal.Target) { partner = candidate; return true; }
            return false;
        }

        // A linked pair's two cards, joined into one block by the orange link strip at its
        // left edge.
        private static RectTransform PairBlock()
        {
            // The block takes two rows; its layout controls the rows' width and height.
            GameObject block = new GameObject("Pair", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            RectTransform rect = (RectTransform)block.transform;
            rect.SetParent(_content, false);
            Image image = block.GetComponent<Image>();
            image.color = new Color(0.32f, 0.24f, 0.12f, 0.45f);
            VerticalLayoutGroup layout = block.GetComponent<VerticalLayoutGroup>();
            // The left padding of 7 leaves room for the 3-unit strip.
            layout.padding = new RectOffset(PairBarWidth + 4, 2, 2, 2);
            layout.spacing = 1f;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            // Fixed height of 2 + 31 * 2 + 2 = 66 for the pair.
            block.AddComponent<LayoutElement>().preferredHeight = 2f + (RowHeight + 1f) * 2f + 2f;

            GameObject bar = new GameObject("Bar", typeof(RectTransform), typeof(Image));
            RectTransform barRect = (RectTransform)bar.transform;
            barRect.SetParent(rect, false);
            barRect.anchorMin = new Vector2(0f, 0f);
            barRect.anchorMax = new Vector2(0f, 1f);
            barRect.pivot = new Vector2(0f, 0.5f);
            barRect.offsetMin = new Vector2(2f, 3f);
            barRect.offsetMax = new Vector2(PairBarWidth + 2f, -3f);
            barRect.sizeDelta = new Vector2(PairBarWidth, barRect.sizeDelta.y);
            Image barImage = bar.GetComponent<Image>();
            barImage.color = Orange;
            barImage.raycastTarget = false;
            return rect;
        }

        /// <summary>
        /// Builds a vertical scrollbar, 10 units wide, on the right edge of the list root, with its
        /// handle filling the sliding area, and styled with Jotunn's scrollbar style.
        /// </summary>
        private static Scrollbar Scrollbar(RectTransform parent)
        {
            GameObject bar = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image));
            RectTransform barRect = (RectTransform)bar.transform;
            barRect.SetParent(parent, false);
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(1f, 0.5f);
            barRect.offsetMin = new Vector2(-ScrollbarWidth, 0f);
            barRect.offsetMax = Vector2.zero;

            GameObject area = new GameObject("Sliding Area", typeof(RectTransform));
            RectTransform areaRect = (RectTransform)area.transform;
            areaRect.SetParent(barRect, false);
            areaRect.anchorMin = Vector2.zero;
            areaRect.anchorMax = Vector2.one;
            areaRect.offsetMin = areaRect.offsetMax = Vector2.zero;

            GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            RectTransform handleRect = (RectTransform)handle.transform;
            handleRect.SetParent(areaRect, false);
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = handleRect.offsetMax = Vector2.zero;

            Scrollbar scrollbar = bar.AddComponent<Scrollbar>();
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handle.GetComponent<Image>();
            // BottomToTop matches a vertical ScrollRect, whose value runs from 0 at the bottom to
            // 1 at the top.
            scrollbar.direction = UnityEngine.UI.Scrollbar.Direction.BottomToTop;
            GUIManager.Instance.ApplyScrollbarStyle(scrollbar);
            return scrollbar;
        }

        // ----- one card -----

        private static void AddRow(TextInput input, PortalRecord portal, float width, RectTransform host, bool inPair)
        {
            // The label shows the display name, while a click puts the raw tag into the box.
            string name = PortalPinLayer.PortalName(portal);
            bool edited = _editing != ZDOID.None && portal.Id == _editing;
            // The edited portal and portals whose tag is blank are listed but cannot be picked.
            bool pickable = !edited && !string.IsNullOrEmpty((portal.Tag ?? "").Trim());

            GameObject row = new GameObject("Row", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rect = (RectTransform)row.transform;
            rect.SetParent(host, false);

            LayoutElement layout = row.AddComponent<LayoutElement>();
            layout.preferredHeight = RowHeight;

            Image image = row.GetComponent<Image>();
            // Rows in a pair are lighter, so the tint of the block shows through.
            image.color = inPair ? new Color(0f, 0f, 0f, 0.20f) : new Color(0f, 0f, 0f, 0.32f);

            Button button = row.GetComponent<Button>();
            button.targetGraphic = image;
            ColorBlock colors = button.colors;
            colors.normalColor = Color.white;
            // Colour tint multiplies the row's colour; the row is black, so only its alpha
            // changes, e.g. 0.32 becomes 0.448 on hover and 0.512 when pressed.
            colors.highlightedColor = new Color(2.2f, 1.9f, 1.3f, 1.4f);
            colors.pressedColor = new Color(1.6f, 1.4f, 1.0f, 1.6f);
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(1f, 1f, 1f, 0.6f);
            colors.fadeDuration = 0.05f;
            button.colors = colors;

            string note = edited ? "  (" + Texts.ThisPortal + ")"
                : (IsPartnerOfEdited(portal) ? "  (" + Texts.PartnerPortal + ")" : "");
            // space left for the mark and the map button that sit on the right, and for
            // a paired card's indent inside its block
            float textWidth = width - MarkSize - MapButtonSize - 56f - (inPair ? PairBarWidth * 3 : 0);
            // For a width of 400, a lone row gets 400 - 22 - 24 - 56 = 298 for text, and a row in
            // a pair gets 9 less, 289.
            GameObject label = GUIManager.Instance.CreateText(
                name + note, rect,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(10f, 0f),
                GUIManager.Instance.AveriaSerif, 15,
                pickable ? new Color(0.95f, 0.9f, 0.82f) : Hint, true, Color.black,
                textWidth, RowHeight, false);
            ((RectTransform)label.transform).pivot = new Vector2(0f, 0.5f);
            Text text = label.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.raycastTarget = false;

            // the minimap's portal icon at the row's right-hand edge: white on a linked
            // portal, red on one that is not
            GameObject mark = new GameObject("Mark", typeof(RectTransform), typeof(Image));
            RectTransform markRect = (RectTransform)mark.transform;
            markRect.SetParent(rect, false);
            markRect.anchorMin = markRect.anchorMax = new Vector2(1f, 0.5f);
            markRect.pivot = new Vector2(1f, 0.5f);
            markRect.anchoredPosition = new Vector2(-10f, 0f);
            markRect.sizeDelta = new Vector2(MarkSize, MarkSize);

            Image markImage = mark.GetComponent<Image>();
            // Without the minimap the sprite is null and the mark stays disabled.
            markImage.sprite = PortalIcon();
            markImage.preserveAspect = true;
            markImage.raycastTarget = false;
            // Linked is read from the record itself and does not depend on whether the partner is
            // in the list.
            markImage.color = portal.Linked ? Color.white : new Color(0.93f, 0.33f, 0.28f);
            markImage.enabled = markImage.sprite != null;
            // the mark takes the mouse so its hover hint can show
            markImage.raycastTarget = true;

            // a hover hint on the mark, in the game's own tooltip frame, telling what the
            // portal is linked to
            GameObject hintPrefab = TooltipPrefab();
            if (hintPrefab != null)
            {
                UITooltip tip = mark.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = hintPrefab;
                tip.m_topic = name;
                tip.m_text = portal.Linked ? LinkedText(portal) : Texts.TooltipNotLinked;
            }

            AddMapButton(rect, portal);

            // A row that cannot be picked still shows its mark and map button, but gets no click
            // action.
            button.interactable = pickable;
            if (!pickable) return;

            // The tag is copied to a local so the delegate fills the box with this row's tag.
            string value = portal.Tag;
            button.onClick.AddListener(delegate
            {
                // Setting the text refills the list, which destroys this very row; the delegate
                // uses only captured values, so the lines after it still run.
                if (input.m_inputField == null) return;
                input.m_inputField.text = value;
                input.m_inputField.ActivateInputField();
                input.m_inputField.caretPosition = input.m_inputField.text.Length;
            });
        }

        // A card's second button: shows this portal on the world map and puts the tag window
        // away so the map itself is what the player sees.
        private static void AddMapButton(RectTransform row, PortalRecord portal)
        {
            // The button sits 40 in from the right edge; the mark covers 10 to 32 from that edge,
            // so the map button covers 40 to 64, to the left of it.
            GameObject button = new GameObject("ShowOnMap", typeof(RectTransform), typeof(Image), typeof(Button));
            RectTransform rect = (RectTransform)button.transform;
            rect.SetParent(row, false);
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.anchoredPosition = new Vector2(-40f, 0f);
            rect.sizeDelta = new Vector2(MapButtonSize, MapButtonSize);

            Image image = button.GetComponent<Image>();
            image.sprite = Icons.MapPin();
            image.preserveAspect = true;
            image.color = new Color(0.85f, 0.8f, 0.7f, 0.85f);

            Button send = button.GetComponent<Button>();
            send.targetGraphic = image;
            ColorBlock colors = send.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.4f, 1.25f, 0.9f, 1.4f);
            colors.pressedColor = new Color(1f, 0.9f, 0.7f, 1.6f);
            colors.fadeDuration = 0.05f;
            send.colors = colors;

            // The game's own tooltip frame.
            GameObject tipPrefab = TooltipPrefab();
            if (tipPrefab != null)
            {
                UITooltip tip = button.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = tipPrefab;
                tip.m_topic = Texts.ShowOnMap;
                tip.m_text = Texts.ShowOnMapText;
            }

            send.onClick.AddListener(delegate
            {
                // The tag window leaves before the map opens, and is reopened with the name
                // that was in it once the map closes (MapClosed).
                _reopenFor = _portal;
                _reopenText = TextInput.instance != null && TextInput.instance.m_inputField != null
                    ? TextInput.instance.m_inputField.text
                    : null;
                if (TextInput.instance != null) TextInput.instance.Hide();
                PortalPinLayer.ShowOnMap(portal);
            });
        }

        /// <summary>
        /// True when the link runs in either direction: this portal targets the edited one, or the
        /// edited one, found in _all, targets this portal.
        /// </summary>
        private static bool IsPartnerOfEdited(PortalRecord portal)
        {
            if (_editing == ZDOID.None || portal.Target == ZDOID.None) return false;
            if (portal.Target == _editing) return true;
            foreach (PortalRecord candidate in _all)
                if (candidate.Id == _editing) return candidate.Target == portal.Id;
            return false;
        }

        // The text of a row's hover hint: the name of the portal it is linked to.
        private static string LinkedText(PortalRecord portal)
        {
            // Falls back to the plain "linked" text when the target is not in the list.
            foreach (PortalRecord candidate in _all)
                if (candidate.Id == portal.Target)
                    return Texts.TooltipLinkedTo(PortalPinLayer.PortalName(candidate));
            return Texts.TooltipLinked;
        }

        // The panel frame every inventory widget's hover hint draws with.
        private static GameObject TooltipPrefab()
        {
            // The frame is taken from the player inventory grid's element prefab; without the
            // inventory GUI it is null and no hints are added.
            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            UITooltip source = grid != null && grid.m_elementPrefab != null
                ? grid.m_elementPrefab.GetComponent<UITooltip>()
                : null;
            return source != null ? source.m_tooltipPrefab : null;
        }

        // the minimap's own portal icon
        private static Sprite PortalIcon()
        {
            // Null when the minimap does not exist.
            Minimap map = Minimap.instance;
            return map != null ? map.GetSprite(Minimap.PinType.Icon4) : null;
        }

        private static List<PortalRecord> Sorted()
        {
            // Sorting a copy leaves PortalPinLayer.Current in its own order.
            List<PortalRecord> list = new List<PortalRecord>(PortalPinLayer.Current);
            list.Sort(delegate(PortalRecord a, PortalRecord b)
            {
                bool aEdited = _editing != ZDOID.None && a.Id == _editing;
                bool bEdited = _editing != ZDOID.None && b.Id == _editing;
                // Order: the edited portal first, then unlinked before linked, then by name
                // ignoring case; e.g. edited linked "Home", unlinked "alpha" and linked "Bay" sort
                // as Home, alpha, Bay.
                if (aEdited != bEdited) return aEdited ? -1 : 1;
                if (a.Linked != b.Linked) return a.Linked ? 1 : -1;
                int byName = string.Compare(PortalPinLayer.PortalName(a), PortalPinLayer.PortalName(b),
                    StringComparison.CurrentCultureIgnoreCase);
                // Ties on name are broken by the numeric id, so List.Sort, which is not stable,
                // still gives the same order every time.
                return byName != 0 ? byName : a.Id.ID.CompareTo(b.Id.ID);
            });
            return list;
        }

        /// <summary>
        /// Can be called when nothing is open: with no list, no moves recorded and no panel, it
        /// only resets the fields.
        /// </summary>
        internal static void Close()
        {
            if (_list != null) UnityEngine.Object.Destroy(_list);
            if (_shade != null) UnityEngine.Object.Destroy(_shade);
            // The listener is removed before _filter is cleared, while the delegate is still at
            // hand.
            if (_input != null && _input.m_inputField != null && _filter != null)
                _input.m_inputField.onValueChanged.RemoveListener(_filter);
            _list = null;
            _shade = null;
            _content = null;
            _message = null;
            _input = null;
            _filter = null;
            _portal = null;
            // _reopenFor and _reopenText are kept, so the map can still reopen the panel after
            // this close.
            _all = new List<PortalRecord>();
            _editing = ZDOID.None;

            // The panel is a game object that stays; only the changes made to it are taken back
            for (int i = 0; i < Moved.Count; i++)
                if (Moved[i] != null) Moved[i].anchoredPosition = MovedFrom[i];
            // Both records are cleared together so that their entries stay paired by index.
            Moved.Clear();
            MovedFrom.Clear();
            // Size and position are put back last, after the children have returned to their
            // original places.
            if (_panel != null)
            {
                _panel.sizeDelta = _panelSize;
                _panel.anchoredPosition = _panelPosition;
            }
            _panel = null;
        }
    }
}
