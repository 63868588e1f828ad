/*
 * Named tool input with a runtime Type and a value, where IsRequired defaults to true.
 */
using System;

namespace Contracts.Domain.Logic;

public class ToolParameter
{
    public string Name { get; set; }
    public string Description { get; set; }
    public Type Type { get; set; }
    public bool IsRequired { get; set; } = true;
    public object Value { get; set; }
}
