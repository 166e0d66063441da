/*
 * Checks the latest GitHub release for a version newer than the running assembly, downloads its
 * installer and starts it. CheckForUpdatesAsync builds the UpdateInfo2 that DownloadUpdateAsync
 * consumes: the download URL is only set when a newer release has a matching asset.
 * DownloadUpdateAsync then streams that asset into a temp folder, trying several URLs in turn, and
 * returns the saved path. LaunchInstallerAndExit takes that path, starts the file and ends the
 * app. One static HttpClient is shared by every request.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Windows.Storage;
using App.Configuration;

namespace CatPawPlayer.WinUI.Services
{
    /// <summary>
    /// 检查和自动下载及自更新安装服务（基于 GitHub Releases）。
    /// </summary>
    public class UpdateService
    {
        private const string RepoOwner = "Solmezo";
        private const string RepoName = "ObnoVia";

        /// <summary>
        /// A single static client is reused by both the check and the download, with a 30-second
        /// timeout on each send.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// 获取当前应用版本（读取程序集版本，缺省为3.8.0）。
        /// </summary>
        public static Version GetCurrentVersion()
        {
            var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (assemblyVersion != null)
            {
                // A two-part assembly version reports Build as -1, so it is clamped to 0 (for
                // example 4.2 becomes 4.2.0). Revision is dropped, so update comparisons only look
                // at three components.
                return new Version(assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build >= 0 ? assemblyVersion.Build : 0);
            }
            // Used only when the assembly carries no version at all.
            return new Version(3, 8, 0);
        }

        /// <summary>
        /// 获取当前版本号字符串。
        /// </summary>
        public static string GetCurrentVersionString()
        {
            var ver = GetCurrentVersion();
            // Always three parts, such as "4.2.0", and also sent as the product version in request
            // User-Agent headers.
            return $"{ver.Major}.{ver.Minor}.{ver.Build}";
        }

        /// <summary>
        /// 从 GitHub 拉取最新 Release 并对比当前版本号。
        /// </summary>
        public async Task<UpdateInfo2> CheckForUpdatesAsync()
        {
            var currentVer = GetCurrentVersion();
            // This default result, with HasUpdate false, is what callers get on every failure path
            // below.
            var updateInfo = new UpdateInfo2
            {
                HasUpdate = false,
                CurrentVersion = GetCurrentVersionString()
            };

            // Any network or parse exception is swallowed. Callers then get HasUpdate false plus
            // whatever fields were already set.
            try
            {
                var releaseUrl = $"https://api.github.com/repos/{RepoOwner}/{RepoName}/releases/latest";
                using var request = new HttpRequestMessage(HttpMethod.Get, releaseUrl);
                // The GitHub API rejects requests that lack a User-Agent header.
                request.Headers.UserAgent.Add(new ProductInfoHeaderValue("ObnoVia-App", GetCurrentVersionString()));
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github.v3+json"));

                using var response = await _httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    return updateInfo;
                }

                var jsonStr = await response.Content.ReadAsStringAsync();
                var release = JsonSerializer.Deserialize<ReleaseInfo>(jsonStr);
                if (release == null || string.IsNullOrWhiteSpace(release.TagName))
                {
                    return updateInfo;
                }

                // A tag such as "v1.4.2" becomes "1.4.2". A tag like "1.4.2-beta" fails TryParse,
                // so no version details are filled in.
                var cleanVerStr = release.TagName.TrimStart('v', 'V').Trim();
                if (Version.TryParse(cleanVerStr, out var remoteVer))
                {
                    updateInfo.LatestVersion = cleanVerStr;
                    updateInfo.ReleaseTitle = release.Name ?? $"v{cleanVerStr}";
                    updateInfo.ReleaseNotes = release.Body ?? "";
                    updateInfo.PublishedAt = release.PublishedAt;

                    // Version ordering treats a missing component as below 0. For example, a
                    // remote tag "4.2" is not newer than a current 4.2.0, but "4.2.1" is.
                    if (remoteVer > currentVer)
                    {
                        updateInfo.HasUpdate = true;

                        // 寻找匹配当前的安装包资产（通常是 _Setup.exe 或者 .exe）
                        var exeAsset = release.Assets.FirstOrDefault(a => a.Name.EndsWith("_Setup.exe", StringComparison.OrdinalIgnoreCase) 
                                                                        || a.Name.EndsWith("Setup.exe", StringComparison.OrdinalIgnoreCase));
                        // The first asset in the release's listed order whose name ends with
                        // Setup.exe, in any case, wins over all others.
                        if (exeAsset != null)
                        {
                            updateInfo.DownloadUrl = exeAsset.BrowserDownloadUrl;
                            updateInfo.FileName = exeAsset.Name;
                            updateInfo.FileSizeBytes = exeAsset.Size;
                        }
                        else
                        {
                            // 备选：寻找任何 .exe 或 .zip 资产
                            var fallbackAsset = release.Assets.FirstOrDefault(a => a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) 
                                                                                 || a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
                            // If nothing matches here, HasUpdate stays true but DownloadUrl stays
                            // empty, and DownloadUpdateAsync will refuse to run.
                            if (fallbackAsset != null)
                            {
                                updateInfo.DownloadUrl = fallbackAsset.BrowserDownloadUrl;
                                updateInfo.FileName = fallbackAsset.Name;
                                updateInfo.FileSizeBytes = fallbackAsset.Size;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // 静默忽略网络及解析错误
            }

            return updateInfo;
        }

        /// <summary>
        /// 流式下载最新的安装包并且返回临时缓存路径。如果镜像加速不可用则进行重试。
        /// </summary>
        public async Task<string> DownloadUpdateAsync(UpdateInfo2 updateInfo, IProgress<DownloadProgress> progress, CancellationToken cancellationToken = default)
        {
            // Precondition: the info must come from a check that found an asset. Otherwise the
            // method throws before touching the disk.
            if (string.IsNullOrEmpty(updateInfo.DownloadUrl))
            {
                throw new InvalidOperationException("未找到新版本的下载地址。");
            }

            // 临时目录
            var tempDir = Path.Combine(Path.GetTempPath(), "ObnoVia_Updates");
            Directory.CreateDirectory(tempDir);

            var fileName = !string.IsNullOrEmpty(updateInfo.FileName) ? updateInfo.FileName : $"ObnoVia_v{updateInfo.LatestVersion}_Setup.exe";
            // Every attempt writes to this same path, so a later URL overwrites whatever an
            // earlier failed attempt left behind.
            var targetFilePath = Path.Combine(tempDir, fileName);

            // 下载 URL 回退列表
            var candidateUrls = new List<string>
            {
                $"https://ghproxy.net/{updateInfo.DownloadUrl}",       // 加速镜像源1
                updateInfo.DownloadUrl,                               // GitHub 直连下载
                $"https://mirror.ghproxy.com/{updateInfo.DownloadUrl}" // 加速镜像源2
            };

            // Only exceptions are recorded here; URLs answering with a non-success status leave it
            // untouched.
            Exception? lastEx = null;

            foreach (var url in candidateUrls)
            {
                // Cancellation during a transfer is caught below and stored in lastEx. The loop
                // then stops here and rethrows that cancellation exception.
                if (cancellationToken.IsCancellationRequested) break;

                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.UserAgent.Add(new ProductInfoHeaderValue("CatPawPlayer-App", GetCurrentVersionString()));

                    // Returning after the headers lets the body be streamed in chunks instead of
                    // buffered whole in memory.
                    using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    if (!response.IsSuccessStatusCode)
                    {
                        continue; // 如果该加速节点不可用，尝试下一个回退源
                    }

                    // Falls back to the asset size reported by the release when no Content-Length
                    // is sent. If both are missing, the total is 0 and the percentage stays at 0.
                    var totalBytes = response.Content.Headers.ContentLength ?? updateInfo.FileSizeBytes;
                    var totalRead = 0L;
                    var buffer = new byte[81920];

                    using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                    // FileMode.Create truncates any existing file. The 81920-byte FileStream
                    // buffer matches the read buffer.
                    using var fileStream = new FileStream(targetFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

                    var stopwatch = Stopwatch.StartNew();
                    long lastReportedBytes = 0;
                    long lastReportTimeMs = 0;

                    while (true)
                    {
                        var bytesRead = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken);
                        if (bytesRead == 0) break;

                        await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                        totalRead += bytesRead;

                        var currentTimeMs = stopwatch.ElapsedMilliseconds;
                        // Reports are skipped until 200 ms have passed, unless this chunk
                        // completes the expected total. With chunks every 50 ms, roughly every
                        // fourth chunk is reported.
                        if (currentTimeMs - lastReportTimeMs < 200 && totalRead != totalBytes)
                        {
                            continue; // 进度事件最多每 200 毫秒更新一次
                        }

                        var deltaMs = currentTimeMs - lastReportTimeMs;
                        // Speed covers only the bytes since the last report. For example,
                        // 1,048,576 bytes over 250 ms gives 4,194,304 B/s, shown as "4.0 MB/s".
                        var speedBytesPerSec = deltaMs > 0 ? (totalRead - lastReportedBytes) / (deltaMs / 1000.0) : 0;
                        lastReportedBytes = totalRead;
                        lastReportTimeMs = currentTimeMs;

                        var speedText = FormatSpeed(speedBytesPerSec);
                        // The value is capped at 100 below, in case more bytes arrive than the
                        // expected total.
                        var percentage = totalBytes > 0 ? (double)totalRead / totalBytes * 100.0 : 0.0;

                        progress.Report(new DownloadProgress
                        {
                            BytesDownloaded = totalRead,
                            TotalBytes = totalBytes,
                            ProgressPercentage = Math.Min(100.0, percentage),
                            DownloadSpeedText = speedText
                        });
                    }

                    // The flush ensures the length check below sees everything written so far.
                    await fileStream.FlushAsync(cancellationToken);

                    // 验证文件有效性
                    if (File.Exists(targetFilePath) && new FileInfo(targetFilePath).Length > 1024 * 1024)
                    {
                        // A file of 1 MiB or less is not accepted. The loop moves on to the next
                        // URL, which overwrites it.
                        return targetFilePath;
                    }
                }
                catch (Exception ex)
                {
                    // Any read, write or connection error moves on to the next URL instead of
                    // ending the download.
                    lastEx = ex;
                    continue;
                }
            }

            // Thrown when every URL failed. The last recorded exception is preferred over the
            // generic IO error.
            throw lastEx ?? new IOException("下载更新安装包失败，请检查网络连接或前往 GitHub 手动下载。");
        }

        /// <summary>
        /// 启动安装程序并立刻退出当前应用。
        /// </summary>
        public static void LaunchInstallerAndExit(string installerPath)
        {
            // The path is normally the one returned by DownloadUpdateAsync.
            if (!File.Exists(installerPath))
            {
                throw new FileNotFoundException("未找到下载的安装程序文件。", installerPath);
            }

            // Start returns without waiting for the installer. The Exit that follows ends this app
            // while the installer keeps running.
            Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true // 支持 UAC 权限提升安装
            });

            // 退出当前应用以便安装
            Application.Current.Exit();
        }

        /// <summary>
        /// MB/s keeps one decimal, while KB/s and B/s are whole numbers. For example, 1,572,864
        /// gives "1.5 MB/s", 2048 gives "2 KB/s" and 500 gives "500 B/s".
        /// </summary>
        private static string FormatSpeed(double bytesPerSecond)
        {
            if (bytesPerSecond >= 1024 * 1024)
            {
                return $"{bytesPerSecond / (1024 * 1024):F1} MB/s";
            }
            else if (bytesPerSecond >= 1024)
            {
                return $"{bytesPerSecond / 1024:F0} KB/s";
            }
            return $"{bytesPerSecond:F0} B/s";
        }
    }
}
