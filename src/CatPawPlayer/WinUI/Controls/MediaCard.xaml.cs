/*
 * Displays one VodItem as a clickable poster card with a title, an optional subtitle, an optional
 * badge and a hover zoom. Setting Item fills the card through UpdateContent. While the card is
 * loaded it listens to two static App settings events and re-applies subtitle and badge visibility
 * on its UI thread. A click works out which site the item belongs to, then opens a folder in the
 * current CategoryPage, navigates to a category or detail page, or launches a donation page
 * through the shell. The hover storyboards are built on the first pointer event and reused after
 * that.
 */
using System;
using App.Configuration;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Text;
using Microsoft.UI;
using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Pages;

namespace CatPawPlayer.WinUI.Controls
{
    public sealed partial class MediaCard : UserControl
    {
        // 动画相关
        private Storyboard? _enterStoryboard;
        /// <summary>
        /// Both storyboards stay null until the first pointer event, and InitializeAnimations
        /// creates them together.
        /// </summary>
        private Storyboard? _exitStoryboard;

        /// <summary>
        /// All content is filled in from the change callback; the default value is null.
        /// </summary>
        public static readonly DependencyProperty ItemProperty =
            DependencyProperty.Register(
                "Item", 
                typeof(VodItem), 
                typeof(MediaCard), 
                new PropertyMetadata(null, OnItemChanged));

        public VodItem Item
        {
            get { return (VodItem)GetValue(ItemProperty); }
            set { SetValue(ItemProperty, value); }
        }

