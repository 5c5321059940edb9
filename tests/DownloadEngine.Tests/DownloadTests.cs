/*
 * Runs the download tools under mono as child processes, and also builds the engine directly from
 * the release.json manifest embedded in its assembly. Each test instance works in its own temp
 * folder, which Dispose deletes recursively. The cache folder inside it is named after the
 * manifest's buildId. Downloaded files are checked byte for byte against the copies under
 * stubs/files, which are found by walking up from the binary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

// Needs the download-server stand-in (stubs/nginx.conf) on 127.0.0.1:8080 and, for the
// window, an X display.
public class DownloadTests : IDisposable
{
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The Guid in "N" format is 32 hex digits with no dashes, so no two test instances share a
    /// folder.
    /// </summary>
    readonly string temp = Path.Combine(Path.GetTempPath(), "download-tests-" + Guid.NewGuid().ToString("N"));
    readonly string cache;

    /// <summary>
    /// Only temp is created here, so tests that seed files must create the cache themselves. The
    /// folder name must equal buildId, because the constructor test shows that any other name is
    /// refused.
    /// </summary>
    public DownloadTests() { cache = Path.Combine(temp, Release().buildId); Directory.CreateDirectory(temp); }
    public void Dispose() { if (Directory.Exists(temp)) Directory.Delete(temp, true); }

    static Manifest Release()
    {
        // The manifest is deserialized again on every call, so a test that edits the returned
        // object never affects another call.
        using (StreamReader reader = new StreamReader(typeof(DownloadEngine).Assembly.GetManifestResourceStream("release.json")))
            return new JavaScriptSerializer().Deserialize<Manifest>(reader.ReadToEnd());
    }

    static byte[] Served(string name)
    {
        string dir = Bin;
        while (!Directory.Exists(Path.Combine(dir, "stubs", "files"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        return File.ReadAllBytes(Path.Combine(dir, "stubs", "files", name));
    }

    static (int code, string output, string error) Mono(string workDir, string exe, params string[] args)
    {
        // Each argument is wrapped in double quotes, so a path with spaces stays one argument.
        ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        { WorkingDirectory = workDir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(info))
        {
            // Both pipes are drained asynchronously before the wait, so a child that fills one
            // pipe does not stall while the test waits on the other.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // A window left open on a failure would wait for its user: it is ended after a minute.
            if (!process.WaitForExit(60000)) process.Kill();
            // This untimed wait follows a possible Kill, so that ExitCode is readable and the
            // output readers can finish.
            process.WaitForExit();
            return (process.ExitCode, output.Result, error.Result);
        }
    }

    void AssertAssetsServed(Manifest manifest)
    {
        // Every manifest asset must match its served bytes, and no .part file may be left behind.
        foreach (Asset asset in manifest.assets) Assert.Equal(Served(asset.filename), File.ReadAllBytes(Path.Combine(cache, asset.filename)));
        Assert.Empty(Directory.GetFiles(cache, "*.part"));
    }

    string LogText() { return File.ReadAllText(Path.Combine(cache, "download.log")); }

    // One job a test, started through Main as a user starts it.

    [Fact]
    public void HeadlessDownloadsEveryAssetThenReusesThem()
    {
        var first = Mono(temp, "DownloadEngine.exe", "--cache", cache, "--headless");
        Assert.True(first.code == 0, first.error);
        // At least one output line must start with a percentage, such as "42% ".
        Assert.Matches("(?m)^\\d+% ", first.output);
        AssertAssetsServed(Release());
        var second = Mono(temp, "DownloadEngine.exe", "--cache", cache, "--headless");
        Assert.Equal(0, second.code);
        // The second run over a full cache must print the engine's reuse message.
        Assert.Contains("已复用完整文件", second.output);
    }

    [Fact]
    public void WindowDownloadsEveryAsset()
    {
        var run = Mono(temp, "DownloadEngine.exe", "--cache", cache);
        Assert.True(run.code == 0, run.error);
        AssertAssetsServed(Release());
    }

    [Fact]
    public void CleanDeletesAssetsAndTheFolderOnceNothingElseIsLeft()
    {
        Directory.CreateDirectory(cache);
        // Seeds an asset, a partial file and the log, each holding one byte.
        foreach (string name in new[] { "setup.exe", "data.bin.part", "download.log" }) File.WriteAllText(Path.Combine(cache, name), "x");
        Assert.Equal(0, Mono(temp, "DownloadEngine.exe", "--cache", cache, "--clean").code);
        // Clean removes the asset and the partial file but keeps the log, so the folder stays.
        Assert.Equal(new[] { "download.log" }, Directory.GetFiles(cache).Select(Path.GetFileName));
        File.Delete(Path.Combine(cache, "download.log"));
        // With the folder empty, clean removes the folder itself.
        Assert.Equal(0, Mono(temp, "DownloadEngine.exe", "--cache", cache, "--clean").code);
        Assert.False(Directory.Exists(cache));
    }

    [Fact]
    public void MissingCacheIsAStartError()
    {
        // Without --cache the run exits with code 1 and writes the error to stderr.
        var run = Mono(temp, "DownloadEngine.exe", "--headless");
        Assert.Equal(1, run.code);
        Assert.Contains("缺少安装暂存目录。", run.error);
    }

    [Fact]
    public void DownloadFilesSavesEachUrlInOrder()
    {
        // Blank lines between the URLs are skipped.
        File.WriteAllLines(Path.Combine(temp, "list.txt"), Release().assets.SelectMany(a => new[] { a.urls[0], "" }));
        // list.txt is found relative to the working folder temp, and files are saved under
        // images/pics there. Output numbers the URLs from 1 in file order.
        var run = Mono(temp, "DownloadFiles.exe", "list.txt", "pics");
        Assert.Equal(0, run.code);
        Assert.Matches("downloading 1 .*setup\\.exe\\s+downloading 2 .*data\\.bin", run.output);
        foreach (string name in new[] { "setup.exe", "data.bin" }) Assert.Equal(Served(name), File.ReadAllBytes(Path.Combine(temp, "images", "pics", name)));
    }

    // The rules the jobs rest on, through the engine itself, on the release's first asset.

    Manifest SetupOnly(Action<Asset> change = null)
    {
        Manifest manifest = Release();
        // Cuts the manifest to its first asset, setup.exe.
        manifest.assets = new[] { manifest.assets[0] };
        if (change != null) change(manifest.assets[0]);
        return manifest;
    }

    [Fact]
    public void ConstructorRefusesUnsafeManifests()
    {
        // A cache folder named "other" does not match buildId.
        Assert.Equal("安装暂存目录与当前版本不匹配。", Assert.ThrowsAny<Exception>(() => new DownloadEngine(SetupOnly(), Path.Combine(temp, "other"))).Message);
        // A filename containing a slash is refused.
        Assert.Equal("安装文件清单无效。", Assert.ThrowsAny<Exception>(() => new DownloadEngine(SetupOnly(a => a.filename = "sub/setup.exe"), cache)).Message);
        // Only https URLs are accepted.
        Assert.Equal("安装地址必须使用安全连接。", Assert.ThrowsAny<Exception>(() => new DownloadEngine(SetupOnly(a => a.urls = new[] { "http://example.com/setup.exe" }), cache)).Message);
        Manifest twice = Release();
        // Names that differ only in case count as duplicates.
        twice.assets[0].filename = "setup.exe"; twice.assets[1].filename = "SETUP.exe";
        Assert.Equal("安装文件重复。", Assert.ThrowsAny<Exception>(() => new DownloadEngine(twice, cache)).Message);
    }

    [Fact]
    public void ResumeCompletesAPartFile()
    {
        Directory.CreateDirectory(cache);
        // A correct 10-byte prefix must be resumed to the full file without a hash mismatch.
        File.WriteAllBytes(Path.Combine(cache, "setup.exe.part"), Served("setup.exe").Take(10).ToArray());
        Manifest manifest = SetupOnly();
        new DownloadEngine(manifest, cache).Run();
        AssertAssetsServed(manifest);
        Assert.DoesNotContain("hash mismatch", LogText());
    }

    [Fact]
    public void HashMismatchRestartsOnceThenStops()
    {
        Directory.CreateDirectory(cache);
        // Ten zero bytes are not the file's prefix, so the finished file fails its hash and is
        // downloaded again from the start.
        File.WriteAllBytes(Path.Combine(cache, "setup.exe.part"), new byte[10]);
        Manifest manifest = SetupOnly();
        new DownloadEngine(manifest, cache).Run();
        AssertAssetsServed(manifest);
        Assert.Contains("hash mismatch", LogText());

        // Removing the finished file forces a fresh download instead of reuse.
        File.Delete(Path.Combine(cache, "setup.exe"));
        // With a hash the served file cannot have, the one restart also fails. The engine then
        // throws and leaves neither setup.exe nor its .part.
        IOException problem = Assert.Throws<IOException>(() => new DownloadEngine(SetupOnly(a => a.sha256 = new string('0', 64)), cache).Run());
        Assert.Contains("安装文件完整性校验失败", problem.Message);
        Assert.Empty(Directory.GetFiles(cache, "setup.exe*"));
    }

    [Fact]
    public void FailedRouteFallsBackToTheNextUrl()
    {
        // A URL on loopback port 1 is put first. The test expects it to fail, a retry line in the
        // log, and the asset fetched from the next URL.
        Manifest manifest = SetupOnly(a => a.urls = new[] { "http://127.0.0.1:1/setup.exe" }.Concat(a.urls).ToArray());
        new DownloadEngine(manifest, cache).Run();
        AssertAssetsServed(manifest);
        Assert.Contains("retry file=setup.exe", LogText());
    }
}
