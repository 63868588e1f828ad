/*
 * A folder tree node with a description, files and subfolders. Both lists start null and must be
 * assigned before use.
 */
using System.Collections.Generic;

namespace Contracts.Domain.Logic;

public class RepositoryFolder
{
    public string Name { get; set; } = null!;
    public string Description { get; set; } = null!;

    public IList<RepositoryFile> Files { get; set; } = null!;
    public IList<RepositoryFolder> Subdirectories { get; set; } = null!;
}
