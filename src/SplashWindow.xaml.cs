/*
 * Drives the splash screen: a loop polls RobloxMonitor every five seconds and updates two labels.
 * When the read yields a place id and a non-empty server id, it fetches the game title and user
 * name, opens MainWindow with the shared monitor, and hides itself until that window closes. It
 * then resets the monitor, shows itself again and resumes polling. Closing the window or pressing
 * the close button clears the flag that ends the loop.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WpfAnimatedGif;
using System.Windows.Threading;

namespace BabyChat
{
    public partial class SplashWindow : Window
    {
        private RobloxMonitor _monitor;
        /// <summary>
        /// Checked only at the top of the loop, so clearing it stops polling after the current pass
        /// and its delay.
        /// </summary>
        private bool _isMonitoring = true;

        public SplashWindow()
        {
            InitializeComponent();
            _monitor = new RobloxMonitor();
            this.Loaded += SplashWindow_Loaded;
            this.Closing += SplashWindow_Closing;
        }

        private void SplashWindow_Loaded(object sender, RoutedEventArgs e)
        {
            StartGifAnimation();
            // The monitoring task is not awaited, so the loop keeps running after the Loaded
            // handler returns.
            StartMonitoring();
        }

        private void StartGifAnimation()
        {
            try
            {
                Console.WriteLine("GIF анимация запущена");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Ошибка запуска GIF: {ex.Message}");
            }
        }

        private void SplashWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _isMonitoring = false;
            // Останавливаем GIF при закрытии
            try { ImageBehavior.SetAnimatedSource(GifImage, null); } catch { }
        }

        private async Task StartMonitoring()
        {
            while (_isMonitoring)
            {
                var (success, pId, jId, uId, changed) = await _monitor.ReadCurrentGameData();

                if (success && !string.IsNullOrEmpty(pId))
                {
                    // A place id without a server id is shown as waiting for a game; no chat is
                    // opened.
                    if (string.IsNullOrEmpty(jId))
                    {
                        Dispatcher.Invoke(() => {
                            GameLabel.Text = "ROBLOX";
                            GameLabel.FontSize = 32;
                            StatusLabel.Text = "Ожидание запуска игры...";
                        });
                    }
                    else
                    {
                        // The title is fetched only when the ids changed or GameName still holds
                        // the reset placeholder, so an unchanged session does not request it
                        // again.
                        if (changed || string.IsNullOrEmpty(_monitor.GameName) || _monitor.GameName == "Загрузка...")
                        {
                            await _monitor.FetchGameName(pId);
                        }

                        // The user name is requested on every pass that reaches this point.
                        string username = await _monitor.GetUsername(uId);

                        Dispatcher.Invoke(() => {
                            GameLabel.Text = _monitor.GameName;
                            GameLabel.FontSize = 20;
                            StatusLabel.Text = "Готово! Открываем чат...";
                        });

                        // Keeps the ready message visible for a second before the chat window
                        // appears.
                        await Task.Delay(1000);
                        await OpenChatAndWait(username);
                        // After the reset, the next poll parses the files again; if the same ids
                        // are still present, the chat window opens once more.
                        _monitor.Reset();
                        
                        Dispatcher.Invoke(() => {
                            this.Show();
                            GameLabel.Text = "ROBLOX";
                            GameLabel.FontSize = 32;
                            StatusLabel.Text = "Поиск запущенной игры...";
                        });
                    }
                }
                else
                {
                    Dispatcher.Invoke(() => {
                        GameLabel.Text = "ROBLOX";
                        StatusLabel.Text = "Не удалось найти активные данные Roblox";
                    });
                }

                // The five-second wait matches the monitor's own shortcut window, so the following
                // read normally checks file times again.
                await Task.Delay(5000);
            }
        }

        private async Task OpenChatAndWait(string username)
        {
            // Completed by the chat window's Closed event, which lets the monitoring loop wait for
            // the window to close.
            var tcs = new TaskCompletionSource<bool>();
            Dispatcher.Invoke(() =>
            {
                var main = new MainWindow(_monitor, username);
                main.Closed += (s, args) => tcs.TrySetResult(true);
                main.Show();
                // Hiding rather than closing keeps the Closing handler from stopping the
                // monitoring loop.
                this.Hide();
            });
            await tcs.Task;
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) this.DragMove(); }
        private void MinimizeBtn_Click(object sender, RoutedEventArgs e) { this.WindowState = WindowState.Minimized; }
        /// <summary>
        /// Shutting down the application ends every window, including a hidden splash.
        /// </summary>
        private void CloseBtn_Click(object sender, RoutedEventArgs e) { _isMonitoring = false; Application.Current.Shutdown(); }
    }
}
