/*
 * Carries a project name and id plus an optional task id.
 */
namespace Contracts.Dto;

public class InitiateCodingChatDto
{
    public string ProjectName { get; set; }
    public Guid ProjectId { get; set; }
    public Guid? TaskId { get; set; }
}
