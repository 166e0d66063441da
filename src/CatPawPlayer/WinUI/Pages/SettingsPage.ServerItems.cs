/*
 * Handles the settings page's media-source and icon-source rows: toggling, editing and removing
 * entries, plus a per-server context menu for choosing its icon. Row controls carry their config
 * object or Id in Tag; media-server handlers write changes to App.Settings, persist them with
 * App.SaveSettings and queue a site-header update on MainWindow. The edit form's state is shared
 * through EditingServerId: editing sets it and fills the form, and removing that same server
 * clears both and puts the form back into add mode. UpdateIconPreview turns the icon URL box, or
 * failing that the selected server type, into the preview image, and runs whenever the form's icon
 * text is loaded, edited or cleared.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;


using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Windowing;
using WinRT;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Capture;
using Windows.Storage.Pickers;

using App.Configuration;
using CatPawPlayer.WinUI.Models;

using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Animation;
using System.IO;


using Windows.System;

namespace CatPawPlayer.WinUI.Pages;


/// <summary>

/// Settings page for app configuration.

/// </summary>

public sealed partial class SettingsPage : Page
{
    // 源管理事件处理
    #region 源管理事件处理
    private void OnServerToggled(object sender, RoutedEventArgs e)
    {
        // The Tag holds the row's MediaServerConfig instance, so the switch state is written onto
        // that object before it is upserted and saved.
        if (sender is ToggleSwitch toggle && toggle.Tag is MediaServerConfig source)
        {
            source.IsEnabled = toggle.IsOn;
            App.Settings.UpsertMediaServer(source);
            App.SaveSettings();
            MainWindow.Instance?.QueueSiteHeaderUpdate();
        }
    }


    private void OnEditServerClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.Tag is MediaServerConfig source)
        {
            // EditingServerId holds the Id of the server being edited; the remove handler compares
            // against it to know whether the form must be cleared.
            EditingServerId = source.Id;

            // Jellyfin maps to index 1 and CMS to index 2; any other type falls to index 0, so the
            // combo's item order must follow this mapping.
            ServerTypeCombo.SelectedIndex = source.ServerType == MediaServerConfig.JellyfinServerType ? 1 :
                source.ServerType == MediaServerConfig.CmsServerType ? 2 : 0;
            // The form's boxes are filled from the server being edited: name, URL, username,
            // password and access token.
            ServerNameBox.Text = source.Name;
            ServerUrlBox.Text = source.Url;
            ServerUserBox.Text = source.Username;
            // Null password or token values show as empty text.
            ServerPasswordBox.Password = source.Password ?? string.Empty;
            ServerTokenBox.Text = source.AccessToken ?? string.Empty;
            // 设置 IconUrl 字段
            if (ServerIconUrlBox != null)
            {
                ServerIconUrlBox.Text = source.IconUrl ?? string.Empty;
            }
            // Called explicitly so the preview matches the loaded server's icon, or the type
            // default when the server has no IconUrl.
            UpdateIconPreview();
            // The button reads "Save" while editing; the remove handler restores "Add".
            EndpointSaveButton.Content = Localization.IsEnglish ? "Save" : "保存";

            // 显示编辑提示
            MediaServerInfoBar.Severity = InfoBarSeverity.Informational;
            MediaServerInfoBar.Title = Localization.IsEnglish ? "Edit Source" : "编辑源";
            MediaServerInfoBar.Message = Localization.IsEnglish ? $"Editing source '{source.DisplayName}'" : $"正在编辑源 '{source.DisplayName}'";
            MediaServerInfoBar.IsOpen = true;
        }
    }


    private void OnRemoveServerClicked(object sender, RoutedEventArgs e)
    {
        // Unlike the edit button, the remove button's Tag holds only the server's Id string.
        if (sender is Button button && button.Tag is string sourceId)
        {
            // 如果正在编辑这个源，清除编辑状态
            if (EditingServerId == sourceId)
            {
                // Removing the server that is being edited resets the form to add mode, so it no
                // longer shows a server that is about to be deleted.
                EditingServerId = null;
                ServerUrlBox.Text = string.Empty;
                ServerNameBox.Text = string.Empty;
                ServerUserBox.Text = string.Empty;
                ServerPasswordBox.Password = string.Empty;
                ServerTokenBox.Text = string.Empty;
                if (ServerIconUrlBox != null)
                {
                    ServerIconUrlBox.Text = string.Empty;
                }
                UpdateIconPreview();
                EndpointSaveButton.Content = Localization.IsEnglish ? "Add" : "添加";
            }

            // The entry is removed and persisted before RefreshMediaServers rebuilds the list, so
            // the rebuilt list no longer contains it.
            App.Settings.RemoveMediaServer(sourceId);
            App.SaveSettings();
            MainWindow.Instance?.QueueSiteHeaderUpdate();
            RefreshMediaServers();

            // 显示删除成功提示
            MediaServerInfoBar.Severity = InfoBarSeverity.Informational;
            MediaServerInfoBar.Title = Localization.IsEnglish ? "Source Deleted" : "源已删除";
            MediaServerInfoBar.Message = Localization.IsEnglish ? "Media source deleted successfully" : "媒体源删除成功";
            MediaServerInfoBar.IsOpen = true;
        }
    }


    private void OnIconSourceToggled(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleSwitch toggle && toggle.Tag is IconSourceConfig source)
        {
            // Icon source changes are only upserted into App.Settings here; no SaveSettings call
            // or header update follows.
            source.IsEnabled = toggle.IsOn;
            App.Settings.UpsertIconSource(source);
        }
    }
    // 图标源管理
    private void OnIconSourceRemoveClicked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is IconSourceConfig iconServer)
        {
            App.Settings.RemoveIconSource(iconServer.Id);
            // Removing the item from the bound collection drops its row without a full refresh;
            // the collection may be null.
            IconSourceItems?.Remove(iconServer);
        }
    }

    #endregion


    private void OnIconUrlChanged(object sender, TextChangedEventArgs e)
    {
        UpdateIconPreview();
    }


    private void OnClearIconUrlClicked(object sender, RoutedEventArgs e)
    {
        if (ServerIconUrlBox != null)
        {
            ServerIconUrlBox.Text = string.Empty;
        }
        UpdateIconPreview();
    }


    private void OnServerMenuRequested(object sender, RoutedEventArgs e)
    {
        // A fresh IconHandlers object per request carries the page and the clicked server, so
        // every menu item's Click handler acts on that server.
        var handlers = new IconHandlers();
        handlers.Page = this;
        if (sender is FrameworkElement element)
        {
            handlers.Config = element.Tag as MediaServerConfig;
            if (handlers.Config != null)
            {
                var menu = new MenuFlyout();

                var refreshItem = new MenuFlyoutItem
                {
                    Text = Localization.IsEnglish ? "Refresh Icon" : "刷新图标",
                    Icon = new FontIcon { Glyph = "\uE72C" }
                };
                refreshItem.Click += handlers.OnRefreshIconClicked;
                menu.Items.Add(refreshItem);

                var presetItem = new MenuFlyoutSubItem
                {
                    Text = Localization.IsEnglish ? "Preset Icons" : "预设图标"
                };
                // One submenu entry per preset icon source; its Tag pairs the server config with
                // the preset's path for the click handler.
                foreach (MediaEntry entry in IconSourceCatalog.DefaultIconSources)
                {
                    var entryItem = new MenuFlyoutItem
                    {
                        Text = entry.Name,
                        Tag = (handlers.Config, entry.Path)
                    };
                    // If the preset's path cannot form an absolute Uri, the exception is swallowed
                    // and the entry is kept without an icon.
                    try
                    {
                        entryItem.Icon = new ImageIcon
                        {
                            Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(entry.Path))
                        };
                    }
                    catch
                    {
                    }
                    entryItem.Click += handlers.OnPresetIconClicked;
                    presetItem.Items.Add(entryItem);
                }
                menu.Items.Add(presetItem);

                var pickItem = new MenuFlyoutItem
                {
                    Text = Localization.IsEnglish ? "Choose Icon" : "选择图标",
                    Icon = new FontIcon { Glyph = "\uE8E5" }
                };
                pickItem.Click += handlers.OnPickIconClicked;
                menu.Items.Add(pickItem);

                var validateItem = new MenuFlyoutItem
                {
                    Text = Localization.IsEnglish ? "Validate Icon" : "验证图标",
                    Icon = new FontIcon { Glyph = "\uE73E" }
                };
                validateItem.Click += handlers.OnValidateIconClicked;
                menu.Items.Add(validateItem);

                var defaultItem = new MenuFlyoutItem
                {
                    Text = Localization.IsEnglish ? "Use Default Icon" : "使用默认图标",
                    Icon = new FontIcon { Glyph = "\uE777" }
                };
                defaultItem.Click += handlers.OnUseDefaultIconClicked;
                menu.Items.Add(defaultItem);

                // The menu opens anchored to the clicked element; no menu appears when its Tag is
                // not a MediaServerConfig.
                menu.ShowAt(element);
            }
        }
    }


    /// <summary>
    /// 更新源预览
    /// </summary>
    private void UpdateIconPreview()
    {
        // No preview control means nothing to update.
        if (ServerIconPreview == null)
        {
            return;
        }

        try
        {
            string iconUrl = ServerIconUrlBox?.Text?.Trim() ?? string.Empty;
            string resolvedIconPath = null;

            // An explicit URL in the box wins; only empty or whitespace text falls through to the
            // server-type default below.
            if (!string.IsNullOrWhiteSpace(iconUrl))
            {
                // 检查是否为支持的 URI 方案或绝对路径
                if (iconUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    iconUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                    iconUrl.StartsWith("ms-appx:///", StringComparison.OrdinalIgnoreCase) ||
                    iconUrl.StartsWith("ms-icons:///", StringComparison.OrdinalIgnoreCase))
                {
                    resolvedIconPath = iconUrl;
                }
                else if (iconUrl.Length >= 2 && iconUrl[1] == ':')
                {
                    // Windows 本地绝对路径（如 C:\... 或 D:\...）
                    resolvedIconPath = "file:///" + iconUrl.Replace('\\', '/');
                }
                else
                {
                    resolvedIconPath = iconUrl;
                }
            }

            if (string.IsNullOrWhiteSpace(resolvedIconPath))
            {
                // The type is read from the selected item's Content text, or
                // Localization.DefaultMediaServerType when nothing is selected; any value other
                // than the Emby or Jellyfin constants gets the CMS default icon.
                var selectedItem = ServerTypeCombo?.SelectedItem as ComboBoxItem;
                string sourceType = selectedItem?.Content?.ToString() ?? Localization.DefaultMediaServerType;
                if (sourceType == MediaServerConfig.EmbyServerType)
                {
                    resolvedIconPath = MediaServerConfig.EmbyDefaultIconUrl;
                }
                else if (sourceType == MediaServerConfig.JellyfinServerType)
                {
                    resolvedIconPath = MediaServerConfig.JellyfinDefaultIconUrl;
                }
                else
                {
                    resolvedIconPath = MediaServerConfig.CmsDefaultIconUrl;
                }
            }

            // Building the Uri can throw for a malformed path, which the catch below turns into an
            // empty preview.
            ServerIconPreview.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(resolvedIconPath));
        }
        catch
        {
            // Clearing the image keeps a bad URL from leaving a stale preview or throwing out of
            // the TextChanged handler.
            ServerIconPreview.Source = null;
        }
    }
}
