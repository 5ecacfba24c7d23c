using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cosmos.Patching;

public sealed record RecipeReference(string Path, long Size, string Sha256);
public sealed record ChunkEntry(string Sha256, int Size, string EncodedSha256, int EncodedSize, string Encoding);
public sealed record ChunkRecipe(string Algorithm, long Size, string Sha256, List<ChunkEntry> Chunks);
