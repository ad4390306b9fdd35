/*
 * Pairs a ProofOfWork with its iteration count and elapsed duration.
 */
namespace BraviVex.Spam;

public sealed record ProofOfWorkResult
{
    public required ProofOfWork Proof { get; init; }

    public required long Iterations { get; init; }

    public required TimeSpan Duration { get; init; }
}
