/*
 * Defines the records shared by publisher and engine, the recipe validation rules, root-confined
 * path joining, and the content-defined chunker. Chunk boundaries depend only on content after the
 * previous cut, so the publisher and the engine's installed-file index produce matching chunks for
 * matching data.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace Cosmos.Patching;

public sealed record RecipeReference(string Path, long Size, string Sha256);
public sealed record ChunkEntry(string Sha256, int Size, string EncodedSha256, int EncodedSize, string Encoding);
public sealed record ChunkRecipe(string Algorithm, long Size, string Sha256, List<ChunkEntry> Chunks);
public readonly record struct PatchResult(long ReusedBytes, long DownloadedBytes, bool Succeeded, string? Error);
public sealed record PatchProgress(long CompletedBytes, long TotalBytes, long ReusedBytes, long DownloadedBytes, string Stage);
public interface IPackageSource { Task<byte[]> ReadAsync(string relativePath, int expectedSize, CancellationToken token); }

public static class Protocol
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Accepts only 64 lowercase hex characters, which is what Chunking.Hash produces. Uppercase is
    /// rejected.
    /// </summary>
    public static bool IsHash(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    public static void Validate(ChunkRecipe recipe, long size, string hash)
    {
        if (recipe.Algorithm != "cosmos-gear-v1-64k-256k-1m" || recipe.Size != size || recipe.Sha256 != hash ||
            recipe.Chunks is not { Count: <= 128 * 1024 } || recipe.Chunks.Sum(chunk => (long)chunk.Size) != size)
            throw new InvalidDataException("Invalid patch recipe.");
        foreach (var chunk in recipe.Chunks)
            if (!IsHash(chunk.Sha256) || !IsHash(chunk.EncodedSha256) || chunk.EncodedSize < 1 || chunk.EncodedSize > chunk.Size ||
                chunk.Size > Chunking.MaximumSize || chunk.Encoding is not ("raw" or "br") ||
                (chunk.Encoding == "raw" && (chunk.EncodedSha256 != chunk.Sha256 || chunk.EncodedSize != chunk.Size)))
                throw new InvalidDataException("Invalid patch chunk.");
    }
    public static string UnderRoot(string root, string relativePath)
    {
        // The trailing separator stops a sibling such as "root2" from passing the prefix check for
        // "root".
        var top = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Join(top, relativePath));
        // Rooted paths are rejected outright. ".." segments are caught after GetFullPath
        // normalizes the joined path.
        if (Path.IsPathRooted(relativePath) || !full.StartsWith(top, StringComparison.Ordinal))
            throw new InvalidDataException("Path leaves the package root.");
        return full;
    }
}

public static class Chunking
{
    internal const int MinimumSize = 64 * 1024, MaximumSize = 1024 * 1024;
    /// <summary>
    /// Gear table of 256 values, each taken from the first 8 bytes, read little-endian, of the
    /// SHA-256 of one byte value.
    /// </summary>
    private static readonly ImmutableArray<ulong> Gear = [.. Enumerable.Range(0, 256).Select(value =>
        BinaryPrimitives.ReadUInt64LittleEndian(SHA256.HashData([(byte)value])))];
    public static string Hash(ReadOnlySpan<byte> data) => Convert.ToHexStringLower(SHA256.HashData(data));
    public static IEnumerable<byte[]> Read(Stream input, CancellationToken token = default)
    {
        var buffer = new byte[MaximumSize];
        var filled = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Fills the 1 MiB buffer until it is full or the stream ends, so no chunk can exceed
            // MaximumSize.
            for (int read; filled < buffer.Length && (read = input.Read(buffer, filled, buffer.Length - filled)) > 0;) filled += read;
            if (filled == 0) yield break;
            var cut = Cut(buffer.AsSpan(0, filled));
            // The range copy gives each yielded chunk its own array, so callers can keep it while
            // the buffer is reused.
            yield return buffer[..cut];
            // Shifts unconsumed bytes to the front so the next chunk starts right after the cut.
            Buffer.BlockCopy(buffer, cut, buffer, 0, filled - cut); filled -= cut;
        }
    }
    private static int Cut(ReadOnlySpan<byte> data)
    {
        ulong rolling = 0;
        for (var i = 0; i < data.Length; i++)
        {
            // Each shift pushes older bytes further up, so after 64 bytes a byte no longer affects
            // the hash.
            rolling = (rolling << 1) + Gear[data[i]];
            // A cut needs at least 64 KiB and the top 18 bits zero, which happens at about 1 in
            // 262,144 positions. Without a cut, the whole span is returned, for example at the 1
            // MiB limit or a short final chunk.
            if (i + 1 >= MinimumSize && rolling >> 46 == 0) return i + 1;
        }
        return data.Length;
    }
}
