using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PEAK_Tool_Belt.Tests
{
    /// <summary>
    /// The stand-in game with the plugin loaded once in this test process, as the loader adds it.
    /// Tests that need a fresh process use Host instead.
    /// </summary>
    public sealed class Game
    {
        private static bool _started;

        public Game()
        {
            if (_started) return;
            _started = true;
            string root = Path.Combine(Path.GetTempPath(), "ptb-inproc-" + Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = Path.Combine(root, "config");
            Paths.PluginPath = Path.Combine(root, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            GameWorld.Boot();
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            Engine.RunFrame();
        }

        /// <summary>A play scene freshly loaded, default belt, no room, no keys held.</summary>
        public void Fresh(string scene = "Airport")
        {
            PhotonNetwork.LeaveRoom();
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode))) Engine.SetKey(key, false);
            Engine.RunFrame();
            BeltStore.ResetDefaults();
            SceneManager.LoadScene("Title");
            SceneManager.LoadScene(scene);
            Engine.Wait(0.5f);
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<Game> { }
}
