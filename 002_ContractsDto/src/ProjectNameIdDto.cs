/*
 * Project and workspace identifiers with a name that has no default value.
 */
using System;

namespace Contracts.Dto
{
    public class ProjectNameIdDto
    {
        public Guid ProjectId { get; set; }

        public string ProjectName { get; set; }
        
        public Guid WorkspaceId { get; set; }
    }
}
