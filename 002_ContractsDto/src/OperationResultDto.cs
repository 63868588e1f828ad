namespace Contracts.Dto;

/// <summary>
/// Generic response for chat operations that can succeed or fail
/// </summary>
public class OperationResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }

    /// <summary>
    /// Failure requires a message; SuccessResult makes it optional and leaves it null by default.
    /// </summary>
    public static OperationResultDto Failure(string message)
    {
        return new OperationResultDto { Success = false, Message = message };
    }

    /// <summary>
    /// Named SuccessResult because a method cannot share the name of the Success property.
    /// </summary>
    public static OperationResultDto SuccessResult(string? message = null)
    {
        return new OperationResultDto { Success = true, Message = message };
    }
}
