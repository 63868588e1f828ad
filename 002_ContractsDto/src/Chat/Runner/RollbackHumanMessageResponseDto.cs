/*
 * Separates whether the call succeeded from whether a rollback actually happened.
 */
namespace Contracts.Dto.Chat.Runner;
public class RollbackHumanMessageResponseDto
{
    public bool Success { get; set; }
    public bool DidRollback { get; set; }
    public string? ErrorMessage { get; set; }
}
