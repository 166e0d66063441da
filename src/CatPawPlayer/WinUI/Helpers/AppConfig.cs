namespace CatPawPlayer.WinUI.Helpers
{
    /// <summary>
    /// Fixed values for reading a source from a file or an address and for choosing a player
    /// program. The request header is the one the app's shared site client sends with every
    /// request (VodRepository).
    /// </summary>
    public static class AppConfig
    {
        public static readonly string SiteRequestHeaderName = Resources2.LocalizedStrings.oY();
        public static readonly string SiteRequestHeaderValue = Resources2.LocalizedStrings.pf();
        public const string InvalidSourceMessage = "无效的URL或文件路径";
        public const string ExecutableExtension = ".exe";
        public const string BatchExtension = ".bat";
    }
}
