/*
 * Attaches one description string to a class, struct or property; it may appear only once per
 * target and is inherited.
 */
using System;

namespace Contracts.Domain.Logic;

[System.AttributeUsage(
    System.AttributeTargets.Class |
    System.AttributeTargets.Struct |
    System.AttributeTargets.Property,
    AllowMultiple = false,
    Inherited = true)]
public sealed class SchemaDescriptionAttribute : Attribute
{
    public SchemaDescriptionAttribute(string description)
    {
        Description = description;
    }

    public string Description { get; }
}
