using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Dto;

namespace App.Api.Managers;

public class HealthManager(IConfiguration configuration) : IManagerService
{
    public Task<HealthDto> GetHealth() =>
        Task.FromResult(new HealthDto { Status = HealthStatus.Healthy, AppName = configuration["AppName"] ?? string.Empty });
}
