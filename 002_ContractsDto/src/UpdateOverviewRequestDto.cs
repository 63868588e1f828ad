/*
 * Sets a project's overview text; here Overview is nullable, unlike in the tool-call form.
 */
namespace Contracts.Dto;

public class UpdateOverviewRequestDto
{
    public Guid ProjectId { get; set; }
    public string? Overview { get; set; }
}
