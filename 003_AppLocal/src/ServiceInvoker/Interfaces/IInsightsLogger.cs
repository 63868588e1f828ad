namespace App.ServiceInvoker.Interfaces;

/// <summary>Receives the record of each call the invoker serves.</summary>
public interface IInsightsLogger
{
    Task LogInvocation(Contracts.Dto.LogInvocationRequestDto request);
}
