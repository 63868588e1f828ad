/*
 * Asks to commit a named project's changes with a message and the author's name and email.
 */
namespace Contracts.Dto;

public class CommitChangesRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string CommitMessage { get; set; } = string.Empty;
    public string AuthorName { get; set; } = string.Empty;
    public string AuthorEmail { get; set; } = string.Empty;
}
