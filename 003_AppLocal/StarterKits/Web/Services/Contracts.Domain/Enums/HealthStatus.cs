namespace Contracts.Domain.Enums;

public enum HealthStatus
{
    Healthy,
    Unhealthy
}
