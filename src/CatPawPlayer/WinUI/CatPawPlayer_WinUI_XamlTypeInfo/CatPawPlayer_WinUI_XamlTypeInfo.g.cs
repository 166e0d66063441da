#pragma warning disable 1591

namespace CatPawPlayer.WinUI.CatPawPlayer_WinUI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> OtherProviders
        {
            get
            {
                if(metadataProviders == null)
                {
                    metadataProviders = [new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider(),new global::LibVLCSharp.LibVLCSharp_WinUI_XamlTypeInfo.XamlMetaDataProvider(),new global::LibVLCSharp.LibVLCSharp_XamlTypeInfo.XamlMetaDataProvider()];
                }
                return metadataProviders;
            }
        }
        private global::Microsoft.UI.Xaml.Markup.IXamlType FindXamlTypeByName(
            string typeName)
        {
            var userType = default(global::Microsoft.UI.Xaml.Markup.IXamlType);
            var notCtorUserType = default(global::Microsoft.UI.Xaml.Markup.IXamlType);
            
            foreach(var provider in OtherProviders)
            {
                userType = provider.GetXamlType(typeName);
                if(userType != null)
                {
                    if(userType.IsConstructible)
                    {
                        return userType;
                    }
                    else 
                    {
                        notCtorUserType = userType;
                    }
                }
            }
            return notCtorUserType;
        }

        private global::Microsoft.UI.Xaml.Markup.IXamlType FindXamlTypeByType(
            global::System.Type type)
        {
            var userType = default(global::Microsoft.UI.Xaml.Markup.IXamlType);
            var notCtorUserType = default(global::Microsoft.UI.Xaml.Markup.IXamlType);
            
            foreach(var provider in OtherProviders)
            {
                userType = provider.GetXamlType(type);
                if(userType != null)
                {
                    if(userType.IsConstructible)
                    {
                        return userType;
                    }
                    else 
                    {
                        notCtorUserType = userType;
                    }
                }
            }
            return notCtorUserType;
        }

        #nullable disable
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.XamlControlsResources]
        private static object GetXamlControlsResourcesUseCompactResources(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources;
        }

        // Setting [Microsoft.UI.Xaml.Controls.XamlControlsResources]
        private static void SetXamlControlsResourcesUseCompactResources(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.XamlControlsResources)instance).UseCompactResources = (bool)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Thickness]
        private static object GetThicknessLeft(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Thickness)instance).Left;
        }

        // Setting [Microsoft.UI.Xaml.Thickness]
        private static void SetThicknessLeft(
            object instance,
            object value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Left = (double)value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Thickness]
        private static object GetThicknessTop(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Thickness)instance).Top;
        }

        // Setting [Microsoft.UI.Xaml.Thickness]
        private static void SetThicknessTop(
            object instance,
            object value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Top = (double)value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Thickness]
        private static object GetThicknessRight(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Thickness)instance).Right;
        }

        // Setting [Microsoft.UI.Xaml.Thickness]
        private static void SetThicknessRight(
            object instance,
            object value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Right = (double)value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Thickness]
        private static object GetThicknessBottom(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Thickness)instance).Bottom;
        }

        // Setting [Microsoft.UI.Xaml.Thickness]
        private static void SetThicknessBottom(
            object instance,
            object value)
        {
            var that = (global::Microsoft.UI.Xaml.Thickness)instance;
            that.Bottom = (double)value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.CornerRadius]
        private static object GetCornerRadiusTopLeft(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.CornerRadius)instance).TopLeft;
        }

        // Setting [Microsoft.UI.Xaml.CornerRadius]
        private static void SetCornerRadiusTopLeft(
            object instance,
            object value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopLeft = (double)value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.CornerRadius]
        private static object GetCornerRadiusTopRight(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.CornerRadius)instance).TopRight;
        }

        // Setting [Microsoft.UI.Xaml.CornerRadius]
        private static void SetCornerRadiusTopRight(
            object instance,
            object value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.TopRight = (double)value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.CornerRadius]
        private static object GetCornerRadiusBottomRight(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.CornerRadius)instance).BottomRight;
        }

        // Setting [Microsoft.UI.Xaml.CornerRadius]
        private static void SetCornerRadiusBottomRight(
            object instance,
            object value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomRight = (double)value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.CornerRadius]
        private static object GetCornerRadiusBottomLeft(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.CornerRadius)instance).BottomLeft;
        }

        // Setting [Microsoft.UI.Xaml.CornerRadius]
        private static void SetCornerRadiusBottomLeft(
            object instance,
            object value)
        {
            var that = (global::Microsoft.UI.Xaml.CornerRadius)instance;
            that.BottomLeft = (double)value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.ProgressRing]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.ProgressRing]
        private static object GetProgressRingIsIndeterminate(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate;
        }

        // Setting [Microsoft.UI.Xaml.Controls.ProgressRing]
        private static void SetProgressRingIsIndeterminate(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsIndeterminate = (bool)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.ProgressRing]
        private static object GetProgressRingIsActive(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive;
        }

        // Setting [Microsoft.UI.Xaml.Controls.ProgressRing]
        private static void SetProgressRingIsActive(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).IsActive = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.ProgressRing]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.ProgressRing]
        private static object GetProgressRingMaximum(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum;
        }

        // Setting [Microsoft.UI.Xaml.Controls.ProgressRing]
        private static void SetProgressRingMaximum(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Maximum = (double)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.ProgressRing]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.ProgressRing]
        private static object GetProgressRingMinimum(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum;
        }

        // Setting [Microsoft.UI.Xaml.Controls.ProgressRing]
        private static void SetProgressRingMinimum(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Minimum = (double)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.ProgressRing]
        private static object GetProgressRingTemplateSettings(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).TemplateSettings;
        }

        // Getting [Microsoft.UI.Xaml.Controls.ProgressRing]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.ProgressRing]
        private static object GetProgressRingValue(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value;
        }

        // Setting [Microsoft.UI.Xaml.Controls.ProgressRing]
        private static void SetProgressRingValue(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressRing)instance).Value = (double)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Controls.DisclaimerDialog]
        private static object GetDisclaimerDialogHasAgreed(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Controls.DisclaimerDialog)instance).HasAgreed;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Controls.MediaCard]
        private static object GetMediaCardItem(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Controls.MediaCard)instance).Item;
        }

        // Setting [CatPawPlayer.WinUI.Controls.MediaCard]
        private static void SetMediaCardItem(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Controls.MediaCard)instance).Item = (global::CatPawPlayer.WinUI.Models.VodItem)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewCompactModeThresholdWidth(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactModeThresholdWidth;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewCompactModeThresholdWidth(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactModeThresholdWidth = (double)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewExpandedModeThresholdWidth(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ExpandedModeThresholdWidth;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewExpandedModeThresholdWidth(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ExpandedModeThresholdWidth = (double)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewPaneDisplayMode(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneDisplayMode;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewPaneDisplayMode(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneDisplayMode = (global::Microsoft.UI.Xaml.Controls.NavigationViewPaneDisplayMode)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewIsPaneVisible(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneVisible;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewIsPaneVisible(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneVisible = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewIsPaneToggleButtonVisible(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneToggleButtonVisible;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewIsPaneToggleButtonVisible(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneToggleButtonVisible = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewIsBackButtonVisible(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackButtonVisible;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewIsBackButtonVisible(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackButtonVisible = (global::Microsoft.UI.Xaml.Controls.NavigationViewBackButtonVisible)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewOpenPaneLength(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OpenPaneLength;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewOpenPaneLength(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OpenPaneLength = (double)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewCompactPaneLength(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactPaneLength;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewCompactPaneLength(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).CompactPaneLength = (double)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewMenuItems(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItems;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewAlwaysShowHeader(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AlwaysShowHeader;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewAlwaysShowHeader(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AlwaysShowHeader = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewAutoSuggestBox(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AutoSuggestBox;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewAutoSuggestBox(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).AutoSuggestBox = (global::Microsoft.UI.Xaml.Controls.AutoSuggestBox)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewContentOverlay(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ContentOverlay;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewContentOverlay(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ContentOverlay = (global::Microsoft.UI.Xaml.UIElement)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewDisplayMode(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).DisplayMode;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewFooterMenuItems(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).FooterMenuItems;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewFooterMenuItemsSource(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).FooterMenuItemsSource;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewFooterMenuItemsSource(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).FooterMenuItemsSource = (object)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewHeader(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).Header;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewHeader(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).Header = (object)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewHeaderTemplate(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).HeaderTemplate;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewHeaderTemplate(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).HeaderTemplate = (global::Microsoft.UI.Xaml.DataTemplate)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewIsBackEnabled(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackEnabled;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewIsBackEnabled(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsBackEnabled = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewIsPaneOpen(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneOpen;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewIsPaneOpen(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsPaneOpen = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewIsSettingsVisible(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsSettingsVisible;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewIsSettingsVisible(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsSettingsVisible = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewIsTitleBarAutoPaddingEnabled(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsTitleBarAutoPaddingEnabled;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewIsTitleBarAutoPaddingEnabled(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).IsTitleBarAutoPaddingEnabled = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewMenuItemContainerStyle(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyle;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewMenuItemContainerStyle(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyle = (global::Microsoft.UI.Xaml.Style)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewMenuItemContainerStyleSelector(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyleSelector;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewMenuItemContainerStyleSelector(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemContainerStyleSelector = (global::Microsoft.UI.Xaml.Controls.StyleSelector)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewMenuItemTemplate(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplate;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewMenuItemTemplate(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplate = (global::Microsoft.UI.Xaml.DataTemplate)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewMenuItemTemplateSelector(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplateSelector;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewMenuItemTemplateSelector(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemTemplateSelector = (global::Microsoft.UI.Xaml.Controls.DataTemplateSelector)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewMenuItemsSource(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemsSource;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewMenuItemsSource(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).MenuItemsSource = (object)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewOverflowLabelMode(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OverflowLabelMode;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewOverflowLabelMode(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).OverflowLabelMode = (global::Microsoft.UI.Xaml.Controls.NavigationViewOverflowLabelMode)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewPaneCustomContent(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneCustomContent;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewPaneCustomContent(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneCustomContent = (global::Microsoft.UI.Xaml.UIElement)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewPaneFooter(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneFooter;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewPaneFooter(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneFooter = (global::Microsoft.UI.Xaml.UIElement)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewPaneHeader(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneHeader;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewPaneHeader(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneHeader = (global::Microsoft.UI.Xaml.UIElement)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewPaneTitle(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneTitle;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewPaneTitle(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneTitle = (string)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewPaneToggleButtonStyle(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneToggleButtonStyle;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewPaneToggleButtonStyle(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).PaneToggleButtonStyle = (global::Microsoft.UI.Xaml.Style)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewSelectedItem(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectedItem;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewSelectedItem(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectedItem = (object)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewSelectionFollowsFocus(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectionFollowsFocus;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewSelectionFollowsFocus(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SelectionFollowsFocus = (global::Microsoft.UI.Xaml.Controls.NavigationViewSelectionFollowsFocus)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewSettingsItem(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).SettingsItem;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewShoulderNavigationEnabled(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ShoulderNavigationEnabled;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationView]
        private static void SetNavigationViewShoulderNavigationEnabled(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).ShoulderNavigationEnabled = (global::Microsoft.UI.Xaml.Controls.NavigationViewShoulderNavigationEnabled)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationView]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationView]
        private static object GetNavigationViewTemplateSettings(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationView)instance).TemplateSettings;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static object GetNavigationViewItemIcon(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).Icon;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static void SetNavigationViewItemIcon(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).Icon = (global::Microsoft.UI.Xaml.Controls.IconElement)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static object GetNavigationViewItemCompactPaneLength(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).CompactPaneLength;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static object GetNavigationViewItemHasUnrealizedChildren(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).HasUnrealizedChildren;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static void SetNavigationViewItemHasUnrealizedChildren(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).HasUnrealizedChildren = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static object GetNavigationViewItemInfoBadge(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).InfoBadge;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static void SetNavigationViewItemInfoBadge(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).InfoBadge = (global::Microsoft.UI.Xaml.Controls.InfoBadge)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static object GetNavigationViewItemIsChildSelected(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsChildSelected;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static void SetNavigationViewItemIsChildSelected(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsChildSelected = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static object GetNavigationViewItemIsExpanded(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsExpanded;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static void SetNavigationViewItemIsExpanded(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).IsExpanded = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static object GetNavigationViewItemMenuItems(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).MenuItems;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static object GetNavigationViewItemMenuItemsSource(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).MenuItemsSource;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static void SetNavigationViewItemMenuItemsSource(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).MenuItemsSource = (object)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static object GetNavigationViewItemSelectsOnInvoked(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).SelectsOnInvoked;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationViewItem]
        private static void SetNavigationViewItemSelectsOnInvoked(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItem)instance).SelectsOnInvoked = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.NavigationViewItemBase]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.NavigationViewItemBase]
        private static object GetNavigationViewItemBaseIsSelected(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase)instance).IsSelected;
        }

        // Setting [Microsoft.UI.Xaml.Controls.NavigationViewItemBase]
        private static void SetNavigationViewItemBaseIsSelected(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.NavigationViewItemBase)instance).IsSelected = (bool)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.MainWindow]
        private static object GetMainWindowIsFullScreen(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.MainWindow)instance).IsFullScreen;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.MainWindow]
        private static object GetMainWindowIsSidebarActive(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.MainWindow)instance).IsSidebarActive;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.MainWindow]
        private static object GetMainWindowIsSidebarPaneOpen(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.MainWindow)instance).IsSidebarPaneOpen;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.MainWindow]
        private static object GetMainWindowCurrentPage(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.MainWindow)instance).CurrentPage;
        }

        // Getting [Microsoft.UI.Xaml.Controls.ProgressBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.ProgressBar]
        private static object GetProgressBarIsIndeterminate(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate;
        }

        // Setting [Microsoft.UI.Xaml.Controls.ProgressBar]
        private static void SetProgressBarIsIndeterminate(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).IsIndeterminate = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.ProgressBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.ProgressBar]
        private static object GetProgressBarShowError(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError;
        }

        // Setting [Microsoft.UI.Xaml.Controls.ProgressBar]
        private static void SetProgressBarShowError(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowError = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.ProgressBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.ProgressBar]
        private static object GetProgressBarShowPaused(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused;
        }

        // Setting [Microsoft.UI.Xaml.Controls.ProgressBar]
        private static void SetProgressBarShowPaused(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).ShowPaused = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.ProgressBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.ProgressBar]
        private static object GetProgressBarTemplateSettings(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.ProgressBar)instance).TemplateSettings;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarContent(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarContent(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Content = (object)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarIsOpen(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarIsOpen(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsOpen = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarSeverity(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarSeverity(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Severity = (global::Microsoft.UI.Xaml.Controls.InfoBarSeverity)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarActionButton(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarActionButton(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ActionButton = (global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarCloseButtonCommand(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarCloseButtonCommand(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommand = (global::System.Windows.Input.ICommand)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarCloseButtonCommandParameter(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarCloseButtonCommandParameter(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonCommandParameter = (object)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarCloseButtonStyle(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarCloseButtonStyle(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).CloseButtonStyle = (global::Microsoft.UI.Xaml.Style)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarContentTemplate(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarContentTemplate(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).ContentTemplate = (global::Microsoft.UI.Xaml.DataTemplate)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarIconSource(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarIconSource(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IconSource = (global::Microsoft.UI.Xaml.Controls.IconSource)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarIsClosable(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarIsClosable(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsClosable = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarIsIconVisible(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarIsIconVisible(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).IsIconVisible = (bool)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarMessage(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarMessage(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Message = (string)  value;
            return;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarTemplateSettings(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).TemplateSettings;
        }

        // Getting [Microsoft.UI.Xaml.Controls.InfoBar]
        // ReadLocalValue (Property Getter Target) [Microsoft.UI.Xaml.Controls.InfoBar]
        private static object GetInfoBarTitle(
            object instance)
        {
            return ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title;
        }

        // Setting [Microsoft.UI.Xaml.Controls.InfoBar]
        private static void SetInfoBarTitle(
            object instance,
            object value)
        {
            ((global::Microsoft.UI.Xaml.Controls.InfoBar)instance).Title = (string)  value;
            return;
        }

        // Getting [CatPawPlayer.WinUI.Pages.FavoritesPage]
        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Pages.FavoritesPage]
        private static object GetFavoritesPageFavoritesItems(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Pages.FavoritesPage)instance).FavoritesItems;
        }

        // Setting [CatPawPlayer.WinUI.Pages.FavoritesPage]
        private static void SetFavoritesPageFavoritesItems(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Pages.FavoritesPage)instance).FavoritesItems = (global::System.Collections.ObjectModel.ObservableCollection<global::CatPawPlayer.WinUI.Models.VodItem>)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodId(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodId;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodId(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodId = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodName(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodName;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodName(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodName = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodPic(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodPic;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodPic(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodPic = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodRemarks(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodRemarks;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodRemarks(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodRemarks = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodActor(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodActor;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodActor(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodActor = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodDirector(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodDirector;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodDirector(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodDirector = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodContent(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodContent;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodContent(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodContent = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodPlayFrom(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodPlayFrom;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodPlayFrom(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodPlayFrom = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodPlayUrl(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodPlayUrl;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodPlayUrl(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodPlayUrl = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodYear(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodYear;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodYear(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodYear = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodArea(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodArea;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodArea(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodArea = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodDoubanRate(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodDoubanRate;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodDoubanRate(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodDoubanRate = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodScore(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodScore;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodScore(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodScore = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodBackdrop(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodBackdrop;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodBackdrop(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodBackdrop = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodLogo(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodLogo;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodLogo(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodLogo = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemTypeName(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).TypeName;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemTypeName(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).TypeName = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodClass(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodClass;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodClass(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodClass = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemVodTag(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodTag;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemVodTag(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).VodTag = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemSiteKey(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).SiteKey;
        }

        // Setting [CatPawPlayer.WinUI.Models.VodItem]
        private static void SetVodItemSiteKey(
            object instance,
            object value)
        {
            ((global::CatPawPlayer.WinUI.Models.VodItem)instance).SiteKey = (string)  value;
            return;
        }

        // ReadLocalValue (Property Getter Target) [CatPawPlayer.WinUI.Models.VodItem]
        private static object GetVodItemSite(
            object instance)
        {
            return ((global::CatPawPlayer.WinUI.Models.VodItem)instance).Site;
        }
    }
}

#pragma warning restore 1591
