/*
 * Checks the labels that RefreshServerAsync sets from the relay's /health reply, once with a relay
 * running and once with none.
 */
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SurrounDeadOnline.Tests
{
    public class ServerStatusTests
    {
        [Fact]
        public async Task OnlineRelayShowsItsPlayerCount()
        {
            var form = Harness.NewForm();
            using (Relay relay = new Relay())
            {
                relay.Join("p_one", "One");
                // The one joined player is reported as onlinePlayers 1 against maxPlayers 32.
                await (Task)Harness.Call(form, "RefreshServerAsync");
            }
            Assert.Equal("● SERVER ONLINE", Harness.Get<Label>(form, "serverLabel").Text);
            Assert.Equal("Players online: 1 / 32", Harness.Get<Label>(form, "playersLabel").Text);
        }

        [Fact]
        public async Task UnreachableRelayShowsOffline()
        {
            var form = Harness.NewForm();
            // No relay listens on Harness.RelayPort here, so the request fails.
            await (Task)Harness.Call(form, "RefreshServerAsync");
            Assert.Equal("● SERVER OFFLINE", Harness.Get<Label>(form, "serverLabel").Text);
            Assert.Equal("Players online: --", Harness.Get<Label>(form, "playersLabel").Text);
        }
    }
}
