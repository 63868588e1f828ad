/*
 * Forwards invocation logs to the cloud InsightsManager and, when that call throws, returns a
 * success result carrying a localized "skipped" message instead. The explicit IInsightsLogger
 * method routes through the public one, so both entry points share this fallback.
 */
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;

namespace App.Local.Managers;

public class LocalInsightsManager : App.ServiceInvoker.Interfaces.IManagerService, App.ServiceInvoker.Interfaces.IInsightsLogger
{
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly LocalizerFactory _localizerFactory;

    public LocalInsightsManager(CloudServiceAccessor cloudServiceAccessor, LocalizerFactory localizerFactory)
    {
        _cloudServiceAccessor = cloudServiceAccessor;
        _localizerFactory = localizerFactory;
    }

    [InternalOnly]
    public async Task<Contracts.Dto.OperationResultDto> LogInvocation(Contracts.Dto.LogInvocationRequestDto request)
    {
        // Created before the try so the fallback message is available; an exception here is not
        // caught.
        var t = await _localizerFactory.CreateAsync();
        try
        {
            return await _cloudServiceAccessor.InvokeCloudMethodAsync<Contracts.Dto.OperationResultDto>("InsightsManager", "LogInvocation", request, false, true, true);
        }
        catch
        {
            // Success stays true, so callers see an unreachable cloud as a skip, not an error.
            return new Contracts.Dto.OperationResultDto { Success = true, Message = t.T(LocalStringKey.Common_SkippedForwardingToCloud) };
        }
    }

    async Task App.ServiceInvoker.Interfaces.IInsightsLogger.LogInvocation(Contracts.Dto.LogInvocationRequestDto request)
    {
        // The result is discarded.
        await LogInvocation(request);
    }
}
