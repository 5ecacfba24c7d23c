/*
 * Fallback that downloads the whole file when patching cannot proceed. It checks the length and
 * hash before writing the partial file. A null result means the fallback produced nothing.
 */
namespace Cosmos.Patching;

public static class FullPackageFallback
{
    public static async Task<PatchResult?> TryReconstructAsync(IPackageSource source, string relativePath, long size,
        string hash, string partialPath, Action<PatchProgress>? progress, CancellationToken token)
    {
        // A single byte array cannot hold a larger file, and the check also keeps the int cast
        // below lossless.
        if (size > Array.MaxLength) return null;
        progress?.Invoke(new(0, size, 0, 0, "Downloading full file"));
        byte[] bytes;
        try { bytes = await source.ReadAsync(relativePath, (int)size, token); }
        catch (Exception) when (!token.IsCancellationRequested) { return null; }
        if (bytes.Length != size || Chunking.Hash(bytes) != hash) return null;
        await File.WriteAllBytesAsync(partialPath, bytes, token);
        progress?.Invoke(new(size, size, 0, size, "Downloaded full file"));
        // Nothing was reused and all size bytes were downloaded.
        return new PatchResult(0, size, true, null);
    }
}
