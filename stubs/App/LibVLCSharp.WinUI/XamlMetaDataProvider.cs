// Stand-in for LibVLCSharp.WinUI, which no package registry here serves. It holds only what the
// app names: the namespace PlayerPage imports (given its video surface, as a plain control, so
// that the namespace exists; the app draws LibVLC into its own native window instead) and the
// XAML metadata provider the XamlTypeInfo file creates, which knows no XAML types, so lookups
// fall through to the other providers.
using System;
using Microsoft.UI.Xaml.Markup;

namespace LibVLCSharp.WinUI
{
    public class VideoView : Microsoft.UI.Xaml.Controls.ContentControl
    {
    }
}

namespace LibVLCSharp.LibVLCSharp_WinUI_XamlTypeInfo
{
    public sealed class XamlMetaDataProvider : IXamlMetadataProvider
    {
        public IXamlType GetXamlType(Type type) => null;

        public IXamlType GetXamlType(string fullName) => null;

        public XmlnsDefinition[] GetXmlnsDefinitions() => Array.Empty<XmlnsDefinition>();
    }
}
