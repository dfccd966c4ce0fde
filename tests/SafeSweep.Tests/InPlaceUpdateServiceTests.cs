/*
 * Each test builds zip packages from a list of files plus a manifest and signature made by
 * ReleaseSigner, then extracts them into a staging folder with ExtractAndValidateAsync. Any
 * refused package throws InvalidDataException. The apply tests point the static UpdatesRoot into
 * the test root, stage a signed package, and create an install folder. They then call
 * RunApplyUpdateMode with arguments built for a process that has already exited, and read the
 * outcome once through ConsumeLastResult. Because UpdatesRoot is static, these tests depend on
 * test parallelization being turned off for the assembly.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using SafeSweep.Services;

namespace SafeSweep.Tests;

public sealed class InPlaceUpdateServiceTests : IDisposable
{
    /// <summary>
    /// ReleaseSigner.Sign pairs with this key, so every package it signs verifies against it.
    /// </summary>
    private static readonly string PublicKey = ReleaseSigner.PublicKey;
    private static readonly Version CurrentVersion = new(1, 0, 0, 0);
    private readonly string _root = Directory.CreateTempSubdirectory("SafeSweep-InPlace-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task ValidPackageIsExtracted()
    {
        var staging = Path.Combine(_root, "staged-signed");
        await InPlaceUpdateService.ExtractAndValidateAsync(SignedPackage(), staging, CurrentVersion, PublicKey,
            CancellationToken.None);

        Assert.Equal("new exe", File.ReadAllText(Path.Combine(staging, "SafeSweep.exe")));
        Assert.Equal("new dll", File.ReadAllText(Path.Combine(staging, "lib", "core.dll")));
        // The manifest and its signature are extracted next to the files they describe.
        Assert.True(File.Exists(Path.Combine(staging, "release-manifest.json")));
        Assert.True(File.Exists(Path.Combine(staging, "release-manifest.sig")));

        // A build without a manifest key accepts an unsigned package.
        var unsigned = Path.Combine(_root, "staged-unsigned");
        var unsignedPackage = BuildPackage(NewFiles(), ReleaseSigner.Manifest("2.0.0", NewFiles()), null);
        await InPlaceUpdateService.ExtractAndValidateAsync(unsignedPackage, unsigned, CurrentVersion, string.Empty,
            CancellationToken.None);
        Assert.True(File.Exists(Path.Combine(unsigned, "SafeSweep.exe")));
    }

    [Theory]
    [InlineData("rooted path")]
    [InlineData("dot-dot path")]
    [InlineData("duplicate entry")]
    [InlineData("no manifest")]
    [InlineData("unreadable manifest")]
    [InlineData("version not newer")]
    [InlineData("unlisted file")]
    [InlineData("listed file missing")]
    [InlineData("wrong SHA-256")]
    [InlineData("no executable")]
    [InlineData("no signature")]
    [InlineData("bad signature")]
    public async Task RefusedPackageThrows(string refusal)
    {
        // files is what goes into the zip and listed is what the manifest names. They start out
        // equal, and each case changes one side or adds one entry.
        var files = NewFiles();
        var listed = files.ToList();
        var version = "2.0.0";
        switch (refusal)
        {
            case "rooted path": files.Add(("/evil.txt", "x")); break;
            case "dot-dot path": files.Add(("lib/../../evil.txt", "x")); break;
            // This name differs from lib/core.dll only by case, so it is refused as a duplicate
            // entry.
            case "duplicate entry": files.Add(("LIB/core.dll", "new dll")); break;
            case "version not newer": version = "1.0.0"; break;
            case "unlisted file": files.Add(("extra.txt", "x")); break;
            case "listed file missing": listed.Add(("lib/gone.dll", "x")); break;
            // The listed path stays the same but its hash is taken from "other dll", so the zipped
            // "new dll" fails the check.
            case "wrong SHA-256": listed[1] = ("lib/core.dll", "other dll"); break;
            // SafeSweep.exe is dropped from both sides, so the only fault left is the missing
            // executable.
            case "no executable": files.RemoveAt(0); listed.RemoveAt(0); break;
        }
        // The truncated JSON is still signed in the default branch below, so the failure comes
        // from parsing alone.
        var manifest = refusal == "unreadable manifest" ? "{\"version\": \"2.0.0\""u8.ToArray() : ReleaseSigner.Manifest(version, listed);
        var signature = refusal switch
        {
            "no signature" => null,
            "bad signature" => ReleaseSigner.Sign(ReleaseSigner.Manifest("2.0.1", listed)),
            _ => ReleaseSigner.Sign(manifest)
        };
        // In the "no manifest" case the signature is still packed.
        var package = BuildPackage(files, refusal == "no manifest" ? null : manifest, signature);

        await Assert.ThrowsAsync<InvalidDataException>(() => InPlaceUpdateService.ExtractAndValidateAsync(
            package, Path.Combine(_root, "staged-refused"), CurrentVersion, PublicKey, CancellationToken.None));
    }

    [Fact]
    public async Task ApplyReplacesFilesAndReportsSuccess()
    {
        var (install, arguments) = await StageUpdateAsync();
        // The old dll content lets the test see that this file was replaced.
        File.WriteAllText(Path.Combine(install, "lib", "core.dll"), "old dll");

        Assert.Equal(0, InPlaceUpdateService.RunApplyUpdateMode(arguments));

        Assert.Equal("new exe", File.ReadAllText(Path.Combine(install, "SafeSweep.exe")));
        Assert.Equal("new dll", File.ReadAllText(Path.Combine(install, "lib", "core.dll")));
        // user.cfg is not in the package, so applying the update leaves it in place.
        Assert.Equal("kept", File.ReadAllText(Path.Combine(install, "user.cfg")));
        Assert.True(File.Exists(Path.Combine(install, "release-manifest.sig")));
        // Exactly one rollback-* folder under UpdatesRoot holds the executable that was replaced.
        var rollback = Assert.Single(Directory.GetDirectories(InPlaceUpdateService.UpdatesRoot, "rollback-*"));
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(rollback, "SafeSweep.exe")));
        Assert.Equal(new UpdateApplyResult(true, "2.0.0", "The update was applied."), InPlaceUpdateService.ConsumeLastResult());
        // A second read returns null, so each result is reported only once.
        Assert.Null(InPlaceUpdateService.ConsumeLastResult());
    }

    [Fact]
    public async Task FailedCopyRestoresOldFilesAndReportsFailure()
    {
        var (install, arguments) = await StageUpdateAsync();
        // A directory where the update puts lib/core.dll makes that copy fail after SafeSweep.exe was replaced.
        Directory.CreateDirectory(Path.Combine(install, "lib", "core.dll"));

        // A non-zero exit code reports the failed apply.
        Assert.NotEqual(0, InPlaceUpdateService.RunApplyUpdateMode(arguments));

        // The executable had already been replaced, but it is back to its old content.
        Assert.Equal("old exe", File.ReadAllText(Path.Combine(install, "SafeSweep.exe")));
        Assert.True(Directory.Exists(Path.Combine(install, "lib", "core.dll")));
        // No new manifest is left in the install folder after the failed apply.
        Assert.False(File.Exists(Path.Combine(install, "release-manifest.json")));
        var result = InPlaceUpdateService.ConsumeLastResult();
        Assert.NotNull(result);
        Assert.False(result.Success);
        Assert.Equal("2.0.0", result.Version);
    }

    /// <summary>
    /// Stages a signed 2.0.0 package under a temporary Updates folder and returns an install folder
    /// holding the old executable and a user file, with apply arguments for a process that has exited.
    /// </summary>
    private async Task<(string Install, string[] Arguments)> StageUpdateAsync()
    {
        // This sets the static root that all apply tests share.
        InPlaceUpdateService.UpdatesRoot = Path.Combine(_root, "Updates");
        var staging = Path.Combine(InPlaceUpdateService.UpdatesRoot, "staged-test");
        await InPlaceUpdateService.ExtractAndValidateAsync(SignedPackage(), staging, CurrentVersion, PublicKey,
            CancellationToken.None);
        var install = Path.Combine(_root, "install");
        Directory.CreateDirectory(Path.Combine(install, "lib"));
        File.WriteAllText(Path.Combine(install, "SafeSweep.exe"), "old exe");
        File.WriteAllText(Path.Combine(install, "user.cfg"), "kept");

        // A real short-lived process is started and waited for, so the id passed below belongs to
        // a process that has exited.
        using var exited = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        exited.WaitForExit();
        // The values passed are the package name, the staging folder, the install folder, the
        // staged manifest, the result file under UpdatesRoot and the version.
        var prepared = new PreparedInPlaceUpdate("package.zip", staging, install, Path.Combine(staging, "release-manifest.json"),
            Path.Combine(InPlaceUpdateService.UpdatesRoot, "last-update-result.json"), "2.0.0");
        return (install, InPlaceUpdateService.BuildApplyArguments(prepared, exited.Id));
    }

    private static List<(string Path, string Content)> NewFiles() => [("SafeSweep.exe", "new exe"), ("lib/core.dll", "new dll")];

    private string SignedPackage()
    {
        var manifest = ReleaseSigner.Manifest("2.0.0", NewFiles());
        return BuildPackage(NewFiles(), manifest, ReleaseSigner.Sign(manifest));
    }

    private string BuildPackage(List<(string Path, string Content)> files, byte[]? manifest, byte[]? signature)
    {
        // A GUID in the name gives every call a new zip in the test root.
        var path = Path.Combine(_root, $"SafeSweep-Update-{Guid.NewGuid():N}.zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // Entry names are used exactly as given, so names like "/evil.txt" or "LIB/core.dll" reach
        // the archive unchanged.
        var entries = files.Select(file => (file.Path, Encoding.UTF8.GetBytes(file.Content))).ToList();
        // A null manifest or signature is simply left out of the archive.
        if (manifest is not null) entries.Add(("release-manifest.json", manifest));
        if (signature is not null) entries.Add(("release-manifest.sig", signature));
        foreach (var (name, data) in entries)
        {
            using var stream = archive.CreateEntry(name).Open();
            stream.Write(data);
        }
        return path;
    }
}
