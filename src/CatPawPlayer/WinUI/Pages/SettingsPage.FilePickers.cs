/*
 * Handlers for the settings page that take user input through dialogs and file pickers and write
 * the results into settings, text boxes or the page's shared MediaServerInfoBar. Network lines
 * come from pasted text or from text downloaded over HTTP, are turned into server entries by
 * IconSourceCatalog, saved, and then pushed to the app, the main window header and the page list
 * in that order. The three browse handlers share one picker pattern: they bind the picker to the
 * main window handle and copy the chosen path into a box. The update check uses the
 * IsCheckingForUpdate flag so that only one check runs at a time, and it applies its result
 * through the dispatcher queue.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using App.Configuration;
using CatPawPlayer.WinUI.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace CatPawPlayer.WinUI.Pages;
/// <summary>
/// 设置页。
/// </summary>
public sealed partial class SettingsPage : Page
{
    internal async void OnAddNetworkLinesClicked(object sender, RoutedEventArgs e)
    {
        // The context owns the URL box so that the fetch button's click handler and the code after
        // the dialog closes read the same TextBox.
        FileImportContext importContext = new FileImportContext();
        importContext.UrlBox = new TextBox()
        {
            PlaceholderText = Localization.IsEnglish ? "Paste an http/https subscription URL or {\"lines\":[{\"name\":\"line\",\"url\":\"...\"}]}" : "粘贴 http/https 订阅地址，或 {\"lines\":[{\"name\":\"线路\",\"url\":\"...\"}]}",
            AcceptsReturn = true,
            Height = 160,
            FontFamily = new FontFamily("Cascadia Mono"),
            FontSize = 12
        };
        Button fetchButton = new Button();
        fetchButton.Content = Localization.IsEnglish ? "Fetch network line groups" : "获取网络线路分组";
        // If the resource is missing, the style is null and the button keeps its default look. The
        // caption style and brush below follow the same fallback.
        fetchButton.Style = Application.Current.Resources.TryGetValue("SecondaryButtonStyle", out object buttonStyle) ? buttonStyle as Style : null;
        fetchButton.Margin = new Thickness(0.0, 8.0, 0.0, 0.0);
        fetchButton.Click += importContext.OnImportClicked;
        StackPanel stackPanel = new StackPanel() { Spacing = 6.0 };
        TextBlock textBlock = new TextBlock();
        object captionStyle;
        object secondaryBrush;
        textBlock.Text = Localization.IsEnglish ? "Supports one regular line per row, or grouped JSON with {\"lines\":[{\"name\":\"line name\",\"url\":\"url\"}]}." : "支持逐行普通线路；也支持 {\"lines\":[{\"name\":\"线路名\",\"url\":\"地址\"}]} 的分组 JSON。";
        textBlock.Style = Application.Current.Resources.TryGetValue("AppCaptionTextStyle", out captionStyle) ? captionStyle as Style : null;
        textBlock.Foreground = Application.Current.Resources.TryGetValue("TextFillColorSecondaryBrush", out secondaryBrush) ? secondaryBrush as Brush : null;
        textBlock.TextWrapping = TextWrapping.Wrap;
        stackPanel.Children.Add(textBlock);
        stackPanel.Children.Add(importContext.UrlBox);
        stackPanel.Children.Add(fetchButton);
        ContentDialog contentDialog = new ContentDialog();
        contentDialog.Title = Localization.IsEnglish ? "Add network lines" : "添加网络线路";
        contentDialog.Content = stackPanel;
        contentDialog.PrimaryButtonText = Localization.IsEnglish ? "Add" : "添加";
        contentDialog.CloseButtonText = Localization.IsEnglish ? "Cancel" : "取消";
        contentDialog.XamlRoot = this.XamlRoot;
        // Closing the dialog any way other than the primary button, whether through Cancel or
        // Escape, discards the input.
        if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        // A null Text becomes an empty string, so the whitespace check below also covers that
        // case.
        string content = importContext.UrlBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(content))
            return;
        if (content.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || content.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // A new client is created for each click and is disposed when the using block
                // ends.
                using (HttpClient client = new HttpClient())
                {
                    // If the request takes longer than 8 seconds, it throws and is handled by the
                    // catch below like any other failure.
                    client.Timeout = TimeSpan.FromSeconds(8.0);
                    // The response body replaces the URL, so downloaded and pasted text then take
                    // the same parsing path.
                    content = await client.GetStringAsync(content);
                }
            }
            catch (Exception ex)
            {
                // On any fetch error, including a timeout or a non-success status, the message is
                // shown and nothing is saved.
                MediaServerInfoBar.Severity = InfoBarSeverity.Error;
                MediaServerInfoBar.Title = Localization.IsEnglish ? "Fetch failed" : "获取失败";
                MediaServerInfoBar.Message = ex.Message;
                MediaServerInfoBar.IsOpen = true;
                return;
            }
        }
        List<MediaServerConfig> mediaServerConfigList = App.Settings.LoadMediaServers();
        // The returned count decides the outcome. Zero means the content was not recognized, and
        // settings are left untouched.
        int addedCount = IconSourceCatalog.ApplyIconsToServers(content, mediaServerConfigList);
        if (addedCount > 0)
        {
            // Every entry in the list is upserted, including servers that were loaded unchanged,
            // not only the newly added ones.
            foreach (MediaServerConfig mediaServerConfig in mediaServerConfigList)
                App.Settings.UpsertMediaServer(mediaServerConfig);
            // This order matters. The app reloads its servers from the saved settings first, and
            // only then do the header and the page list refresh from that state.
            App.LoadMediaServersFromSettings();
            MainWindow.Instance?.QueueSiteHeaderUpdate();
            RefreshMediaServers();
            MediaServerInfoBar.Severity = InfoBarSeverity.Success;
            MediaServerInfoBar.Title = Localization.IsEnglish ? "Added" : "已添加";
            MediaServerInfoBar.Message = !Localization.IsEnglish
                ? $"已添加 {addedCount} 组线路。单路开关和线路切换都在右上角。"
                : $"Added {addedCount} line groups. Link single lines or switch lines in the top-right corner.";
        }
        else
        {
            MediaServerInfoBar.Severity = InfoBarSeverity.Warning;
            MediaServerInfoBar.Title = Localization.IsEnglish ? "No lines found" : "未找到线路";
            MediaServerInfoBar.Message = Localization.IsEnglish ? "The content is not a recognized line-group format." : "当前内容不是可识别的网络线路分组。";
        }
        // Both the success and warning branches reach this line. The fetch-error path opens the
        // bar itself and returns early.
        MediaServerInfoBar.IsOpen = true;
    }

    internal async void OnBrowseLiveSourceClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            FileOpenPicker fileOpenPicker = new FileOpenPicker();
            fileOpenPicker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            fileOpenPicker.FileTypeFilter.Add(".bak");
            fileOpenPicker.FileTypeFilter.Add(".json");
            fileOpenPicker.FileTypeFilter.Add(".zip");
            // The "*" filter lets any file be picked, not only the listed extensions.
            fileOpenPicker.FileTypeFilter.Add("*");
            if (MainWindow.Instance != null)
            {
                nint windowHandle = WindowNative.GetWindowHandle(MainWindow.Instance);
                // A desktop WinUI picker has to be tied to a window handle before it is shown.
                // This step is skipped when no main window instance exists.
                InitializeWithWindow.Initialize(fileOpenPicker, windowHandle);
            }
            StorageFile storageFile = await fileOpenPicker.PickSingleFileAsync();
            // A null result means the user cancelled, and the boxes are left unchanged.
            if (storageFile != null)
            {
                this.LiveSourceUrlBox.Text = storageFile.Path;
                // A name the user typed is kept. Only an empty name box gets the file's base name,
                // for example "news" from "D:\lists\news.json".
                if (string.IsNullOrWhiteSpace(this.LiveSourceNameBox.Text))
                    this.LiveSourceNameBox.Text = Path.GetFileNameWithoutExtension(storageFile.Name);
            }
        }
        catch (Exception)
        {
        }
    }

    internal async void OnBrowseSubscriptionClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            FileOpenPicker fileOpenPicker = new FileOpenPicker();
            fileOpenPicker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
            fileOpenPicker.FileTypeFilter.Add(".catset");
            fileOpenPicker.FileTypeFilter.Add(".catpack");
            fileOpenPicker.FileTypeFilter.Add(".zip");
            fileOpenPicker.FileTypeFilter.Add("*");
            if (MainWindow.Instance != null)
            {
                nint windowHandle = WindowNative.GetWindowHandle(MainWindow.Instance);
                InitializeWithWindow.Initialize(fileOpenPicker, windowHandle);
            }
            StorageFile storageFile = await fileOpenPicker.PickSingleFileAsync();
            if (storageFile != null)
            {
                // The local file path is placed in the subscription URL box, so a picked file and
                // a typed address share the same field.
                this.SubscriptionUrlBox.Text = storageFile.Path;
                if (string.IsNullOrWhiteSpace(this.SubscriptionNameBox?.Text))
                    this.SubscriptionNameBox.Text = Path.GetFileNameWithoutExtension(storageFile.Name);
            }
        }
        catch (Exception)
        {
        }
    }

    internal async void OnLoadIconPackageClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            FileOpenPicker fileOpenPicker = new FileOpenPicker();
            fileOpenPicker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
            fileOpenPicker.FileTypeFilter.Add(".osn");
            fileOpenPicker.FileTypeFilter.Add(".cod");
            fileOpenPicker.FileTypeFilter.Add(".tutrailer");
            fileOpenPicker.FileTypeFilter.Add(".tutrailer2");
            fileOpenPicker.FileTypeFilter.Add(".zip");
            fileOpenPicker.FileTypeFilter.Add("*");
            if (MainWindow.Instance != null)
            {
                nint windowHandle = WindowNative.GetWindowHandle(MainWindow.Instance);
                InitializeWithWindow.Initialize(fileOpenPicker, windowHandle);
            }
            StorageFile file = await fileOpenPicker.PickSingleFileAsync();
            if (file != null)
            {
                // When EditingServerId is null, a new 32-digit hex GUID with no dashes becomes the
                // cache key, so every load gets its own cached file.
                string cacheId = this.EditingServerId ?? Guid.NewGuid().ToString("N");
                // The picked file is cached under cacheId, and the cached copy's path is used
                // rather than the original location.
                string cachedPath = IconSourceCatalog.CacheIconFile(file.Path, cacheId);
                if (this.ServerIconUrlBox != null)
                    this.ServerIconUrlBox.Text = cachedPath;
                // The preview updates even if ServerIconUrlBox is null.
                this.UpdateIconPreview();
                this.MediaServerInfoBar.Severity = InfoBarSeverity.Success;
                this.MediaServerInfoBar.Title = Localization.IsEnglish ? "Package loaded" : "已加载压缩包";
                this.MediaServerInfoBar.Message = Localization.IsEnglish ? "Loaded package: " + file.Name : "已将压缩包加载为提取码样式：" + file.Name;
                this.MediaServerInfoBar.IsOpen = true;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the picker or from caching the file are shown in the info bar
            // instead of being swallowed.
            this.MediaServerInfoBar.Severity = InfoBarSeverity.Error;
            this.MediaServerInfoBar.Title = Localization.IsEnglish ? "Load failed" : "加载失败";
            this.MediaServerInfoBar.Message = ex.Message;
            this.MediaServerInfoBar.IsOpen = true;
        }
    }

    internal async void OnBrowsePlayerPathClicked(object sender, RoutedEventArgs e)
    {
        // The player type is read before the picker opens and is passed in, so the path is chosen
        // for the type selected at click time.
        string playerType = this.GetSelectedPlayerType();
        await this.PickPlayerPathAsync(playerType);
    }

    public async Task CheckForUpdatesAsync(bool isManual = false)
    {
        VersionStatusPresenter versionStatus = new VersionStatusPresenter();
        versionStatus.Page = this;
        versionStatus.IsManualCheck = isManual;
        // If a check is already running, this call returns at once. A manual click during an
        // automatic check therefore shows nothing.
        if (this.IsCheckingForUpdate)
            return;
        this.IsCheckingForUpdate = true;
        try
        {
            try
            {
                UpdateInfoPresenter updatePresenter = new UpdateInfoPresenter();
                updatePresenter.Owner = versionStatus;
                // This is the isManual argument reached through the owner. Only manual checks
                // disable the button and show the in-progress status text.
                if (updatePresenter.Owner.IsManualCheck)
                {
                    this.CheckUpdateButton.IsEnabled = false;
                    this.UpdateCheckStatusText.Text = "正在检测...";
                }
                updatePresenter.UpdateInfo = await this.updateService.CheckForUpdateAsync();
                // The result is applied later on the UI dispatcher. The finally block clears the
                // flag without waiting for that queued callback.
                this.DispatcherQueue.TryEnqueue(updatePresenter.ApplyUpdateInfo);
            }
            catch (Exception)
            {
                // Failed automatic checks stay silent. Only a manual check queues the
                // version-state update so the user sees an outcome.
                if (versionStatus.IsManualCheck)
                    this.DispatcherQueue.TryEnqueue(versionStatus.ApplyVersionState);
            }
        }
        finally
        {
            // The flag is cleared even on failure, so the next check can run.
            this.IsCheckingForUpdate = false;
        }
    }

    internal async void OnCheckForUpdatesClicked(object sender, RoutedEventArgs e)
    {
        await this.CheckForUpdatesAsync(true);
    }

    internal async void OnClearCustomChannelsClicked(object sender, RoutedEventArgs e)
    {
        ContentDialog contentDialog = new ContentDialog()
        {
            Title = "清除全部自定义频道？",
            Content = "此操作会删除通过绑定提取码、提取码包或明文列表添加的全部直播频道。",
            PrimaryButtonText = "清除",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = this.XamlRoot
        };
        if (await contentDialog.ShowAsync() != ContentDialogResult.Primary)
            return;
        // The saved live-source list is replaced with an empty one, and the active id is reset to
        // an empty string.
        App.Settings.SaveLiveSources(new List<LiveSourceItem>());
        App.Settings.SetActiveLiveSourceId(string.Empty);
        try
        {
            // Errors while deleting the cache file, such as a locked file, are ignored so that the
            // refreshes below still run.
            if (File.Exists(SettingsPage.CustomChannelsCacheFile))
                File.Delete(SettingsPage.CustomChannelsCacheFile);
        }
        catch
        {
        }
        // The IPTV page is asked to refresh only if an instance exists. This page's list and info
        // bar are updated afterwards either way.
        IptvPage.Instance?.ScheduleRefresh();
        this.RefreshLiveSources();
        this.ShowLiveInfoBar("已清除自定义频道", "添加过的自定义直播频道已经删除。", InfoBarSeverity.Success);
    }
}
