/*
 * Checks how the module starts inside the shared host. It covers the version line in the log and
 * the start output, the campaign behaviors and age model it registers, and that patches owned by
 * its Harmony id are applied once however many games start. It also covers OnGameStart on a bare
 * Game and that ending a game resets the stored name change.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ComponentInterfaces;
using TaleWorlds.CampaignSystem.GameComponents;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.MountAndBlade.ViewModelCollection.FaceGenerator;
using Xunit;

namespace RenbeVo.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheModuleStartsTheWayTheGameStartsIt()
        {
            Assert.Contains(Play.Title + " 1.0.2 loaded.", Play.Log);
            // Startup logs the appearance-engine exception and still goes on to the campaign with
            // main_hero.
            Assert.Matches("OnBeforeInitialModuleScreenSetAsRoot: InvalidOperationException: The native appearance engine is not loaded\\.\\s+Campaign: main_hero", Play.StartOutput);
            Play.Fresh();
            var behaviors = Play.Host.Starter.CampaignBehaviors.Select(b => b.GetType().Name).ToList();
            Assert.Contains("StudioStore", behaviors);
            Assert.Contains("Life", behaviors);
            AgeModel age = Campaign.Current.Models.AgeModel;
            Assert.Equal("StudioAgeModel", age.GetType().Name);
            // The module's age model wraps the default one as its BaseModel.
            Assert.IsType<DefaultAgeModel>(age.BaseModel);
        }

        [Fact]
        public void EachPatchClassIsAppliedOnceWhateverTheNumberOfGames()
        {
            Play.Fresh();
            Play.Fresh();
            // Counts prefixes and postfixes on a method that belong to the module's Harmony id;
            // two fresh games must still leave one.
            int Owned(System.Reflection.MethodBase method) => Harmony.GetPatchInfo(method).Postfixes.Concat(Harmony.GetPatchInfo(method).Prefixes).Count(p => p.owner == "dradato.characterstudio");
            Assert.Equal(1, Owned(AccessTools.Method(typeof(FaceGenVM), "Refresh")));
            Assert.Equal(1, Owned(AccessTools.Method(typeof(MBAgentVisuals), "FillEntityWithBodyMeshesWithoutAgentVisuals")));
            Assert.Equal(1, Owned(AccessTools.Method(typeof(MBBodyProperties), "GetRandomBodyProperties")));
            Assert.Single(Regex.Matches(Play.Log, "Runtime patches initialized"));
        }

        [Fact]
        public void AGameWithoutItsTextsYetGetsTheCampaignPartsButNoPatches()
        {
            // The submodule is found by reflection because the tests do not reference its type,
            // and the protected OnGameStart is invoked through AccessTools.
            Type type = AppDomain.CurrentDomain.GetAssemblies().Single(a => a.GetName().Name == "RenbeVo").GetType("DRADATO.CharacterStudio.SubModule");
            var module = (MBSubModuleBase)Activator.CreateInstance(type);
            var starter = new CampaignGameStarter();
            string before = Play.Log;
            AccessTools.Method(typeof(MBSubModuleBase), "OnGameStart").Invoke(module, new object[] { new Game(), starter });
            Assert.Equal(new[] { "StudioStore", "Life" }, starter.CampaignBehaviors.Select(b => b.GetType().Name));
            Assert.Equal("StudioAgeModel", starter.Models.Single().GetType().Name);
            // An unchanged log shows that no patch initialization ran for this game.
            Assert.Equal(before, Play.Log);
        }

        [Fact]
        public void GameEndResetsTheStore()
        {
            Assert.Contains("Character renamed to Bran.", Play.Fresh("key F7", "1", "3", "Bran"));
            // After the game ends, the menu shows the original name and no undo entry.
            string menu = Play.Run("end", "key F7", "1");
            Assert.Contains("Aldric Stonehall — " + Play.Title, menu);
            Assert.DoesNotContain("Undo last name change", menu);
        }
    }
}
