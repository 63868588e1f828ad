/*
 * User role with a fresh Guid id, an empty key, a name and a description.
 */
using System;

namespace Contracts.Domain.Logic.SystemContext;

public class UserType
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; }
    public string Description { get; set; }

    public UserType()
    {
    }

    /// <summary>
    /// Key is reassigned to empty, which matches its initializer.
    /// </summary>
    public UserType(string name, string description)
    {
        Key = string.Empty;
        Name = name;
        Description = description;
    }

    /// <summary>
    /// Unlike TermDefinition, this adds no trailing newline.
    /// </summary>
    public string ToReadableString()
    {
        return $"- {Name}: {Description}";
    }
}
