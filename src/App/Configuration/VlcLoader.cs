/*
 * Finds a bundled libvlc folder under the application's base directory, initializes the
 * LibVLCSharp core once, and hands out one shared LibVLC instance. Media players and media items
 * are built from that instance. CreateMediaPlayer and CreateMedia both go through GetSharedLibVlc,
 * which calls InitializeCore first, so callers need no separate setup step. Failures are caught
 * and reported as false or null rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LibVLCSharp.Shared;

namespace App.Configuration;

/// <summary>
/// 视频播放引擎管理器（LibVLCSharp）。
/// </summary>
public static class VlcLoader
{
    /// <summary>
    /// Set only after Core.Initialize returns, so a failed attempt leaves it false and the next
    /// call tries again.
    /// </summary>
    private static bool isInitialized = false;
    private static readonly object initLock = new object();
    private static LibVLC? sharedLibVlc;

    /// <summary>
    /// 检查 VLC 引擎是否可用。
    /// </summary>
    public static bool IsVlcAvailable
    {
        get
        {
            try
            {
                // Looks for libvlccore.dll in the win-x64 folder under the AppDomain base
                // directory and then under the AppContext base directory. Any exception while
                // probing yields false.
                if (System.IO.File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libvlc", "win-x64", "libvlccore.dll"))) return true;

                if (System.IO.File.Exists(Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64", "libvlccore.dll"))) return true;

                return false;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// 初始化 VLC 引擎。必须在首次播放前调用。
    /// 优先使用应用内自带的 VLC 目录，实现免系统依赖便携运行。
    /// </summary>
    public static bool InitializeCore()
    {
        // Fast path that skips the lock once initialization has succeeded.
        if (isInitialized) return true;

        lock (initLock)
        {
            // Checked again inside the lock because another thread may have finished initializing
            // while this one waited.
            if (isInitialized) return true;

            try
            {
                string pluginRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libvlc", "win-x64");
                // The AppContext path replaces the first path only when it exists. If neither
                // folder exists, the check below fails and the core is initialized with null.
                if (!Directory.Exists(pluginRoot))
                {
                    string altRoot = Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64");
                    if (Directory.Exists(altRoot))
                        pluginRoot = altRoot;
                }

                if (Directory.Exists(pluginRoot))
                {
                    Core.Initialize(pluginRoot);
                }
                else
                {
                    // 降级：使用系统安装的 VLC
                    Core.Initialize(null);
                }

                isInitialized = true;
                return true;
            }
            catch (Exception)
            {
                // isInitialized stays false here, so a later call repeats the whole attempt.
                return false;
            }
        }
    }

    /// <summary>
    /// 获取或创建 LibVLC 实例。
    /// </summary>
    public static LibVLC? GetSharedLibVlc()
    {
        if (!InitializeCore())
            return null;

        // The instance is created on the first call after the core is ready. If the constructor
        // throws, the field stays null and construction is retried on the next call.
        if (sharedLibVlc == null)
        {
            try
            {
                sharedLibVlc = new LibVLC(
                    "--intf=stub",                   // 无头模式, 播放器界面自己做
                    "--quiet",                        // 不输出 VLC 日志
                    "--no-video-title-show",          // 不显示视频标题水印
                    "--no-snapshot-preview",          // 不显示截图预览
                    "--no-osd",                       // 不显示屏幕菜单
                    "--no-mouse-events",              // 鼠标事件交给 WinUI 层
                    "--no-keyboard-events",           // 键盘事件交给 WinUI 层
                    "--drop-late-frames",             // 丢弃来不及解码的帧
                    "--skip-frames",                  // 跳帧保实时
                    "--network-caching=2000"          // 网络缓冲 2 秒
                );
            }
            catch (Exception)
            {
                // LibVLC 初始化失败, 后续播放将回退
            }
        }

        // Can be null even when InitializeCore succeeded, if the LibVLC constructor threw.
        return sharedLibVlc;
    }

    /// <summary>
    /// 创建一个指向特定窗口句柄的媒体播放器。
    /// VLC 以指定窗口句柄 (hwnd) 绘制视频帧。
    /// </summary>
    public static MediaPlayer? CreateMediaPlayer(nint hwnd = 0)
    {
        var lib = GetSharedLibVlc();
        if (lib == null) return null;

        try
        {
            var player = new MediaPlayer(lib)
            {
                EnableMouseInput = false,
                EnableKeyInput = false
            };

            // The default hwnd of 0 leaves Hwnd unset on the player.
            if (hwnd != nint.Zero)
                player.Hwnd = hwnd; // 强制 VLC 绘制到指定窗口

            return player;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 从 URL 或本地文件创建媒体。
    /// </summary>
    public static Media? CreateMedia(string uri, Dictionary<string, string>? headers = null)
    {
        var lib = GetSharedLibVlc();
        if (lib == null) return null;

        try
        {
            Media media;

            // 解析 URL: 判断是网络链接还是本地文件
            if (Uri.TryCreate(uri, UriKind.Absolute, out var parsedUri) &&
                (parsedUri.Scheme == Uri.UriSchemeHttp || parsedUri.Scheme == Uri.UriSchemeHttps))
            {
                media = new Media(lib, parsedUri);
            }
            else if (System.IO.File.Exists(uri))
            {
                media = new Media(lib, uri, FromType.FromPath);
            }
            else
            {
                media = new Media(lib, uri, FromType.FromLocation);
            }

            // 附加 HTTP 请求头
            if (headers != null)
            {
                // Only User-Agent and Referer keys, matched ignoring case, become VLC options;
                // other headers are ignored.
                foreach (var header in headers)
                {
                    if (header.Key.Equals("User-Agent", StringComparison.OrdinalIgnoreCase))
                    {
                        media.AddOption(":http-user-agent=" + header.Value);
                    }
                    else if (header.Key.Equals("Referer", StringComparison.OrdinalIgnoreCase))
                    {
                        media.AddOption(":http-referrer=" + header.Value);
                    }
                }
            }

            return media;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
