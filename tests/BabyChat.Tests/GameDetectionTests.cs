/*
 * Checks how RobloxMonitor.ReadCurrentGameData picks the game client's storage file and reads
 * place, server and user from it. Each test sets XDG_DATA_HOME to its own empty temporary folder,
 * so on Linux LocalApplicationData, and the Roblox storage folder under it, resolve there. Write
 * puts JSON files in that folder with chosen write times. Results are compared as a tuple of
 * success, place, server, user and whether the data changed since the monitor's last report.
 */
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
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and never
        /// sees another test's files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "babychat-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can restore the variable; if it was unset this is null, and setting null
        /// removes the variable again.
        /// </summary>
        private readonly string _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public GameDetectionTests()
        {
            // The folder must exist, or LocalApplicationData comes back empty on Linux.
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        private string Storage => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "LocalStorage");

        // The write time is set by hand, so the order of the files and the monitor's five-second
        // cache do not hang on the file system's clock.
        private void Write(string name, string content, int secondsFromNow = 0)
        {
            Directory.CreateDirectory(Storage);
            string path = Path.Combine(Storage, name);
            File.WriteAllText(path, content);
            File.SetLastWriteTime(path, DateTime.Now.AddSeconds(secondsFromNow));
        }

        [Fact]
        public async Task ReadsPlaceServerAndUserOfTheRunningGame()
        {
            Write("memProfStorage1.json", "{\"LastPlaceId\":920587237,\"UserId\":42,\"GameInstanceId\":\"job-1\"}");

            var result = await new RobloxMonitor().ReadCurrentGameData();

            Assert.Equal((true, "920587237", "job-1", "42", true), result);
        }

        [Fact]
        public async Task FailsWithoutAGameClientFile()
        {
            // The first check runs before any storage folder exists. The later files hold all
            // three keys but still fail: one lacks the memProfStorage name and the other is a
            // Studio file.
            Assert.False((await new RobloxMonitor().ReadCurrentGameData()).Success);

            Write("other.json", "{\"LastPlaceId\":1,\"UserId\":2,\"GameInstanceId\":\"job-1\"}");
            Assert.False((await new RobloxMonitor().ReadCurrentGameData()).Success);

            Write("memProfStorageStudio1.json", "{\"LastPlaceId\":1,\"UserId\":2,\"GameInstanceId\":\"job-1\"}");
            Assert.False((await new RobloxMonitor().ReadCurrentGameData()).Success);
        }

        [Fact]
        public async Task TakesTheNewestFileWithPlaceAndUser()
        {
            // The first file lacks GameInstanceId and the second lacks UserId. The expected values
            // come from the third, the newest file with all three keys, and not from the older,
            // complete fourth.
            Write("memProfStorage1.json", "{\"LastPlaceId\":1,\"UserId\":2}", -1);
            Write("memProfStorage2.json", "{\"LastPlaceId\":3,\"GameInstanceId\":\"job-3\"}", -2);
            Write("memProfStorage3.json", "{\"LastPlaceId\":4,\"UserId\":5,\"GameInstanceId\":\"job-4\"}", -3);
            Write("memProfStorage4.json", "{\"LastPlaceId\":6,\"UserId\":7,\"GameInstanceId\":\"job-6\"}", -4);

            var result = await new RobloxMonitor().ReadCurrentGameData();

            Assert.Equal((true, "4", "job-4", "5", true), result);
        }

        [Theory]
        [InlineData("{\"LastPlaceId\":\"123\",\"UserId\":45,\"GameInstanceId\":\"abc-def\",\"Other\":", "abc-def")]
        [InlineData("{\"LastPlaceId\":123,\"UserId\":45,\"Other\":true}", "")]
        public async Task ReadsAPartlyWrittenFileAndAFileWithoutServer(string content, string jobId)
        {
            // The first content is cut off after "Other": and gives the place as a string. The
            // second has no GameInstanceId, so the server is expected to be empty.
            Write("memProfStorage1.json", content);

            var result = await new RobloxMonitor().ReadCurrentGameData();

            Assert.Equal((true, "123", jobId, "45", true), result);
        }

        [Fact]
        public async Task ReportsAChangeOnANewServerAndAfterReset()
        {
            var monitor = new RobloxMonitor();
            Write("memProfStorage1.json", "{\"LastPlaceId\":123,\"UserId\":45,\"GameInstanceId\":\"job-1\"}", -1);
            Assert.True((await monitor.ReadCurrentGameData()).DataChanged);
            // Reading the unchanged file a second time reports no change.
            Assert.False((await monitor.ReadCurrentGameData()).DataChanged);

            // The same file gets a new server and a write time two seconds later than before, so
            // the next read reports a change.
            Write("memProfStorage1.json", "{\"LastPlaceId\":123,\"UserId\":45,\"GameInstanceId\":\"job-2\"}", 1);
            Assert.Equal((true, "123", "job-2", "45", true), await monitor.ReadCurrentGameData());

            // After Reset the same data counts as new again.
            monitor.Reset();
            Assert.Equal((true, "123", "job-2", "45", true), await monitor.ReadCurrentGameData());
        }
    }
}
