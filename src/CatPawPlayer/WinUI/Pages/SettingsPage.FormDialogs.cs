/*
 * Implements settings-page handlers that collect user input, write it to stored settings and
 * report the result. Renaming a subscription and adding an icon source each build a ContentDialog
 * in code, await it and act only when the primary button was chosen. Saving a media server reads
 * the page's server form instead and runs a connection test before storing. Each path writes
 * through App.Settings, then refreshes the app or page state built from those settings: the
 * subscription view, the loaded media servers or the given icon-source collection. Outcomes appear
 * in an info bar, with text picked by Localization.IsEnglish in the server and icon-source paths.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CatPawPlayer.WinUI.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CatPawPlayer.WinUI.Pages
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>Renames the subscription whose id is in the button's Tag.</summary>
        private async void RenameSubscription_Click(object sender, RoutedEventArgs e)
        {
            // Tag must carry the subscription id as a string; a click from any other sender, or a
            // Tag of another type, is ignored before any dialog opens.
            if (!(sender is Button button) || !(button.Tag is string subscriptionId))
            {
                return;
            }
            // Takes the first subscription with this id, so repeated ids resolve to the earliest
            // entry; an id no longer in the list ends the handler quietly.
            SubscriptionItem subscription = App.Subscriptions.FirstOrDefault((SubscriptionItem s) => s.Id == subscriptionId);
            if (subscription == null)
            {
                return;
            }
            // Prefilled with the current name, so cancelling or confirming unchanged text leaves
            // the name as it was.
            TextBox nameBox = new TextBox
            {
                Text = subscription.Name,
                PlaceholderText = Resources2.LocalizedStrings.adG(),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0.0, 12.0, 0.0, 0.0)
            };
            nameBox.SelectAll();
            // XamlRoot comes from the page because a ContentDialog created in code has no visual
            // root of its own and cannot be shown without one.
            ContentDialog dialog = new ContentDialog
            {
                Title = Resources2.LocalizedStrings.Kd(),
                Content = nameBox,
                PrimaryButtonText = Resources2.LocalizedStrings.adg(),
                CloseButtonText = Resources2.LocalizedStrings.Kg(),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };
            ContentDialogResult decision = await dialog.ShowAsync();
            // Any result other than Primary, such as the close button or a dismissal, leaves the
            // subscription untouched.
            if (decision != ContentDialogResult.Primary)
            {
                return;
            }
            // Trimming before the check means a name of only spaces, such as "   ", becomes empty
            // and is rejected without a message, keeping the old name.
            string name = nameBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            // The item inside App.Subscriptions is changed in place, so saving that whole list
            // persists the new name.
            subscription.Name = name;
            App.Settings.SaveSubscriptions(App.Subscriptions);
            // The active subscription is matched by Url, not by Id; only that subscription
            // triggers a reload after the rename.
            if (subscription.Url == App.ActiveSubUrl)
            {
                App.ReloadActiveSubscription();
            }
            // The view refresh follows the save; the info-bar message places the new name between
            // two localized fragments.
            RefreshSubscriptionsView();
            ShowInfoBar(Resources2.LocalizedStrings.acp(), Resources2.LocalizedStrings.adH() + name + Resources2.LocalizedStrings.tT(), InfoBarSeverity.Success);
        }

        /// <summary>Tests the server form and saves it as a new or the edited server.</summary>
        private async void OnSaveServerClicked(object sender, RoutedEventArgs e)
        {
            string url = ServerUrlBox.Text?.Trim() ?? Resources2.LocalizedStrings.av();
            // A blank URL stops the save with a warning before the save button is disabled, so the
            // button stays usable.
            if (string.IsNullOrWhiteSpace(url))
            {
                MediaServerInfoBar.Severity = InfoBarSeverity.Warning;
                MediaServerInfoBar.Title = (global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adh() : Resources2.LocalizedStrings.aDu());
                MediaServerInfoBar.Message = (global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adi() : Resources2.LocalizedStrings.adI());
                MediaServerInfoBar.IsOpen = true;
                return;
            }
            // Disabled while the connection test is awaited, so a second click cannot start
            // another save; it is enabled again once the form has been reset.
            EndpointSaveButton.IsEnabled = false;
            // The server type is the selected ComboBoxItem's content text; with no selection, or a
            // selection that is not a ComboBoxItem, a localized default is used.
            string serverType = (ServerTypeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? Resources2.LocalizedStrings.VT();
            string name = ServerNameBox.Text?.Trim() ?? Resources2.LocalizedStrings.av();
            string username = ServerUserBox.Text?.Trim() ?? Resources2.LocalizedStrings.av();
            // Unlike the other fields, the password is not trimmed, so leading or trailing spaces
            // are kept as typed.
            string password = ServerPasswordBox.Password ?? Resources2.LocalizedStrings.av();
            string token = ServerTokenBox.Text?.Trim() ?? Resources2.LocalizedStrings.av();
            string iconUrl = ServerIconUrlBox?.Text?.Trim() ?? Resources2.LocalizedStrings.av();
            MediaServerConfig config;
            // EditingServerId holds the id of the server being edited; when the saved list has no
            // match, a new config keeps that id so the save still targets it instead of getting a
            // fresh identity.
            if (!string.IsNullOrEmpty(EditingServerId))
            {
                // When editing, the stored config is updated in place, so fields the form does not
                // set keep their saved values.
                config = App.Settings.LoadMediaServers().FirstOrDefault(MatchesEditingServer)
                               ?? new MediaServerConfig
                               {
                                   Id = EditingServerId
                               };
            }
            else
            {
                config = new MediaServerConfig();
            }
            config.ServerType = serverType;
            config.Url = url;
            // A blank name becomes the server type followed by a localized suffix.
            config.Name = (string.IsNullOrEmpty(name) ? $"{serverType}{Resources2.LocalizedStrings.adJ()}" : name);
            config.Username = username;
            // Empty password or token fields leave any stored value in place, so an edit does not
            // require re-entering them.
            if (!string.IsNullOrEmpty(password))
                config.Password = password;
            if (!string.IsNullOrEmpty(token))
                config.AccessToken = token;
            // Copied unconditionally, unlike the password and token.
            config.IconUrl = iconUrl;
            (bool success, string testMessage, int latencyMs, string name, string version, string userId, string token) tuple;
            // Both server-type branches run MediaServerClient's connection test and take its tuple
            // shape.
            if (config.ServerType == Resources2.LocalizedStrings.Vt())
            {
                tuple = await global::App.Configuration.MediaServerClient.Instance.TestConnectionAsync(config);
            }
            else
            {
                tuple = await global::App.Configuration.MediaServerClient.Instance.TestConnectionAsync(config);
            }
            // On success the test results are merged in; otherwise none of these fields change and
            // execution continues to the save below.
            if (tuple.success)
            {
                config.LatencyMs = tuple.latencyMs;
                config.ServerVersion = tuple.version;
                // A non-empty token or user id from the test replaces what the form supplied; an
                // empty one keeps the existing value.
                if (!string.IsNullOrEmpty(tuple.token))
                {
                    config.AccessToken = tuple.token;
                }
                if (!string.IsNullOrEmpty(tuple.userId))
                {
                    config.UserId = tuple.userId;
                }
                // Uses the local name read from the box, not config.Name, which the blank-name
                // fallback above already filled; a server-reported name replaces only a name the
                // user left empty.
                if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(tuple.name))
                    config.Name = tuple.name;
            }
            // Upsert writes the config before LoadMediaServersFromSettings reads settings back, so
            // the reload sees this save; the header update and list refresh follow.
            App.Settings.UpsertMediaServer(config);
            App.LoadMediaServersFromSettings();
            MainWindow.Instance?.QueueSiteHeaderUpdate();
            RefreshMediaServers();
            // Clearing EditingServerId leaves edit mode, so the next save starts from a new config
            // unless an edit is begun again.
            EditingServerId = null;
            EndpointSaveButton.Content = (global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.vD() : Resources2.LocalizedStrings.vc());
            EndpointSaveButton.IsEnabled = true;
            ServerUrlBox.Text = Resources2.LocalizedStrings.av();
            ServerNameBox.Text = Resources2.LocalizedStrings.av();
            ServerUserBox.Text = Resources2.LocalizedStrings.av();
            ServerPasswordBox.Password = Resources2.LocalizedStrings.av();
            ServerTokenBox.Text = Resources2.LocalizedStrings.av();
            // ServerIconUrlBox is checked for null here and with ?. where iconUrl is read above,
            // so this method works when that box is absent.
            if (ServerIconUrlBox != null)
            {
                ServerIconUrlBox.Text = Resources2.LocalizedStrings.av();
            }
            // Runs after the icon box has been reset.
            UpdateIconPreview();
            MediaServerInfoBar.Severity = InfoBarSeverity.Success;
            MediaServerInfoBar.Title = (global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adK() : Resources2.LocalizedStrings.adj());
            // The message embeds config.DisplayName between two localized fragments, with the
            // fragment pair chosen by language.
            MediaServerInfoBar.Message = (global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adl() + config.DisplayName + Resources2.LocalizedStrings.adM() : Resources2.LocalizedStrings.adk() + config.DisplayName + Resources2.LocalizedStrings.adL());
            MediaServerInfoBar.IsOpen = true;
        }

        /// <summary>Shows the add-icon-source dialog and imports the source it names.</summary>
        private async Task ShowAddIconSourceDialogAsync(ObservableCollection<IconSourceConfig> iconSources)
        {
            // form holds both text boxes; its OnBrowseClicked is attached to the browse button
            // below, and the same boxes are read back after the dialog closes.
            FilePathPicker form = new FilePathPicker();
            form.NameBox = new TextBox
            {
                PlaceholderText = global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adN() : Resources2.LocalizedStrings.adm()
            };
            form.PathBox = new TextBox
            {
                PlaceholderText = global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adO() : Resources2.LocalizedStrings.adn()
            };
            Button browseButton = new Button();
            StackPanel browseStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6.0
            };
            browseStack.Children.Add(new FontIcon
            {
                Glyph = Resources2.LocalizedStrings.vJ(),
                FontSize = 13.0
            });
            browseStack.Children.Add(new TextBlock
            {
                Text = global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.Mf() : Resources2.LocalizedStrings.jw()
            });
            browseButton.Content = browseStack;
            // TryGetValue leaves the style null when the key is missing, and the as-cast does the
            // same when the value is not a Style, so a missing resource does not throw.
            browseButton.Style = Application.Current.Resources.TryGetValue(Resources2.LocalizedStrings.rE(), out var res) ? res as Style : null;
            browseButton.Click += form.OnBrowseClicked;
            TextBlock sourceNote = new TextBlock
            {
                Text = global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adP() : Resources2.LocalizedStrings.ado(),
                Style = Application.Current.Resources.TryGetValue(Resources2.LocalizedStrings.acv(), out var res2) ? res2 as Style : null,
                Foreground = Application.Current.Resources.TryGetValue(Resources2.LocalizedStrings.rF(), out var res3) ? res3 as Brush : null,
                TextWrapping = TextWrapping.Wrap
            };
            // The stack is 520 wide, below both the 540 and 660 values placed in the dialog's
            // resources further down.
            StackPanel content = new StackPanel
            {
                Spacing = 10.0,
                Width = 520.0,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            content.Children.Add(new TextBlock
            {
                Text = global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adQ() : Resources2.LocalizedStrings.adp()
            });
            content.Children.Add(form.NameBox);
            content.Children.Add(new TextBlock
            {
                Text = global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adR() : Resources2.LocalizedStrings.adq()
            });
            // The star column gives the path box all width the auto-sized browse button does not
            // use, with 8 between the two.
            Grid pathRow = new Grid
            {
                ColumnSpacing = 8.0
            };
            pathRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star)
            });
            pathRow.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            Grid.SetColumn(form.PathBox, 0);
            Grid.SetColumn(browseButton, 1);
            pathRow.Children.Add(form.PathBox);
            pathRow.Children.Add(browseButton);
            content.Children.Add(pathRow);
            content.Children.Add(sourceNote);
            ContentDialog dialog = new ContentDialog
            {
                Title = global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adS() : Resources2.LocalizedStrings.adr(),
                Content = content,
                PrimaryButtonText = global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adT() : Resources2.LocalizedStrings.ads(),
                CloseButtonText = global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.MK() : Resources2.LocalizedStrings.Kg(),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };
            // Values written to the dialog's own resources apply only to this dialog instance, not
            // to other dialogs in the app.
            dialog.Resources[Resources2.LocalizedStrings.adt()] = 660.0;
            dialog.Resources[Resources2.LocalizedStrings.adU()] = 540.0;
            ContentDialogResult decision = await dialog.ShowAsync();
            if (decision != ContentDialogResult.Primary)
            {
                return;
            }
            // The name may be blank; only the path or URL is required, and a blank one ends the
            // method without a message.
            string name = form.NameBox.Text?.Trim() ?? Resources2.LocalizedStrings.av();
            string url = form.PathBox.Text?.Trim() ?? Resources2.LocalizedStrings.av();
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            (bool success, IconSourceConfig source, string message) = await global::App.Configuration.IconSourceCatalog.ImportIconSourceAsync(name, url);
            // Both a success flag and a non-null source are required before anything is stored;
            // any other outcome shows the importer's message as an error and saves nothing.
            if (success && source != null)
            {
                // Persisted first, then appended to the caller's collection; a null collection is
                // skipped, leaving only the stored settings updated.
                App.Settings.UpsertIconSource(source);
                iconSources?.Add(source);
                MediaServerInfoBar.Severity = InfoBarSeverity.Success;
                MediaServerInfoBar.Title = global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adu() : Resources2.LocalizedStrings.acl();
                MediaServerInfoBar.Message = message;
                MediaServerInfoBar.IsOpen = true;
            }
            else
            {
                MediaServerInfoBar.Severity = InfoBarSeverity.Error;
                MediaServerInfoBar.Title = global::App.Configuration.Localization.IsEnglish ? Resources2.LocalizedStrings.adV() : Resources2.LocalizedStrings.aci();
                MediaServerInfoBar.Message = message;
                MediaServerInfoBar.IsOpen = true;
            }
        }
    }
}
