using System.Net.Sockets;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain;
using Contracts.Dto;
using Contracts.Dto.SemanticNavigation;
using Contracts.Dto.Tasks;
using Ignore;
using LibGit2Sharp;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

namespace App.Local.Managers
{
    /// <summary>
    /// Local-only Coding manager.
    /// Provides file tree and raw source files from the local filesystem.
    /// Uses Roslyn for semantic compilation and component dependency analysis.
    /// </summary>
    public partial class CodingManager : IManagerService
    {
        [InternalOnly]
        public async Task<List<ConfigDiffDto>> GetTaskConfigDiffs(Guid? projectId, Guid? taskId)
        {
            // A missing or empty project or task id returns an empty list without contacting the
            // cloud, so callers never see null.
            if (projectId == null || projectId == Guid.Empty || taskId == null || taskId == Guid.Empty) return new List<ConfigDiffDto>();

            var req = new TaskRequestDto { ProjectId = projectId.Value, TaskId = taskId.Value };
            try
            {
                // Only the config diffs of the fetched task are used; the three boolean flags are
                // passed as shown and their meaning lives in the accessor.
                var task = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto>("TaskManager", "GetTask", req, false, false, false);
                // A null task or null diff collection also yields an empty list rather than null.
                return task?.ConfigDiffs?.ToList() ?? new List<ConfigDiffDto>();
            }
            catch 
            {
                // Ignore errors from Cloud (e.g. if offline)
                return new List<ConfigDiffDto>();
            }
        }
    }
}
