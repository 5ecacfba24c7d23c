/*
 * Publishes a build as content-addressed chunk objects plus a JSON recipe that PatchEngine can
 * consume. Build chunks the input with Chunking and hashes the whole file as it goes. Each chunk
 * is stored Brotli-compressed if that is strictly smaller, otherwise raw. It then checks the file
 * hash against the expected one, validates and writes the recipe, and returns its reference.
 * WriteImmutable stores every artifact once and refuses to overwrite different content.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Cosmos.Patching;

public static class PatchPublisher
{
    public const long MinimumFileSize = 4 * 1024 * 1024;
    public static RecipeReference Build(string inputPath, string outputDirectory, long expectedSize, string expectedHash)
    {
        using var input = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Both size checks run before any chunking, and the 64 GiB cap matches the engine's index
        // limit.
        if (input.Length != expectedSize || input.Length > 64L * 1024 * 1024 * 1024)
            throw new InvalidDataException("Build file size changed.");
        using var fileHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var entries = new List<ChunkEntry>();
        foreach (var chunk in Chunking.Read(input))
        {
            fileHash.AppendData(chunk);
            using var encodedStream = new MemoryStream();
            // leaveOpen keeps encodedStream usable after the brotli stream is disposed, which
            // flushes the final block before ToArray.
            using (var brotli = new BrotliStream(encodedStream, CompressionLevel.Fastest, true))
                brotli.Write(chunk);
            var candidate = encodedStream.ToArray();
            // Keeping compression only when it is strictly smaller means EncodedSize never exceeds
            // Size. A raw object's hash then equals its chunk hash, as Validate requires.
            var useBrotli = candidate.Length < chunk.Length;
            var encoded = useBrotli ? candidate : chunk.ToArray();
            var encodedHash = Chunking.Hash(encoded);
            WriteImmutable(outputDirectory, ".patches/objects/" + encodedHash, encoded);
            entries.Add(new ChunkEntry(Chunking.Hash(chunk), chunk.Length, encodedHash, encoded.Length, useBrotli ? "br" : "raw"));
            if (entries.Count > 128 * 1024) throw new InvalidDataException("Too many patch chunks.");
        }
        var actual = Convert.ToHexString(fileHash.GetHashAndReset()).ToLowerInvariant();
        // The build is hashed during the same pass that produced the chunks, so a file changed
        // mid-run is rejected.
        if (actual != expectedHash) throw new InvalidDataException("Build changed after manifest creation.");
        var recipe = new ChunkRecipe("cosmos-gear-v1-64k-256k-1m", expectedSize, actual, entries);
        Protocol.Validate(recipe, expectedSize, actual);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(recipe, Protocol.Json);
        // Matches the 32 MiB recipe limit that PatchEngine enforces on references.
        if (bytes.Length > 32 * 1024 * 1024) throw new InvalidDataException("Recipe too large.");
        var relative = ".patches/recipes/" + actual + ".json";
        WriteImmutable(outputDirectory, relative, bytes);
        return new RecipeReference(relative, bytes.Length, Chunking.Hash(bytes));
    }
    private static void WriteImmutable(string root, string relativePath, byte[] bytes)
    {
        var target = Protocol.UnderRoot(root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Identical existing content is accepted, so duplicate chunks and re-runs are no-ops.
        // Different content under the same name throws.
        if (File.Exists(target))
        {
            if (new FileInfo(target).Length != bytes.Length || !File.ReadAllBytes(target).AsSpan().SequenceEqual(bytes))
                throw new InvalidDataException("Existing patch artifact has conflicting content.");
            return;
        }
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target))!);
        // Requires 256 MiB of free space beyond the artifact itself.
        if (drive.AvailableFreeSpace < bytes.Length + 256L * 1024 * 1024)
            throw new IOException("Insufficient space for patch artifacts.");
        // Writing to a temporary name and then moving keeps a partly written file from appearing
        // under the final name.
        var temporary = target + ".tmp"; File.WriteAllBytes(temporary, bytes); File.Move(temporary, target);
    }
}
