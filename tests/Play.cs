using System;
using System.IO;
using RenbeVo.Host;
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

        static Play()
        {
            Directory.CreateDirectory(Home);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(Home, true);
            Environment.SetEnvironmentVariable("HOME", Home);
            Host = new GameHost(Output);
            Host.Start();
            StartOutput = Take();
        }

        internal static string Documents { get { return Path.Combine(Home, "Documents", "Mount and Blade II Bannerlord", "Configs"); } }

        private static string Take()
        {
            string text = Output.ToString();
            Output.GetStringBuilder().Clear();
            return text;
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
            TaleWorlds.Library.InformationManager.CloseInquiry();
            Run("new");
            return Run(lines);
        }
    }
}
