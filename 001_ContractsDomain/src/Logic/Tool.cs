/*
 * Tool description whose Name is a ToolType value, with an id, a description, input parameters
 * that start empty, and a response string.
 */
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class Tool
{
    public string Id { get; set; }
    public ToolType Name { get; set; }
    public string Description { get; set; }
    public List<ToolParameter> InputParameters { get; set; } = [];
    public string Response { get; set; }
}
