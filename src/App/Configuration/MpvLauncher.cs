/*
 * Starts external video players as separate processes and builds their command-line arguments. A
 * player path comes either from saved settings (ResolvePlayer) or from probing fixed folders for a
 * file larger than 5 MB (FindMpvPath with IsValidExecutable). LaunchMpv passes a window handle
 * plus cache and header arguments, OpenInExternalPlayer passes a single URL, and PlayEpisodes
 * writes every episode into a temporary playlist file before launching. The argument style is
 * chosen by comparing the player type and path with Pc(), Pd() and PE(); any other player gets the
 * fallback argument set. After a PlayEpisodes launch, a background task waits for the player to
 * exit, updates the shared CatPawPlayer.WinUI.App.History list, may report progress through
 * MediaServerClient, and deletes its temporary files.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading.Tasks;
using CatPawPlayer.WinUI;
using CatPawPlayer.WinUI.Models;

namespace App.Configuration
{
    /// <summary>
    /// MPV 外部播放器调用模块
    /// 负责将直链和请求头通过命令行传递给外部播放器
    /// </summary>
    public static class MpvLauncher
    {
        /// <summary>
        /// Because this is a const, its value is copied into any assembly that uses it at compile
        /// time, so changing it requires rebuilding those callers.
        /// </summary>
        public const string EmptyText = "";

        /// <summary>
        /// C# runs a static constructor once per process, before the first access to any static
        /// member. As a result, the first call into MpvLauncher also pays for a scan of the temp
        /// folder.
        /// </summary>
        static MpvLauncher()
        {
            // 静态构造函数：每次运行时清理旧的临时文件
            ClearTempFiles();
        }

        /// <summary>
        /// 清理历史遗留的临时文件
        /// </summary>
        public static void ClearTempFiles()
        {
            // The outer catch covers failures while listing the temp folder, such as a missing or
            // inaccessible directory. Cleanup then does nothing instead of breaking the first use
            // of the class.
            try
            {
                string temp = Path.GetTempPath();
                // Only files in the top level of the temp folder whose names match the
                // Resources2.LocalizedStrings.Os() search pattern are considered. Subfolders are
                // not searched.
                foreach (var file in Directory.GetFiles(temp, Resources2.LocalizedStrings.Os()))
                {
                    // Each delete has its own catch, so a file still held open by a running player
                    // is skipped and the remaining matches are still tried.
                    try { File.Delete(file); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Decides whether a candidate path is accepted as a player. The file must exist and be
        /// strictly larger than 5 * 1024 * 1024 = 5,242,880 bytes. A file of exactly 5,242,880
        /// bytes is rejected, and so is a blank path.
        /// </summary>
        private static bool IsValidExecutable(string filePath)
        {
            // This check runs before the file system is touched, so null, empty or whitespace-only
            // paths cost no I/O.
            if (string.IsNullOrWhiteSpace(filePath)) return false;
            // File.Exists does not throw on bad paths, but FileInfo.Length can throw, for example
            // if the file is deleted between the two calls. The catch turns that into "not valid".
            try
            {
                if (!File.Exists(filePath)) return false;
                var info = new FileInfo(filePath);
                return info.Length > 5 * 1024 * 1024; // Must be > 5MB
            }
            catch { return false; }
        }

        /// <summary>
        /// 查找 MPV 可执行文件路径
        /// </summary>
        public static string FindMpvPath()
        {
            // The candidates are tried in a fixed order and the first one that passes
            // IsValidExecutable wins. That order is the two application base folders, then Ou(),
            // then the local application data folder, then Program Files, then Program Files
            // (x86).
            try
            {
                // The same three-part relative path is tried under
                // AppDomain.CurrentDomain.BaseDirectory and, on the next lines, under
                // AppContext.BaseDirectory. The two base folders usually match, so the second
                // probe is only reached if the first file fails the size check.
                string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Resources2.LocalizedStrings.OT(), Resources2.LocalizedStrings.Ot(), Resources2.LocalizedStrings.OU());
                if (IsValidExecutable(local)) return local;

                string local2 = Path.Combine(AppContext.BaseDirectory, Resources2.LocalizedStrings.OT(), Resources2.LocalizedStrings.Ot(), Resources2.LocalizedStrings.OU());
                if (IsValidExecutable(local2)) return local2;

                // Unlike the base-folder probes, the Program Files entries omit the OT() segment.
                // The LocalApplicationData entry adds a BU() segment in front of OT().
                string[] common = {
                    Resources2.LocalizedStrings.Ou(),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources2.LocalizedStrings.BU(), Resources2.LocalizedStrings.OT(), Resources2.LocalizedStrings.Ot(), Resources2.LocalizedStrings.OU()),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Resources2.LocalizedStrings.Ot(), Resources2.LocalizedStrings.OU()),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Resources2.LocalizedStrings.Ot(), Resources2.LocalizedStrings.OU()),
                };

                // A special folder that resolves to an empty string still yields a relative path
                // here. IsValidExecutable then tests it against the current working directory.
                foreach (var p in common)
                    if (IsValidExecutable(p)) return p;
            }
            catch { }

            // This value is reached both when nothing matches and when any probe throws. Callers
            // tell success apart only through their own IsNullOrEmpty and File.Exists checks, not
            // through a separate flag.
            return Resources2.LocalizedStrings.av();
        }

        /// <summary>
        /// 解析外部播放器类型和路径
        /// </summary>
        public static (string name, string path) ResolvePlayer()
        {
            // Settings are loaded again on every call rather than cached, so a change to the
            // player settings takes effect on the next launch without restarting.
            try
            {
                var settings = CatPawPlayer.WinUI.App.Settings.LoadSettings();
                // A null ExternalPlayerType falls back to OV(). Both the lookup on the next line
                // and the Ot() test below use this resolved type.
                string type = settings.ExternalPlayerType ?? Resources2.LocalizedStrings.OV();
                string customPath = settings.GetPlayerPath(type);
                
                // A configured path wins only if the file currently exists. A stale path stored in
                // settings silently falls through to the Ot() probe, or to the failure result.
                if (!string.IsNullOrWhiteSpace(customPath) && File.Exists(customPath))
                {
                    return (type, customPath);
                }
                
                // Only a type whose name contains Ot() (case-insensitive) triggers the automatic
                // folder search. Other types without a valid custom path get the failure pair
                // returned below.
                if (type.Contains(Resources2.LocalizedStrings.Ot(), StringComparison.OrdinalIgnoreCase))
                {
                    string mpv = FindMpvPath();
                    if (!string.IsNullOrEmpty(mpv))
                        return (type, mpv);
                }
            }
            catch { }

            // The same av() value fills both the name and the path. OpenInExternalPlayer and
            // PlayEpisodes reject it through their IsNullOrEmpty/File.Exists check.
            return (Resources2.LocalizedStrings.av(), Resources2.LocalizedStrings.av());
        }

        /// <summary>
        /// Forwards to FindMpvPath, so every call probes the disk again. There is no cached result.
        /// </summary>
        public static string GetMpvPath() => FindMpvPath();

        /// <summary>
        /// The full folder probe runs on every read of this property, so reading it in a loop
        /// repeats the file-system checks each time.
        /// </summary>
        public static bool IsMpvAvailable => !string.IsNullOrEmpty(FindMpvPath());

        /// <summary>
        /// 使用 MPV 播放视频
        /// </summary>
        /// <param name="hwnd">视频区域的窗口句柄，用于绑定</param>
        /// <param name="videoUrl">视频 URL</param>
        /// <param name="headers">额外的 HTTP 头</param>
        public static Process? LaunchMpv(IntPtr hwnd, string videoUrl, string title, string mediaTitle, double startPosSeconds = 0, Dictionary<string, string>? headers = null, 
            List<EpisodeItem>? episodes = null, int currentIndex = 0, string m3u8Content = "", SiteSource? site = null, string mediaType = "")
        {
            // This method ignores the saved player settings and always uses the folder probe. A
            // custom player path configured in settings has no effect here.
            string exePath = FindMpvPath();
            // File.Exists is checked again because FindMpvPath can return av() on failure. The
            // method never relies on what that value contains.
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
            {
                return null;
            }

            try
            {
                // UseShellExecute = false is required for FileName to be started directly with
                // Arguments. CreateNoWindow = true suppresses a console window for the child
                // process.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? Resources2.LocalizedStrings.av(),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // 优先使用 MPV 内置的便携脚本
                string portableScriptDir = Path.Combine(Path.GetDirectoryName(exePath) ?? Resources2.LocalizedStrings.av(), Resources2.LocalizedStrings.Ov());

                // 根据设置动态应用缓存参数
                var settings = CatPawPlayer.WinUI.App.Settings.LoadSettings();
                // These four defaults are used whenever EnablePlayerCache is off. When it is on,
                // they are replaced by one of the three sets below.
                string cacheMb   = Resources2.LocalizedStrings.OW();
                string backMb    = Resources2.LocalizedStrings.OX();
                string preCacheMb = Resources2.LocalizedStrings.Ow();
                string chunkMb   = Resources2.LocalizedStrings.Ox();

                // PlayerCacheSize is compared with exact, case-sensitive equality against OY() and
                // Oy(). Any other value, including null, takes the third set.
                if (settings.EnablePlayerCache)
                {
                    string cacheSize = settings.PlayerCacheSize;
                    if (cacheSize == Resources2.LocalizedStrings.OY())
                    {
                        cacheMb   = Resources2.LocalizedStrings.Oz();
                        backMb    = Resources2.LocalizedStrings.oa();
                        preCacheMb = Resources2.LocalizedStrings.oA();
                        chunkMb   = Resources2.LocalizedStrings.oB();
                    }
                    else if (cacheSize == Resources2.LocalizedStrings.Oy())
                    {
                        cacheMb   = Resources2.LocalizedStrings.ob();
                        backMb    = Resources2.LocalizedStrings.oc();
                        preCacheMb = Resources2.LocalizedStrings.oC();
                        chunkMb   = Resources2.LocalizedStrings.oD();
                    }
                    else
                    {
                        // The third set reuses oC() for the cache size and Ox() for the chunk
                        // size. So chunkMb keeps the same value as when caching is disabled.
                        cacheMb   = Resources2.LocalizedStrings.oC();
                        backMb    = Resources2.LocalizedStrings.oE();
                        preCacheMb = Resources2.LocalizedStrings.od();
                        chunkMb   = Resources2.LocalizedStrings.Ox();
                    }
                }

                // The argument order matters: the window-handle argument comes first, the fixed
                // and cache options follow, and the optional script folder and header arguments
                // are appended after this list. The video URL is always added last.
                var args = new List<string>
                {
                    // 将 MPV 窗口绑定到视频区域的 HWND 上
                    Resources2.LocalizedStrings.oe() + ((long)hwnd).ToString(),
                    
                    // 窗口和播放器配置
                    Resources2.LocalizedStrings.oF() + Resources2.LocalizedStrings.If() + mediaTitle?.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If(),
                    Resources2.LocalizedStrings.of(),
                    Resources2.LocalizedStrings.oG(),
                    Resources2.LocalizedStrings.og(),
                    Resources2.LocalizedStrings.oH(),
                    Resources2.LocalizedStrings.oh(),
                    Resources2.LocalizedStrings.oI(),
                    Resources2.LocalizedStrings.oi(),
                    Resources2.LocalizedStrings.oJ(),
                    Resources2.LocalizedStrings.oj(),
                    Resources2.LocalizedStrings.oK(),
                    Resources2.LocalizedStrings.ok(),
                    Resources2.LocalizedStrings.oL(),
                    Resources2.LocalizedStrings.ol(),
                    Resources2.LocalizedStrings.oM(),
                    Resources2.LocalizedStrings.om(),
                    
                    // 缓存配置
                    Resources2.LocalizedStrings.oN() + backMb,
                    Resources2.LocalizedStrings.on() + cacheMb,
                    Resources2.LocalizedStrings.oO() + preCacheMb,
                    Resources2.LocalizedStrings.oo() + backMb,
                    Resources2.LocalizedStrings.oP() + chunkMb,
                    Resources2.LocalizedStrings.op(),
                    Resources2.LocalizedStrings.oQ(),
                    Resources2.LocalizedStrings.oq(),
                    Resources2.LocalizedStrings.oR(),
                    Resources2.LocalizedStrings.@or(),
                    Resources2.LocalizedStrings.oS(),
                    Resources2.LocalizedStrings.os(),
                    Resources2.LocalizedStrings.oT(),
                    Resources2.LocalizedStrings.ot(),
                    Resources2.LocalizedStrings.oU(),
                    Resources2.LocalizedStrings.ou(),
                    Resources2.LocalizedStrings.oV(),
                    Resources2.LocalizedStrings.ov(),
                    Resources2.LocalizedStrings.oW(),
                    Resources2.LocalizedStrings.ow(),
                    Resources2.LocalizedStrings.oX()
                };

                if (Directory.Exists(portableScriptDir))
                {
                    // The script-folder argument is added only if the folder next to the
                    // executable exists. This mirrors the same check in OpenInExternalPlayer and
                    // PlayEpisodes.
                    args.Add(Resources2.LocalizedStrings.ox() + portableScriptDir + Resources2.LocalizedStrings.If());
                }


                // This flag tracks whether the caller supplied an oY() header. If not, the default
                // Pb() argument is appended after the headers.
                bool hasReferer = false;

                // 解析请求头
                if (headers != null && headers.Count > 0)
                {
                    var customHeaders = new List<string>();
                    // Header names are compared case-insensitively against oY() and oz(). Each of
                    // those two gets its own argument, and every other header is collected for a
                    // single combined argument.
                    foreach (var kvp in headers)
                    {
                        if (kvp.Key.Equals(Resources2.LocalizedStrings.oY(), StringComparison.OrdinalIgnoreCase))
                        {
                            hasReferer = true;
                            // Each value is placed between two If() pieces after any If() inside
                            // it is replaced with oZ(). The same wrap-and-replace step is used for
                            // titles and URLs throughout this class.
                            args.Add(Resources2.LocalizedStrings.oy() + kvp.Value.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                        }
                        else if (kvp.Key.Equals(Resources2.LocalizedStrings.oz(), StringComparison.OrdinalIgnoreCase))
                        {
                            args.Add(Resources2.LocalizedStrings.PA() + kvp.Value.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                        }
                        else
                        {
                            // Generic headers are written as key, Pa(), value. Unlike the values
                            // above, they are not run through the If() replacement one by one; the
                            // whole joined string is processed once before it is added.
                            customHeaders.Add($"{kvp.Key}{Resources2.LocalizedStrings.Pa()}{kvp.Value}");
                        }
                    }
                    
                    if (customHeaders.Count > 0)
                    {
                        // All generic headers become one argument, joined with hM(). For example,
                        // two extra headers A and B give "A" + Pa() + valueA + hM() + "B" + Pa() +
                        // valueB.
                        string joinedHeaders = string.Join(Resources2.LocalizedStrings.hM(), customHeaders);
                        args.Add(Resources2.LocalizedStrings.PB() + joinedHeaders.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                    }
                }

                if (!hasReferer)
                {
                    args.Add(Resources2.LocalizedStrings.Pb());
                }

                // A null or empty title adds no title argument. A null mediaTitle, above, still
                // produces an argument, because concatenating a null string in C# contributes
                // nothing.
                if (!string.IsNullOrEmpty(title))
                {
                    args.Add(Resources2.LocalizedStrings.PC() + title.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                }

                // The URL goes last and is wrapped like the other values. A null videoUrl yields
                // just the two If() pieces.
                args.Add(Resources2.LocalizedStrings.If() + videoUrl?.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());

                // The list is flattened into one Arguments string joined with iC(). Any splitting
                // into separate arguments therefore depends on the quoting applied above.
                psi.Arguments = string.Join(Resources2.LocalizedStrings.iC(), args);

                // The started Process is handed to the caller, which owns its lifetime. No exit
                // handling or temp-file cleanup happens in this method.
                return Process.Start(psi);
            }
            catch (Exception)
            {
                // Any failure, such as the settings load or Process.Start, becomes a null return.
                // The caller cannot tell "player missing" apart from "launch failed".
                return null;
            }
        }

        /// <summary>
        /// Opens one URL in the player chosen by ResolvePlayer. Returns true once Process.Start has
        /// not thrown, without waiting for or tracking the process, and returns false when no
        /// player file exists or building or starting throws.
        /// </summary>
        public static bool OpenInExternalPlayer(string videoUrl, string title = "", Dictionary<string, string>? headers = null)
        {
            var (type, playerPath) = ResolvePlayer();
            if (string.IsNullOrEmpty(playerPath) || !File.Exists(playerPath))
            {
                return false;
            }

            try
            {
                // CreateNoWindow is false here, unlike in LaunchMpv. The player is started as its
                // own standalone window rather than attached to a handle.
                var psi = new ProcessStartInfo
                {
                    FileName = playerPath,
                    WorkingDirectory = Path.GetDirectoryName(playerPath) ?? Resources2.LocalizedStrings.av(),
                    UseShellExecute = false,
                    CreateNoWindow = false
                };

                var args = new List<string>();
                // A player counts as this kind if the configured type equals Pc() exactly, or if
                // the path contains Pc() in any case. So a custom path is enough even when the
                // type setting is different.
                bool isPotPlayer = type == Resources2.LocalizedStrings.Pc() || playerPath.Contains(Resources2.LocalizedStrings.Pc(), StringComparison.OrdinalIgnoreCase);
                // The type test uses Pd() but the path test uses PE(), so the two matches rely on
                // different strings. If a player matches both this and the test above, the branch
                // above wins.
                bool isVlc = type == Resources2.LocalizedStrings.Pd() || playerPath.Contains(Resources2.LocalizedStrings.PE(), StringComparison.OrdinalIgnoreCase);

                if (isPotPlayer)
                {
                    // In this branch the URL comes first and the optional PD() title follows. No
                    // header arguments are passed.
                    args.Add(Resources2.LocalizedStrings.If() + videoUrl?.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                    if (!string.IsNullOrEmpty(title))
                    {
                        args.Add(Resources2.LocalizedStrings.PD() + title.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                    }
                }
                else if (isVlc)
                {
                    // This branch passes only oY() and oz() headers, as PF() and Pf() arguments.
                    // Any other header in the dictionary is dropped.
                    args.Add(Resources2.LocalizedStrings.If() + videoUrl?.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                    if (!string.IsNullOrEmpty(title))
                    {
                        args.Add(Resources2.LocalizedStrings.Pe() + title.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                    }
                    // Null headers are skipped. An empty dictionary simply produces no extra
                    // arguments.
                    if (headers != null)
                    {
                        foreach (var kv in headers)
                        {
                            if (kv.Key.Equals(Resources2.LocalizedStrings.oY(), StringComparison.OrdinalIgnoreCase))
                            {
                                args.Add(Resources2.LocalizedStrings.PF() + kv.Value.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                            }
                            else if (kv.Key.Equals(Resources2.LocalizedStrings.oz(), StringComparison.OrdinalIgnoreCase))
                            {
                                args.Add(Resources2.LocalizedStrings.Pf() + kv.Value.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                            }
                        }
                    }
                }
                else 
                {
                    // Fallback to MPV
                    string portableScriptDir = Path.Combine(Path.GetDirectoryName(playerPath) ?? Resources2.LocalizedStrings.av(), Resources2.LocalizedStrings.Ov());
                    // The fallback branch adds the same optional script folder and the same four
                    // fixed options as LaunchMpv. It leaves out the window handle and the cache
                    // options.
                    if (Directory.Exists(portableScriptDir))
                    {
                        args.Add(Resources2.LocalizedStrings.ox() + portableScriptDir + Resources2.LocalizedStrings.If());
                    }
                    
                    args.Add(Resources2.LocalizedStrings.ok());
                    args.Add(Resources2.LocalizedStrings.oL());
                    args.Add(Resources2.LocalizedStrings.ol());
                    args.Add(Resources2.LocalizedStrings.oM());

                    if (!string.IsNullOrEmpty(title))
                    {
                        args.Add(Resources2.LocalizedStrings.PC() + title.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                    }

                    // Here Pb() is always added before any header arguments, even when an oY()
                    // header follows. LaunchMpv and PlayEpisodes add it only when no oY() header
                    // was supplied.
                    args.Add(Resources2.LocalizedStrings.Pb());

                    if (headers != null && headers.Count > 0)
                    {
                        var customHeaders = new List<string>();
                        foreach (var kv in headers)
                        {
                            if (kv.Key.Equals(Resources2.LocalizedStrings.oY(), StringComparison.OrdinalIgnoreCase))
                            {
                                args.Add(Resources2.LocalizedStrings.oy() + kv.Value.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                            }
                            else if (kv.Key.Equals(Resources2.LocalizedStrings.oz(), StringComparison.OrdinalIgnoreCase))
                            {
                                args.Add(Resources2.LocalizedStrings.PA() + kv.Value.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                            }
                            else
                            {
                                // Generic headers are collected exactly as in LaunchMpv: joined
                                // into one PB() argument with hM().
                                customHeaders.Add($"{kv.Key}{Resources2.LocalizedStrings.Pa()}{kv.Value}");
                            }
                        }
                        if (customHeaders.Count > 0)
                        {
                            string joinedHeaders = string.Join(Resources2.LocalizedStrings.hM(), customHeaders);
                            args.Add(Resources2.LocalizedStrings.PB() + joinedHeaders.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                        }
                    }
                    // The URL is appended after every option in this branch, while the other two
                    // branches put the URL first.
                    args.Add(Resources2.LocalizedStrings.If() + videoUrl?.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                }

                psi.Arguments = string.Join(Resources2.LocalizedStrings.iC(), args);
                Process.Start(psi);
                // True means only that Process.Start did not throw. The player may still exit
                // immediately or fail to load the URL.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 外部播放器生成 M3U8（按原始顺序生成所有剧集）+ 调用播放器
        /// 播放结束后记录进度并同步到媒体服务器
        /// </summary>
        public static bool PlayEpisodes(List<EpisodeItem> episodes, int currentIndex, string title, SiteSource? site, string mediaType, string streamUrl, Dictionary<string, string>? headers = null, VodItem? vod = null, double startPosition = 0)
        {
            // The player is resolved before any work is done. Without one, false is returned and
            // neither the playlist nor the temp files are created.
            var (type, playerPath) = ResolvePlayer();
            if (string.IsNullOrEmpty(playerPath) || !File.Exists(playerPath))
            {
                return false;
            }

            try
            {
                // With no episodes there is nothing to put in a playlist, so playback falls back
                // to the single streamUrl through OpenInExternalPlayer.
                if (episodes.Count == 0)
                {
                    return OpenInExternalPlayer(streamUrl, title ?? Resources2.LocalizedStrings.av(), headers);
                }

                // An out-of-range index is reset to the first episode rather than rejected. For
                // example, currentIndex 7 with 5 episodes, or -1, becomes 0.
                if (currentIndex < 0 || currentIndex >= episodes.Count) currentIndex = 0;

                // Check if player supports standard M3U (VLC/PotPlayer)
                bool isPotPlayer = type == Resources2.LocalizedStrings.Pc() || playerPath.Contains(Resources2.LocalizedStrings.Pc(), StringComparison.OrdinalIgnoreCase);
                // Same detection as in OpenInExternalPlayer. It decides both the playlist order
                // and which argument style is used below.
                bool isVlc = type == Resources2.LocalizedStrings.Pd() || playerPath.Contains(Resources2.LocalizedStrings.PE(), StringComparison.OrdinalIgnoreCase);

                // API base 用于生成 decrypt URL
                string apiBase = string.IsNullOrWhiteSpace(site?.ApiBase) ? Resources2.LocalizedStrings.gF() : site.ApiBase;

                // UtcNow ticks make the playlist file name unique per launch, so two launches in
                // quick succession do not overwrite each other's playlist.
                string m3u8Path = Path.Combine(Path.GetTempPath(), $"{Resources2.LocalizedStrings.PG()}{DateTime.UtcNow.Ticks}{Resources2.LocalizedStrings.gW()}");
                var sb = new System.Text.StringBuilder();
                // The @if() line is written once as the first line of the playlist, before any
                // entries.
                sb.AppendLine(Resources2.LocalizedStrings.@if());

                // 重新排序：当前剧集放最前面
                var episodesForM3u = new List<(EpisodeItem ep, int originalIndex)>();
                // For the two detected players the list is rotated so the current episode comes
                // first. With 5 episodes and currentIndex 2, the order becomes 2, 3, 4, 0, 1. The
                // fallback player keeps the original order because it is given currentIndex as a
                // start position instead.
                if ((isPotPlayer || isVlc) && currentIndex > 0)
                {
                    for (int i = currentIndex; i < episodes.Count; i++) episodesForM3u.Add((episodes[i], i));
                    for (int i = 0; i < currentIndex; i++) episodesForM3u.Add((episodes[i], i));
                }
                else
                {
                    for (int i = 0; i < episodes.Count; i++) episodesForM3u.Add((episodes[i], i));
                }

                // Each entry is written as two lines: a Pg() line carrying the title plus hA()
                // plus the episode's DisplayTitle, then the line with the playback URL.
                for (int i = 0; i < episodesForM3u.Count; i++)
                {
                    var (ep, originalIdx) = episodesForM3u[i];
                    string entryTitle = title + Resources2.LocalizedStrings.hA() + ep.DisplayTitle;
                    sb.AppendLine($"{Resources2.LocalizedStrings.Pg()}{entryTitle}");

                    // The comparison uses originalIdx, so it still finds the current episode after
                    // rotation. A non-empty streamUrl replaces that episode's own Url; an empty
                    // streamUrl falls back to ep.Url.
                    if (originalIdx == currentIndex && !string.IsNullOrEmpty(streamUrl))
                    {
                        sb.AppendLine(streamUrl); // 当前剧集用传入的 captured URL
                    }
                    else
                    {
                        // needDecrypt is true if any of three groups holds. The first is a site of
                        // Type 3 or whose Key starts with gi() or gh(). The second is a URL
                        // containing none of gW(), gw(), PH() or Ph(), checked case-insensitively.
                        // The third is a URL containing any of PI(), Pi(), PJ(), Pj() or PK(),
                        // checked case-sensitively.
                        string url = ep.Url;
                        // 判断是否需要 decrypt 包装
                        bool needDecrypt = (site != null && (site.Type == 3 || site.Key.StartsWith(Resources2.LocalizedStrings.gi()) || site.Key.StartsWith(Resources2.LocalizedStrings.gh()))) ||
                            (!url.Contains(Resources2.LocalizedStrings.gW(), StringComparison.OrdinalIgnoreCase) &&
                             !url.Contains(Resources2.LocalizedStrings.gw(), StringComparison.OrdinalIgnoreCase) &&
                             !url.Contains(Resources2.LocalizedStrings.PH(), StringComparison.OrdinalIgnoreCase) &&
                             !url.Contains(Resources2.LocalizedStrings.Ph(), StringComparison.OrdinalIgnoreCase)) ||
                            url.Contains(Resources2.LocalizedStrings.PI()) ||
                            url.Contains(Resources2.LocalizedStrings.Pi()) ||
                            url.Contains(Resources2.LocalizedStrings.PJ()) ||
                            url.Contains(Resources2.LocalizedStrings.Pj()) ||
                            url.Contains(Resources2.LocalizedStrings.PK());

                        if (needDecrypt)
                        {
                            string key = site?.Key ?? Resources2.LocalizedStrings.av();
                            string siteApi = site?.Api ?? Resources2.LocalizedStrings.av();
                            // The wrapped entry is Pk() followed by five escaped values: site key,
                            // site Api, mediaType, the original URL and apiBase, separated by
                            // PL(), Pl(), PM() and Pm(). Uri.EscapeDataString keeps characters
                            // such as & and = in the episode URL from breaking the outer query.
                            string decryptUrl = $"{Resources2.LocalizedStrings.Pk()}{Uri.EscapeDataString(key)}{Resources2.LocalizedStrings.PL()}{Uri.EscapeDataString(siteApi)}{Resources2.LocalizedStrings.Pl()}{Uri.EscapeDataString(mediaType)}{Resources2.LocalizedStrings.PM()}{Uri.EscapeDataString(url)}{Resources2.LocalizedStrings.Pm()}{Uri.EscapeDataString(apiBase)}";
                            sb.AppendLine(decryptUrl);
                        }
                        else
                        {
                            // URLs that need no wrapping are written as they are, without
                            // escaping.
                            sb.AppendLine(url);
                        }
                    }
                }

                // The playlist must be complete on disk before the player starts, because the
                // player reads the file by path.
                File.WriteAllText(m3u8Path, sb.ToString(), System.Text.Encoding.UTF8);

                var psi = new ProcessStartInfo
                {
                    FileName = playerPath,
                    WorkingDirectory = Path.GetDirectoryName(playerPath) ?? Resources2.LocalizedStrings.av(),
                    UseShellExecute = false,
                    CreateNoWindow = false
                };

                var args = new List<string>();
                // This stays null unless the fallback branch writes a start-position file. The
                // cleanup task reads it to decide whether there is a second file to delete.
                string? tempInfoPath = null;

                if (isPotPlayer)
                {
                    args.Add(Resources2.LocalizedStrings.If() + m3u8Path + Resources2.LocalizedStrings.If());
                    // A start position is passed only when it is above 5 seconds, and it is
                    // truncated to whole seconds. For example, 93.7 becomes 93, while 4.9 starts
                    // from the beginning.
                    if (startPosition > 5) args.Add($"{Resources2.LocalizedStrings.PN()}{(int)startPosition}");
                    // The window title is built from episodes[currentIndex], which is the original
                    // index, so it names the right episode even though the playlist was rotated.
                    args.Add($"{Resources2.LocalizedStrings.PD()}{(title + Resources2.LocalizedStrings.hA() + episodes[currentIndex].DisplayTitle).Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ())}{Resources2.LocalizedStrings.If()}");
                }
                else if (isVlc)
                {
                    args.Add(Resources2.LocalizedStrings.If() + m3u8Path + Resources2.LocalizedStrings.If());
                    // Same rule as the other branch: more than 5 seconds, truncated to an int,
                    // passed with Pn().
                    if (startPosition > 5) args.Add($"{Resources2.LocalizedStrings.Pn()}{(int)startPosition}");
                    args.Add($"{Resources2.LocalizedStrings.Pe()}{(title + Resources2.LocalizedStrings.hA() + episodes[currentIndex].DisplayTitle).Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ())}{Resources2.LocalizedStrings.If()}");
                }
                else
                {
                    string portableScriptDir = Path.Combine(Path.GetDirectoryName(playerPath) ?? Resources2.LocalizedStrings.av(), Resources2.LocalizedStrings.Ov());

                    // 显式加载 M3U8 + 指定播放集
                    args.Add(Resources2.LocalizedStrings.PO() + m3u8Path + Resources2.LocalizedStrings.If());
                    // currentIndex is valid here as a playlist position only because this branch
                    // wrote the playlist in the original, unrotated order.
                    args.Add($"{Resources2.LocalizedStrings.Po()}{currentIndex}");
                    args.Add(Resources2.LocalizedStrings.PP() + (title + Resources2.LocalizedStrings.hA() + episodes[currentIndex].DisplayTitle).Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());

                    // The fallback player gets its resume position through a small temporary file
                    // rather than a direct argument. The file is created only for positions above
                    // 5 seconds.
                    if (startPosition > 5)
                    {
                        tempInfoPath = Path.Combine(Path.GetTempPath(), $"{Resources2.LocalizedStrings.Pp()}{DateTime.UtcNow.Ticks}{Resources2.LocalizedStrings.PQ()}");
                        // The file content is Pq(), then startPosition formatted with PR(), then
                        // Pr(). Note that ToString uses the current culture for any
                        // culture-sensitive parts of that format.
                        string infoJson = Resources2.LocalizedStrings.Pq() + startPosition.ToString(Resources2.LocalizedStrings.PR()) + Resources2.LocalizedStrings.Pr();
                        File.WriteAllText(tempInfoPath, infoJson, System.Text.Encoding.UTF8);
                        args.Add(Resources2.LocalizedStrings.PS() + tempInfoPath + Resources2.LocalizedStrings.If());
                    }

                    if (Directory.Exists(portableScriptDir))
                    {
                        args.Add(Resources2.LocalizedStrings.ox() + portableScriptDir + Resources2.LocalizedStrings.If());
                    }
                    
                    args.Add(Resources2.LocalizedStrings.ok());
                    args.Add(Resources2.LocalizedStrings.oL());
                    args.Add(Resources2.LocalizedStrings.ol());
                    args.Add(Resources2.LocalizedStrings.oM());

                    // Header handling here matches LaunchMpv: oY() and oz() get their own
                    // arguments, the rest are joined into one PB() argument, and Pb() is added
                    // only when no oY() header was present.
                    bool hasReferer = false;
                    if (headers != null && headers.Count > 0)
                    {
                        var customHeaders = new List<string>();
                        foreach (var kvp in headers)
                        {
                            if (kvp.Key.Equals(Resources2.LocalizedStrings.oY(), StringComparison.OrdinalIgnoreCase))
                            {
                                hasReferer = true;
                                args.Add(Resources2.LocalizedStrings.oy() + kvp.Value.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                            }
                            else if (kvp.Key.Equals(Resources2.LocalizedStrings.oz(), StringComparison.OrdinalIgnoreCase))
                            {
                                args.Add(Resources2.LocalizedStrings.PA() + kvp.Value.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                            }
                            else
                            {
                                customHeaders.Add($"{kvp.Key}{Resources2.LocalizedStrings.Pa()}{kvp.Value}");
                            }
                        }
                        if (customHeaders.Count > 0)
                        {
                            string joinedHeaders = string.Join(Resources2.LocalizedStrings.hM(), customHeaders);
                            args.Add(Resources2.LocalizedStrings.PB() + joinedHeaders.Replace(Resources2.LocalizedStrings.If(), Resources2.LocalizedStrings.oZ()) + Resources2.LocalizedStrings.If());
                        }
                    }

                    if (!hasReferer)
                    {
                        args.Add(Resources2.LocalizedStrings.Pb());
                    }
                }

                psi.Arguments = string.Join(Resources2.LocalizedStrings.iC(), args);
                // The returned process handle is kept so its exit can be awaited. If Process.Start
                // returns null, no cleanup task runs and the playlist and info files remain in the
                // temp folder.
                Process? playbackProcess = Process.Start(psi);

                if (playbackProcess is not null)
                {
                    // The start time and the playing episode are captured before the background
                    // task begins. Elapsed time therefore measures wall-clock time from launch,
                    // not the real playback position.
                    DateTime sessionStartUtc = DateTime.UtcNow;
                    EpisodeItem playingEpisode = episodes[currentIndex];

                    // The task is fire-and-forget: PlayEpisodes returns true right away, and every
                    // later failure is swallowed by the catch at the end of the lambda.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await playbackProcess.WaitForExitAsync();
                            double elapsedSeconds = (DateTime.UtcNow - sessionStartUtc).TotalSeconds;
                            
                            // Sessions of 10 seconds or less leave the history untouched. Server
                            // sync and file cleanup below still run for them.
                            if (elapsedSeconds > 10)
                            {
                                // The entry of this item and episode is updated.
                                var matchedItem = CatPawPlayer.WinUI.App.History.FirstOrDefault(h => h.VodId == vod?.VodId && h.EpName == playingEpisode.Name);
                                // The entry is matched on VodId and the episode Name, not on
                                // DisplayTitle. When vod is null, only history entries whose VodId
                                // is null can match.
                                if (matchedItem is not null)
                                {
                                    // Progress never goes backwards. An entry already at 1200 s
                                    // keeps 1200 after a 300 s session, while a 1500 s session
                                    // raises it to 1500.
                                    matchedItem.Progress = Math.Max(matchedItem.Progress, elapsedSeconds);
                                    // A missing duration is estimated as the larger of 1.5 times
                                    // the elapsed time and 2700 s. For example, 600 s gives
                                    // max(900, 2700) = 2700, and 3000 s gives 4500.
                                    if (matchedItem.Duration <= 0)
                                        matchedItem.Duration = Math.Max(elapsedSeconds * 1.5, 2700);
                                    matchedItem.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                                    matchedItem.SubUrl = CatPawPlayer.WinUI.App.ActiveSubUrl;
                                    
                                    // The whole shared History list is saved from this background
                                    // thread, together with the active subscription URL.
                                    CatPawPlayer.WinUI.App.Settings.SaveHistory(CatPawPlayer.WinUI.App.History, CatPawPlayer.WinUI.App.ActiveSubUrl);
                                }
                            }

                            // 外部播放结束：同步进度到媒体服务器
                            if (site is not null)
                            {
                                // Sync runs only for a site of Type 10, or for a VodId starting
                                // with IL() or pd(). It uses the elapsed wall-clock seconds, not
                                // the history Progress value.
                                if (site.Type == 10 || (vod?.VodId is not null && (vod.VodId.StartsWith(Resources2.LocalizedStrings.IL()) || vod.VodId.StartsWith(Resources2.LocalizedStrings.pd()))))
                                {
                                    try
                                    {
                                        // The isFuntv test uses uh() for the site key but pd() for
                                        // the VodId. Both branches below end up calling
                                        // ReportPlaybackProgressAsync with the same arguments.
                                        bool isFuntv = site.Key.StartsWith(Resources2.LocalizedStrings.uh()) || (vod?.VodId is not null && vod.VodId.StartsWith(Resources2.LocalizedStrings.pd()));
                                        // A non-null site.Ext is used as the server key as it is.
                                        // Only when Ext is null is the key derived by removing
                                        // uI() and uh() from site.Key.
                                        string serverKey = site.Ext ?? site.Key.Replace(Resources2.LocalizedStrings.uI(), Resources2.LocalizedStrings.av()).Replace(Resources2.LocalizedStrings.uh(), Resources2.LocalizedStrings.av());
                                        string itemId = vod?.VodId ?? Resources2.LocalizedStrings.av();
                                        if (!string.IsNullOrEmpty(vod?.VodId) && (vod.VodId.StartsWith(Resources2.LocalizedStrings.IL()) || vod.VodId.StartsWith(Resources2.LocalizedStrings.pd())))
                                        {
                                            // For a prefixed VodId split on ':', the second and
                                            // third parts replace the server key and item id. For
                                            // example, "P:srv:42" gives serverKey "srv" and itemId
                                            // "42". Fewer than three parts leaves both unchanged.
                                            var parts = vod.VodId.Split(':');
                                            if (parts.Length >= 3) { serverKey = parts[1]; itemId = parts[2]; }
                                        }
                                        // If the ui() pattern matches streamUrl, its first capture
                                        // group overrides itemId, taking priority over the id
                                        // taken from VodId.
                                        var match = System.Text.RegularExpressions.Regex.Match(streamUrl ?? Resources2.LocalizedStrings.av(), Resources2.LocalizedStrings.ui());
                                        if (match.Success) itemId = match.Groups[1].Value;

                                        if (isFuntv)
                                            MediaServerClient.Instance.ReportPlaybackProgressAsync(serverKey, itemId, elapsedSeconds);
                                        else
                                            MediaServerClient.Instance.ReportPlaybackProgressAsync(serverKey, itemId, elapsedSeconds);
                                    }
                                    catch { }
                                }
                            }

                            // 清理临时文件
                            try { if (File.Exists(m3u8Path)) File.Delete(m3u8Path); } catch { }
                            // Both temp files are deleted only after the player has exited, since
                            // the player may still be reading the playlist or the info file while
                            // it runs.
                            try { if (!string.IsNullOrEmpty(tempInfoPath) && File.Exists(tempInfoPath)) File.Delete(tempInfoPath); } catch { }
                        }
                        catch { }
                    });
                }

                // True means the playlist was written and Process.Start did not throw. Progress
                // saving and cleanup happen later, in the background.
                return true;
            }
            catch (Exception)
            {
                // On any failure while building or launching, playback falls back to the single
                // streamUrl. The fallback title uses the episode's Name, not its DisplayTitle.
                return OpenInExternalPlayer(streamUrl, title + Resources2.LocalizedStrings.hA() + episodes[currentIndex].Name, headers);
            }
        }
    }
}
