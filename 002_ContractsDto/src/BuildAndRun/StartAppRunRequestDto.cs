namespace Contracts.Dto.BuildAndRun;

public class StartAppRunRequestDto
{
    public string? ProjectName { get; set; }
    /// <summary>
    /// With both ids set, the task's secrets are fetched for the run.
    /// </summary>
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
    public bool ContinueAfterDevCertificateWarning { get; set; }
}

public class GetAppRunStatusRequestDto
{
    public string? ProjectName { get; set; }
}
