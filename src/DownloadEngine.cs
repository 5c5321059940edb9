/*
 * Downloads a build's installer files into a staging folder named after the build, resuming
 * partial files with HTTP range requests and accepting each file only when its size and SHA-256
 * match the manifest. Program reads the embedded manifest and builds a DownloadEngine for the
 * --cache folder. It then deletes staged files (--clean), runs the engine on the calling thread
 * with console progress (--headless), or shows DownloadWindow, which runs the engine on a worker
 * thread. Run holds a per-folder named mutex and downloads assets in manifest order. Download
 * chooses a route and segment size for each range, and FetchRange appends one validated range to
 * the .part file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// One file entry deserialized from the manifest; the DownloadEngine constructor checks every field
/// before any of them is used.
/// </summary>
sealed class Asset
{
    public string filename { get; set; }
    public long bytes { get; set; }
    public string sha256 { get; set; }
    /// <summary>
    /// Mirror URLs tried in rotation; route indices past the array length reuse the same URLs
    /// through the system proxy.
    /// </summary>
    public string[] urls { get; set; }
}
sealed class Manifest
{
    public string buildId { get; set; }
    public Asset[] assets { get; set; }
}
/// <summary>
/// Download retries on another route only for this exception type; any other exception from
/// FetchRange ends the download.
/// </summary>
sealed class DownloadConnectionException : IOException
{
    internal DownloadConnectionException(string message, Exception cause = null) : base(message, cause) { }
}
sealed class DownloadEngine
{
    internal readonly Manifest Manifest;
    internal readonly string Cache;
    /// <summary>
    /// A no-op default, so Report can call it without a null check; it is invoked on whichever
    /// thread runs the engine.
    /// </summary>
    internal Action<string, int> Progress = delegate { };
    /// <summary>
    /// Must be assigned before Run; the default token never cancels.
    /// </summary>
    internal CancellationToken Token;
    /// <summary>
    /// Request in flight, read by Cancel from another thread and cleared by FetchRange when the
    /// request ends.
    /// </summary>
    HttpWebRequest active;
    /// <summary>
    /// Bytes of assets already completed in this Run; added to the current asset's offset to get
    /// overall progress.
    /// </summary>
    long finished;
    /// <summary>
    /// Route of the last successful range, so the next segment, pass or asset starts on a route
    /// that worked.
    /// </summary>
    int preferredRoute;
    readonly long total;
    /// <summary>
    /// Throttling state for Report, so the UI is not flooded by per-buffer updates.
    /// </summary>
    string lastText = "";
    int lastPercent = -1;
    DateTime lastReport = DateTime.MinValue;

    internal DownloadEngine(Manifest manifest, string cache)
    {
        Manifest = manifest;
        // buildId must match the cache folder name, checked below, so one build's staging folder
        // is never reused by another.
        if (!Regex.IsMatch(manifest.buildId, "^[A-Za-z0-9-]+$") || manifest.assets == null || manifest.assets.Length == 0) throw new Exception("安装清单无效。");
        Cache = Path.GetFullPath(cache);
        // The folder's own name must equal buildId, e.g. a folder named 1-2-3 for build 1-2-3.
        if (!string.Equals(new DirectoryInfo(Cache).Name, manifest.buildId, StringComparison.OrdinalIgnoreCase)) throw new Exception("安装暂存目录与当前版本不匹配。");
        foreach (Asset asset in manifest.assets)
        {
            // The name must be bare, with no directory part, end in .exe or .bin and have a
            // lowercase 64-digit hash, so Matches can compare hex text directly.
            if (Path.GetFileName(asset.filename) != asset.filename || !Regex.IsMatch(asset.filename, "^[A-Za-z0-9._-]+\\.(exe|bin)$") ||
                asset.bytes <= 0 || !Regex.IsMatch(asset.sha256, "^[a-f0-9]{64}$") || asset.urls == null || asset.urls.Length == 0) throw new Exception("安装文件清单无效。");
            foreach (string url in asset.urls)
            {
                Uri parsed = new Uri(url);
                // Plain HTTP is accepted only when the host is loopback; every other URL must be
                // HTTPS.
                if (parsed.Scheme != Uri.UriSchemeHttps && (parsed.Scheme != Uri.UriSchemeHttp || !parsed.IsLoopback)) throw new Exception("安装地址必须使用安全连接。");
            }
        }
        // Names are compared without case because every asset shares one folder and Windows file
        // names ignore case.
        if (manifest.assets.Select(a => a.filename).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.assets.Length) throw new Exception("安装文件重复。");
        // Always positive, since each asset has at least one byte and there is at least one asset,
        // so Report can divide by it.
        total = manifest.assets.Sum(a => a.bytes);
    }

    internal void Cancel()
    {
        // Copied to a local so FetchRange clearing the field between the check and Abort cannot
        // cause a null call; aborting unblocks a waiting GetResponse or Read at once instead of
        // after the timeout.
        HttpWebRequest current = active;
        if (current != null) current.Abort();
    }

    string Target(Asset asset, string suffix)
    {
        string path = Path.Combine(Cache, asset.filename + suffix);
        // Existing links or junctions are refused so that later writes, moves and deletes act only
        // on ordinary files inside the staging folder.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new Exception("安装暂存文件是链接，请更换暂存目录。");
        return path;
    }

    bool Matches(Asset asset, string file)
    {
        // The cheap length check runs first, so a file of the wrong size is never hashed.
        if (!File.Exists(file) || new FileInfo(file).Length != asset.bytes) return false;
        Token.ThrowIfCancellationRequested();
        using (FileStream stream = File.OpenRead(file))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] buffer = new byte[1048576];
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                Token.ThrowIfCancellationRequested();
                sha.TransformBlock(buffer, 0, read, null, 0);
            }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            // Formatted as lowercase hex without dashes to match the form the constructor requires
            // for sha256.
            return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant() == asset.sha256;
        }
    }

    void Report(string text, long bytes)
    {
        // Example: 50 MB done of 200 MB total gives 25. Clamped to 0–100 for the progress bar.
        int percent = (int)Math.Min(100, Math.Max(0, bytes * 100 / total));
        // An unchanged pair is dropped; new text at the same percent is shown at most every 200
        // ms; a change in percent is always reported.
        if (text == lastText && percent == lastPercent) return;
        if (percent == lastPercent && (DateTime.UtcNow - lastReport).TotalMilliseconds < 200) return;
        lastReport = DateTime.UtcNow;
        lastText = text;
        lastPercent = percent;
        Progress(text, percent);
    }

    void Log(string text)
    {
        try
        {
            string log = Path.Combine(Cache, "download.log");
            // Logs over 2 MB are renamed with a tick-based suffix, so a fresh download.log starts.
            if (File.Exists(log) && new FileInfo(log).Length > 2097152)
                File.Move(log, Path.Combine(Cache, "download-" + DateTime.UtcNow.Ticks + ".log"));
            File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + text + Environment.NewLine, Encoding.UTF8);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    void Space(long needed)
    {
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(Cache));
        // Requires the remaining bytes plus 256 MB of headroom. Example: a 1 GB asset with 300 MB
        // already in .part needs about 724 MB + 256 MB free.
        if (drive.AvailableFreeSpace < needed + 256L * 1048576L) throw new IOException("暂存磁盘空间不足。请取消后返回安装向导，选择空间充足的磁盘；已下载文件会保留。");
    }

    internal void Run()
    {
        Directory.CreateDirectory(Cache);
        if ((File.GetAttributes(Cache) & FileAttributes.ReparsePoint) != 0) throw new IOException("请使用普通文件夹作为暂存目录。");
        string key;
        // The mutex key hashes the upper-cased full path, so two spellings of one folder that
        // differ only in case share a lock.
        using (SHA256 sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Cache.ToUpperInvariant()))).Replace("-", "");
        using (Mutex mutex = new Mutex(false, @"Local\SyvoViaInstall-" + key))
        {
            bool owned = false;
            try
            {
                // WaitOne(0) does not wait. An abandoned mutex still grants ownership, so a
                // crashed earlier run does not block this one.
                try { owned = mutex.WaitOne(0); }
                catch (AbandonedMutexException) { owned = true; }
                if (!owned) throw new IOException("此版本的另一个安装器正在下载，请回到原安装窗口。");
                Log("start build=" + Manifest.buildId);
                // Reset so a retried Run reports progress from zero and re-verifies finished files
                // rather than trusting earlier counts.
                finished = 0;
                foreach (Asset asset in Manifest.assets)
                {
                    Token.ThrowIfCancellationRequested();
                    Download(asset);
                    finished += asset.bytes;
                }
                // Reporting total forces 100%.
                Report("完整安装文件已核验，正在返回安装向导。", total);
            }
            finally { if (owned) mutex.ReleaseMutex(); }
        }
    }

    void Download(Asset asset)
    {
        string file = Target(asset, "");
        string part = Target(asset, ".part");
        Report("正在核对已下载的文件：" + asset.filename, finished);
        // A complete, hash-matching file from an earlier run is reused without any network access.
        if (Matches(asset, file)) { Report("已复用完整文件：" + asset.filename, finished + asset.bytes); return; }
        // The bad file is removed so File.Move from .part can succeed later.
        if (File.Exists(file)) File.Delete(file);
        // Two passes: after a hash mismatch the .part file is deleted and the second pass
        // downloads from zero.
        for (int pass = 0; pass < 2; pass++)
        {
            // A .part longer than the asset cannot be a prefix of it, so it is discarded.
            if (File.Exists(part) && new FileInfo(part).Length > asset.bytes) File.Delete(part);
            long offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            Space(asset.bytes - offset);
            int consecutive = 0;
            int route = preferredRoute;
            int segmentTransfers = 0;
            long segment = 4194304;
            while (offset < asset.bytes)
            {
                Token.ThrowIfCancellationRequested();
                // End is inclusive. Example: offset 0 with a 4 MB segment requests bytes
                // 0–4194303, capped at bytes − 1 on the last range.
                long end = Math.Min(asset.bytes - 1, offset + segment - 1);
                // Routes run from 0 to 2n−1. With two URLs, routes 0 and 1 go direct and routes 2
                // and 3 use the system proxy for urls[0] and urls[1].
                string url = asset.urls[route % asset.urls.Length];
                bool systemProxy = route >= asset.urls.Length;
                Report((consecutive == 0 ? "正在下载：" : "正在自动续传（线路 " + (route % asset.urls.Length + 1) + "）：") + asset.filename + "  " + (offset / 1048576) + " / " + (asset.bytes / 1048576) + " MB", finished + offset);
                try
                {
                    FetchRange(url, part, offset, end, asset.bytes, systemProxy);
                    // Taken from the file, because the server may return a shorter range than
                    // requested.
                    offset = new FileInfo(part).Length;
                    consecutive = 0;
                    preferredRoute = route;
                    if (++segmentTransfers >= 4) { segment = Math.Min(4194304, segment * 2); segmentTransfers = 0; }
                }
                catch (OperationCanceledException) { throw; }
                catch (DownloadConnectionException problem)
                {
                    Token.ThrowIfCancellationRequested();
                    // Bytes written before the failure stay in .part, so resuming continues from
                    // the file length.
                    long saved = File.Exists(part) ? new FileInfo(part).Length : offset;
                    Log("retry file=" + asset.filename + " offset=" + saved + " host=" + new Uri(url).Host + " proxy=" + systemProxy + " error=" + problem.Message);
                    offset = saved;
                    segmentTransfers = 0;
                    // After a failure the segment size is halved, but never below 256 KB. The try
                    // block doubles it back toward 4 MB after every four successful ranges in a row.
                    segment = Math.Max(262144, segment / 2);
                    route = (route + 1) % (asset.urls.Length * 2);
                    // After eight failures in a row the .part file is kept, so Retry resumes from
                    // the saved offset.
                    if (++consecutive >= 8) throw new IOException("安装文件连接多次中断，已保留 " + (offset / 1048576) + " MB。点击“重试下载”可接着下载。详细原因：" + problem.Message + "；日志：" + Path.Combine(Cache, "download.log"), problem);
                    // Backoff is 500 ms times the failure count, at most 3 s; the third failure
                    // waits 1.5 s. Waiting on the token's handle ends early on cancellation.
                    if (Token.WaitHandle.WaitOne(Math.Min(3000, consecutive * 500))) Token.ThrowIfCancellationRequested();
                }
            }
            Report("正在校验文件完整性：" + asset.filename, finished + asset.bytes);
            // The file gets its final name only after the hash matches, so a present final file is
            // always complete.
            if (Matches(asset, part)) { File.Move(part, file); Log("verified file=" + asset.filename + " bytes=" + asset.bytes); return; }
            Log("hash mismatch file=" + asset.filename + "; restarting damaged file");
            File.Delete(part);
        }
        throw new IOException("安装文件完整性校验失败，已停止安装。请重试下载；原软件未受影响。");
    }

    /// <summary>
    /// redirects counts hops already followed; the method calls itself once for each redirect.
    /// </summary>
    void FetchRange(string url, string file, long start, long end, long totalBytes, bool systemProxy, int redirects = 0)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        active = request;
        request.Method = "GET";
        request.AddRange(start, end);
        // Both limits are 15 s, so a stalled connect or read becomes a retryable failure.
        request.Timeout = request.ReadWriteTimeout = 15000;
        request.KeepAlive = true;
        // Redirects are followed manually so each Location can be checked against the scheme
        // rules.
        request.AllowAutoRedirect = false;
        request.UserAgent = "SyvoViaAI-Installer/2.0";
        // A null proxy means a direct connection, bypassing any system proxy.
        request.Proxy = systemProxy ? WebRequest.GetSystemWebProxy() : null;
        if (request.Proxy != null) request.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
        try
        {
            try
            {
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException problem)
                {
                    // Error responses are disposed and turned into retryable failures with the
                    // status code or the network status.
                    using (HttpWebResponse failed = problem.Response as HttpWebResponse)
                        throw new DownloadConnectionException(failed == null ? "网络连接失败（" + problem.Status + "）" : "下载服务器返回 HTTP " + (int)failed.StatusCode, problem);
                }
                using (response)
                {
                    int statusCode = (int)response.StatusCode;
                    if (statusCode >= 300 && statusCode < 400)
                    {
                        Uri baseUri = new Uri(url), next;
                        // At most four hops. HTTP is allowed only when both the current and the
                        // next URL are loopback.
                        if (redirects >= 4 || !Uri.TryCreate(baseUri, response.Headers["Location"], out next) || (next.Scheme != Uri.UriSchemeHttps && (next.Scheme != Uri.UriSchemeHttp || !baseUri.IsLoopback || !next.IsLoopback))) throw new DownloadConnectionException("下载地址重定向无效。");
                        response.Close();
                        FetchRange(next.AbsoluteUri, file, start, end, totalBytes, systemProxy, redirects + 1);
                        return;
                    }
                    Match rangeMatch = Regex.Match(response.Headers["Content-Range"] ?? "",
                        "^bytes\\s+(\\d+)-(\\d+)/(\\d+)$", RegexOptions.IgnoreCase);
                    long rangeStart, rangeEnd, rangeTotal;
                    // The reply must be a 206 whose Content-Range starts at start, ends within end
                    // and names the asset's full size. Example: asking 0–4194303 of 10485760 and
                    // getting bytes 0-1048575/10485760 is accepted, and end shrinks to 1048575.
                    if (response.StatusCode != HttpStatusCode.PartialContent || !rangeMatch.Success ||
                        !long.TryParse(rangeMatch.Groups[1].Value, out rangeStart) ||
                        !long.TryParse(rangeMatch.Groups[2].Value, out rangeEnd) ||
                        !long.TryParse(rangeMatch.Groups[3].Value, out rangeTotal) ||
                        rangeStart != start || rangeEnd < start || rangeEnd > end || rangeTotal != totalBytes ||
                        (response.ContentLength >= 0 && response.ContentLength != rangeEnd - start + 1))
                        throw new DownloadConnectionException("下载服务器未返回正确的文件分段（HTTP " + statusCode + "）。");
                    end = rangeEnd;
                    using (Stream remote = response.GetResponseStream())
                    using (FileStream local = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
                    {
                        // The range must continue the .part file exactly. A mismatch is not a
                        // connection error, so it stops the download instead of retrying.
                        if (local.Length != start) throw new IOException("暂存文件被其他程序修改，已停止写入。请关闭其他安装窗口后重试。");
                        local.Position = start;
                        long position = start;
                        byte[] buffer = new byte[131072];
                        System.Diagnostics.Stopwatch speed = System.Diagnostics.Stopwatch.StartNew();
                        try
                        {
                            while (position <= end)
                            {
                                Token.ThrowIfCancellationRequested();
                                // One range may take at most 60 s; a slower route fails over like
                                // a broken one.
                                if (speed.ElapsedMilliseconds > 60000) throw new DownloadConnectionException("当前线路传输过慢，切换线路继续。");
                                int read;
                                try { read = remote.Read(buffer, 0, (int)Math.Min(buffer.Length, end - position + 1)); }
                                catch (IOException problem) { throw new DownloadConnectionException("下载连接中断。", problem); }
                                catch (WebException problem) { throw new DownloadConnectionException("下载连接中断（" + problem.Status + "）。", problem); }
                                // A zero read means the stream ended early, before end was
                                // reached.
                                if (read == 0) throw new DownloadConnectionException("下载连接提前结束。");
                                local.Write(buffer, 0, read);
                                position += read;
                                Report("正在下载：" + Path.GetFileName(file).Replace(".part", "") + "  " + position / 1048576 + " / " + totalBytes / 1048576 + " MB", finished + position);
                            }
                        }
                        finally { local.Flush(true); }
                    }
                }
            }
            catch { Token.ThrowIfCancellationRequested(); throw; }
        }
        finally { active = null; request.Abort(); }
    }

    /// <summary>
    /// Removes only the manifest's files and their .part files; the folder is deleted only if
    /// nothing else, such as logs, remains in it.
    /// </summary>
    internal void Clean()
    {
        if (!Directory.Exists(Cache)) return;
        foreach (Asset asset in Manifest.assets)
            foreach (string suffix in new[] { "", ".part" })
            {
                string path = Target(asset, suffix);
                if (File.Exists(path)) File.Delete(path);
            }
        if (!Directory.EnumerateFileSystemEntries(Cache).Any()) Directory.Delete(Cache, false);
    }
}
sealed class DownloadWindow : Form
{
    readonly DownloadEngine engine;
    readonly Label message = new Label();
    readonly ProgressBar progress = new ProgressBar();
    readonly Button retry = new Button();
    readonly Button cancel = new Button();
    CancellationTokenSource cancellation;
    bool running;
    /// <summary>
    /// Stays 2 unless a Run completes, so closing the window early exits with 2 and success exits
    /// with 0.
    /// </summary>
    internal int ExitCode = 2;

    internal DownloadWindow(DownloadEngine engine)
    {
        this.engine = engine;
        Text = "赵阿龙智能体 · 准备完整安装文件"; ClientSize = new System.Drawing.Size(590, 260); MinimumSize = new System.Drawing.Size(580, 290);
        StartPosition = FormStartPosition.CenterScreen; Font = new System.Drawing.Font("Microsoft YaHei UI", 10); BackColor = System.Drawing.Color.White;
        Label title = new Label { Text = "下载完整安装文件", AutoSize = true, Location = new System.Drawing.Point(24, 24), Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold) };
        message.SetBounds(24, 66, 540, 62); message.AutoEllipsis = true; message.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        progress.SetBounds(24, 132, 540, 18); progress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        Label location = new Label { Text = "暂存位置：" + engine.Cache, AutoEllipsis = true, Location = new System.Drawing.Point(24, 164), Size = new System.Drawing.Size(540, 24), ForeColor = System.Drawing.Color.DimGray };
        retry.Text = "重试下载"; retry.SetBounds(332, 210, 110, 32); retry.Visible = false; retry.Click += delegate { Begin(); };
        cancel.Text = "暂停并退出"; cancel.SetBounds(454, 210, 110, 32); cancel.Click += delegate { Close(); };
        Controls.AddRange(new Control[] { title, message, progress, location, retry, cancel });
        // Progress arrives on the worker thread; BeginInvoke moves the update to the UI thread,
        // and the exception thrown when the window handle is gone is ignored.
        engine.Progress = delegate(string text, int percent)
        {
            if (IsDisposed) return;
            try { BeginInvoke(new Action(delegate { message.Text = text; progress.Value = percent; })); }
            catch (InvalidOperationException) { }
        };
        Shown += delegate { Begin(); };
        // Closing during a run is vetoed and becomes cancellation; Begin closes the window again
        // once Run has stopped.
        FormClosing += delegate(object sender, FormClosingEventArgs e)
        {
            if (!running) return;
            e.Cancel = true;
            cancellation.Cancel();
            engine.Cancel();
            message.Text = "正在保留已下载文件…";
        };
    }

    /// <summary>
    /// Called from Shown and from the Retry button; running keeps two runs from overlapping.
    /// </summary>
    async void Begin()
    {
        if (running) return;
        running = true; retry.Visible = false; cancel.Enabled = true;
        // Each attempt gets a new token source, because the previous one is disposed when its
        // attempt ends.
        cancellation = new CancellationTokenSource();
        engine.Token = cancellation.Token;
        try
        {
            // Run executes on the thread pool, and the await resumes on the UI thread, so the
            // controls can be updated below.
            await Task.Run(new Action(engine.Run));
            ExitCode = 0;
            running = false;
            Close();
        }
        catch (OperationCanceledException) { running = false; Close(); }
        catch (Exception problem)
        {
            // On failure the window stays open with Retry shown, and the .part files stay in place
            // for resuming.
            message.Text = problem.Message;
            retry.Visible = true;
            cancel.Text = "退出并保留";
        }
        finally { running = false; cancellation.Dispose(); }
    }
}
static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            // Forces TLS 1.2 for every HTTPS request made by this process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string json;
            // The manifest is an embedded resource named release.json, not a file on disk.
            using (Stream stream = typeof(Program).Assembly.GetManifestResourceStream("release.json"))
            using (StreamReader reader = new StreamReader(stream)) json = reader.ReadToEnd();
            Manifest manifest = new JavaScriptSerializer().Deserialize<Manifest>(json);
            int cacheIndex = Array.IndexOf(args, "--cache");
            // --cache must be followed by the staging folder path.
            if (cacheIndex < 0 || cacheIndex + 1 >= args.Length) throw new Exception("缺少安装暂存目录。");
            DownloadEngine engine = new DownloadEngine(manifest, args[cacheIndex + 1]);
            if (args.Contains("--clean")) { engine.Clean(); return 0; }
            if (args.Contains("--headless"))
            {
                // Headless mode prints each progress update to the console; errors reach the outer
                // catch and return 1.
                engine.Progress = delegate(string text, int percent) { Console.WriteLine(percent + "% " + text); };
                engine.Run();
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (DownloadWindow window = new DownloadWindow(engine))
            {
                Application.Run(window);
                return window.ExitCode;
            }
        }
        catch (Exception problem)
        {
            Console.Error.WriteLine(problem.Message);
            // In headless mode no message box is shown, only the standard error line.
            if (!args.Contains("--headless")) MessageBox.Show(problem.Message, "安装文件准备未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
}
