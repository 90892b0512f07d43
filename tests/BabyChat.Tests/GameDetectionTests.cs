using System;
using System.IO;
using System.Threading.Tasks;
using BabyChat;
using Xunit;

// The tests point LocalApplicationData and the web addresses at their own places through
// environment variables, so they must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BabyChat.Tests
{
    public class GameDetectionTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "babychat-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public GameDetectionTests()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        private string Storage => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "LocalStorage");

        private void Write(string name, string content)
        {
            Directory.CreateDirectory(Storage);
            File.WriteAllText(Path.Combine(Storage, name), content);
        }

        [Fact]
        public async Task ReadsPlaceServerAndUserOfTheRunningGame()
        {
            Write("memProfStorage1.json", "{\"LastPlaceId\":920587237,\"UserId\":42,\"GameInstanceId\":\"job-1\"}");

            var result = await new RobloxMonitor().ReadCurrentGameData();

            Assert.Equal((true, "920587237", "job-1", "42", true), result);
        }
    }
}
