// The example host: does the part of the game and of BepInEx that starts ElveZa, and no more. It loads
// the plug-in into the stand-in game of stubs/, starts a session, and passes on the player's typed
// commands, one a line, running frames between them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private static void Main(string[] args)
    {
        string gameFolder = Path.GetFullPath(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
        // Set before the plug-in is created, because the BaseUnityPlugin constructor builds the
        // path of its .cfg file from Paths.ConfigPath.
        Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);

        // As BepInEx does: the [BepInPlugin] class of the plug-in's assembly is put on a GameObject.
        Assembly assembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ElveZa.dll"));
        // First throws if no type in the assembly carries [BepInPlugin]; with several, the first
        // one GetTypes returns is used.
        Type pluginType = assembly.GetTypes().First(type => type.GetCustomAttribute<BepInPlugin>() != null);
        // AddComponent creates the plug-in and sends it Awake at once, so its setup runs before
        // any session exists.
        BaseUnityPlugin plugin = (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);

        // The session starts only after the plug-in is awake; the step of 0.2 s that follows runs
        // two frames of 0.1 s, so Update runs twice before the first command is read.
        Game.StartSession(gameFolder);
        Engine.Step(0.2f);
        string line;
        // Ends at end of input, when ReadLine gives null, or when Run returns false for quit;
        // every other line, blank ones included, is followed by another 0.2 s of frames.
        while ((line = Console.ReadLine()) != null && Run(line.Trim(), plugin))
        {
            Engine.Step(0.2f);
        }

        // Sends OnApplicationQuit and then destroys every object, so the plug-in also receives
        // OnDestroy.
        Engine.Quit();
    }

    private static bool Run(string line, BaseUnityPlugin plugin)
    {
        // Splits into at most two parts, the command and the rest: "set Title = 3" gives "set" and
        // "Title = 3", so an argument may hold spaces.
        string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string argument = words.Length > 1 ? words[1].Trim() : string.Empty;
        InventoryGui gui = InventoryGui.m_instance;
        // The command word is matched ignoring case; an empty line maps to the empty case and does
        // nothing.
        switch (words.Length > 0 ? words[0].ToLowerInvariant() : string.Empty)
        {
            case "":
                break;
            case "spawn":
                Game.instance.SpawnPlayer(argument);
                break;
            case "unlock":
                if (!Achievements.m_instance.Unlock(argument))
                {
                    Console.WriteLine("No achievement " + argument + ".");
                }

                break;
            case "reset":
                Achievements.m_instance.ResetAchievement(argument);
                break;
            case "resetall":
                Achievements.m_instance.ResetAllAchievements();
                break;
            case "open":
                gui.OnOpenAchievements();
                break;
            case "close":
                gui.OnCloseAchievements();
                break;
            case "hide":
                gui.Hide();
                break;
            case "click":
                // Rows are matched by GameObject name, ignoring case; a row that exists but is not
                // active in the hierarchy, as when the panel is closed, is reported as missing
                // instead of clicked.
                GameObject row = gui.m_achievementsPanel.m_achievementsList.Find(candidate => string.Equals(candidate.name, argument, StringComparison.OrdinalIgnoreCase));
                Click(row != null && row.activeInHierarchy ? row : null, "No row " + argument + " in an open Achievements panel.");
                break;
            case "yes":
            case "no":
                // Only the popup on top of the stack is answered, and the chosen callback is
                // invoked directly rather than through a click on a button.
                YesNoPopup popup = TopPopup();
                if (popup == null)
                {
                    Console.WriteLine("No popup is open.");
                }
                else
                {
                    (words[0].ToLowerInvariant() == "yes" ? popup.yesCallback : popup.noCallback)();
                }

                break;
            case "notitle":
                Button noTitle = NoTitleButton(gui);
                Click(noTitle != null && noTitle.gameObject.activeInHierarchy ? noTitle.gameObject : null, "No No Title button is shown.");
                break;
            case "pad":
                UIGamePad.Press(gui.gameObject, argument);
                break;
            case "set":
                Set(plugin, argument);
                break;
            case "wait":
                // Parsed with the invariant culture, so a fraction is written with a dot, as in
                // "wait 1.5"; Step then runs it in frames of at most 0.1 s.
                Engine.Step(float.Parse(argument, CultureInfo.InvariantCulture));
                break;
            case "look":
                Look(gui);
                break;
            case "quit":
                // Ends the loop in Main without the usual step after the command.
                return false;
            default:
                Console.WriteLine("Commands: spawn NAME, unlock ID, reset ID, resetall, open, close, hide, click ID, yes, no, notitle, pad KEY, set KEY = VALUE, wait SECONDS, look, quit.");
                break;
        }

        return true;
    }

    private static void Click(GameObject target, string missing)
    {
        // A null target means the row or button was not found or is not shown, and then only the
        // message is printed.
        if (target == null)
        {
            Console.WriteLine(missing);
        }
        else
        {
            Mouse.Click(target);
        }
    }

    /// <summary>As the server's sync or a config manager would: the entry's value is set.</summary>
    private static void Set(BaseUnityPlugin plugin, string assignment)
    {
        // Only the first '=' splits key from value, so a value may itself contain '='. With no '='
        // (equals is -1) the whole text is taken as the key, but the usage is printed anyway; a
        // leading '=' also keeps the whole text as the key.
        int equals = assignment.IndexOf('=');
        string key = equals > 0 ? assignment.Substring(0, equals).Trim() : assignment;
        // Entries are matched by key alone, ignoring case and section; if two sections share a
        // key, the entry bound first wins.
        ConfigEntryBase entry = plugin.Config.Entries.FirstOrDefault(candidate => string.Equals(candidate.Key, key, StringComparison.OrdinalIgnoreCase));
        if (entry == null || equals < 0)
        {
            Console.WriteLine("Usage: set KEY = VALUE, with KEY one of: " + string.Join(", ", plugin.Config.Entries.Select(candidate => candidate.Key)) + ".");
            return;
        }

        // SetSerializedValue drops text that does not parse without a message, so "set X = abc" on
        // a number setting changes nothing; a parsed value that differs saves the file and raises
        // SettingChanged.
        entry.SetSerializedValue(assignment.Substring(equals + 1).Trim());
    }

    /// <summary>Prints what the screen shows.</summary>
    private static void Look(InventoryGui gui)
    {
        List<string> messages = MessageHud.instance.m_centerMessages;
        messages.ForEach(message => Console.WriteLine("Message: " + message));
        // Cleared after printing, so each center message is reported by one look only.
        messages.Clear();

        YesNoPopup popup = TopPopup();
        if (popup != null)
        {
            // Every newline of the popup text is followed by two spaces, so the body prints
            // indented under the header.
            Console.WriteLine("Popup: " + popup.header + Environment.NewLine + "  " + popup.text.Replace("\n", Environment.NewLine + "  "));
        }

        Button noTitle = NoTitleButton(gui);
        if (noTitle != null && noTitle.gameObject.activeInHierarchy)
        {
            // The label is the first TMP_Text under the button, inactive ones included.
            Console.WriteLine("No Title button: \"" + noTitle.gameObject.GetComponentInChildren<TMP_Text>(true).text + "\"" + (noTitle.interactable ? string.Empty : " (not interactable)"));
        }

        if (gui.m_achievementsPanel.gameObject.activeInHierarchy)
        {
            List<GameObject> rows = gui.m_achievementsPanel.m_achievementsList;
            // A row is listed when the topmost button that Mouse finds for it sits on a GameObject
            // other than the row itself.
            IEnumerable<string> titleRows = rows.Where(row => Mouse.TopmostButton(row).gameObject != row).Select(row => row.name);
            Console.WriteLine("Achievements panel: " + rows.Count + " rows; a click picks a title on: " + string.Join(", ", titleRows));
        }

        Transform nameplate = EnemyHud.instance.m_hudRoot.transform.Find("BAR_LocalPlayerTitleHud");
        if (nameplate != null)
        {
            // Shown or hidden reflects the nameplate's own activeSelf flag, not whether its
            // parents are active.
            Console.WriteLine("Own nameplate: \"" + nameplate.Find("Name").GetComponent<TMP_Text>().text + "\"" + (nameplate.gameObject.activeSelf ? " (shown)" : " (hidden)"));
        }

        if (Player.m_localPlayer != null)
        {
            Console.WriteLine("Hover name: " + Player.m_localPlayer.GetHoverName());
        }
    }

    private static YesNoPopup TopPopup()
    {
        // A popup of another type on top gives null, so yes and no then report that no popup is
        // open.
        return UnifiedPopup.instance.popupStack.Count > 0 ? UnifiedPopup.instance.popupStack.Peek() as YesNoPopup : null;
    }

    private static Button NoTitleButton(InventoryGui gui)
    {
        // Searches inactive children too, by exact name, so the button is found even when hidden;
        // callers check activeInHierarchy themselves.
        return gui.gameObject.GetComponentsInChildren<Button>(true).FirstOrDefault(button => button.name == "BAR_NoTitleButton");
    }
}
