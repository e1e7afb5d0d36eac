using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RenbeVo.Host;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade.GauntletUI.BodyGenerator;
using TaleWorlds.MountAndBlade.View.Screens;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;
using Xunit;

// Harmony patches are process-wide: the module is loaded once and every test plays through it in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenbeVo.Tests
{
    /// <summary>The one host of the test process, started with HOME in a temporary folder.</summary>
    internal static class Play
    {
        private static readonly StringWriter Output = new StringWriter();
        internal static readonly string Home = Path.Combine(Path.GetTempPath(), "renbevo-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly string StartOutput;
        internal static readonly GameHost Host;

        /// <summary>The add-on's own name, as the title of its chooser shows it.</summary>
        internal static readonly string Title;

        static Play()
        {
            Directory.CreateDirectory(Home);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(Home, true);
            Environment.SetEnvironmentVariable("HOME", Home);
            Host = new GameHost(Output);
            Host.Start();
            StartOutput = Take();
            Title = Regex.Match(Run("key F7"), "^== (.+) ==", RegexOptions.Multiline).Groups[1].Value;
            InformationManager.CloseInquiry();
        }

        /// <summary>The add-on's config folder: Configs in the game's folder under the documents.</summary>
        internal static string Documents { get { return Path.Combine(Directory.GetDirectories(Path.Combine(Home, "Documents")).Single(), "Configs"); } }

        private static string Take()
        {
            string text = Output.ToString().Replace("\r", "");
            Output.GetStringBuilder().Clear();
            return text;
        }

        /// <summary>The add-on's log.</summary>
        internal static string Log { get { return File.ReadAllText(Path.Combine(Documents, "ModLogs", "RenbeVo.log")); } }

        /// <summary>The view of the face generator on top of the screens.</summary>
        internal static BodyGeneratorView View { get { return (BodyGeneratorView)((IFaceGeneratorScreen)ScreenManager.TopScreen).Handler; } }

        /// <summary>The character, hero or troop template, with the given id.</summary>
        internal static CharacterObject Character(string id) { return MBObjectManager.Instance.GetObject<CharacterObject>(id); }

        /// <summary>A body with build 0.7, as the BodyProperties element that the clipboard and the saves carry.</summary>
        internal static string BodyXml(string key, string age = "30", string weight = "0.2")
        {
            return "<BodyProperties version=\"4\" age=\"" + age + "\" weight=\"" + weight + "\" build=\"0.7\" key=\"" + key + "\" />";
        }

        /// <summary>Types each line into the host and returns what it printed.</summary>
        internal static string Run(params string[] lines)
        {
            foreach (string line in lines) Host.Execute(line);
            return Take();
        }

        /// <summary>A fresh campaign, with no inquiry or screen left open.</summary>
        internal static string Fresh(params string[] lines)
        {
            InformationManager.CloseInquiry();
            Run("new");
            return Run(lines);
        }
    }
}
