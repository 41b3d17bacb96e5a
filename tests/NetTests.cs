using System.Text.RegularExpressions;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace PEAK_Tool_Belt.Tests
{
    [Collection("game")]
    public class NetTests
    {
        private const string Request = "[\"telvedex.PEAK_Tool_Belt\",2,2]";
        private readonly Game _game;

        public NetTests(Game game) { _game = game; }

        [Fact]
        public void MasterSendsItsListAndClientUsesTheHostListOnlyOnceItAnswers()
        {
            using var host = new Host();
            string log = host.Run("scene Airport", "join master", "newplayer", "wait 0.6", "recv 2 165 " + Request,
                "press LeftControl J", "click Item_Flare/CheckBox", "click Item_Lantern/CheckBox", "wait 0.3", "press Escape", "leave",
                "join client", "down T", "frames 3", "up T", "wait 2.1",
                "recv 3 165 [\"telvedex.PEAK_Tool_Belt\",2,1,[60],[false],[\"TrailMix\"],[3]]",
                "recv 1 165 [\"telvedex.PEAK_Tool_Belt\",2,1,[32],[false],[\"Flare\"],[3]]",
                "down T", "frames 3", "screen", "up T", "leave", "down T", "frames 3", "screen", "up T",
                "join client", "wait 12.5");

            string defaults = "[\"telvedex.PEAK_Tool_Belt\",2,1,[14,15,23,34],[true,true,true,true],[\"Binoculars\",\"Bugle\",\"Compass\",\"Guidebook\"],[1,1,1,1]]";
            // On joining, 0.5 s after a player joins, and in answer to a request; one send for two quick edits.
            Assert.Equal(3, Regex.Matches(log, Regex.Escape("[net] event 165 to Others: " + defaults)).Count);
            Assert.Single(Regex.Matches(log, Regex.Escape("[net] event 165 to Others: [\"telvedex.PEAK_Tool_Belt\",2,1,[14,15,23,32,34,42]")));
            // The client asks on joining and again after 2 s; its belt stays shut until the master answers.
            string client = log.Substring(log.IndexOf("to MasterClient", System.StringComparison.Ordinal));
            Assert.StartsWith("to MasterClient: " + Request + "\n[net] event 165 to MasterClient: " + Request + "\n[Info   :PEAK Tool Belt] Host tool belt config applied.", client);
            Assert.Contains("Opened tool belt (1 item(s))", client);
            Assert.Contains("ToolBeltSlot_0/Icon: icon Flare", client);
            Assert.DoesNotContain("icon TrailMix", client);
            Assert.Contains("Opened tool belt (6 item(s))", client);
            Assert.Contains("[Warning:PEAK Tool Belt] Host does not appear to have PEAK Tool Belt", client);
        }

        [Fact]
        public void ClientTakesConfigFromTheCurrentMasterOnlyAndDropsItOnBecomingMaster()
        {
            _game.Fresh();
            PhotonNetwork.JoinRoom(false);
            Receive(1, "other.mod", 2, new[] { 32 });
            Receive(1, Plugin.EventMagic, 1, new[] { 32 });
            Receive(2, Plugin.EventMagic, 2, new[] { 32 });
            Assert.False(BeltStore.HostControls);
            Assert.False(Plugin.CanUseBelt());

            // Ids out of range are kept as 0 and resolve by prefab name; missing counts read as 1.
            PhotonNetwork.Receive(1, 165, new object[] { Plugin.EventMagic, 2, (byte)1, new[] { 70000, 15 }, new[] { false, true }, new[] { "Flare", "Bugle" } });
            Assert.True(BeltStore.HostControls);
            Assert.True(Plugin.CanUseBelt());
            Assert.Equal(new ushort[] { 0, 15 }, new[] { BeltStore.Active[0].ItemId, BeltStore.Active[1].ItemId });
            Assert.Equal(1, BeltStore.Active[0].Count);
            Assert.Equal(2, ToolBeltItems.VisibleCount);
            BeltStore.ClearAll();
            Assert.Equal(2, BeltStore.Active.Count);

            PhotonNetwork.SwitchMaster(2);
            Assert.False(BeltStore.HostControls);
            Assert.Equal(4, ToolBeltItems.VisibleCount);
            PhotonNetwork.LeaveRoom();
        }

        private static void Receive(int sender, string mod, int version, int[] ids) =>
            PhotonNetwork.Receive(sender, 165, new object[] { mod, version, (byte)1, ids, new[] { false }, new[] { "Flare" }, new[] { 3 } });
    }
}
