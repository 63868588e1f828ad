/*
 * Name and description pair; the parameterless constructor leaves both null, while the other sets
 * them.
 */
namespace Contracts.Domain.Logic.SystemContext;

public class Resource
{
    public string Name { get; set; }
    public string Description { get; set; }

    public Resource()
    {
    }

    public Resource(string name, string description)
    {
        Name = name;
        Description = description;
    }
}
