/*
 * Checks the GitHub Releases API for a newer build, downloads its installer and launches it.
 * GetAppVersion normalises the assembly version to three parts, and CheckForUpdateAsync compares
 * it with the latest release tag and records the chosen installer asset in an UpdateInfo2.
 * DownloadAsync takes that object, saves the file to a temp folder and sends throttled progress
 * reports, and LaunchInstaller starts the file and exits the app. The steps chain: DownloadAsync
 * needs the DownloadUrl from a check that found an update, and LaunchInstaller needs the path
 * DownloadAsync returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace App.Configuration;

public class UpdateService
{
    private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    private const string RepoOwner = "Solmezo";
    private const string RepoName = "ObnoVia";

    #region 版本获取

    /// <summary>
    /// 从程序集获取当前版本号。
    /// </summary>
    public static Version GetAppVersion()
    {
        Version? version = Assembly.GetExecutingAssembly().GetName().Version;
        if (version != null)
        {
            return new Version(version.Major, version.Minor, version.Build >= 0 ? version.Build : 0);
        }

        return new Version(4, 1, 0);
    }

    /// <summary>
    /// 获取友好的版本字符串。
    /// </summary>
    public static string GetAppVersionText()
    {
        Version version = GetAppVersion();
        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    #endregion

    #region 检查更新

    /// <summary>
    /// 检查 GitHub Releases 上是否有新版本。
    /// </summary>
    public async Task<UpdateInfo2> CheckForUpdateAsync()
    {
        Version currentVersion = GetAppVersion();
        // Success is set only once a tag parses, so every early exit below returns this object
        // with no update instead of throwing.
        UpdateInfo2 result = new UpdateInfo2
        {
            HasUpdate = false,
            CurrentVersion = GetAppVersionText()
        };
        try
        {
            string url = $"https://api.github.com/repos/{RepoOwner}/{RepoName}/releases/latest";
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            // GitHub's API rejects requests without a User-Agent, so one is always sent.
            request.Headers.UserAgent.Add(new ProductInfoHeaderValue("ObnoVia", GetAppVersionText()));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using HttpResponseMessage response = await httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                return result;
            }

            string json = await response.Content.ReadAsStringAsync();
            ReleaseInfo? release = JsonSerializer.Deserialize<ReleaseInfo>(json);
            // A missing body or a blank TagName ends the check with no update.
            if (release == null || string.IsNullOrWhiteSpace(release.TagName))
            {
                return result;
            }

            string tagVersion = release.TagName.TrimStart('v', 'V').Trim();
            if (Version.TryParse(tagVersion, out var remoteVersion))
            {
                result.Success = true;
                result.LatestVersion = tagVersion;
                result.ReleaseTitle = release.Name ?? "v" + tagVersion;
                result.ReleaseNotes = release.Body ?? "";
                result.PublishedAt = release.PublishedAt;
                if (remoteVersion > currentVersion)
                {
                    result.HasUpdate = true;

                    // 查找 EXE 安装包
                    ReleaseAsset? exeAsset = release.Assets.FirstOrDefault(a =>
                        a.Name.EndsWith("ObnoVia.exe", StringComparison.OrdinalIgnoreCase) ||
                        a.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    // The first asset whose name ends in .exe is taken, and only when there is
                    // none is an .msix or .appx package looked for. With neither, HasUpdate stays
                    // true but DownloadUrl is left unset, and DownloadAsync then throws.
                    if (exeAsset != null)
                    {
                        result.DownloadUrl = exeAsset.BrowserDownloadUrl;
                        result.FileName = exeAsset.Name;
                        result.FileSizeBytes = exeAsset.Size;
                    }
                    else
                    {
                        ReleaseAsset? msixAsset = release.Assets.FirstOrDefault(a =>
                            a.Name.EndsWith(".msix", StringComparison.OrdinalIgnoreCase) ||
                            a.Name.EndsWith(".appx", StringComparison.OrdinalIgnoreCase));
                        if (msixAsset != null)
                        {
                            result.DownloadUrl = msixAsset.BrowserDownloadUrl;
                            result.FileName = msixAsset.Name;
                            result.FileSizeBytes = msixAsset.Size;
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // 网络异常或超时
        }

        // Request and JSON errors are swallowed by the catch, so the caller always gets this
        // result object.
        return result;
    }

    #endregion

    #region 强制下载更新

    /// <summary>
    /// 下载更新安装包，带进度回报和下载速度。
    /// URL 优先级：gh-proxy 镜像 -> 直接链接 -> mirror.ghproxy 镜像。
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo2 info, IProgress<DownloadProgress>? progress, CancellationToken ct = default)
    {
        // Throws before any network use when the check picked no asset.
        if (string.IsNullOrEmpty(info.DownloadUrl))
        {
            throw new InvalidOperationException("未找到安装包下载链接");
        }

        // Every download goes to the same temp subfolder, and FileMode.Create below overwrites any
        // file left by an earlier attempt. A missing FileName falls back to a setup name built
        // from LatestVersion.
        string downloadDir = Path.Combine(Path.GetTempPath(), "ObnoViaUpdate");
        Directory.CreateDirectory(downloadDir);
        string fileName = !string.IsNullOrEmpty(info.FileName) ? info.FileName : $"ObnoVia_Setup_{info.LatestVersion}.exe";
        string filePath = Path.Combine(downloadDir, fileName);
        // Each mirror prefixes the full original URL, and the direct link is tried second. A
        // non-success status or any exception moves on to the next URL.
        List<string> fallbackUrls = new List<string>
        {
            "https://gh-proxy.com/" + info.DownloadUrl,
            info.DownloadUrl,
            "https://mirror.ghproxy.com/" + info.DownloadUrl
        };
        Exception? lastException = null;
        foreach (string url in fallbackUrls)
        {
            // Cancellation is checked between attempts. A cancel during a transfer throws, the
            // exception is stored in lastException, and this check then stops the loop, so that
            // cancellation exception is rethrown.
            if (ct.IsCancellationRequested)
            {
                break;
            }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.UserAgent.Add(new ProductInfoHeaderValue("ObnoVia", GetAppVersionText()));
                using HttpResponseMessage response = await httpClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, ct);

                if (!response.IsSuccessStatusCode)
                {
                    continue;
                }

                // Without a Content-Length, the size from the release asset is used; if that is 0
                // too, the percentage stays 0.
                long totalBytes = response.Content.Headers.ContentLength ?? info.FileSizeBytes;
                long downloadedBytes = 0;
                var buffer = new byte[81920]; // 80 KB 缓冲区
                using Stream networkStream = await response.Content.ReadAsStreamAsync(ct);
                using var fileStream = new FileStream(
                    filePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
                var speedMonitor = Stopwatch.StartNew();
                long lastReportTime = 0;
                long lastDownloaded = 0;
                while (true)
                {
                    int bytesRead = await networkStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                    if (bytesRead == 0)
                        break;
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    downloadedBytes += bytesRead;
                    long currentTime = speedMonitor.ElapsedMilliseconds;
                    // Reports are throttled to one per 200 ms, except for the read that makes
                    // downloadedBytes equal totalBytes, so completion is reported whenever the
                    // sizes match.
                    if (currentTime - lastReportTime < 200 && downloadedBytes != totalBytes)
                        continue;
                    // Speed covers only the bytes since the last report. Example: 1048576 bytes in
                    // 500 ms gives 2097152 B/s, which FormatSpeed shows as 2.0 MB/s.
                    double elapsedSeconds = (currentTime - lastReportTime) / 1000.0;
                    double speedBytesPerSec = elapsedSeconds > 0
                        ? (downloadedBytes - lastDownloaded) / elapsedSeconds
                        : 0;
                    lastDownloaded = downloadedBytes;
                    lastReportTime = currentTime;
                    string speedText = FormatSpeed(speedBytesPerSec);
                    double percentage = totalBytes > 0
                        ? ((double)downloadedBytes / totalBytes) * 100.0
                        : 0;
                    // The percentage is capped at 100 in case more bytes arrive than totalBytes
                    // expects.
                    progress?.Report(new DownloadProgress
                    {
                        BytesDownloaded = downloadedBytes,
                        TotalBytes = totalBytes,
                        ProgressPercentage = Math.Min(100, percentage),
                        DownloadSpeedText = speedText
                    });
                }

                await fileStream.FlushAsync(ct);
                // A file of 1048576 bytes (1 MiB) or less is not returned; the loop moves to the
                // next URL, which overwrites it.
                if (System.IO.File.Exists(filePath) && new FileInfo(filePath).Length > 1048576)
                {
                    return filePath;
                }
            }
            catch (Exception ex)
            {
                lastException = ex;
            }
        }

        // When no attempt threw and each one failed only by status code or size, lastException is
        // null and a generic IOException is thrown.
        throw lastException ?? new IOException("下载失败，请检查网络连接");
    }

    #endregion

    #region 启动新版本并退出

    /// <summary>
    /// 直接启动下载好的 Setup.exe 安装程序，并立即退出旧应用。
    /// </summary>
    public static void LaunchInstaller(string setupExePath)
    {
        if (!System.IO.File.Exists(setupExePath))
        {
            throw new FileNotFoundException("更新文件不存在", setupExePath);
        }

        // 直接启动，确保安装程序以独立进程运行
        var startInfo = new ProcessStartInfo
        {
            FileName = setupExePath,
            UseShellExecute = true,
        };
        // UseShellExecute starts the installer as a separate process through the shell. It is
        // started before the app exits, so if Process.Start throws, Exit is never reached and the
        // app stays open.
        Process.Start(startInfo);
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    #endregion

    #region 辅助方法

    /// <summary>
    /// Uses 1024-based units: 1048576 and up shows MB/s with one decimal, 1024 and up shows KB/s
    /// with no decimals (2048 gives 2 KB/s), and anything lower shows B/s.
    /// </summary>
    private static string FormatSpeed(double bytesPerSec)
    {
        if (bytesPerSec >= 1048576)
            return $"{bytesPerSec / 1048576.0:F1} MB/s";
        if (bytesPerSec >= 1024)
            return $"{bytesPerSec / 1024.0:F0} KB/s";
        return $"{bytesPerSec:F0} B/s";
    }

    #endregion
}
