/*
 * Pairs a list of lines with a nullable flag saying whether the new file ends with a newline; both
 * are set only through the constructor.
 */
using System.Collections.Generic;

namespace Contracts.Domain.Logic;

public class DiffParseResult
{
    public DiffParseResult(List<string> lines, bool? newFileEndsWithNewline)
    {
        Lines = lines;
        NewFileEndsWithNewline = newFileEndsWithNewline;
    }

    public List<string> Lines { get; }
    public bool? NewFileEndsWithNewline { get; }
}
