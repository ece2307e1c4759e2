/*
 * Lets the player pick a title by clicking an unlocked achievement in Valheim's own Achievements
 * panel, and adds a No Title button that clears it. Game hooks call the public On* handlers. The
 * open and list-update paths rebuild the No Title button when needed, refresh its label, and
 * re-bind a transparent click overlay on rows whose achievement is unlocked and carries a title
 * reward. A row click goes to OnNativeAchievementClicked, which opens TitleConfirmationPopup.
 * RequestRefresh only sets a flag, and Tick does the rebuild later, and only while the panel is
 * visible.
 */
using System;
using System.Collections.Generic;
using ElveZa.AchievementIntegration;
using ElveZa.Configuration;
using ElveZa.Data;
using ElveZa.Runtime;
using ElveZa.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ElveZa.UI
{
    internal static class TitleSelectionGui
    {
        // Injects a native-styled "No Title" button into Valheim's Achievements close row
        // and prepares unlocked achievement cells for the vanilla achievement-click flow.

        private static readonly List<AchievementButtonHook> AchievementButtonHooks = new List<AchievementButtonHook>();

        /// <summary>
        /// Pairs an overlay button with the exact delegate added to it, because RemoveListener
        /// detaches only that same delegate instance.
        /// </summary>
        private sealed class AchievementButtonHook
        {
            internal Button Button;
            internal UnityEngine.Events.UnityAction Listener;
        }

        /// <summary>
        /// FindNativeCloseButton skips objects with this name, so the clone is never picked as the
        /// close-button source.
        /// </summary>
        private const string NoTitleButtonName = "BAR_NoTitleButton";
        /// <summary>
        /// Looked up under each row, so an existing overlay is reused instead of a second one being
        /// added.
        /// </summary>
        private const string TitleClickOverlayName = "BAR_TitleClickOverlay";

        /// <summary>
        /// The InventoryGui that the No Title button was built for. A different instance leads to
        /// the button being torn down and rebuilt.
        /// </summary>
        private static InventoryGui _inventoryOwner;
        private static Button _noTitleButton;
        private static TMP_Text _noTitleButtonText;
        /// <summary>
        /// Set by RequestRefresh and consumed by Tick, so many requests between two Tick calls
        /// cause a single rebuild.
        /// </summary>
        private static bool _refreshRequested;
        /// <summary>
        /// Limits the Info line about ready overlays to one time until Shutdown resets the flag.
        /// </summary>
        private static bool _overlayReadyLogged;

        internal static void Tick()
        {
            if (!_refreshRequested)
                return;

            // The flag is cleared even while the panel is hidden, so that request is dropped.
            // Opening the panel still rebuilds through OnAchievementsOpened.
            _refreshRequested = false;

            InventoryGui gui = InventoryGui.m_instance;
            if (IsAchievementsPanelVisible(gui))
            {
                EnsureNoTitleButton(gui);
                UpdateNoTitleButton();
                BindNativeAchievementButtons(gui);
            }
        }

        internal static void Shutdown()
        {
            TitleConfirmationPopup.Shutdown();
            ClearNativeAchievementButtonHooks();
            DestroyNoTitleButton();
            _inventoryOwner = null;
            _refreshRequested = false;
            _overlayReadyLogged = false;
        }

        internal static void RequestRefresh()
        {
            _refreshRequested = true;
        }

        internal static void ShowToast(string message)
        {
            // Blank messages, and calls made without a local player, are ignored.
            if (string.IsNullOrWhiteSpace(message) || Player.m_localPlayer == null)
                return;

            try
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message.Trim());
            }
            catch (Exception ex)
            {
                // A failing message display is only logged at debug level and does not interrupt
                // the caller.
                ModLog.Debug("Could not show title notification through MessageHud: " + ex.Message);
            }
        }

        internal static void OnInventoryGuiAwake(InventoryGui gui)
        {
            if (gui == null)
                return;

            // A new InventoryGui means the old button, overlays and popup belong to the previous
            // instance, so they are removed before ownership moves.
            if (_inventoryOwner != null && !ReferenceEquals(_inventoryOwner, gui))
            {
                TitleConfirmationPopup.Shutdown();
                ClearNativeAchievementButtonHooks();
                DestroyNoTitleButton();
            }

            _inventoryOwner = gui;
        }

        internal static void OnAchievementsOpened(InventoryGui gui)
        {
            if (gui == null)
                return;

            // Ownership is updated here as well, so EnsureNoTitleButton treats this gui as the
            // current owner.
            _inventoryOwner = gui;
            AchievementWatcher.ScanImmediately("native Achievements menu opened");
            EnsureNoTitleButton(gui);
            UpdateNoTitleButton();
            BindNativeAchievementButtons(gui);
        }

        internal static void OnAchievementsClosed(InventoryGui gui)
        {
            // Only the popup and the row listeners are dropped. The No Title button stays for the
            // next time the panel opens.
            TitleConfirmationPopup.Hide();
            ClearNativeAchievementButtonHooks();
        }

        internal static void OnVanillaAchievementsListUpdated(InventoryGui gui)
        {
            // List updates are handled only while the panel is shown. A hidden panel is rebound
            // when it next opens.
            if (gui == null || !IsAchievementsPanelVisible(gui))
                return;

            EnsureNoTitleButton(gui);
            UpdateNoTitleButton();
            BindNativeAchievementButtons(gui);
        }

        internal static void OnInventoryHidden()
        {
            TitleConfirmationPopup.Hide();
            ClearNativeAchievementButtonHooks();
        }

        internal static void OnLocalPlayerCleared()
        {
            TitleConfirmationPopup.Hide();
            ClearNativeAchievementButtonHooks();
            // The rebuild waits for Tick, which does it only if the panel is visible at that time.
            RequestRefresh();
        }


        internal static void OnNativeAchievementClicked(Achievement achievement)
        {
            if (achievement == null || Player.m_localPlayer == null)
                return;

            // A null Enabled setting counts as enabled; only an explicit false blocks clicks.
            if (BARConfig.Enabled != null && !BARConfig.Enabled.Value)
                return;

            AchievementWatcher.ScanImmediately("vanilla achievement button clicked: " + (achievement.m_id ?? "<no id>"));

            TitleDefinition definition = TitleRewardCatalog.FindForAchievement(achievement);
            if (definition == null)
            {
                ModLog.Debug("Clicked vanilla achievement has no synchronized title reward: " + (achievement.m_id ?? "<no id>"));
                return;
            }

            // Locked achievements with a reward never open the popup, even if an old overlay were
            // still clickable.
            if (!achievement.m_unlocked)
            {
                ModLog.Debug("Clicked achievement is not unlocked for title selection: " + (achievement.m_id ?? "<no id>"));
                return;
            }

            // Ids compare case-insensitively. A title that is already active shows a toast instead
            // of a popup.
            if (string.Equals(TitleRuntime.ActiveTitleId, definition.TitleId, StringComparison.OrdinalIgnoreCase))
            {
                ShowToast("Title already active: " + definition.DisplayName);
                return;
            }

            TitleConfirmationPopup.Show(definition, achievement);
        }

        private static void BindNativeAchievementButtons(InventoryGui gui)
        {
            // Old listeners are removed before any early return, so no hook from an earlier
            // binding survives even when there are no rows to bind.
            ClearNativeAchievementButtonHooks();

            if (gui == null || gui.m_achievementsPanel == null)
                return;

            AchievementsGui panel = gui.m_achievementsPanel;
            if (panel.m_achievementsList == null || panel.m_achievementsList.Count == 0)
                return;

            // Registry order is the fallback mapping for rows whose visible name cannot be
            // matched.
            List<Achievement> orderedAchievements = GetOrderedVanillaAchievements();
            if (orderedAchievements.Count == 0)
                return;

            if (panel.m_achievementsList.Count != orderedAchievements.Count)
            {
                ModLog.WarningOnce(
                    "achievement_ui_row_count_mismatch",
                    "Valheim generated " + panel.m_achievementsList.Count +
                    " achievement UI row(s), while the current achievement registry exposes " + orderedAchievements.Count +
                    ". Title overlays will use visible row-name matching first and registry order only as a fallback.");
            }

            int bound = 0;
            int overlaysCreated = 0;

            for (int i = 0; i < panel.m_achievementsList.Count; i++)
            {
                GameObject go = panel.m_achievementsList[i];
                if (go == null)
                    continue;

                // A null achievement or definition falls into the skip branch below.
                Achievement achievement = ResolveAchievementForRow(go, i, orderedAchievements);
                TitleDefinition definition = achievement != null
                    ? TitleRewardCatalog.FindForAchievement(achievement)
                    : null;

                // Rows that are locked, unmatched or without a reward have any earlier overlay
                // deactivated, so it cannot open a popup for a row that no longer qualifies.
                if (achievement == null || !achievement.m_unlocked || definition == null)
                {
                    SetExistingOverlayActive(go, false);
                    continue;
                }

                bool created;
                Button button = EnsureUnlockedAchievementOverlay(go, out created);
                if (button == null)
                    continue;

                if (created)
                    overlaysCreated++;

                Achievement captured = achievement;
                UnityEngine.Events.UnityAction listener = () => OnNativeAchievementClicked(captured);
                // Replacing onClick drops every listener left on a reused overlay, so one click
                // calls OnNativeAchievementClicked only once.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(listener);

                // Do not mutate Valheim's base row button or disable its UIGamePad.
                // The overlay is a child object on top of the generated achievement cell and owns the title click only.
                ButtonSfx baseSfx = go.GetComponent<ButtonSfx>();
                // The row's ButtonSfx and UIGamePad are pointed at the overlay, so click sounds
                // and gamepad submit act on the overlay button.
                if (baseSfx != null)
                    baseSfx.m_selectable = button;

                UIGamePad baseGamePad = go.GetComponent<UIGamePad>();
                if (baseGamePad != null)
                {
                    baseGamePad.m_button = button;
                    baseGamePad.m_submit = button;
                }

                // Recorded so that the next ClearNativeAchievementButtonHooks can detach this
                // exact listener.
                AchievementButtonHooks.Add(new AchievementButtonHook
                {
                    Button = button,
                    Listener = listener
                });
                bound++;
            }

            if (bound > 0 && !_overlayReadyLogged)
            {
                _overlayReadyLogged = true;
                ModLog.Info("Achievement title overlay input ready: " + bound + " unlocked reward row(s) are clickable through BAR child overlays.");
            }

            // Unlike the Info line above, this summary is written on every binding when verbose
            // logging is on.
            ModLog.Debug("Achievement title overlay input prepared: " + bound + " unlocked reward row(s) bound, " + overlaysCreated + " overlay child object(s) created.");
        }

        private static Button EnsureUnlockedAchievementOverlay(GameObject row, out bool created)
        {
            created = false;
            if (row == null)
                return null;

            // An overlay from an earlier binding is found by name and reused.
            Transform existing = row.transform.Find(TitleClickOverlayName);
            GameObject overlayObject;

            if (existing == null)
            {
                // RectTransform, CanvasRenderer and Image let the object take part in UI raycasts,
                // and Button receives the click.
                overlayObject = new GameObject(
                    TitleClickOverlayName,
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(Image),
                    typeof(Button));

                RectTransform overlayRect = overlayObject.GetComponent<RectTransform>();
                // Passing false keeps the new local values instead of preserving world position,
                // so the anchors set below are relative to the row.
                overlayRect.SetParent(row.transform, false);
                // Anchors at 0 and 1 with zero offsets stretch the overlay over the whole row.
                // SetAsLastSibling makes it the last child, so it is drawn above the row's other
                // children and hit first by raycasts.
                overlayRect.anchorMin = Vector2.zero;
                overlayRect.anchorMax = Vector2.one;
                overlayRect.pivot = new Vector2(0.5f, 0.5f);
                overlayRect.offsetMin = Vector2.zero;
                overlayRect.offsetMax = Vector2.zero;
                overlayRect.localScale = Vector3.one;
                overlayRect.SetAsLastSibling();

                created = true;
            }
            else
            {
                overlayObject = existing.gameObject;

                // An existing overlay gets the same stretch and last-child order again, so it
                // covers the row just as a newly made one would.
                RectTransform existingRect = existing as RectTransform;
                if (existingRect != null)
                {
                    existingRect.anchorMin = Vector2.zero;
                    existingRect.anchorMax = Vector2.one;
                    existingRect.offsetMin = Vector2.zero;
                    existingRect.offsetMax = Vector2.zero;
                    existingRect.SetAsLastSibling();
                }
            }

            // Takes the row's layer so the overlay is handled on the same layer as the row.
            overlayObject.layer = row.layer;
            overlayObject.SetActive(true);

            Image image = overlayObject.GetComponent<Image>();
            if (image == null)
                image = overlayObject.AddComponent<Image>();

            image.sprite = null;
            // A fully transparent colour with raycastTarget on leaves the overlay invisible while
            // it still catches clicks.
            image.color = new Color(0f, 0f, 0f, 0f);
            image.raycastTarget = true;
            image.maskable = true;

            Button button = overlayObject.GetComponent<Button>();
            if (button == null)
                button = overlayObject.AddComponent<Button>();

            button.interactable = true;
            // With Transition None the invisible overlay never tints. Explicit navigation with no
            // targets set stops automatic gamepad navigation from moving off it.
            button.transition = Selectable.Transition.None;
            button.targetGraphic = image;
            button.navigation = new Navigation { mode = Navigation.Mode.Explicit };

            return button;
        }

        private static void SetExistingOverlayActive(GameObject row, bool active)
        {
            if (row == null)
                return;

            Transform transform = row.transform.Find(TitleClickOverlayName);
            // SetActive is called only when the state actually changes.
            if (transform != null && transform.gameObject.activeSelf != active)
                transform.gameObject.SetActive(active);
        }

        /// <summary>
        /// Flattens all achievement lists into one list in registry order, skipping null lists and
        /// null entries. Row indexes are matched against this order.
        /// </summary>
        private static List<Achievement> GetOrderedVanillaAchievements()
        {
            var result = new List<Achievement>();
            Achievements instance = Achievements.m_instance;
            if (instance == null || instance.m_achievementLists == null)
                return result;

            for (int listIndex = 0; listIndex < instance.m_achievementLists.Count; listIndex++)
            {
                AchievementList list = instance.m_achievementLists[listIndex];
                if (list == null || list.m_achievements == null)
                    continue;

                for (int i = 0; i < list.m_achievements.Count; i++)
                {
                    Achievement achievement = list.m_achievements[i];
                    if (achievement != null)
                        result.Add(achievement);
                }
            }

            return result;
        }

        /// <summary>
        /// A row whose name is blank, '???' or contains 'conceal' skips name matching. Otherwise
        /// the name must equal exactly one achievement's localized name (trimmed,
        /// case-insensitive). A second match clears the result and falls through to the row index.
        /// Example: if row 3 reads 'Hunter' and two achievements localize to 'Hunter',
        /// orderedAchievements[3] is used.
        /// </summary>
        private static Achievement ResolveAchievementForRow(GameObject row, int index, List<Achievement> orderedAchievements)
        {
            string rowName = GetRowAchievementName(row);
            if (!string.IsNullOrWhiteSpace(rowName) &&
                !rowName.Equals("???", StringComparison.OrdinalIgnoreCase) &&
                rowName.IndexOf("conceal", StringComparison.OrdinalIgnoreCase) < 0)
            {
                Achievement match = null;
                for (int i = 0; i < orderedAchievements.Count; i++)
                {
                    Achievement candidate = orderedAchievements[i];
                    if (candidate == null)
                        continue;

                    string localized = AchievementApi.Localize(candidate.m_name) ?? string.Empty;
                    if (!string.Equals(localized.Trim(), rowName.Trim(), StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (match != null)
                    {
                        match = null;
                        break;
                    }

                    match = candidate;
                }

                if (match != null)
                    return match;
            }

            // Fallback to registry order.
            if (index >= 0 && index < orderedAchievements.Count)
                return orderedAchievements[index];

            return null;
        }

        private static string GetRowAchievementName(GameObject row)
        {
            if (row == null)
                return string.Empty;

            // Tries a child named 'name', then 'Name'. The result is empty when neither exists or
            // neither holds TMP text.
            Transform nameTransform = row.transform.Find("name");
            if (nameTransform == null)
                nameTransform = row.transform.Find("Name");

            TMP_Text text = nameTransform != null ? nameTransform.GetComponent<TMP_Text>() : null;
            return text != null ? text.text ?? string.Empty : string.Empty;
        }

        private static void ClearNativeAchievementButtonHooks()
        {
            // An exception from one removal is swallowed, so the remaining hooks are still
            // processed and the list is always cleared afterwards.
            for (int i = AchievementButtonHooks.Count - 1; i >= 0; i--)
            {
                AchievementButtonHook hook = AchievementButtonHooks[i];
                if (hook == null)
                    continue;

                try
                {
                    if (hook.Button != null && hook.Listener != null)
                        hook.Button.onClick.RemoveListener(hook.Listener);
                }
                catch
                {
                }
            }

            AchievementButtonHooks.Clear();
        }

        private static void EnsureNoTitleButton(InventoryGui gui)
        {
            if (gui == null || gui.m_achievementsPanel == null)
                return;

            // A button already built for this gui is kept. A different gui, or no button, leads to
            // a rebuild.
            if (_noTitleButton != null && _noTitleButton.gameObject != null && ReferenceEquals(_inventoryOwner, gui))
                return;

            DestroyNoTitleButton();
            _inventoryOwner = gui;

            Button closeButton = FindNativeCloseButton(gui, gui.m_achievementsPanel);
            if (closeButton == null)
            {
                ModLog.WarningOnce(
                    "no_title_button_source",
                    "Could not find Valheim's native Achievements Close button. Achievement title activation still works, but the No Title control could not be created.");
                return;
            }

            // Cloning the native close button into its own parent gives the new button the game's
            // style and layout.
            GameObject clone = UnityEngine.Object.Instantiate(closeButton.gameObject, closeButton.transform.parent, false);
            if (clone == null)
                return;

            clone.name = NoTitleButtonName;
            clone.SetActive(true);
            clone.transform.SetAsLastSibling();

            _noTitleButton = clone.GetComponent<Button>();
            // Falls back to the first Button among the clone's children, inactive ones included.
            if (_noTitleButton == null)
                _noTitleButton = clone.GetComponentInChildren<Button>(true);

            if (_noTitleButton == null)
            {
                // The clone is destroyed when no Button is found, so no inert copy stays in the
                // panel.
                UnityEngine.Object.Destroy(clone);
                return;
            }

            // A fresh onClick drops the close action copied from the original button.
            _noTitleButton.onClick = new Button.ButtonClickedEvent();
            _noTitleButton.onClick.AddListener(OnNoTitleButtonClicked);

            // The click and down callbacks on every copied UIInputHandler are cleared, so only
            // onClick acts on the clone.
            UIInputHandler[] handlers = clone.GetComponentsInChildren<UIInputHandler>(true);
            for (int i = 0; i < handlers.Length; i++)
            {
                handlers[i].m_onLeftClick = null;
                handlers[i].m_onRightClick = null;
                handlers[i].m_onLeftDown = null;
                handlers[i].m_onRightDown = null;
            }

            // The copied UIGamePad would map the gamepad close key to the clone, so it is removed.
            UIGamePad[] gamePads = clone.GetComponentsInChildren<UIGamePad>(true);
            for (int i = 0; i < gamePads.Length; i++)
                UnityEngine.Object.Destroy(gamePads[i]);

            // The label found here is the text that UpdateNoTitleButton rewrites.
            _noTitleButtonText = FindPrimaryButtonText(clone);
            PositionNoTitleButton(closeButton, _noTitleButton);
            UpdateNoTitleButton();
            ModLog.Debug("Created native-styled No Title button beside Valheim's Achievements Close button.");
        }

        private static Button FindNativeCloseButton(InventoryGui gui, AchievementsGui achievementsGui)
        {
            if (gui == null || gui.gameObject == null || achievementsGui == null)
                return null;

            // 'Close' is used when localization is missing or throws.
            string closeText = "Close";
            try
            {
                if (Localization.instance != null)
                    closeText = Localization.instance.Localize("$menu_close");
            }
            catch
            {
            }

            // The search includes inactive buttons, so the close button is found even before the
            // panel is shown.
            Button[] buttons = gui.gameObject.GetComponentsInChildren<Button>(true);
            Button best = null;
            int bestScore = int.MinValue;

            // Each candidate under an 'Achievements' ancestor and outside the details view is
            // scored. An exact name 'Closebutton' adds 120, any other name containing 'close' adds
            // 60, a label equal to the localized or English 'Close' adds 100, and being active in
            // the hierarchy adds 30. Example: an active 'Closebutton' labelled Close scores 250,
            // while an inactive button matching only by label scores 100. On ties the first button
            // found is kept.
            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (button == null || button.gameObject == null || button.gameObject.name == NoTitleButtonName)
                    continue;

                if (!IsUnderNamedAncestor(button.transform, "Achievements", gui.transform))
                    continue;

                if (achievementsGui.m_achievementDetails != null && button.transform.IsChildOf(achievementsGui.m_achievementDetails.transform))
                    continue;

                int score = 0;
                string objectName = button.gameObject.name ?? string.Empty;
                if (objectName.Equals("Closebutton", StringComparison.OrdinalIgnoreCase))
                    score += 120;
                else if (objectName.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0)
                    score += 60;

                TMP_Text text = FindPrimaryButtonText(button.gameObject);
                if (text != null)
                {
                    string actual = (text.text ?? string.Empty).Trim();
                    if (string.Equals(actual, closeText, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(actual, "Close", StringComparison.OrdinalIgnoreCase))
                    {
                        score += 100;
                    }
                }

                if (button.gameObject.activeInHierarchy)
                    score += 30;

                if (score > bestScore)
                {
                    best = button;
                    bestScore = score;
                }
            }

            // No candidates (score still int.MinValue), or a best score of zero, yields null.
            return bestScore > 0 ? best : null;
        }

        private static bool IsUnderNamedAncestor(Transform transform, string ancestorName, Transform stopAt)
        {
            // Checks the button itself and then walks up its parents, stopping after stopAt, so
            // ancestors outside the InventoryGui are never matched.
            for (Transform current = transform; current != null; current = current.parent)
            {
                if (current.name.Equals(ancestorName, StringComparison.OrdinalIgnoreCase))
                    return true;

                if (current == stopAt)
                    break;
            }

            return false;
        }
        private static TMP_Text FindPrimaryButtonText(GameObject root)
        {
            if (root == null)
                return null;

            // Prefers the first text that is active in the hierarchy. If all are inactive the
            // first one found is used, and null is returned when there are none.
            TMP_Text[] texts = root.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                TMP_Text text = texts[i];
                if (text != null && text.gameObject.activeInHierarchy)
                    return text;
            }

            return texts.Length > 0 ? texts[0] : null;
        }

        private static void PositionNoTitleButton(Button source, Button clone)
        {
            RectTransform sourceRect = source != null ? source.transform as RectTransform : null;
            RectTransform cloneRect = clone != null ? clone.transform as RectTransform : null;
            if (sourceRect == null || cloneRect == null)
                return;

            // The width is the largest of 180, the measured rect width and sizeDelta.x. Example:
            // for a 150-wide close button the width is 180, so the clone sits 204 units to its
            // left.
            float width = Mathf.Max(180f, Mathf.Abs(sourceRect.rect.width), Mathf.Abs(sourceRect.sizeDelta.x));
            cloneRect.anchorMin = sourceRect.anchorMin;
            cloneRect.anchorMax = sourceRect.anchorMax;
            cloneRect.pivot = sourceRect.pivot;
            cloneRect.sizeDelta = sourceRect.sizeDelta;
            cloneRect.localScale = sourceRect.localScale;
            cloneRect.anchoredPosition = sourceRect.anchoredPosition + new Vector2(-(width + 24f), 0f);
        }

        private static void UpdateNoTitleButton()
        {
            if (_noTitleButton == null)
                return;

            // An empty ActiveTitleId means no title is active. The button is then disabled and its
            // label shows a check mark.
            bool noTitleActive = string.IsNullOrEmpty(TitleRuntime.ActiveTitleId);
            _noTitleButton.interactable = !noTitleActive;

            if (_noTitleButtonText != null)
            {
                // Rich text is turned off so the label is shown literally.
                _noTitleButtonText.richText = false;
                _noTitleButtonText.text = noTitleActive ? "✓ No Title" : "No Title";
            }
        }

        private static void OnNoTitleButtonClicked()
        {
            if (string.IsNullOrEmpty(TitleRuntime.ActiveTitleId))
                return;

            // An empty id asks SelectTitle to clear the title, and the label updates only when
            // that succeeds.
            if (TitleRuntime.SelectTitle(string.Empty))
            {
                ShowToast("Title disabled.");
                UpdateNoTitleButton();
            }
        }

        private static void DestroyNoTitleButton()
        {
            if (_noTitleButton != null && _noTitleButton.gameObject != null)
                UnityEngine.Object.Destroy(_noTitleButton.gameObject);

            // The references are cleared at once, so EnsureNoTitleButton rebuilds the button on
            // its next call.
            _noTitleButton = null;
            _noTitleButtonText = null;
        }

        private static bool IsAchievementsPanelVisible(InventoryGui gui)
        {
            // activeInHierarchy is false when any parent is inactive, so this reports what is
            // actually shown.
            return gui != null &&
                   gui.m_achievementsPanel != null &&
                   gui.m_achievementsPanel.gameObject != null &&
                   gui.m_achievementsPanel.gameObject.activeInHierarchy;
        }
    }
}
