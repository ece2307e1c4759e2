/*
 * Drives the plug-in through a Session that each test opens and disposes when it ends: the tests
 * spawn characters, change settings at run time, unlock or reset achievements, click rows and
 * buttons and answer popups, then check the log, the config and saved files, centre messages,
 * hover names, the value published in the ZDO, the own nameplate and the Harmony patches. The
 * static helpers find the plug-in's objects by their names, or read a private constant by
 * reflection, so renaming those breaks the tests. Session.Frames is called after changes whose
 * effect is checked only once frames have run.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using ElveZa.Configuration;
using ElveZa.Networking;
using ElveZa.Runtime;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ElveZa.Tests
{
    /// <summary>One test for each job of ../shared/jobs.md, as a player would start it.</summary>
    public class JobTests
    {
        /// <summary>
        /// GetRawConstantValue works only on a const field, so this yields the literal 0.1.0
        /// catalog text that the migration test writes into the config unchanged.
        /// </summary>
        internal static readonly string Legacy010 = (string)typeof(BARConfig).GetField("Legacy010TitleRewards", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();

        /// <summary>
        /// Gives null until the plug-in has created its own-player nameplate under the enemy HUD
        /// root.
        /// </summary>
        internal static Transform Nameplate => EnemyHud.instance.m_hudRoot.transform.Find("BAR_LocalPlayerTitleHud");

        /// <summary>
        /// The true argument includes inactive objects, so the button is found even while the panel
        /// is hidden; Single throws unless exactly one button has this name.
        /// </summary>
        private static Button NoTitleButton => InventoryGui.m_instance.gameObject.GetComponentsInChildren<Button>(true).Single(button => button.name == "BAR_NoTitleButton");

        [Fact]
        public void LoadWritesEverySettingAndInstallsThePatches()
        {
            using Session session = new Session();

            string cfg = File.ReadAllText(session.CfgPath);
            foreach (string key in new[] { "Lock Configuration", "Enabled", "Title Rewards", "Show Titles Above Players", "Show Own Nameplate", "Own Nameplate Vertical Offset", "Use Title Colors", "Verbose Logging", "Write Achievement Dump On Initialize" })
            {
                // The "\n" prefix checks that each setting starts a line and is written as "key =
                // ".
                Assert.Contains("\n" + key + " = ", cfg);
            }

            Assert.True(Directory.Exists(session.ModFolder));
            // The default catalog must load one reward for each of the 53 vanilla achievements.
            Assert.Contains("Loaded 53 vanilla-achievement title reward(s)", session.Log);
            Assert.Contains("ElveZa 0.3.2 initialized.", session.Log);
            // The plug-in's Harmony id among the owners shows Player.GetHoverName was patched
            // during load.
            Assert.Contains("brivovel.beldevio.ElveZa", Harmony.GetPatchInfo(typeof(Player).GetMethod("GetHoverName")).Owners);
        }

        [Fact]
        public void UntouchedLegacyCatalogIsReplacedByTheDefault()
        {
            using Session session = new Session(cfg: "[01 - Rewards]\nTitle Rewards = " + Legacy010 + "\n");

            // The config held the 0.1.0 catalog untouched, so the plug-in must log the migration,
            // write the current default back to the file and load its 53 rewards.
            Assert.Contains("Migrated the untouched 0.1.0 title catalog", session.Log);
            Assert.Contains("\nTitle Rewards = " + BARConfig.DefaultTitleRewards + "\n", File.ReadAllText(session.CfgPath));
            Assert.Equal(53, TitleRewardCatalog.Definitions.Count);
        }

        [Fact]
        public void CatalogChangedAtRunTimeSkipsBadAndDuplicateEntriesAndLogsCoverage()
        {
            using Session session = new Session();
            session.Spawn("Ragnar");

            // Three entries: the second has a TitleId with a space, which is invalid, and the
            // third reuses NewBlood, which counts as a duplicate of newblood, so only the first
            // loads, giving 1 reward and coverage 1/53.
            session.Set("Title Rewards", "id:Arrived|newblood|New Blood;id:Arrived|bad id|Bad;id:Boss1Eikthyr|NewBlood|Copy");

            Assert.Contains("Skipping title reward entry #2: TitleId 'bad id' is invalid.", session.Log);
            Assert.Contains("Skipping duplicate TitleId 'NewBlood'.", session.Log);
            Assert.Contains("Loaded 1 vanilla-achievement title reward(s)", session.Log);
            Assert.Contains("Vanilla achievement title coverage: 1/53.", session.Log);
            Assert.Equal("id:Arrived", TitleRewardCatalog.Definitions.Single().ResolvedAchievementKey);
        }

        [Fact]
        public void NewUnlockShowsANoticeAndResetLocksTheTitleAgain()
        {
            using Session session = new Session(unlocked: "Arrived");
            Player player = session.Spawn("Ragnar");
            // Arrived was unlocked before the session started, so spawning raises no notice; only
            // unlocks during play do.
            Assert.Empty(session.Messages());

            session.Unlock("Boss1Eikthyr");
            // In the default catalog Boss1Eikthyr rewards the title Stormtouched.
            Assert.Equal(new[] { "Title unlocked: Stormtouched" }, session.Messages());

            session.Open();
            session.Click("Boss1Eikthyr");
            session.Answer(true);
            // Opening the panel, clicking the unlocked row and answering yes activates the title,
            // and the hover name takes the default "NAME the TITLE" form.
            Assert.Equal("Ragnar the Stormtouched", player.GetHoverName());

            Achievements.m_instance.ResetAchievement("Boss1Eikthyr");
            Session.Frames();
            // Resetting through the game's own method must lock the title again and clear it as
            // active once frames have run.
            Assert.False(TitleRuntime.IsTitleUnlocked("stormtouched"));
            Assert.Equal(string.Empty, TitleRuntime.ActiveTitleId);
            Assert.Equal("Ragnar", player.GetHoverName());
        }

        [Fact]
        public void ClickingAnUnlockedRowAsksBeforeActivatingItsTitle()
        {
            using Session session = new Session();
            session.Spawn("Ragnar");
            session.Unlock("Arrived");
            session.Open();

            // The No Title button is added beside the Close button, directly under the panel.
            Assert.Same(NoTitleButton.transform.parent, session.Gui.m_achievementsPanel.transform.Find("Closebutton").parent);
            GameObject locked = session.Gui.m_achievementsPanel.m_achievementsList.First(row => row.name == "Boss1Eikthyr");
            // The topmost button under the locked row is the row's own, so the click below reaches
            // that row.
            Assert.Equal("Boss1Eikthyr", Mouse.TopmostButton(locked).name);
            session.Click("Boss1Eikthyr");
            // A locked row opens no popup.
            Assert.Null(session.Popup);

            session.Click("Arrived");
            Assert.Equal("Activate title?", session.Popup.header);
            Assert.Equal("Achievement: $ach_arrived\nTitle reward: New Blood\n\nUse this title?\nRagnar the New Blood", session.Popup.text);
            session.Answer(false);
            // Answering no closes the popup and leaves no title active.
            Assert.Null(session.Popup);
            Assert.Equal(string.Empty, TitleRuntime.ActiveTitleId);

            session.Click("Arrived");
            session.Answer(true);
            Assert.Equal("newblood", TitleRuntime.ActiveTitleId);
            // Clicking the row of the title already active shows a message instead of asking
            // again.
            session.Click("Arrived");
            Assert.Null(session.Popup);
            Assert.Equal(new[] { "Title unlocked: New Blood", "Title active: New Blood", "Title already active: New Blood" }, session.Messages());
        }

        [Fact]
        public void NoTitleButtonClearsTheActiveTitle()
        {
            using Session session = new Session();
            session.ChooseNewBlood();
            Assert.True(NoTitleButton.interactable);
            // Called to empty the message list, so the check below sees only the notice from
            // clearing the title.
            session.Messages();

            // The gamepad close key closes the panel and leaves the title alone.
            UIGamePad.Press(session.Gui.gameObject, "JoyButtonB");
            Session.Frames();
            Assert.False(session.Gui.m_achievementsPanel.gameObject.activeSelf);
            Assert.Equal("newblood", TitleRuntime.ActiveTitleId);
            // The gamepad key closed the panel, so it is opened again before the No Title button
            // is clicked.
            session.Open();

            Mouse.Click(NoTitleButton.gameObject);
            Session.Frames();

            Assert.Equal(new[] { "Title disabled." }, session.Messages());
            Assert.Equal(string.Empty, TitleRuntime.ActiveTitleId);
            Assert.Equal("✓ No Title", NoTitleButton.gameObject.GetComponentInChildren<TMP_Text>(true).text);
            // With no title active, the button is marked with a check and can no longer be
            // clicked.
            Assert.False(NoTitleButton.interactable);
        }

        [Fact]
        public void EachCharacterGetsItsOwnTitleBackAlsoAfterARestart()
        {
            using Session first = new Session();
            first.ChooseNewBlood();
            string[] lines = File.ReadAllLines(Path.Combine(first.ModFolder, "character_titles.v1.tsv"));
            Assert.Equal("BAR_TITLE_SELECTIONS_V1", lines[0]);
            // The selections file starts with a version header, then one line per character: a
            // 32-digit lower-case hex key, a tab and an encoded title value.
            Assert.Matches("^[0-9a-f]{32}\tbmV3Ymxvb2Q=$", lines.Single(line => line.Contains('\t')));

            Assert.Equal("Astrid", first.Spawn("Astrid").GetHoverName());
            // Astrid has no stored choice and shows her plain name, while spawning Ragnar again
            // restores his, so choices are kept per character.
            Assert.Equal("Ragnar the New Blood", first.Spawn("Ragnar").GetHoverName());
            first.Quit();

            using Session second = new Session(first.Folder);
            // A new session on the same folder reads the saved file, so the choice survives a
            // restart.
            Assert.Equal("Ragnar the New Blood", second.Spawn("Ragnar").GetHoverName());
        }

        [Fact]
        public void OtherPlayersSeeThePublishedTitleInTheHoverName()
        {
            using Session session = new Session();
            // This entry adds a format with {title} and {player} and a colour, which replace the
            // default layout.
            session.Set("Title Rewards", "id:Arrived|newblood|New Blood|{title} {player}|#FF8800");
            Player player = session.ChooseNewBlood();

            // The active title id is written into the player's ZDO under the plug-in's key, where
            // other peers read it.
            Assert.Equal("newblood", player.m_nview.GetZDO().GetString(TitleNetwork.ZdoTitleKey, null));
            Assert.Equal("<color=#FF8800>New Blood</color> Ragnar", player.GetHoverName());
            session.Set("Use Title Colors", "false");
            // Turning colours off drops the color tag; turning titles above players off below
            // leaves the bare name.
            Assert.Equal("New Blood Ragnar", player.GetHoverName());
            session.Set("Show Titles Above Players", "false");
            Assert.Equal("Ragnar", player.GetHoverName());
        }

        [Fact]
        public void OwnNameplateShowsTheTitleAboveTheHeadWhileOnScreen()
        {
            using Session session = new Session();
            session.ChooseNewBlood();

            Assert.Equal("Ragnar the New Blood", Nameplate.Find("Name").GetComponent<TMP_Text>().text);
            Assert.True(Nameplate.gameObject.activeSelf);
            // The plate shows only while its point is on screen: an offset of 100 hides it and 0.3
            // shows it again.
            session.Set("Own Nameplate Vertical Offset", "100");
            Assert.False(Nameplate.gameObject.activeSelf);
            session.Set("Own Nameplate Vertical Offset", "0.3");
            Assert.True(Nameplate.gameObject.activeSelf);
            Hud.instance.gameObject.SetActive(false);
            Session.Frames();
            // Hiding the game's HUD hides the plate once frames have run.
            Assert.False(Nameplate.gameObject.activeSelf);
            Hud.instance.gameObject.SetActive(true);
            session.Set("Show Own Nameplate", "false");
            Assert.False(Nameplate.gameObject.activeSelf);
        }

        [Fact]
        public void DumpListsEveryAchievementAfterTheFirstScan()
        {
            using Session session = new Session(cfg: "[90 - Diagnostics]\nWrite Achievement Dump On Initialize = true\n", unlocked: "Arrived");
            string dump = Path.Combine(session.ModFolder, "achievement_dump.txt");
            // No dump exists before the first scan, which spawning the character starts.
            Assert.False(File.Exists(dump));

            session.Spawn("Ragnar");

            string text = File.ReadAllText(dump);
            // Splitting gives one more piece than there are markers, so this counts the StableKey=
            // entries: one per vanilla achievement.
            Assert.Equal(53, text.Split("StableKey=").Length - 1);
            // One entry for an unlocked achievement, with its keys in this order.
            Assert.Contains("StableKey=id:Arrived\nInternalId=Arrived\nPlatformId=Arrived\nNameTextId=$ach_arrived\nDisplayName=$ach_arrived\nUnlocked=True\n", text);
        }

        [Fact]
        public void DisablingAtRunTimeClearsTheTitleAndEnablingBringsItBack()
        {
            using Session session = new Session();
            Player player = session.ChooseNewBlood();

            session.Set("Enabled", "false");
            // Disabling at run time clears the active title, hides the nameplate and restores the
            // plain hover name.
            Assert.Equal(string.Empty, TitleRuntime.ActiveTitleId);
            Assert.False(Nameplate.gameObject.activeSelf);
            Assert.Equal("Ragnar", player.GetHoverName());

            session.Set("Enabled", "true");
            // Enabling again brings back the character's stored choice.
            Assert.Equal("Ragnar the New Blood", player.GetHoverName());
            Assert.Equal("Ragnar the New Blood", Nameplate.Find("Name").GetComponent<TMP_Text>().text);
        }

        [Fact]
        public void QuitPublishesAnEmptyTitleClosesThePopupAndUndoesThePatches()
        {
            using Session session = new Session();
            Player player = session.ChooseNewBlood();
            session.Unlock("Boss1Eikthyr");
            session.Click("Boss1Eikthyr");
            // The stack is kept so that it can still be checked after the quit.
            System.Collections.Generic.Stack<PopupBase> popups = UnifiedPopup.instance.popupStack;
            Assert.Single(popups);
            ZDO zdo = player.m_nview.GetZDO();

            session.Quit();

            // Quitting closes the open confirmation popup, writes an empty title into the ZDO and
            // removes the postfixes, yet the saved choice stays on disk.
            Assert.Empty(popups);
            Assert.Equal(string.Empty, zdo.GetString(TitleNetwork.ZdoTitleKey, null));
            Assert.Empty(Harmony.GetPatchInfo(typeof(Player).GetMethod("GetHoverName")).Postfixes);
            Assert.Contains("\tbmV3Ymxvb2Q=", File.ReadAllText(Path.Combine(session.ModFolder, "character_titles.v1.tsv")));
        }
    }
}
