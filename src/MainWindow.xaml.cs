/*
 * Runs a chat window tied to a running game session. It shows chat lines in a rich-text log, sends
 * typed messages to a relay over HTTP, and polls that relay every three seconds for new lines and
 * the online user list. A single ApiCall method serves both sending and polling, and every line in
 * a reply's "data" array is rendered through AddFormattedLine, which also trims the log once it
 * passes its cap. A dispatcher timer asks the monitor for game data every three seconds and closes
 * the window when the job id is empty or the game has changed. Sending is gated by a five-second
 * cooldown, which a countdown timer, the send button state and a timestamp check share.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BabyChat
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read once, when the type is initialized; the fallback applies only when the variable is
        /// not set, because ?? replaces null only.
        /// </summary>
        private static readonly string API_CHAT_URL = Environment.GetEnvironmentVariable("BABYCHAT_CHAT_URL") ?? "https://chat-proxy.example/chat";
        /// <summary>
        /// Sent as the Bearer credential in the Authorization header of every relay request, for
        /// polls and sends alike.
        /// </summary>
        private const string API_TOKEN = "YOUR_API_TOKEN";
        /// <summary>
        /// Used both by the visible countdown in CooldownTimer_Tick and by the timestamp check in
        /// CanSendMessage.
        /// </summary>
        private const int COOLDOWN_SECONDS = 5;
        /// <summary>
        /// Counted in UTF-16 code units, so most emoji use two of the 250. TextChanged enforces it
        /// by truncating, and SendMessage checks it again after trimming.
        /// </summary>
        private const int MAX_MESSAGE_LENGTH = 250;
        /// <summary>
        /// Compared with _currentChatLines. Once it is exceeded, CleanupOldMessages cuts the log
        /// down to 500 blocks.
        /// </summary>
        private const int MAX_CHAT_LINES = 1000;

        /// <summary>
        /// Static, so every window and every poll or send reuses one client.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();
        private readonly RobloxMonitor _monitor;
        private readonly string _username;
        /// <summary>
        /// Checked only between poll iterations, so clearing it ends the loop after the current
        /// call and delay.
        /// </summary>
        private bool _isPolling = true;
        private DispatcherTimer _gameCheckTimer;
        private DispatcherTimer _cooldownTimer;
        /// <summary>
        /// MinValue marks "nothing sent yet", which CanSendMessage treats as free to send.
        /// </summary>
        private DateTime _lastMessageTime = DateTime.MinValue;
        /// <summary>
        /// Seconds still shown in the countdown label. It counts down from COOLDOWN_SECONDS to
        /// zero.
        /// </summary>
        private int _cooldownRemaining = 0;
        /// <summary>
        /// Raised once per paragraph added and lowered once per block removed. It drives when
        /// cleanup runs.
        /// </summary>
        private int _currentChatLines = 0;

        // Популярные эмодзи для палитры
        private readonly string[] popularEmojis = new string[]
        {
            "😀", "😃", "😄", "😁", "😆", "😅", "😂", "🤣", "🥲", "☺️", "😊", "😇", "🙂", "🙃", "😉", "😌",
            "😍", "🥰", "😘", "😗", "😙", "😚", "😋", "😛", "😝", "😜", "🤪", "🤨", "🧐", "🤓", "😎", "🥸",
            "🤩", "🥳", "😏", "😒", "😞", "😔", "😟", "😕", "🙁", "☹️", "😣", "😖", "😫", "😩", "🥺", "😢",
            "😭", "😤", "😠", "😡", "🤬", "🤯", "😳", "🥵", "🥶", "😱", "😨", "😰", "😥", "😓", "🤗", "🤔",
            "🫣", "🤭", "🤫", "🤥", "😶", "😐", "😑", "😬", "🫠", "🙄", "😯", "😦", "😧", "😮", "😲", "🥱",
            "😴", "🤤", "😪", "😮‍💨", "😵", "😵‍💫", "🤐", "🥴", "🤢", "🤮", "🤧", "😷", "🤒", "🤕", "🤑", "🤠",
            "😈", "👿", "👹", "👺", "💀", "☠️", "💩", "🤡", "👽", "👾", "🤖", "🎃", "😺", "😸", "😹", "😻",
            "😼", "😽", "🙀", "😿", "😾", "❤️", "🧡", "💛", "💚", "💙", "💜", "🖤", "💔", "💕", "💞", "💓",
            "💗", "👍", "👎", "👊", "✊", "👏", "🙌", "🙏", "💪", "🔥", "💯", "🎉", "✨", "🎊", "🚀", "🌟",
            "⭐", "🍕", "🍔", "🍦", "⚽", "🏀", "🎮", "🎵", "💡"
        };

        public MainWindow(RobloxMonitor monitor, string username)
        {
            // Must run first, because every later step touches named controls from the XAML.
            InitializeComponent();
            this.Opacity = 0.95;
            _monitor = monitor;
            _username = username;
            PlayerLabel.Text = _username;
            UpdateGameTitle(monitor.GameName);
            // PollMessages is async void: it starts the first request and returns at its first
            // await, so the constructor carries on while polling continues on the UI thread.
            PollMessages();
            InputText.CaretBrush = Brushes.White;
            UpdateCharCounter();
            StartGameCheckTimer();
            InitializeCooldownTimer();
            InitializeEmojiPopup();
        }

        /// <summary>
        /// Инициализация эмодзи-палитры в popup'е
        /// </summary>
        private void InitializeEmojiPopup()
        {
            // Clearing first keeps a repeated call from duplicating the buttons.
            EmojiPanel.Children.Clear();

            foreach (var emoji in popularEmojis)
            {
                var btn = new Button
                {
                    Content = new TextBlock
                    {
                        Text = emoji,
                        FontSize = 28,
                        FontFamily = new FontFamily("Segoe UI Emoji"),
                        Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0x3B)),
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    },
                    Width = 44,
                    Height = 44,
                    Margin = new Thickness(5),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand
                };

                // In C# each foreach iteration has its own emoji variable, so each button inserts
                // its own glyph. Closing the popup after insertion returns focus to typing.
                btn.Click += (s, e) =>
                {
                    InsertEmoji(emoji);
                    EmojiPopup.IsOpen = false;
                };

                EmojiPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Вставка эмодзи в текст сообщения
        /// </summary>
        private void InsertEmoji(string emoji)
        {
            // Any selection is replaced: it is removed first, then the emoji goes in at the
            // selection's start.
            int caretIndex = InputText.SelectionStart;
            int selectionLength = InputText.SelectionLength;

            if (selectionLength > 0)
                InputText.Text = InputText.Text.Remove(caretIndex, selectionLength);

            // Assigning Text moves the caret, so it is restored afterwards. For example, a
            // two-unit emoji inserted at index 3 leaves the caret at 5. The assignment also raises
            // TextChanged, which may truncate the text.
            InputText.Text = InputText.Text.Insert(caretIndex, emoji);
            InputText.SelectionStart = caretIndex + emoji.Length;
            InputText.Focus();
        }

        /// <summary>
        /// Обработчик кнопки эмодзи
        /// </summary>
        private void EmojiBtn_Click(object sender, RoutedEventArgs e)
        {
            EmojiPopup.IsOpen = !EmojiPopup.IsOpen;
        }

        /// <summary>
        /// Инициализация таймера защиты от спама
        /// </summary>
        private void InitializeCooldownTimer()
        {
            // Created stopped. Only StartCooldown starts it, and it stops itself when the count
            // reaches zero.
            _cooldownTimer = new DispatcherTimer();
            _cooldownTimer.Interval = TimeSpan.FromSeconds(1);
            _cooldownTimer.Tick += CooldownTimer_Tick;
        }

        /// <summary>
        /// Обработчик тика таймера кулдауна
        /// </summary>
        private void CooldownTimer_Tick(object sender, EventArgs e)
        {
            // Starting from 5, ticks show 4, 3, 2 and 1. The fifth tick reaches 0, hides the
            // label, re-enables the button and stops the timer, about five seconds after the send.
            if (_cooldownRemaining > 0)
            {
                _cooldownRemaining--;

                if (_cooldownRemaining > 0)
                {
                    CooldownTimerLabel.Text = $"Подождите {_cooldownRemaining} сек";
                    CooldownTimerLabel.Visibility = Visibility.Visible;
                    SendBtn.IsEnabled = false;
                }
                else
                {
                    CooldownTimerLabel.Visibility = Visibility.Collapsed;
                    SendBtn.IsEnabled = true;
                    _cooldownTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Запуск кулдауна
        /// </summary>
        private void StartCooldown()
        {
            // The timestamp matters because Enter sends bypass the disabled button, so
            // CanSendMessage is what blocks them.
            _lastMessageTime = DateTime.Now;
            _cooldownRemaining = COOLDOWN_SECONDS;
            CooldownTimerLabel.Text = $"Подождите {_cooldownRemaining} сек";
            CooldownTimerLabel.Visibility = Visibility.Visible;
            SendBtn.IsEnabled = false;
            _cooldownTimer.Start();
        }

        /// <summary>
        /// Проверка кулдауна
        /// </summary>
        private bool CanSendMessage()
        {
            if (_lastMessageTime == DateTime.MinValue)
                return true;

            // Example: last send at 12:00:00, check at 12:00:03 gives 3 < 5, so the send is
            // refused.
            var timeSinceLastMessage = (DateTime.Now - _lastMessageTime).TotalSeconds;
            return timeSinceLastMessage >= COOLDOWN_SECONDS;
        }

        /// <summary>
        /// Обновление счетчика символов
        /// </summary>
        private void UpdateCharCounter()
        {
            var currentLength = InputText.Text.Length;
            CharCounterLabel.Text = $"{currentLength}/{MAX_MESSAGE_LENGTH}";

            // With a cap of 250: up to 200 characters stay gray, 201–250 turn orange, and above
            // 250 turns red. Red lasts only until TextChanged truncates.
            if (currentLength > MAX_MESSAGE_LENGTH)
                CharCounterLabel.Foreground = Brushes.Red;
            else if (currentLength > MAX_MESSAGE_LENGTH - 50)
                CharCounterLabel.Foreground = Brushes.Orange;
            else
                CharCounterLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
        }

        /// <summary>
        /// Очистка старых сообщений
        /// </summary>
        private void CleanupOldMessages()
        {
            // Called before each new paragraph. When the counter has reached 1001, the next line
            // triggers cleanup.
            if (_currentChatLines > MAX_CHAT_LINES)
            {
                this.Dispatcher.Invoke(() =>
                {
                    var blocks = ChatLog.Document.Blocks;
                    // Uses the real block count, not the counter. With 1001 blocks, 501 are
                    // removed and 500 remain, then the system line and the pending line bring the
                    // log to 502.
                    int toRemove = blocks.Count - 500;
                    if (toRemove > 0)
                    {
                        for (int i = 0; i < toRemove; i++)
                        {
                            if (blocks.FirstBlock != null)
                            {
                                blocks.Remove(blocks.FirstBlock);
                                _currentChatLines--;
                            }
                        }
                        // This nested AddFormattedLine re-enters CleanupOldMessages. The counter
                        // is now under the cap, so it does not clean again.
                        AddFormattedLine("[Система] Очищены старые сообщения", false);
                    }
                });
            }
        }

        private void StartGameCheckTimer()
        {
            _gameCheckTimer = new DispatcherTimer();
            _gameCheckTimer.Interval = TimeSpan.FromSeconds(3);
            // Ticks every three seconds whether or not the previous async check has finished.
            _gameCheckTimer.Tick += async (s, e) => await CheckGameStatus();
            _gameCheckTimer.Start();
        }

        private async Task CheckGameStatus()
        {
            // Only success, jId and changed are used here. A failed read is ignored until the next
            // tick.
            var (success, pId, jId, uId, changed) = await _monitor.ReadCurrentGameData();
            if (!success) return;

            // An empty job id closes only this window. OnClosed then stops polling and both
            // timers.
            if (string.IsNullOrEmpty(jId))
            {
                this.Dispatcher.Invoke(() => this.Close());
                return;
            }

            if (changed)
            {
                // The message box blocks until dismissed, so the window closes only after the user
                // acknowledges it.
                this.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("Игрок перешел в другую игру. Чат перезапускается...", "Смена игры", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.Close();
                });
            }
        }

        public void UpdateGameTitle(string gameName)
        {
            // Invoke runs the update on the UI thread and blocks a caller on another thread until
            // it finishes. On the UI thread itself it runs inline.
            this.Dispatcher.Invoke(() => {
                GameTitleLabel.Text = "BabyChat: " + gameName;
                this.Title = "BabyChat: " + gameName;
            });
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is down, hence the check.
            if (e.ChangedButton == MouseButton.Left) this.DragMove();
        }

        private void MinimizeBtn_Click(object sender, RoutedEventArgs e) => this.WindowState = WindowState.Minimized;

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // Unlike OnClosed, this path shuts down the whole application, not just this window.
            _isPolling = false;
            if (_gameCheckTimer != null) _gameCheckTimer.Stop();
            if (_cooldownTimer != null) _cooldownTimer.Stop();
            Application.Current.Shutdown();
        }

        private void InputText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Plain Enter sends, and marking it handled keeps the key from reaching the text box.
            // Shift+Enter is passed through.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                SendMessage();
            }
        }

        private void InputText_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateCharCounter();

            // Example: pasting 300 characters keeps the first 250 and puts the caret at the end.
            // The Text assignment raises TextChanged again, which then sees 250 and only updates
            // the counter.
            if (InputText.Text.Length > MAX_MESSAGE_LENGTH)
            {
                InputText.Text = InputText.Text.Substring(0, MAX_MESSAGE_LENGTH);
                InputText.CaretIndex = MAX_MESSAGE_LENGTH;

                // Warns only when this change added text, so deletions never show the box.
                if (e.Changes.Count > 0 && e.Changes.First().AddedLength > 0)
                {
                    MessageBox.Show(
                        $"Сообщение не может превышать {MAX_MESSAGE_LENGTH} символов!",
                        "Ограничение длины",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }
            }
        }

        private void SendBtn_Click(object sender, RoutedEventArgs e) => SendMessage();

        private async void SendMessage()
        {
            // Order of checks: cooldown, then text that is empty after trimming, then length. Each
            // failure shows a box and leaves the input untouched.
            if (!CanSendMessage())
            {
                MessageBox.Show(
                    $"Подождите {COOLDOWN_SECONDS} секунд между сообщениями!",
                    "Защита от спама",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            string txt = InputText.Text.Trim();

            if (string.IsNullOrEmpty(txt))
            {
                MessageBox.Show("Сообщение не может быть пустым!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (txt.Length > MAX_MESSAGE_LENGTH)
            {
                MessageBox.Show(
                    $"Сообщение не может превышать {MAX_MESSAGE_LENGTH} символов! Сейчас: {txt.Length}",
                    "Ограничение длины",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                return;
            }

            // The cooldown starts before the request is awaited, so a second Enter during a slow
            // call is still refused.
            StartCooldown();
            InputText.Clear();
            UpdateCharCounter();
            // Your own message is echoed locally. Replies in the send's response are added as
            // incoming lines, the same as when polling. If the relay does not take the message, a
            // warning says so.
            AddFormattedLine(txt, true);
            // The local echo stays in the log even when ApiCall reports false, meaning a
            // non-success status or an exception.
            if (!await ApiCall(txt))
                MessageBox.Show("Сообщение не отправлено. Проверьте подключение.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void AddFormattedLine(string messageText, bool isMe)
        {
            // Invoke lets ApiCall and CleanupOldMessages call this from any thread context. On the
            // UI thread it runs inline.
            this.Dispatcher.Invoke(() =>
            {
                CleanupOldMessages();

                var para = new Paragraph();
                para.Margin = new Thickness(0);

                string prefix = isMe ? "Вы: " : "→ ";
                var prefixRun = new Run(prefix)
                {
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x00)),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 15
                };
                para.Inlines.Add(prefixRun);

                if (isMe)
                {
                    AddMessageContent(para, messageText, Brushes.LimeGreen, 16);
                }
                else
                {
                    // Splits on the first colon: "Alex: hi: there" gives name "Alex" and text "hi:
                    // there". A colon as the last character, as in "Note:", fails the check, and
                    // the whole line is shown in white.
                    int colonIndex = messageText.IndexOf(':');
                    if (colonIndex >= 0 && colonIndex < messageText.Length - 1)
                    {
                        string name = messageText.Substring(0, colonIndex).TrimEnd();
                        string msg = messageText.Substring(colonIndex + 1).TrimStart();
                        para.Inlines.Add(new Run(name)
                        {
                            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x00)),
                            FontWeight = FontWeights.SemiBold,
                            FontSize = 15
                        });
                        para.Inlines.Add(new Run(": ")
                        {
                            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x00)),
                            FontWeight = FontWeights.SemiBold,
                            FontSize = 15
                        });
                        // A reply of only whitespace after the colon shows just the name and ": ".
                        if (!string.IsNullOrWhiteSpace(msg))
                        {
                            AddMessageContent(para, msg, Brushes.White, 16);
                        }
                    }
                    else
                    {
                        AddMessageContent(para, messageText, Brushes.White, 16);
                    }
                }

                // Append, count, then scroll, so the newest line is always visible.
                ChatLog.Document.Blocks.Add(para);
                _currentChatLines++;
                ChatLog.ScrollToEnd();
            });
        }

        /// <summary>
        /// Добавляет текст с поддержкой эмодзи в параграф
        /// </summary>
        private void AddMessageContent(Paragraph para, string text, Brush textColor, double fontSize)
        {
            // Регулярное выражение для поиска эмодзи
            var emojiRegex = new Regex(@"[\p{So}\p{Cs}\uD800-\uDBFF\uDC00-\uDFFF]+", RegexOptions.Compiled);

            // Walks the matches in order: text before each match becomes a run in textColor, and
            // the match becomes a yellow 19-point run. Example: "hi 😀!" gives runs "hi ", "😀" and
            // "!".
            int lastIndex = 0;
            foreach (Match match in emojiRegex.Matches(text))
            {
                // Добавляем текст до эмодзи
                if (match.Index > lastIndex)
                {
                    var regularText = text.Substring(lastIndex, match.Index - lastIndex);
                    if (!string.IsNullOrEmpty(regularText))
                    {
                        para.Inlines.Add(new Run(regularText)
                        {
                            Foreground = textColor,
                            FontSize = fontSize
                        });
                    }
                }

                // Добавляем эмодзи (желтым цветом и крупнее)
                para.Inlines.Add(new Run(match.Value)
                {
                    Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xEB, 0x3B)),
                    FontFamily = new FontFamily("Segoe UI Emoji"),
                    FontSize = 19
                });

                // Marks where the next plain segment starts. Adjacent symbols are joined into one
                // match by the + in the pattern.
                lastIndex = match.Index + match.Length;
            }

            // Добавляем оставшийся текст
            if (lastIndex < text.Length)
            {
                // Text after the last match, or the whole text when nothing matched.
                var remainingText = text.Substring(lastIndex);
                para.Inlines.Add(new Run(remainingText)
                {
                    Foreground = textColor,
                    FontSize = fontSize
                });
            }
        }

        private async Task<bool> ApiCall(string msg = "")
        {
            bool sent = false;
            try
            {
                // An empty msg becomes "POLLING", which makes the same call a poll. A UserId that
                // does not parse as a number is sent as 0.
                var payload = new
                {
                    user_id = long.TryParse(_monitor.UserId, out long uid) ? uid : 0,
                    username = _username,
                    job_id = _monitor.JobId,
                    message = string.IsNullOrEmpty(msg) ? "POLLING" : msg,
                    topic = "GlobalChat"
                };

                string jsonPayload = JsonSerializer.Serialize(payload);
                var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

                var request = new HttpRequestMessage(HttpMethod.Post, API_CHAT_URL);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", API_TOKEN);
                request.Content = content;

                // The call is awaited on the UI context, so the code after it runs on the UI
                // thread and the Dispatcher.Invoke calls below execute inline.
                var response = await _client.SendAsync(request);
                // The result reflects only the HTTP status. If parsing fails afterwards, the catch
                // still returns true.
                sent = response.IsSuccessStatusCode;
                if (sent)
                {
                    string respString = await response.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(respString);
                    var root = doc.RootElement;

                    // For a string element, ToString gives its value. Other kinds give their raw
                    // JSON text. Each element becomes one incoming line.
                    if (root.TryGetProperty("data", out var dataElement) && dataElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var m in dataElement.EnumerateArray())
                        {
                            string msgText = m.ToString();
                            this.Dispatcher.Invoke(() => AddFormattedLine(msgText, false));
                        }
                    }

                    // Both properties must exist, and the shown count comes from active_count, not
                    // the list length. A non-numeric count throws and is caught below.
                    if (root.TryGetProperty("active_count", out var countElement) &&
                        root.TryGetProperty("active_users", out var usersElement) &&
                        usersElement.ValueKind == JsonValueKind.Array)
                    {
                        int count = countElement.GetInt32();
                        List<string> usersList = new List<string>();
                        foreach (var u in usersElement.EnumerateArray())
                        {
                            // Entries without a username property are skipped.
                            if (u.TryGetProperty("username", out var nameProp))
                                usersList.Add(nameProp.GetString());
                        }

                        this.Dispatcher.Invoke(() =>
                        {
                            ActiveCountLabel.Text = $"Online: {count}";
                            // The list is not refilled while the dropdown is open, so the open
                            // list does not change under the user. The count label still updates.
                            if (!ActiveUsersCombo.IsDropDownOpen)
                            {
                                ActiveUsersCombo.Items.Clear();
                                foreach (var name in usersList)
                                {
                                    ActiveUsersCombo.Items.Add(name);
                                }
                                if (ActiveUsersCombo.Items.Count > 0) ActiveUsersCombo.SelectedIndex = 0;
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Every error is swallowed here so that the polling loop keeps running. A send
                // learns from the result whether the relay took the message.
                Console.WriteLine("API Error: " + ex.Message);
            }
            // False after any exception thrown before the status was read.
            return sent;
        }

        private async void PollMessages()
        {
            // Each cycle is one call plus a three-second delay, so the real period is the call's
            // duration plus 3 s. Polls can overlap with sends.
            while (_isPolling)
            {
                await ApiCall("");
                await Task.Delay(3000);
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Mirrors CloseBtn_Click but does not shut down the application. The game-status check
            // uses this path.
            _isPolling = false;
            if (_gameCheckTimer != null) _gameCheckTimer.Stop();
            if (_cooldownTimer != null) _cooldownTimer.Stop();
            base.OnClosed(e);
        }

        private void ResizeThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // Neither dimension shrinks below the window's minimum size.
            double newWidth = Math.Max(this.ActualWidth + e.HorizontalChange, this.MinWidth);
            double newHeight = Math.Max(this.ActualHeight + e.VerticalChange, this.MinHeight);

            // Each axis is checked on its own against the primary screen. Example: Left 1500 plus
            // width 500 is 2000, which exceeds 1920, so the width is left unchanged while the
            // height may still change.
            if (this.Left + newWidth <= SystemParameters.PrimaryScreenWidth)
                this.Width = newWidth;

            if (this.Top + newHeight <= SystemParameters.PrimaryScreenHeight)
                this.Height = newHeight;
        }
    }
}
