// Stand-in for Valheim's inventory and Achievements panel, its HUDs and popups, which cannot run here:
// the objects the plug-in looks for, built as plain GameObjects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the inventory and its Achievements panel as plain GameObjects made by NewChild, each
/// given a RectTransform. Awake makes the hidden root, the hidden panel, a Close button wired to
/// OnCloseAchievements and the JoyButtonB pad key, and the list root. UpdateAchievementsList,
/// called by OnOpenAchievements, destroys the old rows and then makes one button row per
/// achievement, so it needs Achievements.m_instance to exist. EnemyHud builds an inactive
/// player-HUD template, UnifiedPopup keeps popups on a stack, and UIGamePad.Press clicks every
/// enabled, interactable button mapped to a key.
/// </summary>
public sealed class InventoryGui : MonoBehaviour
{
    public static InventoryGui m_instance;

    public AchievementsGui m_achievementsPanel;
    private GameObject m_root;
    private Transform m_achievementsListRoot;

    /// <summary>
    /// Builds the inventory (hidden) with its Achievements panel: a Close button, a details view
    /// and the list the rows go in.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        m_root = NewChild("root", transform);
        m_root.SetActive(false);
        GameObject panel = NewChild("Achievements", m_root.transform);
        panel.SetActive(false);
        m_achievementsPanel = panel.AddComponent<AchievementsGui>();

        GameObject close = NewChild("Closebutton", panel.transform, typeof(Image), typeof(Button), typeof(UIGamePad));
        ((RectTransform)close.transform).sizeDelta = new Vector2(170f, 46f);
        close.GetComponent<Button>().onClick.AddListener(OnCloseAchievements);
        close.GetComponent<UIGamePad>().m_keyCode = "JoyButtonB";
        close.GetComponent<UIGamePad>().m_button = close.GetComponent<Button>();
        NewChild("Text", close.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = Localization.instance.Localize("$menu_close");

        m_achievementsPanel.m_achievementDetails = NewChild("AchievementDetails", panel.transform);
        m_achievementsPanel.m_achievementDetails.SetActive(false);
        m_achievementsListRoot = NewChild("List", panel.transform).transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOpenAchievements()
    {
        m_root.SetActive(true);
        m_achievementsPanel.gameObject.SetActive(true);
        UpdateAchievementsList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCloseAchievements()
    {
        m_achievementsPanel.gameObject.SetActive(false);
    }

    /// <summary>Builds one row for each achievement, named by its id, in the order of the lists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAchievementsList()
    {
        m_achievementsPanel.m_achievementsList.ForEach(row => Destroy(row));
        m_achievementsPanel.m_achievementsList.Clear();
        foreach (AchievementList list in Achievements.m_instance.m_achievementLists)
        {
            foreach (Achievement achievement in list.m_achievements)
            {
                GameObject row = NewChild(achievement.m_id, m_achievementsListRoot, typeof(Image), typeof(Button), typeof(ButtonSfx), typeof(UIGamePad));
                Button button = row.GetComponent<Button>();
                row.GetComponent<ButtonSfx>().m_selectable = button;
                row.GetComponent<UIGamePad>().m_button = button;
                NewChild("name", row.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = Localization.instance.Localize(achievement.m_name);
                m_achievementsPanel.m_achievementsList.Add(row);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_root.SetActive(false);
    }

    internal static GameObject NewChild(string name, Transform parent, params Type[] components)
    {
        List<Type> types = new List<Type>(components) { typeof(RectTransform) };
        GameObject child = new GameObject(name, types.ToArray());
        child.transform.SetParent(parent, false);
        return child;
    }
}

public sealed class AchievementsGui : MonoBehaviour
{
    public List<GameObject> m_achievementsList = new List<GameObject>();
    public GameObject m_achievementDetails;
}

public sealed class ButtonSfx : MonoBehaviour
{
    public Selectable m_selectable;
}

/// <summary>Maps a gamepad key to a button: the panel's Close button answers JoyButtonB.</summary>
public sealed class UIGamePad : MonoBehaviour
{
    public string m_keyCode;
    public Button m_button;
    public Button m_submit;

    /// <summary>A gamepad key press: every active pad under root mapped to the key clicks its button.</summary>
    public static void Press(GameObject root, string keyCode)
    {
        foreach (UIGamePad pad in root.GetComponentsInChildren<UIGamePad>(false))
        {
            if (pad.enabled && pad.m_keyCode == keyCode && pad.m_button != null && pad.m_button.interactable)
            {
                pad.m_button.onClick.Invoke();
            }
        }
    }
}

public sealed class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftClick;
    public Action<UIInputHandler> m_onRightClick;
    public Action<UIInputHandler> m_onLeftDown;
    public Action<UIInputHandler> m_onRightDown;
}

/// <summary>The name and health bars over characters; m_baseHudPlayer is the prefab for a player's.</summary>
public sealed class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public GameObject m_hudRoot;
    public GameObject m_baseHudPlayer;

    private void Awake()
    {
        instance = this;
        m_hudRoot = InventoryGui.NewChild("hudroot", transform);
        m_baseHudPlayer = new GameObject("HudPlayer", typeof(RectTransform));
        m_baseHudPlayer.SetActive(false);
        InventoryGui.NewChild("Name", m_baseHudPlayer.transform, typeof(TextMeshProUGUI));
        foreach (string part in new[] { "Health", "Stamina", "level_2", "level_3", "Alerted", "Aware" })
        {
            InventoryGui.NewChild(part, m_baseHudPlayer.transform);
        }
    }
}

public abstract class PopupBase
{
}

public delegate void PopupButtonCallback();

public sealed class YesNoPopup : PopupBase
{
    public readonly string header;
    public readonly string text;
    public readonly PopupButtonCallback yesCallback;
    public readonly PopupButtonCallback noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeHeader, bool localizeText)
    {
        this.header = localizeHeader ? Localization.instance.Localize(header) : header;
        this.text = localizeText ? Localization.instance.Localize(text) : text;
        this.yesCallback = yesCallback;
        this.noCallback = noCallback;
    }
}

/// <summary>The stack of popups; the one on top is shown and answered.</summary>
public sealed class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;

    public Stack<PopupBase> popupStack = new Stack<PopupBase>();

    private void Awake()
    {
        instance = this;
    }

    public static bool IsAvailable()
    {
        return instance != null;
    }

    public static void Push(PopupBase popup)
    {
        instance.popupStack.Push(popup);
    }

    public static void Pop()
    {
        instance.popupStack.Pop();
    }
}
