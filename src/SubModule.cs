/*
 * Wires the add-on into the game's module lifecycle. At startup it installs NativePack and patches
 * two helper types. It starts the interface extensions and the remaining runtime patches once a
 * game has its text manager. It adds the store, the Life behavior and the age model only to
 * campaigns, ticks the editor each frame, and clears campaign state when a game ends. StudioLog
 * appends lines with timestamps to a log file and never throws.
 */
using System;
using System.Reflection;
using System.Linq;
using System.Collections.Generic;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Core;
using TaleWorlds.CampaignSystem;
using Bannerlord.UIExtenderEx;
using HarmonyLib;

namespace DRADATO.CharacterStudio
{
    public sealed class SubModule : MBSubModuleBase
    {
        UIExtender _ui;
        Harmony _harmony;
        bool _runtimeReady;
        /// <summary>
        /// Types already patched, so each type is patched once even though several callers reach
        /// PatchType.
        /// </summary>
        readonly HashSet<Type> _patchedTypes = new HashSet<Type>();

        protected override void OnSubModuleLoad()
        {
            base.OnSubModuleLoad();
            StudioLog.Info("Character Studio 1.0.2 loaded. Native 1.5.7 build 125802.");
        }

        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            base.OnBeforeInitialModuleScreenSetAsRoot();
            NativePack.Install();
            PatchType(typeof(SavePreviewSex).GetNestedType("SkinSex", BindingFlags.NonPublic));
            PatchType(typeof(SavePreviewSex).GetNestedType("PreviewScope", BindingFlags.NonPublic));
        }

        void PatchType(Type type)
        {
            if (_patchedTypes.Contains(type)) return;
            // The Harmony instance is created lazily on the first patch and then reused.
            if (_harmony == null) _harmony = new Harmony("dradato.characterstudio");
            _harmony.CreateClassProcessor(type).Patch();
            _patchedTypes.Add(type);
        }

        void InitializeRuntime(Game game)
        {
            // Runs at most once. It waits until the game has a GameTextManager and returns early
            // until then. For that reason it is called from both OnGameStart and
            // OnGameInitializationFinished, and whichever call first finds the manager does the
            // setup.
            if (_runtimeReady || game?.GameTextManager == null) return;
            _ui = UIExtender.Create("RenbeVo");
            _ui.Register(Assembly.GetExecutingAssembly());
            _ui.Enable();
            // PreserveGeneratedBodyProportions is patched before the scan. When the scan finds it
            // again, the _patchedTypes check skips it.
            PatchType(typeof(PreserveGeneratedBodyProportions));
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes())
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Any()) PatchType(type);
            _runtimeReady = true;
            StudioLog.Info("Runtime patches initialized after native resources and game texts.");
        }

        protected override void OnGameStart(Game game, IGameStarter starter)
        {
            base.OnGameStart(game, starter);
            InitializeRuntime(game);
            var campaign = starter as CampaignGameStarter;
            // Behaviors and the model are added only for campaign games.
            if (campaign != null)
            {
                campaign.AddBehavior(new StudioStore());
                campaign.AddBehavior(new Life());
                campaign.AddModel(new StudioAgeModel());
            }
        }

        public override void OnGameInitializationFinished(Game game)
        {
            InitializeRuntime(game);
            base.OnGameInitializationFinished(game);
        }

        protected override void OnApplicationTick(float dt)
        {
            base.OnApplicationTick(dt);
            Editor.Tick(dt);
        }

        public override void OnGameEnd(Game game)
        {
            // The editor's campaign state is closed before the store is reset, and the store is
            // reset before the morphs.
            Editor.EndCampaign();
            StudioStore.Reset();
            Morphs.Reset();
            base.OnGameEnd(game);
        }
    }

    static class StudioLog
    {
        static readonly object Gate = new object();
        internal static void Info(string text)
        {
            try
            {
                string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "Mount and Blade II Bannerlord", "Configs", "ModLogs");
                System.IO.Directory.CreateDirectory(folder);
                // The lock makes appends from different threads write one after another, so lines
                // are not interleaved.
                lock (Gate)
                    System.IO.File.AppendAllText(System.IO.Path.Combine(folder, "RenbeVo.log"),
                        DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
            }
            catch { }
        }
        internal static void Error(string text, Exception error) { Info(text + ": " + error); }
    }
}
