namespace CatPawPlayer.WinUI.Helpers
{
    /// <summary>
    /// Keys of the resources that code-built views look up with TryGetValue. Most are WinUI's own
    /// theme resources; IconConfigItemTemplateKey and AccentListViewItemStyle are declared in
    /// SettingsPage.xaml's page resources. A key that is not found leaves the default look.
    /// </summary>
    public static class ResKeys
    {
        public const string BodyTextStyle = "BodyTextBlockStyle";
        public const string NavigationItemTextStyle = "BodyStrongTextBlockStyle";
        public const string TextSecondaryBrush = "TextFillColorSecondaryBrush";
        public const string CardBackgroundBrush = "CardBackgroundFillColorDefaultBrush";
        public const string PrimaryBrush = "AccentFillColorDefaultBrush";
        public const string AccentTitleBrush = "AccentTextFillColorPrimaryBrush";
        public const string AccentSubtleBrush = "SubtleFillColorSecondaryBrush";
        public const string AccentButtonStyle = "AccentButtonStyle";
        public const string ContentDialogMaxWidth = "ContentDialogMaxWidth";
        public const string ContentDialogMaxHeight = "ContentDialogMaxHeight";

        // 设置页资源
        public const string IconConfigItemTemplateKey = "IconConfigItemTemplate";
        public const string AccentListViewItemStyle = "AccentListViewItemStyle";
    }
}
