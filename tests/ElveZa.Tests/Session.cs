/*
 * Points BepInEx's config path at a temporary or given game folder, optionally pre-writes the cfg
 * and a list of unlocked achievements, and redirects Console.Out so each test can read the log.
 * Each helper acts and then calls Frames, so the plug-in reacts before any assertion. Because
 * Console.Out and Paths.ConfigPath are process-wide, the assembly attribute turns off parallel
 * test runs.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using ElveZa.Core;
using UnityEngine;
using UnityEngine.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElveZa.Tests
{
    /// <summary>
    /// Starts the plug-in as the example host does: Launch on a GameObject with BepInEx's config in a
    /// game folder, then a session of the stand-in game. Captures the log; quits on Dispose.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// Captured before the constructor redirects the console, so Quit can put the previous
        /// writer back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private bool _quit;

        /// <summary>
        /// A null folder gets a fresh temporary directory. Passing an existing folder reuses its
        /// config and selection files in a later session.
        /// </summary>
        internal Session(string folder = null, string cfg = null, params string[] unlocked)
        {
            Folder = folder ?? Directory.CreateTempSubdirectory("elveza").FullName;
            // This is set before the plug-in component is created, because CfgPath, ModFolder and
            // the cfg written below all depend on it.
            Paths.ConfigPath = Path.Combine(Folder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            if (cfg != null)
            {
                File.WriteAllText(CfgPath, cfg);
            }

            if (unlocked.Length > 0)
            {
                File.WriteAllLines(Path.Combine(Folder, "achievements_unlocked.txt"), unlocked);
            }

            // The redirect happens before Launch is added, so messages from startup are captured
            // as well.
            Console.SetOut(_log);
            Plugin = new GameObject("BepInEx_Manager").AddComponent<Launch>();
            Game.StartSession(Folder);
            Frames();
        }

        internal string Folder { get; }
        internal Launch Plugin { get; }
        internal string Log => _log.ToString();
        internal string CfgPath => Path.Combine(Paths.ConfigPath, "brivovel.beldevio.ElveZa.cfg");
        internal string ModFolder => Path.Combine(Paths.ConfigPath, "ElveZa");
        internal InventoryGui Gui => InventoryGui.m_instance;

        internal static void Frames()
        {
            Engine.Step(0.2f);
        }

        internal Player Spawn(string name)
        {
            Player player = Game.instance.SpawnPlayer(name);
            Frames();
            return player;
        }

        internal void Unlock(string id)
        {
            Achievements.m_instance.Unlock(id);
            Frames();
        }

        internal void Set(string key, string value)
        {
            // Matches the key across all sections and throws if no entry has it. The string is
            // parsed as if it had been read from the cfg.
            Plugin.Config.Entries.First(entry => entry.Key == key).SetSerializedValue(value);
            Frames();
        }

        internal void Open()
        {
            Gui.OnOpenAchievements();
            Frames();
        }

        internal void Click(string id)
        {
            // Rows are found by their GameObject name, which here is the achievement id. First
            // throws if no row has that id.
            Mouse.Click(Gui.m_achievementsPanel.m_achievementsList.First(row => row.name == id));
            Frames();
        }

        internal void Answer(bool yes)
        {
            // Requires an open popup: with none, Popup is null and the call throws. A top popup
            // that is not a YesNoPopup fails the cast.
            YesNoPopup popup = Popup;
            (yes ? popup.yesCallback : popup.noCallback)();
            Frames();
        }

        internal YesNoPopup Popup => UnifiedPopup.instance.popupStack.Count > 0 ? (YesNoPopup)UnifiedPopup.instance.popupStack.Peek() : null;

        /// <summary>The centre messages shown since the last call.</summary>
        internal string[] Messages()
        {
            // The array is taken before Clear, so the returned messages stay intact.
            string[] messages = MessageHud.instance.m_centerMessages.ToArray();
            MessageHud.instance.m_centerMessages.Clear();
            return messages;
        }

        /// <summary>Spawns Ragnar with Arrived unlocked and picks its title, New Blood, in the panel.</summary>
        internal Player ChooseNewBlood()
        {
            Player player = Spawn("Ragnar");
            Unlock("Arrived");
            Open();
            Click("Arrived");
            Answer(true);
            return player;
        }

        internal void Quit()
        {
            // The guard lets Quit run once only, so calling Quit and then Dispose neither quits
            // the engine twice nor restores the console twice.
            if (!_quit)
            {
                _quit = true;
                Engine.Quit();
                Console.SetOut(_console);
            }
        }

        public void Dispose()
        {
            Quit();
        }
    }
}
