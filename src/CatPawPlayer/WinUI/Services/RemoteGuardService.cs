/*
 * Fetches a remote device configuration and uses it to decide whether the app keeps running, asks
 * for an activation key, or offers an update. One lazily created instance holds the latest
 * configuration: StartPreflightCheck starts a single background fetch plus a ten-minute heartbeat,
 * and VerifyGuardsAsync later uses the cached or preflight result to run the kill switch, show the
 * key dialog when the status is "locked" and the device is not authorized, and show an update
 * notice. Both control endpoints are queried in parallel, and the first non-null reply wins. A
 * disable decision is saved to settings, so a later start that gets no reply still exits.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using App.Configuration;
using CatPawPlayer.WinUI.Helpers;

namespace CatPawPlayer.WinUI.Services
{
    public class RemoteGuardService
    {
        /// <summary>
        /// Lazy&lt;T&gt; defaults to thread-safe creation, so the private constructor runs once, on
        /// the first Instance access.
        /// </summary>
        private static readonly Lazy<RemoteGuardService> _instance = new(() => new RemoteGuardService());
        public static RemoteGuardService Instance => _instance.Value;

        /// <summary>
        /// FetchConfigAsync queries every entry at the same time, so list order sets no priority;
        /// whichever returns a usable reply first is used.
        /// </summary>
        private static readonly string[] ControlEndpoints = new string[]
        {
            "https://control.guard-one.example",
            "https://control.guard-two.example"
        };

        /// <summary>
        /// Shared by all fetches; the five-second timeout caps each endpoint request, so a fetch
        /// where every endpoint hangs still ends after about five seconds.
        /// </summary>
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Static for the process lifetime; it is set only once an id has been read from settings
        /// or derived and saved.
        /// </summary>
        private static string? _cachedDeviceId;
        /// <summary>
        /// Written by the preflight task, the heartbeat, the follow-up retries and
        /// VerifyGuardsAsync, and read without taking _lock; a non-null value also stops the
        /// follow-up retry loop.
        /// </summary>
        private DeviceResponse? _cachedConfig;
        /// <summary>
        /// Assigned once under _lock, so repeated StartPreflightCheck calls reuse the first fetch
        /// instead of starting another.
        /// </summary>
        private Task<DeviceResponse?>? _preflightTask;
        private Timer? _heartbeatTimer;

        /// <summary>
        /// Win32 MessageBox is used to show the stop message, because it needs no XAML root and can
        /// run from a background thread.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern int MessageBox(IntPtr hWnd, string lpText, string lpCaption, uint uType);

        /// <summary>
        /// Guards only the creation of _preflightTask; the other fields are accessed without it.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Null until at least one fetch has returned a configuration.
        /// </summary>
        public DeviceResponse? LatestConfig => _cachedConfig;

        private RemoteGuardService()
        {
        }

        /// <summary>
        /// Resolves the device id in three steps: the static cache, then the id saved in settings,
        /// then a new id derived from the machine GUID and saved. A hash whose hex starts
        /// "1A2B3C4D5E6F7081" gives "AN-1A2B-3C4D-5E6F-7081", which is the first 16 hex characters
        /// in four groups. Any exception returns a fixed fallback id that is not cached, so the
        /// next call tries again.
        /// </summary>
        public static string GetDeviceId()
        {
            if (!string.IsNullOrEmpty(_cachedDeviceId))
            {
                return _cachedDeviceId;
            }

            try
            {
                var settings = App.Settings.LoadSettings();
                if (!string.IsNullOrWhiteSpace(settings.DeviceId))
                {
                    _cachedDeviceId = settings.DeviceId;
                    return _cachedDeviceId;
                }

                string rawGuid = "";
                try
                {
                    // Opening the 64-bit registry view lets a 32-bit process read the same
                    // MachineGuid value that a 64-bit one sees; any failure leaves rawGuid empty.
                    using var rk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64)
                        .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    rawGuid = rk?.GetValue("MachineGuid")?.ToString() ?? "";
                }
                catch { }

                if (string.IsNullOrWhiteSpace(rawGuid))
                {
                    // Used when the registry value can't be read, so the hash input then depends
                    // only on the machine and user names.
                    rawGuid = Environment.MachineName + "_" + Environment.UserName;
                }

                // Once the id is saved in settings it is returned from there, so a later rename of
                // the machine does not change it.
                string combined = rawGuid + "|" + Environment.MachineName + "|ObnoVia";
                using var sha = System.Security.Cryptography.SHA256.Create();
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(combined));
                string hexStr = Convert.ToHexString(hash).ToUpperInvariant();
                string deviceId = $"AN-{hexStr.Substring(0, 4)}-{hexStr.Substring(4, 4)}-{hexStr.Substring(8, 4)}-{hexStr.Substring(12, 4)}";

                settings.DeviceId = deviceId;
                // If saving throws, the outer catch returns the fallback id even though an id was
                // computed, and nothing is cached.
                App.Settings.SaveSettings(settings);

                _cachedDeviceId = deviceId;
                return _cachedDeviceId;
            }
            catch
            {
                return "AN-0000-0000-0000-0000";
            }
        }

        /// <summary>
        /// Grants access in this order: the device id is in AllowedDevices, which needs no key; the
        /// key is in ValidKeys; or DeviceKeys binds this device id to this key. List entries and
        /// the key are trimmed and compared ignoring case, so the key " abc-1 " matches the entry
        /// "ABC-1".
        /// </summary>
        public static bool IsAuthorized(DeviceResponse config, string? key, string deviceId)
        {
            if (config.AllowedDevices != null && config.AllowedDevices.Any(d => string.Equals(d.Trim(), deviceId, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // A missing or blank key can only pass through the AllowedDevices check above.
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            string trimmedKey = key.Trim();

            if (config.ValidKeys != null && config.ValidKeys.Any(k => string.Equals(k.Trim(), trimmedKey, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // The key is only valid here when it is bound to this exact device id, which is what
            // makes it device-specific, unlike ValidKeys.
            if (config.DeviceKeys != null && config.DeviceKeys.TryGetValue(deviceId, out string? boundKey) && string.Equals(boundKey.Trim(), trimmedKey, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Safe to call more than once: the lock makes later calls return without starting a new
        /// fetch. Task.Run keeps the network call off the caller's thread. StartHeartbeat is called
        /// after the lock is released, and it checks for its own timer.
        /// </summary>
        public void StartPreflightCheck()
        {
            lock (_lock)
            {
                if (_preflightTask != null) return;

                _preflightTask = Task.Run(async () =>
                {
                    // The kill switch runs here on a thread-pool thread, so a blocked or disabled
                    // device can exit before any UI check runs.
                    var config = await FetchConfigAsync();
                    if (config != null)
                    {
                        _cachedConfig = config;
                        EvaluateKillSwitch(config);
                    }
                    return config;
                });
            }

            StartHeartbeat();
        }

        /// <summary>
        /// Sends the same request to all endpoints and returns the first non-null configuration,
        /// dropping endpoints that fail or return nothing. It returns null only when every endpoint
        /// fails. Requests still running after a winner is found go on to finish, and their results
        /// are ignored.
        /// </summary>
        public async Task<DeviceResponse?> FetchConfigAsync()
        {
            // A millisecond timestamp in the query makes each request URL unique, which keeps
            // intermediate caches from returning an old reply.
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string deviceId = GetDeviceId();

            var queryTasks = ControlEndpoints.Select(async endpoint =>
            {
                try
                {
                    string fetchUrl = $"{endpoint.TrimEnd('/')}?_t={timestamp}&device_id={Uri.EscapeDataString(deviceId)}";
                    using var request = new HttpRequestMessage(HttpMethod.Get, fetchUrl);
                    request.Headers.Add("User-Agent", $"ObnoVia/{UpdateService.GetCurrentVersionString()} ({deviceId})");
                    request.Headers.Add("X-Device-Id", deviceId);

                    using var response = await _httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        // Malformed JSON throws and is caught below, which gives null; a body of
                        // literal null also gives null, so only a real object counts as a result.
                        var result = JsonSerializer.Deserialize<DeviceResponse>(json);
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
                catch (Exception)
                {
                }
                return null;
            }).ToList();

            while (queryTasks.Count > 0)
            {
                // WhenAny returns the task that finished, so awaiting it next does not block.
                // Because each query catches its own exceptions, the await yields a value rather
                // than throwing.
                var finished = await Task.WhenAny(queryTasks);
                var result = await finished;
                if (result != null)
                {
                    return result;
                }
                // Removing the finished query keeps WhenAny from returning it again, and the loop
                // ends once every endpoint has replied null.
                queryTasks.Remove(finished);
            }

            return null;
        }

        /// <summary>
        /// Checks the configuration in priority order. A device on BlockedDevices is stopped first.
        /// If Status is "disabled", every device is stopped. Any other status clears a previously
        /// saved disabled flag. The flag, message and action are saved before ExecuteKillAction
        /// because that call ends the process. A failed save is swallowed, so the shutdown still
        /// happens.
        /// </summary>
        private void EvaluateKillSwitch(DeviceResponse config)
        {
            var settings = App.Settings.LoadSettings();
            string deviceId = GetDeviceId();

            if (config.BlockedDevices != null && config.BlockedDevices.Any(d => string.Equals(d.Trim(), deviceId, StringComparison.OrdinalIgnoreCase)))
            {
                // A built-in message is used when the server sends none, so the saved message is
                // never blank in this branch.
                string msg = !string.IsNullOrWhiteSpace(config.Message) ? config.Message : "当前设备已被管理员限制使用，请联系客服。";
                try
                {
                    settings.IsRemotelyDisabled = true;
                    settings.RemoteDisabledMessage = msg;
                    settings.RemoteDisabledAction = config.Action;
                    App.Settings.SaveSettings(settings);
                }
                catch { }

                ExecuteKillAction(config.Action, msg);
                return;
            }

            if (string.Equals(config.Status, "disabled", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    settings.IsRemotelyDisabled = true;
                    // The raw server message is saved here even if it is empty; ExecuteKillAction
                    // supplies its own default text when it is.
                    settings.RemoteDisabledMessage = config.Message;
                    settings.RemoteDisabledAction = config.Action;
                    App.Settings.SaveSettings(settings);
                }
                catch { }

                ExecuteKillAction(config.Action, config.Message);
            }
            else
            {
                // Any status other than "disabled", including "locked", lifts a saved disable once
                // the device is no longer blocked, so the next offline start is allowed again.
                if (settings.IsRemotelyDisabled)
                {
                    try
                    {
                        settings.IsRemotelyDisabled = false;
                        App.Settings.SaveSettings(settings);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The action "silent" kills the process at once with no message. Any other value,
        /// including null, shows a blocking message box and then exits with code 0 after it is
        /// dismissed. 0x10 is the Win32 stop-icon flag, and it keeps the default single OK button.
        /// </summary>
        private void ExecuteKillAction(string? action, string? message)
        {
            if (string.Equals(action, "silent", StringComparison.OrdinalIgnoreCase))
            {
                System.Diagnostics.Process.GetCurrentProcess().Kill();
            }
            else
            {
                string msg = string.IsNullOrWhiteSpace(message) ? "本软件已停止对外提供服务，感谢您的使用与支持！" : message;
                MessageBox(IntPtr.Zero, msg, "系统提示", 0x00000010);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// A repeated call does nothing once the timer exists. The first tick comes ten minutes
        /// after start, then every ten minutes. The callback is async void, so everything inside it
        /// is wrapped in try/catch, since an escaping exception would not be observed by the timer.
        /// </summary>
        private void StartHeartbeat()
        {
            if (_heartbeatTimer != null) return;

            _heartbeatTimer = new Timer(async _ =>
            {
                try
                {
                    var config = await FetchConfigAsync();
                    if (config != null)
                    {
                        _cachedConfig = config;
                        EvaluateKillSwitch(config);

                        // The timer thread has no UI to show the key dialog on. A locked and
                        // unauthorized device is instead passed through EvaluateKillSwitch as a
                        // made-up "disabled" response, which saves the disabled flag and exits.
                        if (string.Equals(config.Status, "locked", StringComparison.OrdinalIgnoreCase))
                        {
                            var latestSettings = App.Settings.LoadSettings();
                            string deviceId = GetDeviceId();
                            if (!IsAuthorized(config, latestSettings.AuthorizedKey, deviceId))
                            {
                                EvaluateKillSwitch(new DeviceResponse 
                                { 
                                    Status = "disabled", 
                                    Action = config.Action, 
                                    Message = "软件已进入受控锁定状态，由于缺少有效设备授权，应用已停止运行。" 
                                });
                            }
                        }
                    }
                }
                catch (Exception) 
                {
                }
            }, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
        }

        /// <summary>
        /// Expects the XamlRoot of live UI, because it may show dialogs. It takes the cached
        /// configuration, or waits up to five seconds for the preflight fetch. With no
        /// configuration it applies any saved disable and schedules retries. Otherwise it runs the
        /// kill switch, then the lock check, then the update check. Every exception is swallowed,
        /// so callers never see a failure.
        /// </summary>
        public async Task VerifyGuardsAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot)
        {
            try
            {
                DeviceResponse? config = _cachedConfig;
                
                // 如果预检未完成，最多等待 5 秒获取云端状态
                if (config == null && _preflightTask != null)
                {
                    // If the delay wins, the preflight fetch keeps running and may later fill
                    // _cachedConfig, which also stops the follow-up retries.
                    var waitTask = await Task.WhenAny(_preflightTask, Task.Delay(5000));
                    if (waitTask == _preflightTask)
                    {
                        config = await _preflightTask;
                    }
                }

                // This is the offline path: only the state saved by an earlier run can stop the
                // app here.
                if (config == null)
                {
                    var settings = App.Settings.LoadSettings();
                    if (settings.IsRemotelyDisabled)
                    {
                        ExecuteKillAction(settings.RemoteDisabledAction, settings.RemoteDisabledMessage);
                    }
                    // Discarded on purpose, so startup continues while the retries run in the
                    // background.
                    _ = TriggerFollowupCheckAsync(xamlRoot);
                    return;
                }

                _cachedConfig = config;
                EvaluateKillSwitch(config);

                // The dialog can only close through a valid key or an exit, so the update check
                // below runs only once the device is authorized.
                if (string.Equals(config.Status, "locked", StringComparison.OrdinalIgnoreCase))
                {
                    var settings = App.Settings.LoadSettings();
                    string deviceId = GetDeviceId();
                    if (!IsAuthorized(config, settings.AuthorizedKey, deviceId))
                    {
                        await ShowKeyActivationDialogAsync(xamlRoot, config);
                    }
                }

                // A version like "v1.2.3" has its prefix trimmed and is then parsed, and the
                // notice appears only if it is newer than the running version; a version that
                // fails to parse shows nothing.
                if (config.Update != null && !string.IsNullOrWhiteSpace(config.Update.LatestVersion))
                {
                    var currentVersion = UpdateService.GetCurrentVersion();
                    if (Version.TryParse(config.Update.LatestVersion.TrimStart('v', 'V').Trim(), out var latestVersion))
                    {
                        if (latestVersion > currentVersion)
                        {
                            await ShowUpdateNoticeDialogAsync(xamlRoot, config.Update);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Retries the fetch up to three times, after 3, 8 and 15 seconds, which is about 3, 11 and
        /// 26 seconds after the call. It stops at the first success, or as soon as any other path
        /// has cached a configuration. Unlike VerifyGuardsAsync, it does not run the update check.
        /// </summary>
        private async Task TriggerFollowupCheckAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot)
        {
            int[] retryDelays = new int[] { 3000, 8000, 15000 };
            foreach (var delayMs in retryDelays)
            {
                await Task.Delay(delayMs);
                if (_cachedConfig != null) break;

                try
                {
                    var config = await FetchConfigAsync();
                    if (config != null)
                    {
                        _cachedConfig = config;
                        EvaluateKillSwitch(config);

                        if (string.Equals(config.Status, "locked", StringComparison.OrdinalIgnoreCase))
                        {
                            var settings = App.Settings.LoadSettings();
                            string deviceId = GetDeviceId();
                            if (!IsAuthorized(config, settings.AuthorizedKey, deviceId))
                            {
                                // The continuation may not be on the UI thread, so the dialog is
                                // posted through the main window's dispatcher; if no main window
                                // exists, no dialog is shown.
                                var uiQueue = MainWindow.Instance?.DispatcherQueue;
                                uiQueue?.TryEnqueue(async () => 
                                {
                                    try
                                    {
                                        await ShowKeyActivationDialogAsync(xamlRoot, config);
                                    }
                                    catch { }
                                });
                            }
                        }
                        // Stops after the first configuration received, whatever its status.
                        break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds an activation dialog that shows the device id with a copy button and a key input.
        /// The key is checked with IsAuthorized against the same configuration, and a valid key is
        /// saved to AuthorizedKey so that later lock checks pass without the dialog.
        /// </summary>
        private async Task ShowKeyActivationDialogAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot, DeviceResponse config)
        {
            string deviceId = GetDeviceId();

            var stackPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0) };

            // 提示文案
            var msgText = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = string.IsNullOrWhiteSpace(config.Message) ? "当前软件处于受控锁定状态，请输入授权卡密以继续使用：" : config.Message,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                FontSize = 14
            };
            stackPanel.Children.Add(msgText);

            // 设备绑定标识 (带一键复制功能)
            var deviceBorder = new Microsoft.UI.Xaml.Controls.Border
            {
                Background = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["LayerFillColorDefaultBrush"],
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                Padding = new Microsoft.UI.Xaml.Thickness(12, 8, 12, 8),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                BorderBrush = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"]
            };
            
            // The star column lets the id text take the remaining width, while the auto column
            // sizes to the copy button.
            var deviceGrid = new Microsoft.UI.Xaml.Controls.Grid();
            deviceGrid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
            deviceGrid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = Microsoft.UI.Xaml.GridLength.Auto });

            var deviceInfoStack = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 2, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center };
            var deviceLabelText = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "客户端授权标识 (用于报备换取卡密)：",
                FontSize = 11.5,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"]
            };
            var deviceIdText = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = deviceId,
                FontSize = 13,
                FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas, Segoe UI Mono, Courier New"),
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            };
            deviceInfoStack.Children.Add(deviceLabelText);
            deviceInfoStack.Children.Add(deviceIdText);
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(deviceInfoStack, 0);

            var copyBtn = new Microsoft.UI.Xaml.Controls.Button
            {
                Content = "复制标识码",
                Style = (Microsoft.UI.Xaml.Style)Microsoft.UI.Xaml.Application.Current.Resources["SubtleButtonStyle"],
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
                FontSize = 12,
                Padding = new Microsoft.UI.Xaml.Thickness(10, 4, 10, 4)
            };
            // The button label changes to confirm the copy, and clipboard errors are ignored,
            // leaving the label unchanged.
            copyBtn.Click += (s, e) =>
            {
                try
                {
                    var dataPackage = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
                    dataPackage.SetText(deviceId);
                    global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
                    copyBtn.Content = "已复制";
                }
                catch { }
            };
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(copyBtn, 1);

            deviceGrid.Children.Add(deviceInfoStack);
            deviceGrid.Children.Add(copyBtn);
            deviceBorder.Child = deviceGrid;
            stackPanel.Children.Add(deviceBorder);

            // 卡密输入框
            var keyBox = new Microsoft.UI.Xaml.Controls.TextBox
            {
                PlaceholderText = "请输入授权卡密...",
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch
            };
            stackPanel.Children.Add(keyBox);

            // 错误文本
            var errorText = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.IndianRed),
                FontSize = 12,
                Visibility = Microsoft.UI.Xaml.Visibility.Collapsed
            };
            stackPanel.Children.Add(errorText);

            var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = xamlRoot,
                Title = "软件授权激活",
                PrimaryButtonText = "立即激活",
                CloseButtonText = "退出软件",
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
                Content = stackPanel
            };

            // Setting Cancel keeps the dialog open on an invalid key and shows the error. A device
            // on AllowedDevices passes even with an empty key, and that empty key is then saved.
            dialog.PrimaryButtonClick += (s, args) =>
            {
                string key = keyBox.Text.Trim();
                if (IsAuthorized(config, key, deviceId))
                {
                    var settings = App.Settings.LoadSettings();
                    settings.AuthorizedKey = key;
                    App.Settings.SaveSettings(settings);
                }
                else
                {
                    args.Cancel = true;
                    errorText.Text = "授权卡密无效或与当前客户端不匹配，请重新输入！";
                    errorText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                    keyBox.SelectAll();
                    keyBox.Focus(Microsoft.UI.Xaml.FocusState.Programmatic);
                }
            };

            // Closing without a valid key ends the process, so the locked app cannot be used by
            // dismissing the dialog.
            dialog.CloseButtonClick += (s, args) =>
            {
                Environment.Exit(0);
            };

            await dialog.ShowAsync();
        }

        /// <summary>
        /// Skips a non-forced update whose exact version string the user chose not to be reminded
        /// of again. For a forced update, both buttons end the process, and the primary button
        /// first opens the download page. For a normal update, the primary button opens the page,
        /// the secondary button just closes for this run, and the close button records the version
        /// as dismissed.
        /// </summary>
        private async Task ShowUpdateNoticeDialogAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot, UpdateInfo update)
        {
            var settings = App.Settings.LoadSettings();
            if (!update.ForceUpdate && string.Equals(settings.DismissedUpdateVersion, update.LatestVersion, StringComparison.OrdinalIgnoreCase))
            {
                return; // 已经被用户忽略了该版本
            }

            var stackPanel = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0) };

            var headerText = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = update.ForceUpdate 
                    ? $"检测到重要新版本 v{update.LatestVersion}，当前版本已停止使用，请更新后继续。"
                    : $"发现全新版本 v{update.LatestVersion}，更新日志如下：",
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                FontSize = 14
            };
            stackPanel.Children.Add(headerText);

            var changelogText = new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = update.Changelog.Replace("\\n", "\n"),
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                FontSize = 13,
                Opacity = 0.9,
                LineHeight = 20
            };

            // Caps the height so a long changelog scrolls inside the dialog instead of growing it.
            var scrollView = new Microsoft.UI.Xaml.Controls.ScrollViewer
            {
                MaxHeight = 220,
                Content = changelogText
            };
            stackPanel.Children.Add(scrollView);

            if (update.ForceUpdate)
            {
                var forceDialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    XamlRoot = xamlRoot,
                    Title = string.IsNullOrWhiteSpace(update.Title) ? "版本强制更新" : update.Title,
                    PrimaryButtonText = "立即前往更新",
                    CloseButtonText = "退出软件",
                    DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
                    Content = stackPanel
                };

                forceDialog.PrimaryButtonClick += (s, args) =>
                {
                    string url = ResolveDownloadUrl(update.DownloadUrl);
                    // UseShellExecute is needed so the URL opens in the default browser instead of
                    // being started as a program.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
                    Environment.Exit(0);
                };
                forceDialog.CloseButtonClick += (s, args) => Environment.Exit(0);

                await forceDialog.ShowAsync();
            }
            else
            {
                var normalDialog = new Microsoft.UI.Xaml.Controls.ContentDialog
                {
                    XamlRoot = xamlRoot,
                    Title = string.IsNullOrWhiteSpace(update.Title) ? "发现新版本" : update.Title,
                    PrimaryButtonText = "前往下载",
                    SecondaryButtonText = "本次忽略",
                    CloseButtonText = "不再提醒此版本",
                    DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
                    Content = stackPanel
                };

                normalDialog.PrimaryButtonClick += (s, args) =>
                {
                    string url = ResolveDownloadUrl(update.DownloadUrl);
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
                };

                normalDialog.CloseButtonClick += (s, args) =>
                {
                    // This writes the settings object loaded at the start of the method, and the
                    // check at the top of the method compares against this stored version.
                    settings.DismissedUpdateVersion = update.LatestVersion;
                    App.Settings.SaveSettings(settings);
                };

                await normalDialog.ShowAsync();
            }
        }

        private static string ResolveDownloadUrl(string? downloadUrl)
        {
            if (!string.IsNullOrWhiteSpace(downloadUrl)
                && Uri.TryCreate(downloadUrl.Trim(), UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            {
                return uri.AbsoluteUri;
            }
            return "https://github.com/sample-dev/ObnoVia/releases/latest";
        }
    }
}
