using System.Linq;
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
            string log = host.Run("scene Airport", "join master", "newplayer", "wait 0.4", "screen", "wait 0.2", "recv 2 165 " + Request,
                "press LeftControl J", "click Item_Flare/CheckBox", "click Item_Lantern/CheckBox", "wait 0.3", "press Escape", "leave",
                "join client", "down T", "frames 3", "up T", "wait 2.1",
                "recv 3 165 [\"telvedex.PEAK_Tool_Belt\",2,1,[60],[false],[\"TrailMix\"],[3]]",
                "recv 1 165 [\"telvedex.PEAK_Tool_Belt\",2,1,[32],[false],[\"Flare\"],[3]]",
                "down T", "frames 3", "screen", "up T", "press LeftControl J", "screen", "press Escape", "master 2", "down T", "frames 3", "screen", "up T",
                "join client", "wait 12.5");

            string defaults = "[\"telvedex.PEAK_Tool_Belt\",2,1,[14,15,23,34],[true,true,true,true],[\"Binoculars\",\"Bugle\",\"Compass\",\"Guidebook\"],[1,1,1,1]]";
            // On joining, 0.5 s after a player joins, and in answer to a request.
            Assert.Equal(3, Regex.Matches(log, Regex.Escape("[net] event 165 to Others: " + defaults)).Count);
            // Only the send on joining comes before 0.5 s have passed since the player joined.
            Assert.Single(Regex.Matches(log.Substring(0, log.IndexOf("cursor: ")), Regex.Escape("[net] event 165")));
            // After two quick edits (none after the first alone), and again when the client becomes master.
            Assert.Equal(2, Regex.Matches(log, Regex.Escape("[net] event 165 to Others: [\"telvedex.PEAK_Tool_Belt\",2,1,[14,15,23,32,34,42]")).Count);
            Assert.Equal(5, Regex.Matches(log, Regex.Escape("[net] event 165 to Others")).Count);
            // The client asks on joining and again after 2 s; its belt stays shut until the master answers.
            string client = log.Substring(log.IndexOf("to MasterClient", System.StringComparison.Ordinal));
            Assert.StartsWith("to MasterClient: " + Request + "\n[net] event 165 to MasterClient: " + Request + "\n[Info   :PEAK Tool Belt] Host tool belt config applied.", client);
            Assert.Contains("Opened tool belt (1 item(s))", client);
            Assert.Contains("ToolBeltSlot_0/Icon: icon Flare", client);
            Assert.DoesNotContain("icon TrailMix", client);
            // The menu is locked, with its help line and the count of the host list.
            Assert.Contains("Panel/Help: \"The host controls which items are on the belt.", client);
            Assert.Contains("Panel/Count: \"1 item on the belt  ·  8 in the game\"", client);
            Assert.Contains("CheckHold/CheckBox: [x] (locked)", client);
            Assert.Contains("Opened tool belt (6 item(s))", client);
            Assert.Contains("[Warning:PEAK Tool Belt] Host does not appear to have PEAK Tool Belt", client);
        }

        [Fact]
        public void BeltInARoomNeedsTheCurrentMastersList()
        {
            _game.Fresh();
            Assert.True(Plugin.CanUseBelt());
            PhotonNetwork.JoinRoom(true);
            Assert.True(Plugin.CanUseBelt());
            PhotonNetwork.JoinRoom(false);
            Receive(1, "other.mod", 2);
            Receive(1, Plugin.EventMagic, 1);
            Assert.False(BeltStore.HostControls);
            Assert.False(Plugin.CanUseBelt());

            Receive(1, Plugin.EventMagic, 2);
            Assert.True(BeltStore.HostControls);
            Assert.True(Plugin.CanUseBelt());
            Assert.Equal(1, ToolBeltItems.VisibleCount);
            Assert.Equal(4, BeltStore.LocalCount);
            // A new master that is not this player: the belt waits for its answer.
            PhotonNetwork.SwitchMaster(3);
            Assert.False(Plugin.CanUseBelt());
            PhotonNetwork.LeaveRoom();
            Assert.True(Plugin.CanUseBelt());
            Assert.False(BeltStore.HostControls);
            Assert.Equal(4, ToolBeltItems.VisibleCount);
        }

        [Fact]
        public void HostListKeepsWhatItCanOfShortOrPartialPayloads()
        {
            _game.Fresh();
            PhotonNetwork.JoinRoom(false);
            PhotonNetwork.Receive(1, 165, new object[] { Plugin.EventMagic, 2 });
            Assert.False(BeltStore.HostControls);
            // No names: an empty host list, so the belt has nothing.
            PhotonNetwork.Receive(1, 165, new object[] { Plugin.EventMagic, 2, (byte)1, new[] { 32 }, new[] { false } });
            Assert.True(BeltStore.HostControls);
            Assert.Empty(BeltStore.Active);
            Assert.Equal(0, ToolBeltItems.VisibleCount);

            // Ids out of range are kept as 0 and resolve by prefab name; short flag, name and
            // count arrays give defaults, and counts are clamped.
            PhotonNetwork.Receive(1, 165, new object[] { Plugin.EventMagic, 2, (byte)1, new[] { 70000, -1, 15, 42 },
                new[] { true }, new[] { "Flare", "Lantern", "" }, new[] { 150, 0 } });
            Assert.Equal(new ushort[] { 0, 0, 15, 42 }, BeltStore.Active.Select(p => p.ItemId));
            Assert.Equal(new[] { true, false, false, false }, BeltStore.Active.Select(p => p.Protected));
            Assert.Equal(new[] { 99, 1, 1, 1 }, BeltStore.Active.Select(p => p.Count));
            Assert.Equal(new[] { "Flare", "Lantern", "Bugle", "Lantern" }, ToolBeltItems.Visible.Select(e => e.PrefabName));
            PhotonNetwork.LeaveRoom();
        }

        private static void Receive(int sender, string mod, int version) =>
            PhotonNetwork.Receive(sender, 165, new object[] { mod, version, (byte)1, new[] { 32 }, new[] { false }, new[] { "Flare" }, new[] { 3 } });
    }
}
