/*
 * Shows the local player's name, with the active title applied, in a copy of the game's own player
 * nameplate placed above the player's head. Tick is called repeatedly: it checks config and game
 * state, and calls Create when the player or the EnemyHud instance has changed. It then updates
 * the text and the screen position. Text is written only when it changes, and RequestRefresh
 * forces a rewrite on the next Tick. Shutdown destroys the copy and resets all cached state, and
 * Create calls it first so the previous copy is removed before a new one is made.
 */
using System;
using ElveZa.Configuration;
using ElveZa.Data;
using ElveZa.Runtime;
using ElveZa.Utils;
using TMPro;
using UnityEngine;

namespace ElveZa.UI
{
    /// <summary>
    /// Local-player title above native self nameplate.
    /// </summary>
    internal static class LocalPlayerTitleHud
    {
        /// <summary>
        /// Starts true so the first text update after creation always writes.
        /// </summary>
        private static bool _refreshRequested = true;
        private const string LocalHudName = "BAR_LocalPlayerTitleHud";
        /// <summary>
        /// These owners are recorded at creation. When Player.m_localPlayer or EnemyHud.instance no
        /// longer equals them, Tick builds a new copy.
        /// </summary>
        private static EnemyHud _enemyHudOwner;
        private static Player _playerOwner;
        private static GameObject _hudObject;
        private static TMP_Text _nameText;
        private static string _lastText;

        internal static void RequestRefresh()
        {
            _refreshRequested = true;
        }

        internal static void Tick()
        {
            // A null Enabled setting counts as enabled, but a null ShowOwnNameplate counts as off.
            if (BARConfig.Enabled != null && !BARConfig.Enabled.Value)
            {
                SetVisible(false);
                return;
            }

            if (BARConfig.ShowOwnNameplate == null || !BARConfig.ShowOwnNameplate.Value)
            {
                SetVisible(false);
                return;
            }

            Player player = Player.m_localPlayer;
            EnemyHud hud = EnemyHud.instance;
            if (player == null || hud == null || hud.m_hudRoot == null || hud.m_baseHudPlayer == null)
            {
                SetVisible(false);
                return;
            }

            bool needsCreate = _hudObject == null || _playerOwner != player || _enemyHudOwner != hud;
            if (needsCreate)
            {
                if (!Create(player, hud))
                {
                    return;
                }
            }

            if (_nameText == null || _hudObject == null)
            {
                return;
            }

            if (_refreshRequested)
            {
                _refreshRequested = false;
                // Clearing the cache makes UpdateText write the text even if it equals the last
                // value.
                _lastText = null;
            }

            UpdateText(player);
            UpdatePosition(player);
        }

        internal static void Shutdown()
        {
            if (_hudObject != null)
            {
                UnityEngine.Object.Destroy(_hudObject);
            }

            _enemyHudOwner = null;
            _playerOwner = null;
            _hudObject = null;
            _nameText = null;
            _lastText = null;
            _refreshRequested = true;
        }

        private static bool Create(Player player, EnemyHud enemyHud)
        {
            // Destroys any existing copy and resets every field first. Each failure path below
            // calls Shutdown again, so no half-built copy is kept.
            Shutdown();

            try
            {
                _enemyHudOwner = enemyHud;
                _playerOwner = player;
                // Instantiates under the HUD root with worldPositionStays false, then hides the
                // health, stamina, level and alert children so only the name remains. Children
                // that are not found are skipped by DisableChild.
                _hudObject = UnityEngine.Object.Instantiate(enemyHud.m_baseHudPlayer, enemyHud.m_hudRoot.transform, false);
                if (_hudObject == null)
                {
                    return false;
                }

                _hudObject.name = LocalHudName;
                _hudObject.SetActive(true);
                DisableChild(_hudObject.transform, "Health");
                DisableChild(_hudObject.transform, "Stamina");
                DisableChild(_hudObject.transform, "level_2");
                DisableChild(_hudObject.transform, "level_3");
                DisableChild(_hudObject.transform, "Alerted");
                DisableChild(_hudObject.transform, "Aware");

                Transform nameTransform = _hudObject.transform.Find("Name");
                if (nameTransform != null)
                {
                    _nameText = nameTransform.GetComponent<TextMeshProUGUI>();
                }

                // If the direct "Name" child has no TextMeshProUGUI, any TMP_Text named "Name" at
                // any depth is used, inactive ones included.
                if (_nameText == null)
                {
                    TMP_Text[] texts = _hudObject.GetComponentsInChildren<TMP_Text>(true);
                    for (int i = 0; i < texts.Length; i++)
                    {
                        if (texts[i] != null && texts[i].name.Equals("Name", StringComparison.OrdinalIgnoreCase))
                        {
                            _nameText = texts[i];
                            break;
                        }
                    }
                }

                if (_nameText == null)
                {
                    ModLog.WarningOnce("local_nameplate_name_missing", "Valheim's m_baseHudPlayer prefab did not expose its expected Name TMP element. Local self title HUD was disabled; remote title display is unaffected.");
                    Shutdown();
                    return false;
                }

                // Rich text is enabled so tags in the formatted name are rendered rather than
                // shown as text.
                _nameText.richText = true;
                _nameText.enabled = true;
                _refreshRequested = true;
                return true;
            }
            catch (Exception ex)
            {
                ModLog.ErrorOnce("local_nameplate_create", "Could not create local title nameplate from Valheim's native player HUD prefab: " + ex);
                Shutdown();
                return false;
            }
        }

        private static void UpdateText(Player player)
        {
            // Without an active title, the plain player name is shown.
            string displayName = player.GetPlayerName() ?? string.Empty;
            TitleDefinition definition = TitleRuntime.GetActiveDefinition();
            if (definition != null)
            {
                displayName = TitleTextFormatter.FormatHoverName(displayName, definition);
            }

            if (string.Equals(_lastText, displayName, StringComparison.Ordinal))
            {
                return;
            }

            _lastText = displayName;
            _nameText.text = displayName;
        }

        private static void UpdatePosition(Player player)
        {
            Camera camera = global::Utils.GetMainCamera();
            if (camera == null || player == null || player.IsDead())
            {
                SetVisible(false);
                return;
            }

            if (Hud.instance != null && !Hud.instance.IsVisible())
            {
                SetVisible(false);
                return;
            }

            // The offset is in world units above the head point, and is 0.30 when the setting is
            // absent.
            float offset = BARConfig.OwnNameplateVerticalOffset != null ? BARConfig.OwnNameplateVerticalOffset.Value : 0.30f;
            Vector3 worldPoint = player.GetHeadPoint() + Vector3.up * offset;
            Vector3 screenPoint = global::Utils.WorldToScreenPointScaled(camera, worldPoint);
            // A point behind the camera has z <= 0, and points outside the screen rectangle hide
            // the plate instead of placing it off screen.
            bool visible = screenPoint.z > 0f && screenPoint.x >= 0f && screenPoint.x <= Screen.width && screenPoint.y >= 0f && screenPoint.y <= Screen.height;
            if (!visible)
            {
                SetVisible(false);
                return;
            }

            _hudObject.transform.position = screenPoint;
            SetVisible(true);
        }

        private static void DisableChild(Transform root, string path)
        {
            if (root == null)
            {
                return;
            }

            Transform child = root.Find(path);
            if (child != null)
            {
                child.gameObject.SetActive(false);
            }
        }

        private static void SetVisible(bool visible)
        {
            // Calls SetActive only when the state differs, and does nothing before a copy exists.
            if (_hudObject != null && _hudObject.activeSelf != visible)
            {
                _hudObject.SetActive(visible);
            }
        }
    }
}
