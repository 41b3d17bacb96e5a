/*
 * Runs a fresh Host process twice on the same game folder. The first run must seed the four
 * default belt entries, write a config with the listed default keys, and create the Presets
 * folder. The second run reads back the items file as edited between the runs.
 */
using System.IO;
using Xunit;

namespace PEAK_Tool_Belt.Tests
{
    public class LoadTests
    {
        [Fact]
        public void FirstRunSeedsDefaultsAndRestartReadsTheEditedFileBack()
        {
            using var host = new Host();
            string log = host.Run("quit");

            Assert.Contains("[Info   :PEAK Tool Belt] Belt list has 4 saved item(s).", log);
            Assert.Contains("Loaded 8 live items for the Tool Belt menu. Belt resolved 4 slot(s).", log);
            Assert.Contains("Open the menu with Left Ctrl + J.", log);
            string items = File.ReadAllText(host.ItemsFile);
            foreach (string pick in new[] { "{\"id\": 14, \"prefab\": \"Binoculars\", \"isProtected\": true, \"count\": 1}",
                                            "{\"id\": 15, \"prefab\": \"Bugle\", \"isProtected\": true, \"count\": 1}",
                                            "{\"id\": 23, \"prefab\": \"Compass\", \"isProtected\": true, \"count\": 1}",
                                            "{\"id\": 34, \"prefab\": \"Guidebook\", \"isProtected\": true, \"count\": 1}" })
                Assert.Contains(pick, items);
            string cfg = File.ReadAllText(host.CfgFile);
            // These are the default bindings and settings the other tests restore in their finally
            // blocks.
            foreach (string key in new[] { "OpenToolBelt = T", "MenuKey = J", "MenuModifier = LeftControl", "RequireMenuModifier = true",
                                           "ShowPauseMenuButton = false", "Columns = 5" })
                Assert.Contains(key, cfg);
            Assert.True(Directory.Exists(host.Presets));

            // The edited one-entry file must be read as is on restart and not replaced by the
            // defaults.
            File.WriteAllText(host.ItemsFile, "{\"version\": 2, \"items\": [{\"id\": 32, \"prefab\": \"Flare\", \"isProtected\": false, \"count\": 3}]}");
            log = host.Run("quit");

            Assert.Contains("Belt list has 1 saved item(s).", log);
            Assert.Contains("Belt resolved 1 slot(s).", log);
            Assert.Contains("\"prefab\": \"Flare\"", File.ReadAllText(host.ItemsFile));
        }
    }
}
