/*
 * Paged runtime-log query with an optional UTC window and an optional resume cursor. MaxEntries is
 * 500 unless the caller sets it.
 */
namespace Contracts.Dto.Environments;

public class GetZensaVexCloudRuntimeLogsRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public DateTime? StartUtc { get; set; }
    public DateTime? EndUtc { get; set; }
    public string? AfterCursor { get; set; }
    public int MaxEntries { get; set; } = 500;
}
