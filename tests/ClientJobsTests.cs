using System.Linq;
using RoR2;
using Xunit;

namespace ArenaPvP.Tests
{
    // The client's side of J5, J7, J8, J9, J13 and J16: this process hosts, `spawnclient` starts a second process of the
    // example that joins over loopback, and `client: LINE` lines drive it. Messages cross only as bytes on the socket.
    public class ClientJobsTests
    {
        static string Client(string output) =>
            string.Join("\n", output.Split('\n').Where(l => l.StartsWith("  [client] ")).Select(l => l.Substring(11)));
        static string Host(string output) => string.Join("\n", output.Split('\n').Where(l => !l.StartsWith("  [client] ")));

        [Fact]
        public void AJoinedClientVotesViewsTheHostsRulesPicksARewardAndVotesAtTheEnd()
        {
            ExampleHost.Start();
            try
            {
                string output = ExampleHost.Run("join Alice", "set 02 FFA/Kills to win = 2", "set 02 FFA/Warmup seconds = 0",
                    "set 02 FFA/Anti-one-shot protection = false", "set 02 FFA/Spawn protection seconds = 0", "spawnclient Carol",
                    "difficulty Arena", "wait 0.5", "client: wait 0.5", "client: players");
                Assert.Contains("[Chat] Carol connected.", Host(output));
                Assert.Contains("Alice no body\nCarol no body", Client(output));

                // J7: the client's mode vote (0x7002) is counted by the host; a vote sent for Alice, whom the client does not own, is not;
                // Alice's FFA vote ties with it and the tie takes the default mode (FFA), on both screens.
                output = ExampleHost.Run("client: click Teams", "client: forge Alice", "client: click KOTH", "client: forge Carol", "click FFA",
                    "wait 0.5", "screen", "client: wait 0.5", "client: screen");
                Assert.Contains("now sending as Alice", Client(output));
                foreach (string screen in new[] { Host(output), Client(output) })
                {
                    Assert.Contains("Mode vote · FFA", screen);
                    Assert.Contains("Teams / 1 vote", screen);
                    Assert.Contains("[button] KOTH / 0 votes", screen);
                }

                // J8: the host's map vote shows on the client's grid; the client's vote reaches the host; a blacklisted map is not offered.
                output = ExampleHost.Run("key F4", "click Void Fields", "client: key F4", "client: click Bazaar", "client: click Commencement",
                    "wait 0.5", "screen", "client: wait 0.5", "client: screen", "key Escape", "client: key Escape");
                Assert.Contains("no such button", Client(output));
                Assert.Contains("[button] Commencement / 1 vote", Host(output));
                Assert.Contains("[button] Void Fields / 1 vote", Client(output));
                Assert.Contains("[button] [X] Commencement / 1 vote", Client(output));

                // J9 and J5: the host's settings read-only on the client, refreshed when the host changes one; the ban list viewed read-only.
                output = ExampleHost.Run("client: click Match settings", "client: click FFA", "client: wait 1", "client: click Kills to win > 2",
                    "set 02 FFA/Kills to win = 1", "press 02 FFA/Item blacklist", "click Syringe", "click Apply", "wait 0.5",
                    "client: wait 1", "client: screen", "client: click Item blacklist > View bans / limits", "client: click Crowbar",
                    "client: wait 0.2", "client: screen");
                string client = Client(output);
                Assert.Contains("no such button", client.Split("Host settings")[0]);
                Assert.Contains("Host settings · view only · synchronized", client);
                Assert.Contains("[button] Kills to win\n          [button] 1\n", client);
                Assert.Contains("Host settings - view only.", client);
                Assert.Contains("[button] Syringe\n          [button] Off\n", client);
                Assert.Contains("[button] Crowbar\n          [button] On\n", client);

                // J13: the reward picker opens on the client; the banned Syringe is not offered; its choice (0x7000) is granted by the host.
                output = ExampleHost.Run("client: key Escape", "client: key Escape", "launch", "wait 1", "client: wait 0.5", "client: click White",
                    "client: click Syringe", "client: click Crowbar", "inventory Carol");
                Assert.Matches("(?s)clicked.*no such button.*clicked", Client(output));
                Assert.Contains("What is your Command?", Client(output) + Client(ExampleHost.Run("client: screen")));
                Assert.Contains("[Chat] Carol picked up Crowbar", Host(output));
                Assert.Contains("items: Crowbar x1", Host(output));

                // J16: the result on the client; its continue and play-again votes (0x7006) are counted; Back to Lobby is the host's.
                output = ExampleHost.Run("kill Alice Carol", "wait 0.5", "client: wait 0.5", "client: screen", "client: click Back to Lobby",
                    "client: click Continue", "wait 0.5", "screen");
                Assert.Contains("Alice won with 1 kill", Client(output));
                Assert.Contains("no such button", Client(output));
                Assert.Contains("Continue: 1/2 · Play Again: 0/2", Host(output));
                output = ExampleHost.Run("client: click Play Again", "click Play Again", "wait 1", "client: wait 1", "client: screen");
                Assert.Contains("Arena run initialized", Client(output));
                Assert.Contains("LEADERBOARD · K / D / 1. Alice  0 / 0 / 2. Carol  0 / 0", Client(output));

                // J18: the bot controls are the host's; the client's pause menu (Esc, after the first closes its reward picker) has none.
                output = Client(ExampleHost.Run("client: key Escape", "client: key Escape", "client: screen"));
                Assert.Contains("[button] Resume", output);
                Assert.DoesNotContain("Arena bots", output);
            }
            finally
            {
                ClientPeer.Stop();
            }
        }
    }
}
