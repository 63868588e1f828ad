/*
 * Result of project creation: a success flag, the project id and name, and an optional error.
 */
namespace Contracts.Domain.Logic;

public class CreateProjectResponse
{
    public bool Success { get; set; }
    public string ProjectId { get; set; }
    public string ProjectName { get; set; }
    public string? ErrorMessage { get; set; }
}
