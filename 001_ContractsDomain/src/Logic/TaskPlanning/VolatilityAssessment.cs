/*
 * Scores a concern on time and tenant volatility as integers, with a rationale.
 */
namespace Contracts.Domain.Logic.TaskPlanning;

public class VolatilityAssessment
{
    public string Concern { get; set; } = string.Empty;
    public int TimeVolatility { get; set; }
    public int TenantVolatility { get; set; }
    public string Rationale { get; set; } = string.Empty;
}
