/*
 * Defines a plain data node pairing a display title with a category identifier, used as an item in
 * the folder browser's navigation sidebar tree.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Graphics;
using Windows.UI.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.System;
using WinRT.Interop;

using CatPawPlayer.WinUI.Models;
using CatPawPlayer.WinUI.Services;

namespace CatPawPlayer.WinUI.Pages
{
    /// <summary>
    /// 用于导航侧边栏结构树展示的本地文件夹包装节点。
    /// </summary>
    public class FolderNavNode
    {
        /// <summary>
        /// Both properties start as empty strings, so a newly created node never exposes null.
        /// </summary>
        public string Title { get; set; } = "";
        public string CategoryId { get; set; } = "";
    }
}
