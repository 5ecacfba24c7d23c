/*
 * xUnit tests that work inside a fresh temp directory. The constructor builds a 6 MiB installed
 * file, derives the build from it by inserting bytes, writes the build to package/game.pak and
 * publishes its recipe once for every test. Dispose deletes the whole directory.
 */
namespace Cosmos.Patching.Tests;

public sealed class PatchingTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("cosmos-patching-").FullName;
    private readonly string package, installed, hash;
    private readonly byte[] build;
    private readonly RecipeReference reference;
    public PatchingTests()
    {
        // 6 << 20 is 6,291,456 bytes, and the fixed seed makes every run produce the same data.
        var data = new byte[6 << 20];
        new Random(7).NextBytes(data);
        // Masking with 15 leaves only values 0 to 15 in the second half.
        for (var i = data.Length / 2; i < data.Length; i++) data[i] &= 15;
        installed = Write("installed.pak", data);
        // Inserting 123 zero bytes after offset 1000 shifts every later byte, so the build is
        // 6,291,579 bytes and most of it sits at new offsets.
        build = [.. data[..1000], .. new byte[123], .. data[1000..]];
        package = Path.GetDirectoryName(Write("package/game.pak", build))!;
        hash = Chunking.Hash(build);
        reference = Publish();
    }
    public void Dispose() => Directory.Delete(root, true);
    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(root, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }
    /// <summary>
    /// Repeated calls return an equal reference, which
    /// BuildRejectsChangedInputAndConflictingArtifactsButRepeats relies on.
    /// </summary>
    private RecipeReference Publish() => PatchPublisher.Build(Path.Combine(package, "game.pak"), package, build.Length, hash);
    private Task<PatchResult> Materialize(string? installedPath, string partial, Action<PatchProgress>? progress = null) =>
        new PatchEngine(new FolderSource(package)).MaterializeAsync("game.pak", build.Length, hash, reference, installedPath, partial, progress);

    [Fact]
    public async Task UpdatesFromInstalledFileAndCommits()
    {
        var reports = new List<PatchProgress>();
        var partial = Path.Combine(root, "game.partial");
        var result = await Materialize(installed, partial, reports.Add);
        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(build, File.ReadAllBytes(partial));
        // More than 3,145,789 bytes must be reused despite the shift, and fewer than 1,572,894
        // downloaded.
        Assert.True(result.ReusedBytes > build.Length / 2);
        Assert.True(result.DownloadedBytes < build.Length / 4);
        // The final progress report must reach the full build length.
        Assert.Equal(build.Length, reports[^1].CompletedBytes);
        PatchEngine.Commit(partial, installed);
        Assert.Equal(build, File.ReadAllBytes(installed));
        Assert.False(File.Exists(partial));
    }

    [Fact]
    public async Task ResumesVerifiedPrefixOfPartialFile()
    {
        // The partial file holds the first 3 MiB of the build plus three wrong bytes, and with no
        // installed file only this prefix can supply reuse.
        var partial = Write("game.partial", [.. build[..(3 << 20)], 1, 2, 3]);
        var result = await Materialize(null, partial);
        Assert.True(result.Succeeded, result.Error);
        // Only part of the prefix counts, so reuse lies between 2 MiB and 3 MiB.
        Assert.InRange(result.ReusedBytes, 2 << 20, 3 << 20);
        var target = Path.Combine(root, "fresh.pak");
        PatchEngine.Commit(partial, target);
        Assert.Equal(build, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task FallsBackToFullFileWhenPatchBreaks()
    {
        // Removing one stored object breaks the patch, and the engine then downloads the full
        // file.
        File.Delete(Directory.GetFiles(Path.Combine(package, ".patches", "objects"))[0]);
        var result = await Materialize(null, Path.Combine(root, "a.partial"));
        Assert.Equal(new PatchResult(0, build.Length, true, null), result);
        Assert.Equal(build, File.ReadAllBytes(Path.Combine(root, "a.partial")));
        // With the full file also gone, both paths fail and the error names the patch object read.
        File.Delete(Path.Combine(package, "game.pak"));
        result = await Materialize(null, Path.Combine(root, "b.partial"));
        Assert.False(result.Succeeded);
        Assert.Contains("objects", result.Error);
    }

    [Fact]
    public void BuildRejectsChangedInputAndConflictingArtifactsButRepeats()
    {
        var input = Path.Combine(package, "game.pak");
        Assert.Throws<InvalidDataException>(() => PatchPublisher.Build(input, package, build.Length - 1, hash));
        Assert.Throws<InvalidDataException>(() => PatchPublisher.Build(input, package, build.Length, Chunking.Hash([1])));
        Assert.Equal(reference, Publish());
        // Overwriting the published recipe makes a rebuild throw instead of replacing it.
        File.WriteAllText(Path.Combine(package, reference.Path), "{}");
        Assert.Throws<InvalidDataException>(Publish);
    }

    [Fact]
    public void ValidateRejectsTamperedRecipes()
    {
        var hash = Chunking.Hash([1, 2]);
        var chunk = new ChunkEntry(hash, 2, hash, 2, "raw");
        // The algorithm name must match exactly, as the "other" case shows.
        var recipe = new ChunkRecipe("cosmos-gear-v1-64k-256k-1m", 2, hash, [chunk]);
        Protocol.Validate(recipe, 2, hash);
        Assert.Throws<InvalidDataException>(() => Protocol.Validate(recipe with { Algorithm = "other" }, 2, hash));
        Assert.Throws<InvalidDataException>(() => Protocol.Validate(recipe, 3, hash));
        // The four rejected chunks are an uppercase hash, an encoded size differing from the raw
        // size, an unknown encoding, and a size that no longer sums to the file's 2 bytes.
        foreach (var bad in new[] { chunk with { Sha256 = hash.ToUpperInvariant() }, chunk with { EncodedSize = 1 },
            chunk with { Encoding = "zip" }, chunk with { Size = 1, EncodedSize = 1 } })
            Assert.Throws<InvalidDataException>(() => Protocol.Validate(recipe with { Chunks = [bad] }, 2, hash));
    }

    [Fact]
    public void UnderRootRejectsPathsLeavingRoot()
    {
        Assert.Equal(Path.Combine(root, "a", "b"), Protocol.UnderRoot(root, "a/b"));
        Assert.Throws<InvalidDataException>(() => Protocol.UnderRoot(root, "../x"));
        Assert.Throws<InvalidDataException>(() => Protocol.UnderRoot(root, "/etc/passwd"));
    }

    [Fact]
    public void ChunksStayWithinBoundsAndCoverInput()
    {
        // Appending 3 MiB of zeros produces a chunk at the 1 MiB cap.
        byte[] data = [.. build, .. new byte[3 << 20]];
        var chunks = Chunking.Read(new MemoryStream(data)).ToList();
        // Every chunk except the last stays between 64 KiB and 1 MiB.
        Assert.All(chunks[..^1], chunk => Assert.InRange(chunk.Length, 64 * 1024, 1024 * 1024));
        Assert.Contains(chunks, chunk => chunk.Length == 1024 * 1024);
        // Concatenating the chunks must reproduce the input exactly, and an empty stream yields no
        // chunks.
        Assert.Equal(data, chunks.SelectMany(chunk => chunk));
        Assert.Empty(Chunking.Read(new MemoryStream()));
    }

    private sealed class FolderSource(string root) : IPackageSource
    {
        public Task<byte[]> ReadAsync(string relativePath, int expectedSize, CancellationToken token) =>
            File.ReadAllBytesAsync(Protocol.UnderRoot(root, relativePath), token);
    }
}
