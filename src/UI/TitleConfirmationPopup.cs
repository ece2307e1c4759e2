/*
 * Asks the player to confirm before an achievement's title reward becomes active, then applies the
 * answer. Show stores the chosen title id in _pendingTitleId and the pushed popup in _popup, and
 * the button callbacks OnYes and OnNo read and clear that shared state. Only OnYes passes the id
 * to TitleRuntime.SelectTitle and, on success, asks the selection list and the HUD to refresh.
 * Hide, which Shutdown also uses, finds our popup in UnifiedPopup's stack by reference.
 */
using System.Collections.Generic;
using ElveZa.AchievementIntegration;
using ElveZa.Data;
using ElveZa.Runtime;

namespace ElveZa.UI
{
    internal static class TitleConfirmationPopup
    {
        /// <summary>
        /// The popup instance this class pushed. All stack checks compare against it by reference,
        /// and null means none of ours is pending.
        /// </summary>
        private static YesNoPopup _popup;
        /// <summary>
        /// Empty means no title is waiting for confirmation.
        /// </summary>
        private static string _pendingTitleId = string.Empty;

        /// <summary>
        /// True while our popup is anywhere in the stack, even when other popups cover it.
        /// </summary>
        internal static bool IsVisible => IsOurPopupInStack();

        internal static void Show(TitleDefinition definition, Achievement achievement)
        {
            if (definition == null || string.IsNullOrEmpty(definition.TitleId))
                return;

            if (!UnifiedPopup.IsAvailable())
            {
                TitleSelectionGui.ShowToast("Valheim confirmation popup is not available yet.");
                return;
            }

            // Hide runs first so a second Show replaces the earlier popup, rather than leaving it
            // in the stack after its reference is overwritten.
            Hide();

            _pendingTitleId = definition.TitleId;
            string playerName = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "Player";
            string preview = TitleTextFormatter.FormatHoverName(playerName, definition);
            // The achievement's localized name is used when an achievement is given; otherwise the
            // catalog's requirement text for the definition is shown.
            string requirement = achievement != null
                ? AchievementApi.Localize(achievement.m_name)
                : TitleRewardCatalog.GetRequirementText(definition);

            string message =
                "Achievement: " + requirement + "\n" +
                "Title reward: " + definition.DisplayName + "\n\n" +
                "Use this title?\n" + preview;

            _popup = new YesNoPopup(
                "Activate title?",
                message,
                new PopupButtonCallback(OnYes),
                new PopupButtonCallback(OnNo),
                false,
                true);
            UnifiedPopup.Push(_popup);
        }

        internal static void Hide()
        {
            // Our popup is taken out even when other popups stand above it; those are put back in
            // their order, so another mod's or the game's popup is never removed.
            if (IsOurPopupTopmost())
                UnifiedPopup.Pop();
            else if (IsOurPopupInStack())
            {
                Stack<PopupBase> above = new Stack<PopupBase>();
                // Example: with the stack (bottom to top) A, ours, B, B is moved to 'above', ours
                // is popped, and B is pushed back to give A, B.
                while (!ReferenceEquals(UnifiedPopup.instance.popupStack.Peek(), _popup))
                    above.Push(UnifiedPopup.instance.popupStack.Pop());
                UnifiedPopup.instance.popupStack.Pop();
                while (above.Count > 0)
                    UnifiedPopup.instance.popupStack.Push(above.Pop());
            }

            _popup = null;
            _pendingTitleId = string.Empty;
        }

        internal static void Shutdown()
        {
            Hide();
        }

        private static void OnNo()
        {
            // Pops only when ours is on top. If it is already gone, or another popup lies above
            // it, the stack is left as it is and only our state is cleared.
            if (IsOurPopupTopmost())
                UnifiedPopup.Pop();

            _popup = null;
            _pendingTitleId = string.Empty;
        }

        private static void OnYes()
        {
            // The id is copied before the shared fields are cleared, and the rest of the method
            // works on this copy.
            string titleId = _pendingTitleId;

            if (IsOurPopupTopmost())
                UnifiedPopup.Pop();

            _popup = null;
            _pendingTitleId = string.Empty;

            if (string.IsNullOrEmpty(titleId))
                return;

            TitleDefinition definition;
            // A title id that the catalog no longer resolves is ignored without feedback.
            if (!TitleRewardCatalog.TryGet(titleId, out definition) || definition == null)
                return;

            // The toast and both refreshes happen only when SelectTitle reports success.
            if (TitleRuntime.SelectTitle(titleId))
            {
                TitleSelectionGui.ShowToast("Title active: " + definition.DisplayName);
                TitleSelectionGui.RequestRefresh();
                LocalPlayerTitleHud.RequestRefresh();
            }
        }

        private static bool IsOurPopupInStack()
        {
            if (_popup == null || UnifiedPopup.instance == null || UnifiedPopup.instance.popupStack == null)
                return false;

            foreach (PopupBase popup in UnifiedPopup.instance.popupStack)
            {
                if (ReferenceEquals(popup, _popup))
                    return true;
            }

            return false;
        }

        private static bool IsOurPopupTopmost()
        {
            // The Count check matters because Peek throws on an empty Stack.
            if (_popup == null || UnifiedPopup.instance == null || UnifiedPopup.instance.popupStack == null || UnifiedPopup.instance.popupStack.Count == 0)
                return false;

            return ReferenceEquals(UnifiedPopup.instance.popupStack.Peek(), _popup);
        }
    }
}
