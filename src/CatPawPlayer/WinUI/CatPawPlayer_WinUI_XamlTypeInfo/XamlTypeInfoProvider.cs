// The other half of the XamlTypeInfoProvider partial class in CatPawPlayer_WinUI_XamlTypeInfo.g.cs,
// which the XAML compiler writes along with that file. This folder is compiled only off Windows,
// where the XAML compiler cannot run; on Windows the compiler writes both halves itself.
#pragma warning disable 1591

namespace CatPawPlayer.WinUI.CatPawPlayer_WinUI_XamlTypeInfo
{
    internal partial class XamlTypeInfoProvider
    {
        // The metadata providers of the referenced libraries, created on first use by OtherProviders.
        private global::System.Collections.Generic.List<global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider> metadataProviders;
    }
}
