/*
 * Rebuilds a target file at a partial path from a hash-verified chunk recipe, then checks it
 * against the expected SHA-256. MaterializeAsync validates and reads the recipe through
 * IPackageSource. It indexes the installed file with the same chunker so matching chunks can be
 * copied locally. It keeps any verified prefix already in the partial file and fills the rest,
 * downloading up to six chunks at once but writing them in recipe order. Commit is a separate step
 * that moves a verified stage file onto its target.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Cosmos.Patching;

public sealed class PatchEngine
{
    /// <summary>
    /// Caps the queue of in-flight chunk tasks, counting locally reused chunks as well as
    /// downloads.
    /// </summary>
    public const int MaximumParallelDownloads = 6;
    private readonly IPackageSource source;
    public PatchEngine(IPackageSource source) { this.source = source; }
    /// <summary>
    /// Returns a failed PatchResult instead of throwing for ordinary errors. A cancelled token lets
    /// the exception propagate, because the catch filter excludes it.
    /// </summary>
    public async Task<PatchResult> MaterializeAsync(string relativePath, long size, string hash,
        RecipeReference reference, string? installedPath, string partialPath,
        Action<PatchProgress>? progress = null, CancellationToken token = default)
    {
        try { return await ReconstructAsync(size, hash, reference, installedPath, partialPath, progress, token); }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            // When recipe-based reconstruction fails, the whole-file fallback gets a try. If it
            // yields null, the original error message is reported.
            var full = await FullPackageFallback.TryReconstructAsync(source, relativePath, size, hash,
                partialPath, progress, token);
            if (full is not null) return full.Value;
            return new PatchResult(0, 0, false, error.Message);
        }
    }
    private async Task<PatchResult> ReconstructAsync(long size, string hash, RecipeReference reference,
        string? installedPath, string partialPath, Action<PatchProgress>? progress, CancellationToken token)
    {
        // The recipe must be 1 byte to 32 MiB, match the publisher's limit and lie exactly at the
        // path derived from the target hash. This ties a reference to one file version.
        if (reference.Size < 1 || reference.Size > 32 * 1024 * 1024 || !Protocol.IsHash(reference.Sha256) ||
            reference.Path != ".patches/recipes/" + hash + ".json")
            throw new InvalidDataException("Invalid patch reference.");
        var recipeBytes = await source.ReadAsync(reference.Path, (int)reference.Size, token);
        // Length and hash are checked before deserializing, so unverified JSON is never parsed.
        if (recipeBytes.Length != reference.Size || Chunking.Hash(recipeBytes) != reference.Sha256)
            throw new InvalidDataException("Patch recipe hash mismatch.");
        var recipe = JsonSerializer.Deserialize<ChunkRecipe>(recipeBytes, Protocol.Json) ?? throw new InvalidDataException("Empty patch recipe.");
        Protocol.Validate(recipe, size, hash);
        progress?.Invoke(new(0, size, 0, recipeBytes.Length, "Checking reusable installed data"));
        using var installed = installedPath is not null && File.Exists(installedPath)
            ? new FileStream(installedPath, FileMode.Open, FileAccess.Read, FileShare.Read) : null;
        // Ordinal set of wanted chunk hashes, so Index only records installed chunks the recipe
        // can use.
        var needed = recipe.Chunks.Select(chunk => chunk.Sha256).ToHashSet(StringComparer.Ordinal);
        // Indexing hashes the whole installed file, so it runs off the calling thread.
        var index = await Task.Run(() => Index(installed, needed, token), token);
        await using var output = new FileStream(partialPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None, 64 * 1024, true);
        // The recipe download counts toward downloaded bytes from the start.
        long completed = 0, reused = 0, downloaded = recipeBytes.Length;
        int nextChunk = 0;
        // Resumes from an earlier attempt by re-hashing the partial file chunk by chunk. For
        // example, a 300 KiB partial with chunks of 128K, 128K and 200K keeps the first two (256
        // KiB) and stops because the third would need 456 KiB.
        while (nextChunk < recipe.Chunks.Count)
        {
            token.ThrowIfCancellationRequested();
            var chunk = recipe.Chunks[nextChunk];
            if (completed + chunk.Size > output.Length) break;
            output.Position = completed;
            var prior = new byte[chunk.Size];
            await output.ReadExactlyAsync(prior, token);
            if (Chunking.Hash(prior) != chunk.Sha256) break;
            completed += chunk.Size; reused += chunk.Size; nextChunk++;
            progress?.Invoke(new(completed, size, reused, downloaded, "Preparing verified update"));
        }
        // Drops any unverified tail so new writes start exactly after the last verified chunk.
        output.SetLength(completed); output.Position = completed;
        // A separate source lets the finally block stop outstanding downloads without cancelling
        // the caller's token.
        using var downloads = CancellationTokenSource.CreateLinkedTokenSource(token);
        var pending = new Queue<Task<(byte[] Bytes, int Downloaded)>>();
        try
        {
            while (nextChunk < recipe.Chunks.Count || pending.Count > 0)
            {
                token.ThrowIfCancellationRequested();
                // Tops the queue up to the parallel limit, so later chunks download while earlier
                // ones are still being written.
                while (nextChunk < recipe.Chunks.Count && pending.Count < MaximumParallelDownloads)
                {
                    token.ThrowIfCancellationRequested();
                    var chunk = recipe.Chunks[nextChunk++];
                    byte[]? local = null;
                    // A local hit is used only if its length matches and its bytes re-hash
                    // correctly, since the installed file may have changed since indexing.
                    // Otherwise the chunk is downloaded.
                    if (installed is not null && index.TryGetValue(chunk.Sha256, out var hit) && hit.Length == chunk.Size)
                    {
                        installed.Position = hit.Offset;
                        local = new byte[chunk.Size];
                        installed.ReadExactly(local);
                        if (Chunking.Hash(local) != chunk.Sha256) local = null;
                    }
                    pending.Enqueue(local is null ? DownloadChunkAsync(chunk, downloads.Token)
                        : Task.FromResult((local, 0)));
                }
                // Awaiting the head of the queue keeps writes in recipe order even when later
                // downloads finish first.
                var ready = await pending.Peek();
                await output.WriteAsync(ready.Bytes, token); await output.FlushAsync(token);
                pending.Dequeue(); completed += ready.Bytes.Length;
                // Local chunks report 0 downloaded bytes. Downloaded chunks always report at least
                // 1 because Validate requires EncodedSize of 1 or more.
                if (ready.Downloaded == 0) reused += ready.Bytes.Length;
                else downloaded += ready.Downloaded;
                progress?.Invoke(new(completed, size, reused, downloaded, "Preparing verified update"));
            }
        }
        finally
        {
            // Cancels and drains every remaining task, ignoring their errors, so no download
            // outlives this method.
            await downloads.CancelAsync();
            try { await Task.WhenAll(pending); } catch (Exception) { }
        }
        token.ThrowIfCancellationRequested();
        // The verified chunk sizes sum to the recipe size, so this length check is normally a
        // no-op before the final whole-file hash.
        output.SetLength(size); await output.FlushAsync(token); output.Position = 0;
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(output, token)).ToLowerInvariant();
        if (actual != hash) throw new InvalidDataException("Reconstructed file hash mismatch.");
        return new PatchResult(reused, downloaded, true, null);
    }
    /// <summary>
    /// Fetches an object by its encoded hash and checks both the encoded and the decoded bytes. It
    /// returns the encoded length as the downloaded-byte count.
    /// </summary>
    private async Task<(byte[] Bytes, int Downloaded)> DownloadChunkAsync(ChunkEntry chunk, CancellationToken token)
    {
        var encoded = await source.ReadAsync(".patches/objects/" + chunk.EncodedSha256, chunk.EncodedSize, token);
        if (encoded.Length != chunk.EncodedSize || Chunking.Hash(encoded) != chunk.EncodedSha256)
            throw new InvalidDataException("Downloaded chunk hash mismatch.");
        var decoded = Decode(encoded, chunk);
        if (Chunking.Hash(decoded) != chunk.Sha256) throw new InvalidDataException("Decoded chunk hash mismatch.");
        return (decoded, encoded.Length);
    }
    private static Dictionary<string, (long Offset, int Length)> Index(Stream? installed,
        HashSet<string> needed, CancellationToken token)
    {
        var result = new Dictionary<string, (long, int)>(StringComparer.Ordinal);
        // No installed file, or one over 64 GiB, yields an empty index, and every chunk is then
        // downloaded.
        if (installed is null || installed.Length > 64L * 1024 * 1024 * 1024) return result;
        long offset = 0;
        foreach (var chunk in Chunking.Read(installed, token))
        {
            var hash = Chunking.Hash(chunk);
            // TryAdd keeps the first offset when the same content occurs more than once.
            if (needed.Contains(hash)) result.TryAdd(hash, (offset, chunk.Length));
            offset += chunk.Length;
        }
        return result;
    }
    private static byte[] Decode(byte[] encoded, ChunkEntry chunk)
    {
        // Validate guarantees that a raw chunk's encoded hash and size equal its decoded ones.
        if (chunk.Encoding == "raw") return encoded;
        using var compressed = new MemoryStream(encoded, false);
        using var brotli = new BrotliStream(compressed, CompressionMode.Decompress);
        var output = new byte[chunk.Size];
        // Decompression must give exactly chunk.Size bytes. Extra data is rejected as oversized,
        // and a short stream as truncated.
        try { brotli.ReadExactly(output); if (brotli.ReadByte() != -1) throw new InvalidDataException("Oversized decompressed chunk."); }
        catch (EndOfStreamException error) { throw new InvalidDataException("Truncated compressed chunk.", error); }
        return output;
    }
    /// <summary>
    /// Replaces an existing target in place with no backup file, or moves the stage when there is
    /// no target.
    /// </summary>
    public static void Commit(string verifiedStage, string target)
    {
        if (File.Exists(target)) File.Replace(verifiedStage, target, null);
        else File.Move(verifiedStage, target);
    }
}
