/*
 * Drives patch planning and applying end to end. Each test publishes files through a local static
 * file server, together with a JSON manifest of their lowercase SHA-256 hashes and sizes. It then
 * builds a plan against a fresh install folder with BuildAsync, applies it with ApplyAsync and
 * checks the files on disk. Further tests cover delta files, a packed archive reached through a
 * helper executable, rollback after a bad hash, a server without range support, cleanup of partial
 * downloads and the free-space preflight.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuaviRia.Core.Infrastructure;
using QuaviRia.Core.Models;
using QuaviRia.Core.Services;
using QuaviRia.Stubs;
using Xunit;

namespace QuaviRia.Tests;

public sealed class PatchTests : IDisposable
{
    /// <summary>
    /// The folder the server publishes from. Each test gets its own because xUnit creates a new
    /// instance per test, and Dispose stops the server afterwards.
    /// </summary>
    private readonly string _served = TestRoot.NewFolder();
    private readonly StaticFileServer _server;
    private readonly GameInstallInfo _install;
    private readonly PatchPlanService _plans = new(new PatchManifestService());

    public PatchTests()
    {
        _server = new StaticFileServer(_served);
        var root = TestRoot.NewFolder();
        // The root and the launch root are the same folder, so the helpers below use
        // LaunchRootPath for both.
        _install = new GameInstallInfo { RootPath = root, LaunchRootPath = root };
    }

    public void Dispose() => _server.Dispose();

    /// <summary>Serves the files and a manifest naming them; returns settings pointing at it.</summary>
    private LauncherSettings Publish(params (string Path, byte[] Bytes)[] files)
    {
        foreach (var (path, bytes) in files)
        {
            // Creates the parent folders of nested paths such as element/data/b.txt before
            // writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_served, path))!);
            File.WriteAllBytes(Path.Combine(_served, path), bytes);
        }
        // The manifest lists every published file with its path, its lowercase hex SHA-256 and its
        // byte length, under version "1". Tests that need more fields edit this JSON afterwards.
        var manifest = new { version = "1", files = files.Select(f => new { path = f.Path, sha256 = Convert.ToHexStringLower(SHA256.HashData(f.Bytes)), size = f.Bytes.Length }) };
        File.WriteAllText(Path.Combine(_served, "manifest.json"), JsonSerializer.Serialize(manifest));
        return new LauncherSettings { JsonManifestUrl = _server.BaseUrl + "manifest.json" };
    }

    private string Installed(string path) => File.ReadAllText(Path.Combine(_install.LaunchRootPath, path));

    private void Install(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_install.LaunchRootPath, path))!);
        File.WriteAllText(Path.Combine(_install.LaunchRootPath, path), text);
    }

    [Fact]
    public async Task Plan_for_an_empty_install_lists_every_file()
    {
        var plan = await _plans.BuildAsync(Publish(("element/a.txt", "a"u8.ToArray()), ("element/data/b.txt", "b"u8.ToArray())), _install);

        // Order() sorts the paths, so the test does not depend on the order in which the plan
        // lists its entries.
        Assert.Equal(["element/a.txt", "element/data/b.txt"], plan.Entries.Select(e => e.RelativePath).Order());
        // With nothing installed, every entry's reason is "missing".
        Assert.All(plan.Entries, e => Assert.Equal("missing", e.Reason));
    }

    [Fact]
    public async Task Apply_writes_every_file_and_leaves_nothing_to_plan()
    {
        var settings = Publish(("element/a.txt", "a"u8.ToArray()), ("element/data/b.txt", "b"u8.ToArray()));

        var result = await new PatchApplyService().ApplyAsync(await _plans.BuildAsync(settings, _install));

        Assert.Equal(2, result.DownloadedFiles);
        Assert.Equal("b", Installed("element/data/b.txt"));
        // A second plan against the same manifest comes back empty, which shows that the applied
        // files now match it.
        Assert.Empty((await _plans.BuildAsync(settings, _install)).Entries);
    }

    [Fact]
    public async Task Verify_finds_a_file_changed_by_hand_and_repair_restores_it()
    {
        var settings = Publish(("element/a.txt", "a"u8.ToArray()), ("element/data/b.txt", "b"u8.ToArray()));
        await new PatchApplyService().ApplyAsync(await _plans.BuildAsync(settings, _install));
        // Overwrites b.txt by hand. "x" and "b" are both one byte, so the edit keeps the file's
        // size.
        Install("element/data/b.txt", "x");

        // With fullHash the plan must catch that same-size edit, list only b.txt, and applying it
        // must bring back "b".
        var plan = await _plans.BuildAsync(settings, _install, fullHash: true);
        await new PatchApplyService().ApplyAsync(plan);

        Assert.Equal(["element/data/b.txt"], plan.Entries.Select(e => e.RelativePath));
        Assert.Equal("b", Installed("element/data/b.txt"));
    }

    [Fact]
    public async Task A_delta_is_applied_to_its_base_file()
    {
        // The base file holds 50000 comma-terminated numbers, and the published version only
        // appends "new" to it.
        var old = string.Concat(Enumerable.Range(0, 50000).Select(i => i + ","));
        Install("element/building.pck", old);
        var settings = Publish(("element/building.pck", Encoding.UTF8.GetBytes(old + "new")));
        // Writes a delta from the installed base to the published file into the served folder. The
        // receipt carries the base and target sizes and hashes that go into the manifest.
        var receipt = ByteDeltaCodec.Create(Path.Combine(_install.LaunchRootPath, "element/building.pck"), Path.Combine(_served, "element/building.pck"), Path.Combine(_served, "building.lmd"));
        // The full file is removed from the server, so the new content can only be reached by
        // applying the delta to the installed base.
        File.Delete(Path.Combine(_served, "element/building.pck"));
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(_served, "manifest.json")))!;
        // Adds a deltas array to the manifest's only entry, giving the codec format, the base it
        // applies to, the result's size and hash, and the URL to fetch it from.
        manifest["files"]![0]!["deltas"] = JsonSerializer.SerializeToNode(new[] { new { format = ByteDeltaCodec.Format, baseSize = receipt.BaseSize, baseSha256 = receipt.BaseSha256, size = receipt.Size, sha256 = receipt.Sha256, url = _server.BaseUrl + "building.lmd" } });
        File.WriteAllText(Path.Combine(_served, "manifest.json"), manifest.ToJsonString());

        await new PatchApplyService().ApplyAsync(await _plans.BuildAsync(settings, _install));

        Assert.Equal(old + "new", Installed("element/building.pck"));
    }

    [Fact]
    public async Task A_packed_overlay_file_is_written_into_its_archive_through_the_pack_helper()
    {
        // Copies the pack helper's build output into .support/packbridge under the test binaries,
        // and also copies its main executable under RespawnBrand.PackBridgeExecutableName.
        var helper = Path.Combine(AppContext.BaseDirectory, ".support", "packbridge");
        Directory.CreateDirectory(helper);
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "Respawn.PackBridge*"))
            File.Copy(file, Path.Combine(helper, Path.GetFileName(file)), true);
        File.Copy(Path.Combine(helper, "Respawn.PackBridge"), Path.Combine(helper, RespawnBrand.PackBridgeExecutableName), true);
        Install("element/old.txt", "old");
        // Stores old.txt's contents inside the archive as element/configs/x.txt, so the packed
        // entry starts out as "old".
        await new PackedPatchBridgeService().WriteAsync(_install, "element/configs/x.txt", Path.Combine(_install.LaunchRootPath, "element/old.txt"), default);
        var settings = Publish(("element/configs/x.txt", "x"u8.ToArray()));

        await new PatchApplyService().ApplyAsync(await _plans.BuildAsync(settings, _install));

        // After applying, the packed entry's hash must equal the hash of "x". A fresh plan must
        // also be empty, so the plan counts the packed entry as installed.
        Assert.True(await new PackedPatchBridgeService().MatchesAsync(_install, "element/configs/x.txt", Convert.ToHexStringLower(SHA256.HashData("x"u8)), default));
        Assert.Empty((await _plans.BuildAsync(settings, _install)).Entries);
    }

    [Fact]
    public async Task A_download_that_fails_its_hash_rolls_back_every_written_file()
    {
        Install("element/a.txt", "old a");
        Install("element/b.txt", "old b");
        var plan = await _plans.BuildAsync(Publish(("element/a.txt", "a"u8.ToArray()), ("element/b.txt", "b"u8.ToArray())), _install);
        // The served b.txt is changed after the plan was built, so its download no longer matches
        // the hash the plan expects.
        File.WriteAllText(Path.Combine(_served, "element/b.txt"), "c");

        // ThrowsAsync requires exactly InvalidDataException, and FailureCode must map that
        // exception to "hash_mismatch".
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new PatchApplyService().ApplyAsync(plan));

        Assert.Equal("hash_mismatch", PatchSupportSummary.FailureCode(error));
        // Both files keep their old text, including a.txt, even if it was written before b.txt
        // failed.
        Assert.Equal("old a", Installed("element/a.txt"));
        Assert.Equal("old b", Installed("element/b.txt"));
    }

    [Fact]
    public async Task A_large_file_still_arrives_whole_from_a_server_that_ignores_ranges()
    {
        // 32 MiB of random bytes, compared byte for byte at the end.
        var bytes = RandomNumberGenerator.GetBytes(32 * 1024 * 1024);
        var settings = Publish(("element/big.bin", bytes));
        // From here on the server answers range requests without honouring the range.
        _server.IgnoreRanges = true;
        var plan = await _plans.BuildAsync(settings, _install);
        // Counting starts after the plan is built, so only requests made while applying are
        // measured. More than one request shows the segmented download was tried before the whole
        // file arrived.
        var requestsBefore = _server.RequestCount;

        await new PatchApplyService().ApplyAsync(plan);

        Assert.True(_server.RequestCount - requestsBefore > 1, "the segmented download was not tried first");

        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(_install.LaunchRootPath, "element/big.bin")));
    }

    [Fact]
    public void A_failed_aria2_attempt_leaves_no_partial_output_for_the_retry()
    {
        var destination = Path.Combine(_install.LaunchRootPath, "element/big.bin");
        // Fakes a partial download: a temp file and its .aria2 control file, both named by
        // appending suffixes to the destination path.
        Install("element/big.bin.tmp", "half");
        Install("element/big.bin.tmp.aria2", "resume state");

        // DeletePartial is given the destination path and must remove both derived files.
        Aria2Downloader.DeletePartial(destination);

        Assert.False(File.Exists(destination + ".tmp"));
        Assert.False(File.Exists(destination + ".tmp.aria2"));
    }

    [Fact]
    public async Task Preflight_refuses_a_plan_that_does_not_fit_the_free_space()
    {
        var plan = await _plans.BuildAsync(Publish(("element/a.txt", new byte[4096])), _install);

        // The probe ignores its argument and reports 1024 bytes free, a quarter of the 4096-byte
        // file, so the preflight must fail with "insufficient_space".
        var preflight = new PatchApplyService(availableDiskSpaceProbe: _ => 1024).CheckPreflight(plan);

        Assert.False(preflight.IsReady);
        Assert.Equal("insufficient_space", preflight.FailureCode);
    }
}
