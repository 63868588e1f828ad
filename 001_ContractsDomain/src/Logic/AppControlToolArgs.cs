/*
 * Carries two optional counts for an app-control tool; null means not supplied.
 */
namespace Contracts.Domain.Logic;

public class AppControlToolArgs
{
    public int? ConsoleCount { get; set; }
    public int? NetworkCount { get; set; }
}
