namespace Contracts.Dto;

/// <summary>
/// Person or actor profile within the organization-context graph.
/// </summary>
public class OrganizationPersonDto
{
    /// <summary>
    /// Identifier other entries use to refer to this person, separate from the display name.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string DetailsMarkdown { get; set; } = string.Empty;
}
