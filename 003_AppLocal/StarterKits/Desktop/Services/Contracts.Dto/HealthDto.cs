using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class HealthDto
{
    public HealthStatus Status { get; set; }
    public string AppName { get; set; } = string.Empty;
}
