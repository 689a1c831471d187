// Stand-in for NxReader.Core: the digest contract the host defines.
using NxReader.Core.Models;

namespace NxReader.Core.Contracts;

public interface IReaderDigestProvider
{
    Task<ReaderDigest?> GetAsync(string bookId, int chapterIndex, CancellationToken ct = default);
    Task<ReaderDigest?> GenerateAsync(ReaderDigestGenerateRequest request, CancellationToken ct = default);
}
