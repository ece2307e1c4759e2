/*
 * Shares the local player's active title with other clients through a string stored on the
 * player's ZDO. Publish writes only from the owning client, and only when the stored value
 * changes. ReadPublishedTitle reads the value for any player. Both pass the ID through
 * TitleRewardCatalog, so an ID the local catalog does not know becomes an empty string.
 */
using System;
using ElveZa.Data;
using ElveZa.Runtime;
using ElveZa.Utils;
using UnityEngine;

namespace ElveZa.Networking
{
    internal static class TitleNetwork
    {
        internal const string ZdoTitleKey = "elveza_title_v1";

        internal static void Publish(Player player, string titleId)
        {
            if (player == null)
            {
                return;
            }

            try
            {
                ZNetView view = player.m_nview;
                // Only the owner writes this ZDO, so other clients' copies of a player are never
                // published from here.
                if (view == null || !view.IsValid() || !view.IsOwner())
                {
                    return;
                }

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                // Blank or unknown IDs publish an empty string, which clears the title that others
                // see. Known IDs are stored with the catalog's own spelling.
                string value = string.Empty;
                if (!string.IsNullOrWhiteSpace(titleId))
                {
                    TitleDefinition definition;
                    if (TitleRewardCatalog.TryGet(titleId.Trim(), out definition))
                    {
                        value = definition.TitleId;
                    }
                }

                string current = zdo.GetString(ZdoTitleKey, string.Empty);
                // Skips the write when the value is unchanged, so TitleRuntime's five-second
                // republish leaves the ZDO untouched.
                if (!string.Equals(current, value, StringComparison.Ordinal))
                {
                    zdo.Set(ZdoTitleKey, value);
                }
            }
            catch (Exception ex)
            {
                ModLog.ErrorOnce("title_publish", "Could not publish active title to Player ZDO: " + ex.Message);
            }
        }

        internal static string ReadPublishedTitle(Player player)
        {
            if (player == null)
            {
                return string.Empty;
            }

            try
            {
                ZNetView view = player.m_nview;
                // There is no ownership check here, because this read runs for every player whose
                // hover name is shown.
                if (view == null || !view.IsValid())
                {
                    return string.Empty;
                }

                ZDO zdo = view.GetZDO();
                if (zdo == null)
                {
                    return string.Empty;
                }

                string titleId = zdo.GetString(ZdoTitleKey, string.Empty);
                if (string.IsNullOrWhiteSpace(titleId))
                {
                    return string.Empty;
                }

                TitleDefinition definition;
                return TitleRewardCatalog.TryGet(titleId.Trim(), out definition) ? definition.TitleId : string.Empty;
            }
            catch
            {
                // Any failure while reading is treated as "no title".
                return string.Empty;
            }
        }
    }
}
