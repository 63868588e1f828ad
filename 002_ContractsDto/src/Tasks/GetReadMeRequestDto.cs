namespace Contracts.Dto.Tasks;

/// <summary>
/// Sits in the Tasks namespace even though the file is under Projects.
/// </summary>
public class GetReadMeRequestDto
{
    public Guid ProjectId { get; set; }
}
