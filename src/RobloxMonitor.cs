/*
 * Reads the current Roblox place, server and user ids from Roblox's local memProfStorage JSON
 * files, and looks up a game title and a user name over HTTP. ReadCurrentGameData caches the last
 * parsed file content and ids, and reports whether the ids changed since the previous successful
 * read. FetchGameName stores its result in GameName rather than returning it. Reset clears the
 * cache and ids, so the next read parses the files again and counts any ids it finds as changed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Net.Http;
using System.Linq;
using System.Windows;
using System.Text;

namespace BabyChat
{
    public class RobloxMonitor
    {
        /// <summary>
        /// Raw text of the file the current ids came from; a file with identical content is treated
        /// as unchanged.
        /// </summary>
        private string _lastFileContent = "";
        /// <summary>
        /// Time of the last full scan; it drives the five-second shortcut in ReadCurrentGameData.
        /// </summary>
        private DateTime _lastFileCheck = DateTime.MinValue;
        public string PlaceId { get; private set; } = "";
        public string JobId { get; private set; } = "";
        public string UserId { get; private set; } = "";
        public string GameName { get; private set; } = "Загрузка...";

        private static readonly HttpClient _client = new HttpClient();

        public async Task<(bool Success, string PlaceId, string JobId, string UserId, bool DataChanged)> ReadCurrentGameData()
        {
            string basePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Roblox", "LocalStorage");
            if (!Directory.Exists(basePath)) return (false, null, null, null, false);

            // Studio storage files are excluded, and the rest are ordered newest first, so the
            // most recently written file is tried first.
            var files = new DirectoryInfo(basePath)
                .GetFiles("memProfStorage*.json")
                .Where(f => !f.Name.Contains("memProfStorageStudio", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTime)
                .ToList();

            if (files.Count == 0) return (false, null, null, null, false);

            try
            {
                var newest = files[0];
                // Within five seconds of the last scan, if cached content exists and the newest
                // file has not been written since that scan, the cached ids come back with
                // DataChanged false and no file is read.
                if ((DateTime.Now - _lastFileCheck).TotalSeconds < 5 && !string.IsNullOrEmpty(_lastFileContent))
                {
                    if (newest.LastWriteTime <= _lastFileCheck)
                    {
                        return (true, PlaceId, JobId, UserId, false);
                    }
                }

                // The timestamp is set before reading, so even a scan that ends in failure starts
                // a new five-second window.
                _lastFileCheck = DateTime.Now;

                string parsedContentUsed = null;
                string pId = null, uId = null, jId = null;

                // Only the first file that yields both a place id and a user id is used; older
                // files are consulted only when newer ones are short, unreadable or lack those
                // ids.
                foreach (var file in files)
                {
                    try
                    {
                        string content;
                        // FileShare.ReadWrite allows the read while another process still has the
                        // file open for writing.
                        using (var fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var sr = new StreamReader(fs)) content = await sr.ReadToEndAsync();

                        // Files under 30 characters are skipped as having no usable data.
                        if (string.IsNullOrEmpty(content) || content.Length < 30) { continue; }
                        // Content equal to the cached file returns the cached ids unchanged when
                        // they are set; otherwise the scan moves on to the next file.
                        if (!string.IsNullOrEmpty(_lastFileContent) && content == _lastFileContent)
                        {
                            if (!string.IsNullOrEmpty(PlaceId) && !string.IsNullOrEmpty(UserId)) return (true, PlaceId, JobId, UserId, false);
                            continue;
                        }

                        string localP = null, localU = null, localJ = null;
                        try
                        {
                            using (JsonDocument doc = JsonDocument.Parse(content))
                            {
                                JsonElement root = doc.RootElement;
                                // JsonElement.ToString gives the raw digits for a numeric value
                                // and the text for a string value, so both forms produce the same
                                // id.
                                if (root.TryGetProperty("LastPlaceId", out var pidEl)) localP = pidEl.ToString();
                                if (root.TryGetProperty("UserId", out var uidEl)) localU = uidEl.ToString();
                                if (root.TryGetProperty("GameInstanceId", out var jidEl)) localJ = jidEl.ToString();
                            }
                        }
                        catch
                        {
                            // If the JSON fails to parse, for example a partly written file,
                            // regexes extract the ids. Quotes around the numbers are optional; the
                            // server id must open with a quote, so a null there is not taken.
                            var mP = Regex.Match(content, "\"LastPlaceId\":\"?(\\d+)\"?");
                            var mU = Regex.Match(content, "\"UserId\":\"?(\\d+)\"?");
                            var mJ = Regex.Match(content, "\"GameInstanceId\":\"([^\"]+)\"?");
                            if (mP.Success) localP = mP.Groups[1].Value;
                            if (mU.Success) localU = mU.Groups[1].Value;
                            if (mJ.Success) localJ = mJ.Groups[1].Value;
                        }

                        if (!string.IsNullOrEmpty(localP) && !string.IsNullOrEmpty(localU))
                        {
                            // A missing server id becomes an empty string, which the splash window
                            // reads as Roblox open but not in a game.
                            pId = localP; uId = localU; jId = localJ ?? ""; parsedContentUsed = content;
                            break;
                        }
                    }
                    catch { }
                }

                if (parsedContentUsed == null)
                {
                    return (false, null, null, null, false);
                }

                // The comparison runs before the properties are overwritten; for example, moving
                // to a new server with the same place and user gives a different JobId and so
                // DataChanged true.
                bool dataChanged = (pId != PlaceId || uId != UserId || jId != JobId);
                _lastFileContent = parsedContentUsed;
                PlaceId = pId; UserId = uId; JobId = jId;
                return (true, PlaceId, JobId, UserId, dataChanged);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка чтения файла: {ex.Message}");
                return (false, null, null, null, false);
            }
        }

        public async Task FetchGameName(string placeId)
        {
            // With no place id, the generic ROBLOX title is used and no request is made.
            if (string.IsNullOrEmpty(placeId)) { GameName = "ROBLOX"; return; }
            try
            {
                // The environment variable, when set, replaces the base address of the game page.
                string url = $"{Environment.GetEnvironmentVariable("BABYCHAT_ROBLOX_URL") ?? "https://www.roblox.com"}/games/{placeId}/";
                string html = await _client.GetStringAsync(url);
                
                // Ищем h1 с классом game-name. Название часто в атрибуте title или в тексте
                var match = Regex.Match(html, "<h1 class=\"game-name\"[^>]*title=\"([^\"]*)\"");
                
                if (!match.Success) {
                    // Fallback takes the inner text of the heading; Singleline lets the lazy match
                    // span line breaks up to the first closing h1.
                    match = Regex.Match(html, "<h1 class=\"game-name\"[^>]*>(.*?)</h1>", RegexOptions.Singleline);
                }

                if (match.Success) 
                {
                    // Decodes entities, so &amp; becomes &.
                    GameName = System.Net.WebUtility.HtmlDecode(match.Groups[1].Value.Trim());
                    // Убираем лишние пробелы и переносы
                    GameName = Regex.Replace(GameName, @"\s+", " ").Trim();
                } 
                else 
                {
                    GameName = "Неизвестная игра";
                }
            }
            catch { GameName = $"Игра #{placeId}"; }
        }

        /// <summary>
        /// Returns the display name if present, else the account name, else a User_ prefix plus the
        /// id, including when the request throws.
        /// </summary>
        public async Task<string> GetUsername(string userId)
        {
            try
            {
                string url = $"{Environment.GetEnvironmentVariable("BABYCHAT_USERS_URL") ?? "https://users.roblox.com"}/v1/users/{userId}";
                string json = await _client.GetStringAsync(url);
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    JsonElement root = doc.RootElement;
                    if (root.TryGetProperty("displayName", out var dn)) return dn.GetString();
                    if (root.TryGetProperty("name", out var n)) return n.GetString();
                }
            }
            catch { }
            return $"User_{userId}";
        }

        /// <summary>
        /// Restores the initial state, including the placeholder GameName that the splash window
        /// checks before fetching a title.
        /// </summary>
        public void Reset() { _lastFileContent = ""; _lastFileCheck = DateTime.MinValue; PlaceId = ""; JobId = ""; UserId = ""; GameName = "Загрузка..."; }
    }
}
