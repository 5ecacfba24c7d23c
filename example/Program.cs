/*
 * Command-line example that publishes a patch recipe for a build file in a package folder, then
 * rebuilds that file from an installed copy into a ".partial" file beside it, printing each
 * progress report. The partial file replaces the installed file only when materializing succeeds.
 * Exit code 2 means wrong arguments, 1 a failed update and 0 success.
 */
using Cosmos.Patching;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <packageDir> <relativePath> <installedFile>");
    return 2;
}
var (packageDir, relativePath, installedFile) = (args[0], args[1], args[2]);
// UnderRoot joins the relative path to the package folder and throws InvalidDataException if the
// result would leave it.
var buildPath = Protocol.UnderRoot(packageDir, relativePath);
var build = File.ReadAllBytes(buildPath);
var hash = Chunking.Hash(build);
// Build throws if the size or hash given do not match the file, so both must come from the same
// read.
var reference = PatchPublisher.Build(buildPath, packageDir, build.Length, hash);
var partialPath = installedFile + ".partial";
// GetFullPath ensures a bare file name still yields a parent directory to create.
Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(installedFile))!);
var result = await new PatchEngine(new FolderSource(packageDir)).MaterializeAsync(relativePath, build.Length, hash,
    reference, installedFile, partialPath, progress => Console.WriteLine(
        $"{progress.Stage}: {progress.CompletedBytes}/{progress.TotalBytes} bytes, reused {progress.ReusedBytes}, downloaded {progress.DownloadedBytes}"));
if (!result.Succeeded)
{
    Console.Error.WriteLine($"Update failed: {result.Error}");
    return 1;
}
// Commit moves the partial file onto the installed path, so the partial file no longer exists
// afterwards.
PatchEngine.Commit(partialPath, installedFile);
Console.WriteLine($"Updated {installedFile}: reused {result.ReusedBytes} bytes, downloaded {result.DownloadedBytes} bytes");
return 0;

sealed class FolderSource(string root) : IPackageSource
{
    /// <summary>
    /// expectedSize is ignored here and the whole file is read.
    /// </summary>
    public Task<byte[]> ReadAsync(string relativePath, int expectedSize, CancellationToken token) =>
        File.ReadAllBytesAsync(Protocol.UnderRoot(root, relativePath), token);
}
