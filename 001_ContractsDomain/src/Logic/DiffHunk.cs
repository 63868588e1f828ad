/*
 * Holds one hunk's start positions and lengths on the original and new side, which are fixed at
 * construction, plus a line list that starts empty and is filled after creation.
 */
using System.Collections.Generic;

namespace Contracts.Domain.Logic;

public class DiffHunk
{
    public DiffHunk(int originalStart, int originalLength, int newStart, int newLength)
    {
        OriginalStart = originalStart;
        OriginalLength = originalLength;
        NewStart = newStart;
        NewLength = newLength;
    }

    public List<DiffLine> Lines { get; } = new List<DiffLine>();

    public int OriginalStart { get; }
    public int OriginalLength { get; }
    public int NewStart { get; }
    public int NewLength { get; }
}
