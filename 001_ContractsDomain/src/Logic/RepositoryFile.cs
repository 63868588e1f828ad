/*
 * A repository file name paired with a description.
 */
using System.Text.Json.Serialization;

namespace Contracts.Domain.Logic;

public class RepositoryFile
{
    public string Name { get; set; } = null!;
    public string Description { get; set; } = null!;
}