        private static void OnItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MediaCard card)
            {
                // Only a VodItem value triggers an update; setting null leaves the card's current
                // content in place.
                if (e.NewValue is VodItem item)
                {
                    card.UpdateContent(item);
                }
            }
        }
        
        /// <summary>
        /// The static settings events are subscribed while the card is loaded and unsubscribed when it unloads.
        /// </summary>
        public MediaCard()
        {
            this.InitializeComponent();
            
            // Sync setting changes from Settings page
            this.Loaded += (s, e) =>
            {
                // Removing before adding keeps exactly one subscription even if Loaded fires again
                // without an Unloaded in between.
                App.ShowCardSubtitleChanged -= OnShowCardSubtitleChanged;
                App.ShowCardBadgeChanged -= OnShowCardBadgeChanged;
                App.ShowCardSubtitleChanged += OnShowCardSubtitleChanged;
                App.ShowCardBadgeChanged += OnShowCardBadgeChanged;
                // Applying both settings right away catches up with any change made while the card
                // was unloaded.
                OnShowCardSubtitleChanged();
                OnShowCardBadgeChanged();
            };
            this.Unloaded += (s, e) =>
            {
                App.ShowCardSubtitleChanged -= OnShowCardSubtitleChanged;
                App.ShowCardBadgeChanged -= OnShowCardBadgeChanged;
            };
        }

        private void UpdateContent(VodItem item)
        {
            TitleText.Text = item.DisplayName;
            ToolTipService.SetToolTip(TitleText, item.DisplayName);
            SubTitleText.Text = item.SubText;
            
            // Visibility comes from the global setting at the time the card is filled, not from
            // the item.
            SubTitleText.Visibility = App.ShowCardSubtitle ? Visibility.Visible : Visibility.Collapsed;
            
            if (item.IsFolder)
            {
                try
                {
                    // Folder covers use the picture address directly; an empty address, or one
                    // containing "No+Pic", falls back to the bundled no_pic asset.
                    if (!string.IsNullOrEmpty(item.VodPic) && !item.VodPic.Contains("No+Pic"))
                    {
                        // Decoding at a logical width of 180 keeps each cover's bitmap small,
                        // whatever the source resolution.
                        CoverImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(item.VodPic))
                        {
                            DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical,
                            DecodePixelWidth = 180
                        };
                    }
                    else
                    {
                         CoverImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/no_pic.png"))
                        {
                            DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical,
                            DecodePixelWidth = 180
                        };
                    }
                }
                catch 
                {
                    // Any exception here, such as an address the Uri constructor rejects, leaves
                    // the card with no cover instead of failing.
                    ClearImage();
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(item.VodPic))
                {
                    try
                    {
                        // Non-folder covers go through ImageProxy.BuildProxyUrl before loading; a
                        // failure there or in Uri parsing falls into the catch below.
                        string fixedPic = ImageProxy.BuildProxyUrl(item.VodPic);
                        
                        CoverImage.Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(fixedPic))
                        {
                            DecodePixelType = Microsoft.UI.Xaml.Media.Imaging.DecodePixelType.Logical,
                            DecodePixelWidth = 180
                        };
                    }
                    catch
                    {
                        ClearImage();
                    }
                }
                else
                {
                    ClearImage();
                }
            }

            // The badge shows only when the item has one and the global setting is on. Otherwise
            // the container is collapsed, so a badge from an earlier item does not linger.
            if (item.HasBadge && App.ShowCardBadge)
            {
                BadgeText.Text = item.BadgeText;
                BadgeContainer.Visibility = Visibility.Visible;
            }
            else
            {
                BadgeContainer.Visibility = Visibility.Collapsed;
            }
        }

        private void ClearImage()
        {
            CoverImage.Source = null;
        }

        private void MediaCard_Click(object sender, RoutedEventArgs e)
        {
            if (Item == null) return;
            
            // Donation entry
            if (Item.VodId == "symbol://donation_alipay")
            {
                try {
                    // This special VodId opens an external page through the shell instead of
                    // navigating, and any launch failure is swallowed.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://qr.alipay.com/fkx12122n3zvv9b9e9bbdb7") { UseShellExecute = true });
                } catch { }
                return;
            }

            
            // Site resolution with fallback
            // 优先级：Item.Site (自带绑定) > SiteKey 查找 > 当前源
            var site = Item.Site 
                       ?? App.Sites.FirstOrDefault(s => s.Key == Item.SiteKey) 
                       ?? App.ActiveSite;
            
            // The site comes from the item's own Site first, then from a SiteKey lookup in
            // App.Sites, then from the active site. If none is available, the click does nothing.
            if (site == null) return;
            
            // If a CategoryPage is already showing, the folder opens in that page; otherwise the
            // app navigates to a category page and passes both the site and the item.
            if (Item.IsFolder)
            {
                // 传递 Item 和 Site，让 CategoryPage 能支持作用域 TVBox 源
                if (MainWindow.Instance?.CurrentPage is CatPawPlayer.WinUI.Pages.CategoryPage cp)
                     cp.OpenFolderAsync(Item);
                else
                     MainWindow.Instance?.NavigateToCategory(site, Item);
            }
            else
            {
                // Open detail
                MainWindow.Instance?.NavigateToDetail(Item, site);
            }


        }

        // 鼠标悬停放大效果
        #region Hover Effect
        private void MediaCard_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (_enterStoryboard == null)
            {
                InitializeAnimations();
            }

            // Only one of the two storyboards runs at a time; the opposite one is stopped before
            // this one begins.
            _exitStoryboard?.Stop();
            _enterStoryboard?.Begin();
        }

        private void MediaCard_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (_exitStoryboard == null)
            {
                InitializeAnimations();
            }

            _enterStoryboard?.Stop();
            _exitStoryboard?.Begin();
        }

        /// <summary>
        /// 初始化动画资源（懒加载，避免启动时卡顿）
        /// </summary>
        private void InitializeAnimations()
        {
            // 三次缓动
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Both directions share the same 180 ms cubic ease-out, so entering and leaving take
            // equal time.
            var duration = TimeSpan.FromMilliseconds(180);

            // 进入动画
            _enterStoryboard = new Storyboard();
            
            // Entering scales the card to 104% on both axes and fades the hover overlay fully in.
            var enterScaleXAnim = new DoubleAnimation
            {
                To = 1.04,
                Duration = duration,
                EasingFunction = easing
            };
            Storyboard.SetTarget(enterScaleXAnim, MediaScaleTransform);
            Storyboard.SetTargetProperty(enterScaleXAnim, "ScaleX");
            
            var enterScaleYAnim = new DoubleAnimation
            {
                To = 1.04,
                Duration = duration,
                EasingFunction = easing
            };
            Storyboard.SetTarget(enterScaleYAnim, MediaScaleTransform);
            Storyboard.SetTargetProperty(enterScaleYAnim, "ScaleY");
            
            var enterOverlayAnim = new DoubleAnimation
            {
                To = 1.0,
                Duration = duration,
                EasingFunction = easing
            };
            Storyboard.SetTarget(enterOverlayAnim, HoverOverlay);
            Storyboard.SetTargetProperty(enterOverlayAnim, "(UIElement.Opacity)");
            
            _enterStoryboard.Children.Add(enterScaleXAnim);
            _enterStoryboard.Children.Add(enterScaleYAnim);
            _enterStoryboard.Children.Add(enterOverlayAnim);

            // 退出动画
            _exitStoryboard = new Storyboard();
            
            // Leaving returns the scale to 1.0 and the overlay opacity to 0, the resting values.
            var exitScaleXAnim = new DoubleAnimation
            {
                To = 1.0,
                Duration = duration,
                EasingFunction = easing
            };
            Storyboard.SetTarget(exitScaleXAnim, MediaScaleTransform);
            Storyboard.SetTargetProperty(exitScaleXAnim, "ScaleX");
            
            var exitScaleYAnim = new DoubleAnimation
            {
                To = 1.0,
                Duration = duration,
                EasingFunction = easing
            };
            Storyboard.SetTarget(exitScaleYAnim, MediaScaleTransform);
            Storyboard.SetTargetProperty(exitScaleYAnim, "ScaleY");
            
            var exitOverlayAnim = new DoubleAnimation
            {
                To = 0.0,
                Duration = duration,
                EasingFunction = easing
            };
            Storyboard.SetTarget(exitOverlayAnim, HoverOverlay);
            Storyboard.SetTargetProperty(exitOverlayAnim, "(UIElement.Opacity)");
            
            _exitStoryboard.Children.Add(exitScaleXAnim);
            _exitStoryboard.Children.Add(exitScaleYAnim);
            _exitStoryboard.Children.Add(exitOverlayAnim);
        }
        #endregion

        #region Settings Event Handlers

        /// <summary>
        /// 响应设置变更：显示/隐藏副标题
        /// </summary>
        private void OnShowCardSubtitleChanged()
        {
            // TryEnqueue runs the change on the card's dispatcher thread, so the settings event
            // may be raised from any thread.
            DispatcherQueue.TryEnqueue(
                () => SubTitleText.Visibility = App.ShowCardSubtitle ? Visibility.Visible : Visibility.Collapsed);
        }

        /// <summary>
        /// 响应设置变更：显示/隐藏角标
        /// </summary>
        private void OnShowCardBadgeChanged()
        {
            DispatcherQueue.TryEnqueue(
                () =>
                {
                    // Item is read when the queued callback runs, not when it is queued. The rule
                    // is the same as the badge rule in UpdateContent.
                    if (Item?.HasBadge == true && App.ShowCardBadge)
                    {
                        BadgeText.Text = Item.BadgeText;
                        BadgeContainer.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        BadgeContainer.Visibility = Visibility.Collapsed;
                    }
                });
        }

        #endregion
    }
}
