using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PEAK_Tool_Belt.Tests
{
    /// <summary>Runs the example host as its own process (a fresh game start) on a game folder and a script; fails on a "! " line.</summary>
    internal sealed class Host : IDisposable
    {
        public Host()
        {
            Game = Path.Combine(Path.GetTempPath(), "ptb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Config);
        }

        public string Game { get; }
        public string Config => Path.Combine(Game, "BepInEx", "config");
        public string ItemsFile => Path.Combine(Config, "telvedex.PEAK_Tool_Belt.items.json");
        public string CfgFile => Path.Combine(Config, "telvedex.PEAK_Tool_Belt.cfg");
        public string Presets => Path.Combine(Game, "BepInEx", "plugins", "PEAK_Tool_Belt", "Presets");

        public string Run(params string[] commands)
        {
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" \"" + Game + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using Process process = Process.Start(info);
            process.StandardInput.Write(string.Join("\n", commands) + "\n");
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A "! " line is a command that found nothing or threw: no step may pass unseen.
            Assert.DoesNotContain("\n! ", "\n" + output);
            return output;
        }

        public void Dispose()
        {
            try { Directory.Delete(Game, true); }
            catch (IOException) { }
        }
    }
}
