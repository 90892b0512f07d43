/*
 * Checks how RobloxMonitor fetches a game's title and a player's name over HTTP. Each test points
 * BABYCHAT_ROBLOX_URL or BABYCHAT_USERS_URL at a listener from Serve. That listener answers one
 * GET with a fixed body, or 404 for any other path.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BabyChat;
using Xunit;

namespace BabyChat.Tests
{
    public class WebLookupTests : IDisposable
    {
        public void Dispose()
        {
            // This keeps a later test from reaching a listener that has already stopped.
            Environment.SetEnvironmentVariable("BABYCHAT_ROBLOX_URL", null);
            Environment.SetEnvironmentVariable("BABYCHAT_USERS_URL", null);
        }

        /// <summary>
        /// Answers one request on 127.0.0.1: the body for a GET of the path, else 404. Returns the
        /// base address.
        /// </summary>
        private static string Serve(string path, string body)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                var buffer = new byte[8192];
                string request = Encoding.ASCII.GetString(buffer, 0, await stream.ReadAsync(buffer));
                // The space after the path makes any longer path, such as one with a query, count
                // as not found.
                bool found = request.StartsWith($"GET {path} ");
                byte[] content = Encoding.UTF8.GetBytes(found ? body : "");
                string head = $"HTTP/1.1 {(found ? "200 OK" : "404 Not Found")}\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(content);
                listener.Stop();
            });
            return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        }

        /// <summary>
        /// The title attribute wins over the text. The text has its white space collapsed and its
        /// entities decoded, and a page without a game-name h1 gives the fixed unknown-game text.
        /// </summary>
        [Theory]
        [InlineData("<h1 class=\"game-name\" title=\"Adopt &amp; Me\">Adopt</h1>", "Adopt & Me")]
        [InlineData("<h1 class=\"game-name\">\n  Tower  &amp;\n  Defense </h1>", "Tower & Defense")]
        [InlineData("<h2>Tower</h2>", "Неизвестная игра")]
        public async Task TakesTheGameTitleFromThePage(string page, string title)
        {
            Environment.SetEnvironmentVariable("BABYCHAT_ROBLOX_URL", Serve("/games/123/", $"<html><body>{page}</body></html>"));
            var monitor = new RobloxMonitor();

            await monitor.FetchGameName("123");

            Assert.Equal(title, monitor.GameName);
        }

        [Fact]
        public async Task FallsBackWhenTheTitleCannotBeFetched()
        {
            Environment.SetEnvironmentVariable("BABYCHAT_ROBLOX_URL", Serve("/games/999/", "<h1 class=\"game-name\">Other</h1>"));
            var monitor = new RobloxMonitor();

            // Only /games/999/ is served, so the request for 123 gets a 404, and the name falls
            // back to one built from the place number.
            await monitor.FetchGameName("123");
            Assert.Equal("Игра #123", monitor.GameName);

            // An empty place gives "ROBLOX"; the listener has already stopped after answering the
            // first request.
            await monitor.FetchGameName("");
            Assert.Equal("ROBLOX", monitor.GameName);
        }

        /// <summary>
        /// displayName is preferred over name. A body with neither, or a 404 for the asked id,
        /// gives "User_" followed by that id.
        /// </summary>
        [Theory]
        [InlineData("/v1/users/42", "{\"name\":\"builder\",\"displayName\":\"Builder\"}", "Builder")]
        [InlineData("/v1/users/42", "{\"name\":\"builder\"}", "builder")]
        [InlineData("/v1/users/42", "{\"id\":42}", "User_42")]
        [InlineData("/v1/users/7", "{\"name\":\"builder\"}", "User_42")]
        public async Task TakesThePlayerNameFromTheUsersService(string path, string json, string name)
        {
            Environment.SetEnvironmentVariable("BABYCHAT_USERS_URL", Serve(path, json));

            Assert.Equal(name, await new RobloxMonitor().GetUsername("42"));
        }
    }
}
