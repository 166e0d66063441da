/*
 * Controls a media player over a named pipe: it writes one JSON object per line and reads one JSON
 * message per line back. ConnectAsync opens the pipe, starts ReadLoopAsync and then registers
 * seventeen property watches through ObservePropertiesAsync. Every incoming line goes through
 * HandleMessage, which updates cached playback, cache and stream fields and raises the matching
 * events. SendCommandAsync sends without waiting for a reply, while RequestAsync tags a command
 * with an id and waits for the reply that HandleMessage routes back through pendingRequests. Both
 * senders share sendLock and the nextRequestId counter, and both reconnect on demand; Dispose ends
 * the connection and stops further sends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace App.Configuration
{
    /// <summary>
    /// Holds one pipe connection at a time; each ConnectAsync call tears down the previous pipe,
    /// streams and read loop before it dials again.
    /// </summary>
    public class MpvClient : IDisposable
    {
        /// <summary>
        /// Name of the pipe to open; the server name comes from hz() in ConnectAsync.
        /// </summary>
        private readonly string pipeName;
        private NamedPipeClientStream? pipe;
        private System.IO.StreamWriter? writer;
        private System.IO.StreamReader? reader;
        /// <summary>
        /// Cancels the current read loop; a new one is created on each successful connect, and it
        /// is cancelled on reconnect or Dispose.
        /// </summary>
        private CancellationTokenSource? readCts;
        /// <summary>
        /// Once Dispose sets this, connect, send and request calls return early, and the read loop
        /// no longer raises Disconnected.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// SendCommandAsync and RequestAsync share this through Interlocked.Increment, so every
        /// outgoing line gets a distinct id; the first id issued is 2 because the increment happens
        /// before the value is used.
        /// </summary>
        private int nextRequestId = 1;
        /// <summary>
        /// Only RequestAsync adds entries. HandleMessage completes and removes an entry when a
        /// reply with the same id arrives, and RequestAsync removes it itself on timeout or
        /// failure.
        /// </summary>
        private readonly ConcurrentDictionary<int, TaskCompletionSource<JToken?>> pendingRequests = new ConcurrentDictionary<int, TaskCompletionSource<JToken?>>();
        /// <summary>
        /// Single-slot lock that keeps writes from two callers from interleaving on the pipe.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// These values are changed only inside HandleMessage, when property-change messages
        /// arrive.
        /// </summary>
        private double currentPosition;
        private double duration;
        /// <summary>
        /// Kept at or above the current position plus the buffered duration; see the position and
        /// buffered-duration branches of HandleMessage.
        /// </summary>
        private double cachePosition;
        private double cacheDuration;
        private double cacheSpeed;
        private bool isPaused = false;

        /// <summary>
        /// Used when ConnectAsync is called without a timeout; the on-demand reconnects in
        /// SendCommandAsync and RequestAsync pass 800 ms instead.
        /// </summary>
        private const int DefaultConnectTimeoutMs = 5000;

        /// <summary>
        /// Set from watched properties. IsUoscMenuOpen is written by two different branches, and
        /// whichever message arrives last wins.
        /// </summary>
        private bool isUoscControlsHovered = false;
        private bool isUoscMenuOpen = false;

        /// <summary>
        /// Display strings that are always sent together through StreamDetailsUpdated. They start
        /// as the av() placeholder, and dynamicRange starts as ng(), the same value the fallback
        /// branch of the dynamic-range check assigns.
        /// </summary>
        private string codecText = Resources2.LocalizedStrings.av();
        private string hdrStatus = Resources2.LocalizedStrings.av();
        private string resInfo = Resources2.LocalizedStrings.av();
        private string fpsInfo = Resources2.LocalizedStrings.av();
        private string rateInfo = Resources2.LocalizedStrings.av();
        private string dynamicRange = Resources2.LocalizedStrings.ng();

        public double CurrentPosition
        {
            get { return this.currentPosition; }
            private set { this.currentPosition = value; }
        }

        public double Duration
        {
            get { return this.duration; }
            private set { this.duration = value; }
        }

        public double CachePosition
        {
            get { return this.cachePosition; }
            private set { this.cachePosition = value; }
        }

        public double CacheDuration
        {
            get { return this.cacheDuration; }
            private set { this.cacheDuration = value; }
        }

        public double CacheSpeed
        {
            get { return this.cacheSpeed; }
            private set { this.cacheSpeed = value; }
        }

        public bool IsPaused
        {
            get { return this.isPaused; }
            private set { this.isPaused = value; }
        }

        public bool IsUoscControlsHovered
        {
            get { return this.isUoscControlsHovered; }
            private set { this.isUoscControlsHovered = value; }
        }

        public bool IsUoscMenuOpen
        {
            get { return this.isUoscMenuOpen; }
            private set { this.isUoscMenuOpen = value; }
        }

        /// <summary>
        /// True only while a pipe object exists and reports a live connection; the senders check
        /// for a writer separately.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return this.pipe != null && this.pipe.IsConnected;
            }
        }

        /// <summary>
        /// Arguments are the current position and the current duration; raised when either one
        /// changes.
        /// </summary>
        public event Action<double, double>? PositionChanged;

        public event Action<double>? CachePositionChanged;

        public event Action<double>? CacheSpeedChanged;

        /// <summary>
        /// Receives the inverse of IsPaused, so true means playback is running.
        /// </summary>
        public event Action<bool>? PlaybackStateChanged;

        public event Action<VideoInfo>? VideoParamsChanged;

        /// <summary>
        /// Arguments come in the order codec, resolution, frame rate, bit rate, HDR status, dynamic
        /// range. Every update resends all six cached strings, so a handler always sees the full
        /// set.
        /// </summary>
        public event Action<string, string, string, string, string, string>? StreamDetailsUpdated;

        public event Action<int>? PlaylistPosChanged;

        /// <summary>
        /// Raised only for an end event whose reason matches OO; other end reasons just reset the
        /// cache fields.
        /// </summary>
        public event Action? MediaEnded;

        public event Action? FileLoaded;

        public event Action? PlaybackRestart;

        /// <summary>
        /// The first argument is the first element of the message's argument array; the list holds
        /// the remaining elements as strings.
        /// </summary>
        public event Action<string, List<string>>? ClientMessageReceived;

        public event Action<List<TrackInfo>>? TrackListChanged;

        /// <summary>
        /// Raised from the read loop's finally block whenever the loop ends while the client is not
        /// disposed, including when a reconnect cancels the previous loop.
        /// </summary>
        public event Action? Disconnected;

        public MpvClient(string pipeName)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Returns false at once when disposed; otherwise it retries until timeoutMs elapses. With
        /// the default 5000 ms, each attempt waits up to 500 ms and a failed attempt sleeps 200 ms,
        /// so about seven failed attempts fit before false is returned.
        /// </summary>
        public async Task<bool> ConnectAsync(int timeoutMs = DefaultConnectTimeoutMs)
        {
            if (this.disposed) return false;

            // Tears down the previous connection first; cancelling readCts ends the old read loop.
            // Each dispose is wrapped separately, so one failure does not skip the rest.
            try { this.readCts?.Cancel(); } catch { }
            try { this.writer?.Dispose(); } catch { }
            try { this.reader?.Dispose(); } catch { }
            try { this.pipe?.Dispose(); } catch { }

            var start = DateTime.UtcNow;
            while ((DateTime.UtcNow - start).TotalMilliseconds < timeoutMs)
            {
                try
                {
                    // The Asynchronous option lets the later ReadLineAsync and WriteLineAsync
                    // calls use overlapped I/O instead of blocking a thread.
                    this.pipe = new NamedPipeClientStream(Resources2.LocalizedStrings.hz(), this.pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    // Waits at most 500 ms per attempt; a timeout throws into the catch below,
                    // which pauses 200 ms before the next try.
                    await this.pipe.ConnectAsync(500);

                    if (this.pipe.IsConnected)
                    {
                        // The writer uses UTF-8 without a byte-order mark, so the first JSON line
                        // is not preceded by BOM bytes. AutoFlush pushes each line out as soon as
                        // it is written.
                        var encoding = new System.Text.UTF8Encoding(false);
                        this.writer = new System.IO.StreamWriter(this.pipe, encoding) { AutoFlush = true };
                        this.reader = new System.IO.StreamReader(this.pipe, Encoding.UTF8);
                        this.readCts = new CancellationTokenSource();
                        // Started without await, so it runs for the life of the connection. It
                        // starts before the property watches are registered, so their first change
                        // messages find a reader already running.
                        this.ReadLoopAsync(this.readCts.Token);
                        this.ObservePropertiesAsync();
                        return true;
                    }
                }
                catch
                {
                    await Task.Delay(200);
                }
            }
            return false;
        }

        /// <summary>
        /// Sends the aAE command seventeen times, each with a distinct integer from 1 to 17 and a
        /// property name; each of those names has its own branch in HandleMessage. The sends are
        /// awaited in order, so each one waits its turn on sendLock.
        /// </summary>
        private async Task ObservePropertiesAsync()
        {
            try
            {
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 1, Resources2.LocalizedStrings.ni());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 2, Resources2.LocalizedStrings.nJ());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 3, Resources2.LocalizedStrings.nm());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 4, Resources2.LocalizedStrings.nN());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 5, Resources2.LocalizedStrings.OK());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 6, Resources2.LocalizedStrings.OB());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 7, Resources2.LocalizedStrings.Of());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 8, Resources2.LocalizedStrings.Oh());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 9, Resources2.LocalizedStrings.Oj());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 10, Resources2.LocalizedStrings.Ok());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 11, Resources2.LocalizedStrings.OL());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 12, Resources2.LocalizedStrings.Ol());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 13, Resources2.LocalizedStrings.nj());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 14, Resources2.LocalizedStrings.nK());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 15, Resources2.LocalizedStrings.nk());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 16, Resources2.LocalizedStrings.nL());
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAE(), 17, Resources2.LocalizedStrings.Om());
            }
            catch { }
        }

        /// <summary>
        /// Reads newline-delimited messages until cancellation, end of stream (ReadLineAsync
        /// returns null) or a lost connection. Each line is handed to HandleMessage on the same
        /// task, so a slow event handler delays reading of the next message.
        /// </summary>
        private async Task ReadLoopAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested && this.reader != null && this.pipe != null && this.pipe.IsConnected)
                {
                    // The filtered catch swallows read errors other than cancellation;
                    // cancellation is not caught, but the finally block still runs in every case.
                    string? line = await this.reader.ReadLineAsync(token);
                    if (line == null) break;
                    this.HandleMessage(line);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
            finally
            {
                // Dispose sets disposed before cancelling, so a shutdown does not report a
                // disconnect, while errors, pipe closure and reconnects do.
                if (!this.disposed)
                {
                    this.Disconnected?.Invoke();
                }
            }
        }

        /// <summary>
        /// Sends without waiting for a reply. An id from nextRequestId goes on the wire, but no
        /// pendingRequests entry is made, so HandleMessage finds nothing to complete when the reply
        /// arrives. Returns silently when disposed, when not connected, when the lock stays busy
        /// for 300 ms, or when writing fails.
        /// </summary>
        public async Task SendCommandAsync(string command, params object[] args)
        {
            if (this.disposed) return;
            // The TU command, and an aAg command whose second argument is aAH, are dropped rather
            // than queued whenever another write holds sendLock, so a burst of them does not build
            // a backlog behind slower writes.
            if (command == Resources2.LocalizedStrings.TU() ||
                (command == Resources2.LocalizedStrings.aAg() && args.Length > 1 && args[1]?.ToString() == Resources2.LocalizedStrings.aAH()))
            {
                if (this.sendLock.CurrentCount == 0)
                {
                    return;
                }
            }
            if (this.writer == null || !this.IsConnected)
            {
                // A dropped connection triggers one reconnect attempt of up to 800 ms. The TU
                // command is the exception: it is simply skipped while disconnected.
                if (command != Resources2.LocalizedStrings.TU())
                {
                    await this.ConnectAsync(800);
                }
                if (this.writer == null || !this.IsConnected) return;
            }

            try
            {
                // The command name becomes the first array element, followed by the arguments in
                // order. For example, "x" with argument 5 yields ["x",5] under the aAh key, plus
                // the numeric id under nH.
                var commandParts = new List<object> { command };
                commandParts.AddRange(args);
                var request = new JObject
                {
                    [Resources2.LocalizedStrings.aAh()] = JArray.FromObject(commandParts),
                    [Resources2.LocalizedStrings.nH()] = Interlocked.Increment(ref this.nextRequestId)
                };
                string? text = request.ToString(Newtonsoft.Json.Formatting.None);

                // Gives up after 300 ms if another writer holds the lock; the command is lost
                // without any signal to the caller.
                if (!await this.sendLock.WaitAsync(300)) return;
                try
                {
                    // Connection state is checked again inside the lock, since the pipe may have
                    // closed or been replaced while this call was waiting.
                    if (this.writer == null || !this.IsConnected) return;
                    await this.writer.WriteLineAsync(text);
                    await this.writer.FlushAsync();
                }
                finally
                {
                    this.sendLock.Release();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Parses one line as a JSON object. A line can be both a reply, which completes a pending
        /// request by its id, and an event, which is dispatched by its event name. The outer catch
        /// swallows malformed lines and exceptions from event handlers, so one bad message never
        /// stops the read loop.
        /// </summary>
        private void HandleMessage(string line)
        {
            try
            {
                JObject json = JObject.Parse(line);

                // The id is read as text and then parsed, so both numeric and numeric-string ids
                // match. Replies to commands from SendCommandAsync have no entry and are ignored
                // here.
                if (json[Resources2.LocalizedStrings.nH()] != null && int.TryParse(json[Resources2.LocalizedStrings.nH()]!.ToString(), out int id))
                {
                    if (this.pendingRequests.TryRemove(id, out var pending))
                    {
                        // The waiting request receives only the Na field of the reply, or null
                        // when that field is absent.
                        pending.TrySetResult(json[Resources2.LocalizedStrings.Na()]);
                    }
                }

                string? eventName = json[Resources2.LocalizedStrings.nh()]?.ToString();
                if (eventName == Resources2.LocalizedStrings.nI())
                {
                    string? propertyName = json[Resources2.LocalizedStrings.gr()]?.ToString();
                    JToken? data = json[Resources2.LocalizedStrings.Na()];

                    // Example: CurrentPosition 10, CacheDuration 5 and CachePosition 12 give 15 >
                    // 12, so CachePosition moves to 15 and CachePositionChanged fires before
                    // PositionChanged. When CacheDuration is 0, the cache end is left alone.
                    if (propertyName == Resources2.LocalizedStrings.ni() && data != null && double.TryParse(data.ToString(), out double position))
                    {
                        this.CurrentPosition = position;
                        if (this.CacheDuration > 0.0 && this.CurrentPosition + this.CacheDuration > this.CachePosition)
                        {
                            this.CachePosition = this.CurrentPosition + this.CacheDuration;
                            this.CachePositionChanged?.Invoke(this.CachePosition);
                        }
                        this.PositionChanged?.Invoke(this.CurrentPosition, this.Duration);
                    }
                    else if (propertyName == Resources2.LocalizedStrings.nJ() && data != null && double.TryParse(data.ToString(), out double newDuration))
                    {
                        // A duration change also raises PositionChanged, so listeners get both
                        // values in one callback.
                        this.Duration = newDuration;
                        this.PositionChanged?.Invoke(this.CurrentPosition, this.Duration);
                    }
                    else if (propertyName == Resources2.LocalizedStrings.nj() && data != null && double.TryParse(data.ToString(), out double cacheTime))
                    {
                        // The reported cache end is never allowed below the playhead; for example,
                        // cacheTime 8 with CurrentPosition 10 yields 10.
                        this.CachePosition = Math.Max(cacheTime, this.CurrentPosition);
                        this.CachePositionChanged?.Invoke(this.CachePosition);
                    }
                    else if (propertyName == Resources2.LocalizedStrings.nK() && data != null && double.TryParse(data.ToString(), out double bufferedDuration))
                    {
                        // Example: CurrentPosition 10, bufferedDuration 6 and CachePosition 12
                        // give 16; if CachePosition is already 20, it stays 20.
                        // CachePositionChanged fires either way.
                        this.CacheDuration = bufferedDuration;
                        if (this.CurrentPosition + bufferedDuration > this.CachePosition)
                        {
                            this.CachePosition = this.CurrentPosition + bufferedDuration;
                        }
                        this.CachePositionChanged?.Invoke(this.CachePosition);
                    }
                    else if (propertyName == Resources2.LocalizedStrings.nk() && data != null)
                    {
                        if (double.TryParse(data.ToString(), out double speed))
                        {
                            // Negative speeds are clamped to 0.
                            this.CacheSpeed = Math.Max(0.0, speed);
                            this.CacheSpeedChanged?.Invoke(this.CacheSpeed);
                        }
                    }
                    else if (propertyName == Resources2.LocalizedStrings.nL())
                    {
                        if (data is JObject cacheState)
                        {
                            // Reads the speed from the nl field, falls back to nM, and then to 0.
                            // Only a positive value updates CacheSpeed, so a zero or missing speed
                            // keeps the last value reported by the other cache-speed property.
                            double stateSpeed = cacheState[Resources2.LocalizedStrings.nl()]?.ToObject<double>() ?? cacheState[Resources2.LocalizedStrings.nM()]?.ToObject<double>() ?? 0.0;
                            if (stateSpeed > 0.0)
                            {
                                this.CacheSpeed = stateSpeed;
                                this.CacheSpeedChanged?.Invoke(this.CacheSpeed);
                            }
                        }
                    }
                    else if (propertyName == Resources2.LocalizedStrings.nm() && data != null && bool.TryParse(data.ToString(), out bool paused))
                    {
                        this.IsPaused = paused;
                        this.PlaybackStateChanged?.Invoke(!this.IsPaused);
                    }
                    else if (propertyName == Resources2.LocalizedStrings.nN())
                    {
                        if (data is JObject videoParams)
                        {
                            // Missing fields default to 0 or the av() placeholder, so the string
                            // calls below never see null.
                            var info = new VideoInfo
                            {
                                Width = videoParams[Resources2.LocalizedStrings.nn()]?.ToObject<int>() ?? 0,
                                Height = videoParams[Resources2.LocalizedStrings.nO()]?.ToObject<int>() ?? 0,
                                PixelFormat = videoParams[Resources2.LocalizedStrings.no()]?.ToString() ?? Resources2.LocalizedStrings.av(),
                                ColorGamut = videoParams[Resources2.LocalizedStrings.nP()]?.ToString() ?? Resources2.LocalizedStrings.av(),
                                Gamma = videoParams[Resources2.LocalizedStrings.np()]?.ToString() ?? Resources2.LocalizedStrings.av(),
                                Primaries = videoParams[Resources2.LocalizedStrings.nQ()]?.ToString() ?? Resources2.LocalizedStrings.av(),
                                ColorMatrix = videoParams[Resources2.LocalizedStrings.nq()]?.ToString() ?? Resources2.LocalizedStrings.av(),
                                SigPeak = videoParams[Resources2.LocalizedStrings.nR()]?.ToObject<double>() ?? 0.0,
                                Fps = videoParams[Resources2.LocalizedStrings.nr()]?.ToObject<double>() ?? 0.0
                            };

                            // Lowercased copies make the substring and equality tests below
                            // case-insensitive.
                            string gamma = info.Gamma.ToLowerInvariant();
                            string matrix = info.ColorMatrix.ToLowerInvariant();
                            string primaries = info.Primaries.ToLowerInvariant();
                            string pixFmt = info.PixelFormat.ToLowerInvariant();

                            // The checks run in order and the first match wins: matrix or
                            // pixel-format markers first, then two gamma groups, then a signal
                            // peak above 1.05 or a matching primaries and pixel-format pair, and
                            // otherwise ng(). For example, a SigPeak of 1.2 with an unmatched
                            // matrix and gamma lands in the fourth branch.
                            if (matrix.Contains(Resources2.LocalizedStrings.nS()) || matrix.Contains(Resources2.LocalizedStrings.ns()) || matrix.Contains(Resources2.LocalizedStrings.nT()) || pixFmt.Contains(Resources2.LocalizedStrings.ns()))
                            {
                                info.DynamicRange = Resources2.LocalizedStrings.nt();
                            }
                            else if (gamma == Resources2.LocalizedStrings.nU() || gamma == Resources2.LocalizedStrings.nu() || gamma == Resources2.LocalizedStrings.nV())
                            {
                                info.DynamicRange = Resources2.LocalizedStrings.nv();
                            }
                            else if (gamma == Resources2.LocalizedStrings.nW() || gamma == Resources2.LocalizedStrings.nw())
                            {
                                info.DynamicRange = Resources2.LocalizedStrings.nX();
                            }
                            else if (info.SigPeak > 1.05 || (primaries.Contains(Resources2.LocalizedStrings.nx()) && pixFmt.Contains(Resources2.LocalizedStrings.nY())))
                            {
                                info.DynamicRange = Resources2.LocalizedStrings.ny();
                            }
                            else
                            {
                                info.DynamicRange = Resources2.LocalizedStrings.ng();
                            }

                            // Cached so that later codec, HDR, bit-rate and frame-rate updates
                            // resend the same dynamic range.
                            this.dynamicRange = info.DynamicRange;
                            this.VideoParamsChanged?.Invoke(info);

                            // A height of 0 leaves the previous resolution text. Heights map by
                            // threshold: 2160 or more gives iJ, 1440 gives OA, 1080 gives iH and
                            // 720 gives nz. Anything lower spells out the width, the nZ separator
                            // and the height; for example, 640 by 480 joins "640", nZ and "480".
                            if (info.Height > 0)
                            {
                                this.resInfo = info.Height >= 2160 ? Resources2.LocalizedStrings.iJ() :
                                               info.Height >= 1440 ? Resources2.LocalizedStrings.OA() :
                                               info.Height >= 1080 ? Resources2.LocalizedStrings.iH() :
                                               info.Height >= 720 ? Resources2.LocalizedStrings.nz() :
                                               $"{info.Width}{Resources2.LocalizedStrings.nZ()}{info.Height}";
                            }

                            // Math.Round rounds to the nearest whole number, so 23.976 shows as 24
                            // and 29.97 as 30. A zero rate keeps the previous text.
                            if (info.Fps > 0)
                            {
                                this.fpsInfo = $"{Math.Round(info.Fps)}{Resources2.LocalizedStrings.Oa()}";
                            }

                            this.StreamDetailsUpdated?.Invoke(this.codecText, this.resInfo, this.fpsInfo, this.rateInfo, this.hdrStatus, this.dynamicRange);
                        }
                    }
                    else if (propertyName == Resources2.LocalizedStrings.OB())
                    {
                        if (data != null)
                        {
                            // Codec names are trimmed and uppercased, then several aliases
                            // collapse to one canonical label; an unknown codec is shown as its
                            // uppercased name.
                            string normalized = data.ToString().Trim().ToUpperInvariant();
                            if (normalized == Resources2.LocalizedStrings.Ob() || normalized == Resources2.LocalizedStrings.OC())
                            {
                                this.codecText = Resources2.LocalizedStrings.Ob();
                            }
                            else if (normalized == Resources2.LocalizedStrings.Oc() || normalized == Resources2.LocalizedStrings.OD() || normalized == Resources2.LocalizedStrings.OE())
                            {
                                this.codecText = Resources2.LocalizedStrings.Oc();
                            }
                            else if (normalized == Resources2.LocalizedStrings.Oe())
                            {
                                this.codecText = Resources2.LocalizedStrings.Oe();
                            }
                            else if (normalized == Resources2.LocalizedStrings.Od() || normalized == Resources2.LocalizedStrings.OF())
                            {
                                this.codecText = Resources2.LocalizedStrings.OF();
                            }
                            else
                            {
                                this.codecText = normalized;
                            }
                            this.StreamDetailsUpdated?.Invoke(this.codecText, this.resInfo, this.fpsInfo, this.rateInfo, this.hdrStatus, this.dynamicRange);
                        }
                    }
                    else if (propertyName == Resources2.LocalizedStrings.Of())
                    {
                        if (data != null)
                        {
                            string value = data.ToString().Trim();
                            // An empty value, or one equal to OG ignoring case, maps to OH;
                            // anything else maps to Og.
                            this.hdrStatus = string.IsNullOrEmpty(value) || value.Equals(Resources2.LocalizedStrings.OG(), StringComparison.OrdinalIgnoreCase)
                                ? Resources2.LocalizedStrings.OH()
                                : Resources2.LocalizedStrings.Og();
                            this.StreamDetailsUpdated?.Invoke(this.codecText, this.resInfo, this.fpsInfo, this.rateInfo, this.hdrStatus, this.dynamicRange);
                        }
                    }
                    else if (propertyName == Resources2.LocalizedStrings.Oh() && data != null && double.TryParse(data.ToString(), out double bitrate) && bitrate > 0)
                    {
                        // Bit rates of 1,000,000 and above are divided by a million and formatted
                        // with Ik plus the OJ suffix; lower rates are divided by a thousand and
                        // formatted with OI plus Oi. So 2,500,000 becomes 2.5 and 800,000 becomes
                        // 800 before formatting. Zero or negative values skip this branch and keep
                        // the old text.
                        this.rateInfo = bitrate >= 1_000_000
                            ? (bitrate / 1_000_000.0).ToString(Resources2.LocalizedStrings.Ik()) + Resources2.LocalizedStrings.OJ()
                            : (bitrate / 1000.0).ToString(Resources2.LocalizedStrings.OI()) + Resources2.LocalizedStrings.Oi();
                        this.StreamDetailsUpdated?.Invoke(this.codecText, this.resInfo, this.fpsInfo, this.rateInfo, this.hdrStatus, this.dynamicRange);
                    }
                    else if (propertyName == Resources2.LocalizedStrings.Oj() && data != null && double.TryParse(data.ToString(), out double fpsVal) && fpsVal > 0)
                    {
                        // Uses the same rounding as the frame rate from the video parameters;
                        // whichever of the two arrives last sets fpsInfo.
                        this.fpsInfo = $"{Math.Round(fpsVal)}{Resources2.LocalizedStrings.Oa()}";
                        this.StreamDetailsUpdated?.Invoke(this.codecText, this.resInfo, this.fpsInfo, this.rateInfo, this.hdrStatus, this.dynamicRange);
                    }
                    else if (propertyName == Resources2.LocalizedStrings.OK() && data != null && int.TryParse(data.ToString(), out int plPos))
                    {
                        this.PlaylistPosChanged?.Invoke(plPos);
                    }
                    else if (propertyName == Resources2.LocalizedStrings.Ok())
                    {
                        // Anything other than a parseable true, including null, counts as false.
                        this.IsUoscControlsHovered = data != null && bool.TryParse(data.ToString(), out bool val) && val;
                    }
                    else if (propertyName == Resources2.LocalizedStrings.OL())
                    {
                        this.IsUoscMenuOpen = data != null && bool.TryParse(data.ToString(), out bool val) && val;
                    }
                    else if (propertyName == Resources2.LocalizedStrings.Ol())
                    {
                        // Any non-blank value other than OM counts as an open menu; this
                        // overwrites the value set by the OL branch.
                        this.IsUoscMenuOpen = data != null &&
                                              !string.IsNullOrWhiteSpace(data.ToString()) &&
                                              data.ToString() != Resources2.LocalizedStrings.OM();
                    }
                    else if (propertyName == Resources2.LocalizedStrings.Om())
                    {
                        if (data is JArray trackArray)
                        {
                            // Uses the same parser as GetTrackListAsync, so pushed and requested
                            // track lists produce identical TrackInfo objects.
                            var tracks = ParseTrackList(trackArray);
                            this.TrackListChanged?.Invoke(tracks);
                        }
                    }
                }
                else if (eventName == Resources2.LocalizedStrings.ON())
                {
                    // The cache state is zeroed and listeners are told so before the reason check,
                    // so they see an empty cache even when the end reason does not match OO.
                    this.CachePosition = 0.0;
                    this.CacheDuration = 0.0;
                    this.CacheSpeed = 0.0;
                    this.CachePositionChanged?.Invoke(0.0);
                    this.CacheSpeedChanged?.Invoke(0.0);

                    string reason = json[Resources2.LocalizedStrings.On()]?.ToString() ?? Resources2.LocalizedStrings.av();
                    if (string.Equals(reason, Resources2.LocalizedStrings.OO(), StringComparison.OrdinalIgnoreCase))
                    {
                        this.MediaEnded?.Invoke();
                    }
                }
                else if (eventName == Resources2.LocalizedStrings.Oo())
                {
                    this.CachePosition = 0.0;
                    this.CacheDuration = 0.0;
                    this.CacheSpeed = 0.0;
                    this.CachePositionChanged?.Invoke(0.0);
                    this.CacheSpeedChanged?.Invoke(0.0);
                    // Cache fields are cleared before FileLoaded fires, so handlers start from an
                    // empty cache for the new file.
                    this.FileLoaded?.Invoke();
                }
                else if (eventName == Resources2.LocalizedStrings.OP())
                {
                    this.PlaybackRestart?.Invoke();
                }
                else if (eventName == Resources2.LocalizedStrings.Op())
                {
                    // The event is ignored unless the OQ field is a non-empty array.
                    if (json[Resources2.LocalizedStrings.OQ()] is JArray args && args.Count > 0)
                    {
                        string messageName = args[0]?.ToString() ?? Resources2.LocalizedStrings.av();
                        var messageArgs = new List<string>();
                        for (int i = 1; i < args.Count; i++)
                        {
                            // Each remaining element becomes a string; null elements become the
                            // av() placeholder.
                            messageArgs.Add(args[i]?.ToString() ?? Resources2.LocalizedStrings.av());
                        }
                        this.ClientMessageReceived?.Invoke(messageName, messageArgs);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sends uc with the property name and value. No reply is awaited, so a failure is not
        /// reported.
        /// </summary>
        public async Task SetPropertyAsync(string name, object value)
        {
            await this.SendCommandAsync(Resources2.LocalizedStrings.uc(), name, value);
        }

        public async Task SeekAsync(double seconds, bool exact = false)
        {
            // When exact is true the aAG mode string is sent; otherwise aAf is sent.
            await this.SendCommandAsync(Resources2.LocalizedStrings.aAF(), seconds, exact ? Resources2.LocalizedStrings.aAG() : Resources2.LocalizedStrings.aAf());
        }

        public async Task PauseAsync()
        {
            // Passes the same nm name that HandleMessage watches for the paused state; the
            // resulting state arrives later through PlaybackStateChanged.
            await this.SendCommandAsync(Resources2.LocalizedStrings.Uz(), Resources2.LocalizedStrings.nm());
        }

        /// <summary>
        /// The mode argument is passed through unchanged after the file name.
        /// </summary>
        public async Task LoadFileAsync(string fileName, string mode = "replace")
        {
            await this.SendCommandAsync(Resources2.LocalizedStrings.aAd(), fileName, mode);
        }

        public async Task StopAsync()
        {
            try
            {
                // Sends aAE with no arguments; any error is ignored.
                await this.SendCommandAsync(Resources2.LocalizedStrings.aAe());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Registers the reply slot before writing, so a fast reply cannot arrive unmatched.
        /// Returns the reply's Na field, or null when disposed, unable to connect within 800 ms,
        /// unable to take the lock, disconnected, failed or timed out. timeoutMs bounds the lock
        /// wait and the reply wait separately, so the worst case is about twice timeoutMs plus the
        /// reconnect.
        /// </summary>
        public async Task<JToken?> RequestAsync(int timeoutMs, string command, params object[] args)
        {
            if (this.disposed) return null;

            if (this.writer == null || !this.IsConnected)
            {
                await this.ConnectAsync(800);
                if (this.writer == null || !this.IsConnected)
                    return null;
            }

            int requestId = Interlocked.Increment(ref this.nextRequestId);
            // RunContinuationsAsynchronously keeps the caller's continuation off the read loop,
            // which completes this source inside HandleMessage.
            var replySource = new TaskCompletionSource<JToken?>(TaskCreationOptions.RunContinuationsAsynchronously);
            this.pendingRequests[requestId] = replySource;

            try
            {
                var commandParts = new List<object> { command };
                commandParts.AddRange(args);
                var request = new JObject
                {
                    [Resources2.LocalizedStrings.aAh()] = JArray.FromObject(commandParts),
                    [Resources2.LocalizedStrings.nH()] = requestId
                };
                string? text = request.ToString(Newtonsoft.Json.Formatting.None);

                if (!await this.sendLock.WaitAsync(timeoutMs))
                {
                    this.pendingRequests.TryRemove(requestId, out _);
                    return null;
                }
                try
                {
                    if (this.writer == null || !this.IsConnected)
                    {
                        this.pendingRequests.TryRemove(requestId, out _);
                        return null;
                    }
                    await this.writer.WriteLineAsync(text);
                    await this.writer.FlushAsync();
                }
                finally
                {
                    this.sendLock.Release();
                }

                // Only the first task to finish matters here. On timeout the entry is removed, so
                // HandleMessage drops a late reply.
                var completed = await Task.WhenAny(replySource.Task, Task.Delay(timeoutMs));
                if (completed == replySource.Task)
                {
                    return await replySource.Task;
                }
                else
                {
                    this.pendingRequests.TryRemove(requestId, out _);
                    return null;
                }
            }
            catch (Exception)
            {
                this.pendingRequests.TryRemove(requestId, out _);
                return null;
            }
        }

        /// <summary>
        /// Requests the Om property with aAD and parses the reply when it is an array. Any other
        /// reply, a timeout or a missing connection yields null rather than an empty list.
        /// </summary>
        public async Task<List<TrackInfo>?> GetTrackListAsync(int timeoutMs = 2000)
        {
            var result = await this.RequestAsync(timeoutMs, Resources2.LocalizedStrings.aAD(), Resources2.LocalizedStrings.Om());
            if (result is JArray tracksJson)
            {
                return ParseTrackList(tracksJson);
            }
            return null;
        }

        /// <summary>
        /// Builds one TrackInfo per array element, in order; missing fields become 0, the av()
        /// placeholder or false. An empty array gives an empty list.
        /// </summary>
        public static List<TrackInfo> ParseTrackList(JArray tracksJson)
        {
            var tracks = new List<TrackInfo>();
            foreach (var track in tracksJson)
            {
                var info = new TrackInfo
                {
                    Id = track[Resources2.LocalizedStrings.Hr()]?.ToObject<int>() ?? 0,
                    Type = track[Resources2.LocalizedStrings.gv()]?.ToString() ?? Resources2.LocalizedStrings.av(),
                    Title = track[Resources2.LocalizedStrings.mZ()]?.ToString() ?? Resources2.LocalizedStrings.av(),
                    Lang = track[Resources2.LocalizedStrings.Oq()]?.ToString() ?? Resources2.LocalizedStrings.av(),
                    Codec = track[Resources2.LocalizedStrings.OR()]?.ToString() ?? Resources2.LocalizedStrings.av(),
                    Selected = track[Resources2.LocalizedStrings.Or()]?.ToObject<bool>() ?? false,
                    External = track[Resources2.LocalizedStrings.OS()]?.ToObject<bool>() ?? false
                };
                tracks.Add(info);
            }
            return tracks;
        }

        /// <summary>
        /// Only the first call does anything: it sets disposed, cancels the read loop and disposes
        /// the writer, reader and pipe, each in its own try so one failure does not block the rest.
        /// readCts is disposed last, after its cancellation has been requested.
        /// </summary>
        public void Dispose()
        {
            if (this.disposed) return;
            this.disposed = true;

            try { this.readCts?.Cancel(); } catch { }
            try { this.writer?.Dispose(); } catch { }
            try { this.reader?.Dispose(); } catch { }
            try { this.pipe?.Dispose(); } catch { }
            try
            {
                this.readCts?.Dispose();
            }
            catch
            {
            }
        }
    }
}
