/*
 * Single markdown overview text, empty string unless the caller assigns one.
 */
namespace Contracts.Dto;

public class UpdateOwnerSoftwareDefinitionOverviewRequestDto
{
    public string OverviewMarkdown { get; set; } = string.Empty;
}
