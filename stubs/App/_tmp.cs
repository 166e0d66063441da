namespace CatPawPlayer.WinUI.Pages { public class IptvPage : Microsoft.UI.Xaml.Controls.Page {} }
namespace CatPawPlayer.WinUI.Helpers { class _x{} } namespace CatPawPlayer.WinUI.VlcBridge { class _x{} } namespace CatPawPlayer.WinUI.Views { class _x{} } namespace CatPawPlayer.WinUI.ViewModels { class _x{} } namespace CatPawPlayer.WinUI.Utils { class _x{} } namespace CatPawPlayer.WinUI.Langs { class _x{} }
namespace CatPawPlayer.WinUI.Pages { partial class SettingsPage { public Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int c, object t) => null; } }
