/*
 * Runs the belt as a player would, through a separate Host process per test. Each process starts
 * with a file holding protected Binoculars and one unprotected Flare, then is driven by a script
 * of commands. The tests check the printed screen and inventory dumps: releasing or clicking over
 * the Flare slot gives the Flare and removes that slot, and loading the next level restocks it.
 */
using System.IO;
using Xunit;

namespace PEAK_Tool_Belt.Tests
{
    /// <summary>J2, J3, J5 as a player runs them: the example host in its own process.</summary>
    public class BeltTakeTests
    {
        /// <summary>
        /// There is only one Flare copy, so taking it uses the entry up and slot 1 is gone from the
        /// rebuilt HUD.
        /// </summary>
        private const string BinocularsAndOneFlare =
            "{\"version\": 2, \"items\": [{\"id\": 14, \"prefab\": \"Binoculars\", \"isProtected\": true, \"count\": 1}," +
            "{\"id\": 32, \"prefab\": \"Flare\", \"isProtected\": false, \"count\": 1}]}";

        private static Host WithBelt()
        {
            var host = new Host();
            File.WriteAllText(host.ItemsFile, BinocularsAndOneFlare);
            return host;
        }

        [Fact]
        public void ReleasingTheBeltKeyOverASlotGivesThatItemAndUsesUpItsCopy()
        {
            using Host host = WithBelt();
            // Splitting on "cursor:" separates the output up to the first screen dump's cursor
            // line from everything after it: the inventory and the second screen.
            string[] screens = host.Run("scene Airport", "down T", "frames 2", "enter ToolBeltSlot_1", "screen",
                "up T", "frames 2", "inventory", "wait 0.5", "down T", "frames 2", "screen").Split("cursor:");

            Assert.Contains("ToolBeltSlot_0/Icon: icon Binoculars\n", screens[0]);
            Assert.Contains("ToolBeltSlot_1/Icon: icon Flare (96x96)", screens[0]);
            Assert.Contains("ToolBeltSlot_1/Name: \"Flare\"", screens[0]);
            // Only the hovered slot shows a Name line.
            Assert.DoesNotContain("ToolBeltSlot_0/Name", screens[0]);
            Assert.Contains("held: Flare {", screens[1]);
            // The taken Flare goes to the first pocket and is marked [belt], and the second pocket
            // stays empty.
            Assert.Matches(@"pocket 1: Flare \{\w+\} \[belt\]\npocket 2: empty", screens[1]);
            Assert.Contains("ToolBeltSlot_0/Icon: icon Binoculars", screens[1]);
            Assert.DoesNotContain("ToolBeltSlot_1", screens[1]);
        }

        [Fact]
        public void ClickingASlotGivesTheItemAndKeepsTheRebuiltBeltOpen()
        {
            using Host host = WithBelt();
            // A click gives the Flare but leaves the belt open. The rebuilt belt has no slot 1 and
            // the cursor stays free.
            string log = host.Run("scene Airport", "down T", "frames 2", "click ToolBeltSlot_1", "screen", "inventory");

            Assert.Contains("ToolBeltSlot_0/Name: \"Binoculars\"", log);
            Assert.DoesNotContain("ToolBeltSlot_1", log);
            Assert.Contains("cursor: free, visible", log);
            Assert.Contains("pocket 1: Flare {", log);
        }

        [Fact]
        public void EnteringTheNextLevelRestocksWhatWasUsed()
        {
            using Host host = WithBelt();
            string log = host.Run("scene Airport", "down T", "frames 2", "enter ToolBeltSlot_1", "up T", "frames 2",
                "scene Level_1", "down T", "frames 2", "screen");

            Assert.Contains("Tool belt restocked (Level_1) with 2 item(s).", log);
            // The search starts from "(Level_1)", so the Opened line must come after the restock
            // message.
            Assert.Contains("Opened tool belt (2 item(s)).", log.Substring(log.IndexOf("(Level_1)")));
            Assert.Contains("ToolBeltSlot_1/Icon: icon Flare", log);
        }
    }
}
