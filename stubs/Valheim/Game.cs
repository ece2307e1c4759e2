// Stand-in for the game Valheim, which cannot run here: the session, characters, network object,
// localisation, messages and HUD that the plug-in calls. StartSession builds what the game builds at
// start, so a host and the tests start a session with the same call.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public sealed class Game : MonoBehaviour
{
    public static Game instance;

    private PlayerProfile m_playerProfile;

    /// <summary>
    /// Builds the game's singletons and the main camera, and initialises the achievement platform,
    /// whose unlocks are kept in GAME_FOLDER/achievements_unlocked.txt.
    /// </summary>
    public static void StartSession(string gameFolder)
    {
        Localization.instance = new Localization();
        new GameObject("Game").AddComponent<Game>();
        new GameObject("ZNet").AddComponent<ZNet>();
        Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
        Camera.main.transform.position = new Vector3(0f, 1.6f, -5f);
        new GameObject("MessageHud").AddComponent<MessageHud>();
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("EnemyHud").AddComponent<EnemyHud>();
        new GameObject("UnifiedPopup").AddComponent<UnifiedPopup>();
        Achievements achievements = new GameObject("Achievements").AddComponent<Achievements>();
        achievements.Load(Path.Combine(gameFolder, "achievements_unlocked.txt"));
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        achievements.SetPlatformInitialized();
    }

    private void Awake()
    {
        instance = this;
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    /// <summary>The character of that name spawns as the local player; the current one leaves first.</summary>
    public Player SpawnPlayer(string playerName)
    {
        if (Player.m_localPlayer != null)
        {
            Object.Destroy(Player.m_localPlayer.gameObject);
        }

        m_playerProfile = new PlayerProfile(playerName);
        GameObject body = new GameObject("Player");
        body.AddComponent<ZNetView>();
        Player player = body.AddComponent<Player>();
        player.m_playerName = playerName;
        Player.m_localPlayer = player;
        player.OnSpawned(true);
        return player;
    }
}

public sealed class PlayerProfile
{
    public string m_filename;
    private readonly string m_playerName;
    private readonly long m_playerID;

    /// <summary>The player id is derived from the name, so a character keeps its id from run to run.</summary>
    public PlayerProfile(string playerName)
    {
        m_playerName = playerName;
        m_filename = playerName.ToLowerInvariant();
        foreach (char c in playerName)
        {
            m_playerID = unchecked(m_playerID * 31 + c);
        }
    }

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public string GetFilename()
    {
        return m_filename;
    }

    public string GetName()
    {
        return m_playerName;
    }
}

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public ZNetView m_nview;
    public float m_health = 25f;
    internal string m_playerName = string.Empty;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public string GetPlayerName()
    {
        return m_playerName;
    }

    /// <summary>The name other players see when they point at this character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverName()
    {
        return GetPlayerName();
    }

    /// <summary>Called by the game once the character has entered the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie)
    {
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }

    public bool IsDead()
    {
        return m_health <= 0f;
    }

    public Vector3 GetHeadPoint()
    {
        return transform.position + Vector3.up * 1.8f;
    }
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private static long s_nextUid = 1;
    private long m_uid;

    private void Awake()
    {
        instance = this;
        m_uid = s_nextUid++;
    }

    /// <summary>This peer is a game client, never a dedicated server.</summary>
    public bool IsDedicated()
    {
        return false;
    }

    public long GetUID()
    {
        return m_uid;
    }
}

/// <summary>A network object; the one made on this peer is owned by it.</summary>
public sealed class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO(ZNet.instance != null ? ZNet.instance.GetUID() : 0L);
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo != null && ZNet.instance != null && m_zdo.m_owner == ZNet.instance.GetUID();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

/// <summary>The network-synchronised data of one object.</summary>
public sealed class ZDO
{
    public readonly long m_owner;
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public ZDO(long owner)
    {
        m_owner = owner;
    }

    public string GetString(string name, string defaultValue)
    {
        return m_strings.TryGetValue(name, out string value) ? value : defaultValue;
    }

    public void Set(string name, string value)
    {
        m_strings[name] = value;
    }
}

/// <summary>Replaces each $token that has a translation; the stand-in game translates only its menu words.</summary>
public sealed class Localization
{
    public static Localization instance;

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string> { { "menu_close", "Close" } };

    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", match => m_words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}

public sealed class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft,
        Center
    }

    public static MessageHud instance;

    /// <summary>The centre messages shown, oldest first.</summary>
    public readonly List<string> m_centerMessages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text)
    {
        if (type == MessageType.Center)
        {
            m_centerMessages.Add(text);
        }
    }
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake()
    {
        instance = this;
    }

    public bool IsVisible()
    {
        return gameObject.activeSelf;
    }
}

public static class Utils
{
    public static Camera GetMainCamera()
    {
        return Camera.main;
    }

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 worldPos)
    {
        return camera.WorldToScreenPoint(worldPos);
    }
}
