/*
 * Holds a Gitea environment's name, empty by default.
 */
namespace Contracts.Domain.Logic.ApplicationResources;

public class GiteaEnvironment
{
    public string Name { get; set; } = string.Empty;
}
