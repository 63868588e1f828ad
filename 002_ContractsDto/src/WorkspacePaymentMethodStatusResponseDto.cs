/*
 * Reports success, a message, and whether one workspace has a valid payment method.
 */
namespace Contracts.Dto;

public class WorkspacePaymentMethodStatusResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public Guid WorkspaceId { get; set; }
    public bool HasValidPaymentMethod { get; set; }
}
