/*
 * Patches text in memory: ApplyUnifiedDiff normalizes the file's line endings, cleans the diff
 * with PrepareDiffLines, parses it into hunks with ParseHunks, and replays them with ApplyHunks
 * before restoring the newline style and final newline. ApplyHunks keeps a single cursor into the
 * original lines that never moves back, so hunks are expected in file order. Each hunk is placed
 * by LocateHunkStart, which may move it away from its header line when its context and removed
 * lines are found elsewhere. Line comparisons ignore trailing and leading whitespace, and the
 * errors raised here are InvalidOperationExceptions with localized text, often extended with
 * nearby lines.
 */
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using System.Globalization;
using System.Text.RegularExpressions;

#nullable enable

namespace App.Local.Engines;

/// <summary>
/// Applies textual unified diff patches to an in-memory representation of a file,
/// returning the patched content without writing to disk.
/// </summary>
public class UnifiedDiffEngine
{
    public UnifiedDiffEngine(LocalizerFactory localizerFactory)
    {
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Captures original start, original length, new start and new length; both lengths are
    /// optional. The pattern is not anchored, so text after the closing @@ is allowed.
    /// </summary>
    private static readonly Regex HunkHeaderRegex = new(
        @"@@ -(\d+)(?:,(\d+))? \+(\d+)(?:,(\d+))? @@",
        RegexOptions.Compiled);

    /// <summary>
    /// Number of lines on each side of a hunk's declared start that LocateHunkStart scans before
    /// trying a whole-file search.
    /// </summary>
    private const int ContextSearchRadius = 40;
    private const bool IgnoreTrailingWhitespace = true;

    /// <summary>
    /// filePath appears only in error messages; nothing is read from or written to it.
    /// </summary>
    public string ApplyUnifiedDiff(string originalContent, string diff, string filePath)
    {
        var t = _localizerFactory.Create();
        // A blank or whitespace-only diff returns the original text untouched, line endings
        // included.
        if (string.IsNullOrWhiteSpace(diff))
            return originalContent;

        // All work is done on \n-only text; newline remembers whether the file used \r\n anywhere
        // so the result can be rejoined in that style.
        var normalizedContent = NormalizeNewLines(originalContent, out var hadTrailingNewLine, out var newline);
        // A file ending in a newline yields a final empty element ("a\nb\n" gives a, b and an
        // empty string), so the later Join reproduces that newline.
        var originalLines = SplitIntoLines(normalizedContent, hadTrailingNewLine);

        var diffPayload = PrepareDiffLines(diff);
        // ParseHunks ignores everything before the first @@ line, so parsing does not depend on
        // ---/+++ headers being present.
        var hunks = ParseHunks(diffPayload.Lines, filePath, t);
        if (hunks.Count == 0)
        {
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_NoHunks), filePath)
            + "\nDetails: No '@@ ... @@' hunks were parsed from the diff input."
            + "\nTip: Ensure the diff has '---'/'+++' headers and '@@ -a,b +c,d @@' hunk headers, and that it targets the current version of the file.");
        }

        var resultLines = ApplyHunks(originalLines, hunks, filePath, t);
        // Every line is rejoined with the detected newline, so a file with mixed endings comes
        // back uniformly \r\n.
        var patched = string.Join(newline, resultLines);

        // The diff's own end-of-file marker wins. It is null when the diff has no marker or no +
        // lines, and then the original file's trailing newline is kept, or added to an empty file.
        var resolvedNewLine = diffPayload.NewFileEndsWithNewline ?? (hadTrailingNewLine || originalLines.Count == 0);
        // Example: with original "x" lacking a final newline and a diff that only adds "+y" with
        // no marker, the value is null ?? (false || false). The result "x\ny" therefore gets no
        // newline. An original ending in a newline, under a diff whose last + line carries the
        // marker, loses one trailing newline instead.
        if (resolvedNewLine && !patched.EndsWith(newline, StringComparison.Ordinal))
        {
            patched += newline;
        }
        else if (!resolvedNewLine && patched.EndsWith(newline, StringComparison.Ordinal))
        {
            patched = patched[..^newline.Length];
        }

        return patched;
    }

    /// <summary>
    /// Walks the original lines once with currentIndex. Unchanged lines up to each hunk's start are
    /// copied; within the hunk, context and added lines are emitted while removed lines are
    /// skipped. Whatever follows the last hunk is copied at the end.
    /// </summary>
    private static List<string> ApplyHunks(List<string> originalLines, List<DiffHunk> hunks, string filePath, ILocalizer t)
    {
        var output = new List<string>();
        int currentIndex = 0;

        foreach (var hunk in hunks)
        {
            // Unified diff line numbers are 1-based, and a start of 0 (new file) is clamped to
            // index 0. A hunk with no original lines ("-N,0") inserts after line N.
            int expectedStartIndex = hunk.OriginalLength == 0 ? hunk.OriginalStart : Math.Max(hunk.OriginalStart - 1, 0);
            // The note is used only to enrich a later mismatch error; a relocation that applies
            // cleanly is silent.
            var (startIndex, locateNote) = LocateHunkStart(originalLines, hunk, expectedStartIndex, currentIndex);
            if (startIndex < currentIndex)
            {
                throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_OverlapsPreviouslyAppliedHunks), filePath));
            }

            while (currentIndex < startIndex && currentIndex < originalLines.Count)
            {
                output.Add(originalLines[currentIndex]);
                currentIndex++;
            }

            // It's valid for a hunk to reference the end of file.
            if (startIndex > originalLines.Count)
            {
                // Example: a 10-line file without a final newline has Count 10, so a start index
                // of 10 appends at the end but 11 throws.
                throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_TargetsLineBeyondFile), filePath, hunk.OriginalStart, originalLines.Count));
            }

            int cursor = startIndex;
            int consumedOriginal = 0;
            int producedNew = 0;

            foreach (var line in hunk.Lines)
            {
                switch (line.Operation)
                {
                    case DiffOperation.Context:
                        if (cursor >= originalLines.Count)
                        {
                            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_ReferencesLineBeyondEnd), filePath, cursor + 1));
                        }
                        if (!LinesEqual(originalLines[cursor], line.Content))
                        {
                            var actualLine = originalLines[cursor];
                            throw new InvalidOperationException(
                                string.Format(t.T(LocalStringKey.UnifiedDiff_ContextLineMismatch), filePath, line.Content, cursor + 1)
                                + (locateNote == null ? "" : "\n" + locateNote)
                                + $"\nDetails: Hunk @@ -{hunk.OriginalStart},{hunk.OriginalLength} +{hunk.NewStart},{hunk.NewLength} @@"
                                + "\nExpected: " + line.Content
                                + "\nActual:   " + actualLine
                                + "\nNearby (file):\n" + FormatNearbyLines(originalLines, cursor, radius: 2)
                                + "\nTip: Regenerate the diff against the latest file contents and include a few unchanged context lines around the edit so the patch can be located reliably.");
                        }
                        // The file's own text is emitted, not the diff's, so whitespace that
                        // LinesEqual ignored keeps the file's form.
                        output.Add(originalLines[cursor]);
                        cursor++;
                        consumedOriginal++;
                        producedNew++;
                        break;

                    case DiffOperation.Removed:
                        if (cursor >= originalLines.Count)
                        {
                            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_DeleteLineBeyondFile), filePath, cursor + 1));
                        }
                        if (!LinesEqual(originalLines[cursor], line.Content))
                        {
                            var actualLine = originalLines[cursor];
                            throw new InvalidOperationException(
                                string.Format(t.T(LocalStringKey.UnifiedDiff_DeletionLineMismatch), filePath, line.Content, cursor + 1)
                                + (locateNote == null ? "" : "\n" + locateNote)
                                + $"\nDetails: Hunk @@ -{hunk.OriginalStart},{hunk.OriginalLength} +{hunk.NewStart},{hunk.NewLength} @@"
                                + "\nExpected deletion line: " + line.Content
                                + "\nActual file line:       " + actualLine
                                + "\nNearby (file):\n" + FormatNearbyLines(originalLines, cursor, radius: 2)
                                + "\nTip: The file likely changed since the diff was generated. Regenerate the diff against the current file, and include more context around the deleted lines.");
                        }
                        // A removed line advances the cursor without adding anything to the
                        // output.
                        cursor++;
                        consumedOriginal++;
                        break;

                    case DiffOperation.Added:
                        // Added text is taken verbatim from the diff.
                        output.Add(line.Content);
                        producedNew++;
                        break;

                    default:
                        throw new InvalidOperationException(t.T(LocalStringKey.UnifiedDiff_UnknownOperation));
                }
            }

            // Soft validations: honor counts only if they are consistent; otherwise, rely on content sequence
            if (hunk.OriginalLength != consumedOriginal)
            {
                // Header counts act only as a sanity check. A pure-add hunk under a ",0" header
                // consumes nothing and reaches neither error.
                if (hunk.OriginalLength == 0 && consumedOriginal == 0)
                {
                    // nothing mismatched per se
                }
                else if (consumedOriginal == 0 && hunk.OriginalLength > 0)
                {
                    // Example: a "-3,4" hunk whose body has only + lines consumed nothing and
                    // throws here, while a body that consumes 3 of the declared 4 lines is
                    // accepted.
                    throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_ExpectedToTouchOriginalLinesNoneMatched), filePath, hunk.OriginalLength));
                }
                // Otherwise, accept the actual consumption (more tolerant behavior)
            }

            if (hunk.NewLength != producedNew)
            {
                if (hunk.NewLength == 0 && producedNew == 0)
                {
                    // nothing mismatched per se
                }
                else if (producedNew == 0 && hunk.NewLength > 0)
                {
                    // Same rule for new lines, which count context lines too: a "+3,2" hunk made
                    // only of - lines produced nothing and throws.
                    throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_ExpectedToAddNewLinesNoneProvided), filePath, hunk.NewLength));
                }
                // Otherwise, accept the actual production (more tolerant behavior)
            }

            // The next hunk is placed at or after this position.
            currentIndex = cursor;
        }

        // Lines after the last hunk are copied unchanged, including the final empty element that
        // stands for a trailing newline.
        while (currentIndex < originalLines.Count)
        {
            output.Add(originalLines[currentIndex]);
            currentIndex++;
        }

        return output;
    }

    /// <summary>
    /// Determines where to start applying a hunk.
    /// 1) Search within ±<see cref="ContextSearchRadius"/> of the declared start, nearest first, for a position whose lines match all non-add diff entries.
    /// 2) Else, if the sequence of non-add diff entries appears exactly once anywhere after currentIndex, use that location.
    /// 3) Else, fall back to the declared start.
    /// </summary>
    private static (int index, string? note) LocateHunkStart(List<string> originalLines, DiffHunk hunk, int expectedIndex, int currentIndex)
    {
        // Only context and removed lines exist in the original file, so they alone form the
        // pattern to look for.
        var neededSequence = hunk.Lines
            .Where(l => l.Operation != DiffOperation.Added)
            .Select(l => l.Content)
            .ToList();

        if (neededSequence.Count == 0 || originalLines.Count == 0)
        {
            // Pure-add hunks or empty files fall back to the older tolerant behavior.
            return (Math.Max(expectedIndex, currentIndex), null);
        }

        // Search window around the expected start
        var min = Math.Max(currentIndex, Math.Max(0, expectedIndex - ContextSearchRadius));
        // The window ends where the whole pattern still fits, but never before min. Example:
        // expectedIndex 100, currentIndex 30, 200 lines and a 5-line pattern give min 60 and
        // maxForWindow 140.
        var maxForWindow = Math.Max(min, Math.Min(originalLines.Count - neededSequence.Count, expectedIndex + ContextSearchRadius));

        if (maxForWindow < min)
        {
            // Window is invalid; fall back to older tolerant behavior.
            return (Math.Max(expectedIndex, currentIndex), null);
        }

        // Candidates nearest the declared start are tried first, and the lower index wins ties, so
        // with expectedIndex 100 a match at 97 is preferred over one at 103.
        var searchOrder = Enumerable.Range(min, (maxForWindow - min) + 1)
            .OrderBy(i => Math.Abs(i - expectedIndex))
            .ThenBy(i => i);

        foreach (var idx in searchOrder)
        {
            if (SequenceMatches(originalLines, idx, neededSequence))
            {
                if (idx == expectedIndex)
                {
                    return (idx, null);
                }

                // Relocated
                return (idx, $"Hunk was relocated by context matching: declared start line {expectedIndex + 1}, matched at file line {idx + 1}.");
            }
        }

        // Fallback: global scan starting from currentIndex to detect a unique full-file match.
        var matches = new List<int>();
        // Reached only when the window had no match; scans from currentIndex to the last position
        // where the whole pattern fits.
        for (int idx = currentIndex; idx <= originalLines.Count - neededSequence.Count; idx++)
        {
            if (SequenceMatches(originalLines, idx, neededSequence))
            {
                matches.Add(idx);
                // Three matches are enough to show the match is not unique, so the scan stops
                // early.
                if (matches.Count > 2) break;
            }
        }

        if (matches.Count == 1)
        {
            var found = matches[0];
            if (found == expectedIndex)
            {
                return (found, null);
            }
            return (found, $"Hunk start line did not match declared line {expectedIndex + 1}. " +
                           $"A unique full-file context match was found at line {found + 1}, and the hunk was applied there.");
        }

        if (matches.Count == 0)
        {
            // Without a unique match the hunk stays at its declared start (or currentIndex if that
            // is later), and any mismatch ApplyHunks then reports carries this note.
            return (Math.Max(expectedIndex, currentIndex), $"Hunk could not be located by context matching near declared line {expectedIndex + 1} (±{ContextSearchRadius}), and no full-file context match was found.");
        }

        return (Math.Max(expectedIndex, currentIndex), $"Hunk could not be located by context matching near declared line {expectedIndex + 1} (±{ContextSearchRadius}). " +
                                                   $"Multiple full-file context matches were found, so the hunk was not relocated.");
    }

    /// <summary>
    /// Verifies that the original file lines from <paramref name="startIndex"/> exactly match the given sequence,
    /// honoring the whitespace policy.
    /// </summary>
    private static bool SequenceMatches(List<string> originalLines, int startIndex, List<string> sequence)
    {
        // A position where the pattern would run past the end of the file never matches, which
        // also covers an out-of-range lone candidate left by the window clamp.
        if (startIndex < 0 || startIndex + sequence.Count > originalLines.Count)
            return false;

        for (int i = 0; i < sequence.Count; i++)
        {
            if (!LinesEqual(originalLines[startIndex + i], sequence[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Trailing whitespace is always ignored. If the lines still differ, they are compared again
    /// with leading whitespace removed too, so "  foo" equals "foo". Two nulls are equal; a null
    /// and a string are not.
    /// </summary>
    private static bool LinesEqual(string? left, string? right)
    {
        // Defensive null handling
        left = left?.TrimEnd();
        right = right?.TrimEnd();

        if (string.Equals(left, right, StringComparison.Ordinal))
            return true;

        var leftTrimmed = left?.TrimStart();
        var rightTrimmed = right?.TrimStart();
        return string.Equals(leftTrimmed, rightTrimmed, StringComparison.Ordinal);
    }

    /// <summary>
    /// Scans for @@ headers and skips any text between hunks. Each hunk's body runs until the next
    /// @@ line, a ---, +++, *** or diff --git header, or the end of the diff.
    /// </summary>
    private static List<DiffHunk> ParseHunks(List<string> diffLines, string filePath, ILocalizer t)
    {
        var hunks = new List<DiffHunk>();
        var index = 0;

        while (index < diffLines.Count)
        {
            var line = diffLines[index];
            if (!line.StartsWith("@@", StringComparison.Ordinal))
            {
                index++;
                continue;
            }

            var match = HunkHeaderRegex.Match(line);
            if (!match.Success)
            {
                throw new InvalidOperationException(
                    string.Format(t.T(LocalStringKey.UnifiedDiff_MalformedHunkHeader), line, filePath)
                    + $"\nDetails: Invalid hunk header at diff line {index + 1}."
                    + "\nExpected: @@ -<start>[,<len>] +<start>[,<len>] @@\nExample:  @@ -10,7 +10,8 @@"
                    + "\nNearby (diff):\n" + FormatNearbyDiffLines(diffLines, index, radius: 3)
                    + "\nTip: Ensure the diff uses standard unified diff headers and includes numeric hunk ranges (no placeholders).");
            }

            int originalStart = ParseNumber(match.Groups[1].Value);
            int originalLength = ParseLength(match.Groups[2].Value);
            int newStart = ParseNumber(match.Groups[3].Value);
            int newLength = ParseLength(match.Groups[4].Value);

            var hunk = new DiffHunk(originalStart, originalLength, newStart, newLength);

            index++;
            while (index < diffLines.Count)
            {
                var current = diffLines[index];
                if (current.StartsWith("@@", StringComparison.Ordinal))
                {
                    // Stepping back one line lets the outer loop's index++ land on this line
                    // again, so the next header is processed rather than skipped.
                    index--;
                    break;
                }

                if (current.StartsWith("***", StringComparison.Ordinal) ||
                    current.StartsWith("--- ", StringComparison.Ordinal) ||
                    current.StartsWith("+++ ", StringComparison.Ordinal) ||
                    current.StartsWith("diff --git", StringComparison.Ordinal))
                {
                    index--;
                    break;
                }

                // PrepareDiffLines has already removed these markers; this keeps the parser from
                // rejecting one that still reaches here.
                if (current == "\\ No newline at end of file")
                {
                    index++;
                    continue;
                }

                // A completely empty line counts as an empty context line, which accepts diffs
                // whose blank context lines lost their leading space.
                if (current.Length == 0)
                {
                    hunk.Lines.Add(new DiffLine(DiffOperation.Context, string.Empty));
                    index++;
                    continue;
                }

                var prefix = current[0];
                var content = current.Length > 1 ? current[1..] : string.Empty;

                switch (prefix)
                {
                    case ' ':
                        hunk.Lines.Add(new DiffLine(DiffOperation.Context, content));
                        break;
                    case '-':
                        hunk.Lines.Add(new DiffLine(DiffOperation.Removed, content));
                        break;
                    case '+':
                        hunk.Lines.Add(new DiffLine(DiffOperation.Added, content));
                        break;
                    default:
                        // Any other first character is rejected, so stray text inside a hunk fails
                        // the whole patch.
                        throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_UnexpectedLinePrefix), prefix, filePath));
                }

                index++;
            }

            hunks.Add(hunk);
            index++;
        }

        return hunks;
    }

    /// <summary>
    /// Cleans the raw diff and works out the new file's final-newline state. Patch envelope lines
    /// and git index/diff lines are dropped, and each end-of-file marker is consumed and recorded.
    /// The remaining lines go to ParseHunks.
    /// </summary>
    private static DiffParseResult PrepareDiffLines(string diff)
    {
        var normalized = diff.Replace("\r\n", "\n");
        var rawLines = normalized.Split('\n');
        var lines = new List<string>();
        DiffOperation lastOperation = DiffOperation.Context;
        bool sawAdditionOrDeletion = false;
        bool? newFileEndsWithNewline = null;

        foreach (var raw in rawLines)
        {
            // Skip common patch management headers/markers from multipart representations
            if (raw.StartsWith("*** Begin Patch", StringComparison.Ordinal) ||
                raw.StartsWith("*** End Patch", StringComparison.Ordinal) ||
                raw.StartsWith("*** Update File:", StringComparison.Ordinal) ||
                raw.StartsWith("index ", StringComparison.Ordinal) ||
                raw.StartsWith("diff --git", StringComparison.Ordinal))
            {
                continue;
            }

            if (raw == "\\ No newline at end of file")
            {
                // The marker refers to the line just before it. After a + or context line the new
                // file has no final newline; after a - line only the old file lacks it.
                newFileEndsWithNewline = lastOperation == DiffOperation.Removed;
                continue;
            }

            lines.Add(raw);

            if (raw.Length > 0)
            {
                switch (raw[0])
                {
                    case '+':
                        lastOperation = DiffOperation.Added;
                        sawAdditionOrDeletion = true;
                        break;
                    case '-':
                        lastOperation = DiffOperation.Removed;
                        break;
                    case ' ':
                        lastOperation = DiffOperation.Context;
                        break;
                    default:
                        lastOperation = DiffOperation.Context;
                        break;
                }
            }
            else
            {
                lastOperation = DiffOperation.Context;
            }
        }

        // Drop trailing empty strings caused by the split operation.
        while (lines.Count > 0 && lines[^1].Length == 0)
        {
            // Only empty lines at the very end are removed; blank lines between other lines are
            // kept and later read as empty context lines.
            lines.RemoveAt(lines.Count - 1);
        }

        bool? resolvedNewline = sawAdditionOrDeletion ? newFileEndsWithNewline : null;
        return new DiffParseResult(lines, resolvedNewline);
    }

    private static List<string> SplitIntoLines(string content, bool hadTrailingNewLine)
    {
        // Empty content yields zero lines, which ApplyUnifiedDiff then treats as a file that
        // should end with a newline unless the diff says otherwise.
        if (string.IsNullOrEmpty(content))
            return new List<string>();

        var lines = content.Split('\n').ToList();

        if (lines.Count == 1 && lines[0].Length == 0 && !hadTrailingNewLine)
            return new List<string>();

        return lines;
    }

    /// <summary>
    /// Builds an excerpt of up to radius lines on each side of index, clipped to the list, numbered
    /// 1-based and right-aligned to five characters, e.g. "   12: text".
    /// </summary>
    private static string FormatNearbyLines(List<string> lines, int index, int radius = 2)
    {
        if (lines.Count == 0) return string.Empty;
        var start = Math.Max(0, index - radius);
        var end = Math.Min(lines.Count - 1, index + radius);
        var nearby = new List<string>();
        for (int i = start; i <= end; i++)
        {
            nearby.Add($"{i + 1,5}: {lines[i]}");
        }
        return string.Join("\n", nearby);
    }

    private static string FormatNearbyDiffLines(List<string> lines, int index, int radius = 3)
    {
        if (lines.Count == 0) return string.Empty;
        var start = Math.Max(0, index - radius);
        var end = Math.Min(lines.Count - 1, index + radius);
        var nearby = new List<string>();
        for (int i = start; i <= end; i++)
        {
            // The offending diff line is flagged with ">" so it stands out in the excerpt.
            var marker = i == index ? ">" : " ";
            nearby.Add($"{marker}{i + 1,5}: {lines[i]}");
        }
        return string.Join("\n", nearby);
    }

    private static string NormalizeNewLines(string content, out bool hadTrailingNewLine, out string newline)
    {
        // A single \r\n anywhere makes the whole result use \r\n; otherwise \n is used.
        newline = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var normalized = content.Replace("\r\n", "\n");
        // Checked after normalization, so "a\r\n" counts as ending in a newline.
        hadTrailingNewLine = normalized.EndsWith('\n');
        return normalized;
    }

    /// <summary>
    /// Numbers that overflow int are clamped to its range, so "99999999999" gives int.MaxValue. An
    /// empty or unparseable value gives 0, including digit strings too long even for long.
    /// </summary>
    private static int ParseNumber(string value)
    {
        if (string.IsNullOrEmpty(value))
            return 0;
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longParsed))
        {
            if (longParsed > int.MaxValue)
                return int.MaxValue;
            if (longParsed < int.MinValue)
                return int.MinValue;
            return (int)longParsed;
        }
        return 0;
    }

    /// <summary>
    /// A missing length becomes 1; a zero length stays 0. For example "@@ -0,0 +1,3 @@" gives
    /// OriginalLength 0.
    /// </summary>
    private static int ParseLength(string value)
    {
        if (string.IsNullOrEmpty(value))
            return 1;
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            return Math.Max(0, parsed);
        // A length too large for int is clamped to int.MaxValue; a value that fits neither type
        // falls back to 1.
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var longParsed))
        {
            if (longParsed <= 0)
                return 0;
            if (longParsed > int.MaxValue)
                return int.MaxValue;
            return (int)longParsed;
        }
        return 1;
    }

    /// <summary>
    /// ApplyUnifiedDiff uses this to create a localizer per call; the static helpers receive that
    /// localizer as t.
    /// </summary>
    private readonly LocalizerFactory _localizerFactory;
}
