using System;

namespace Contracts.Dto
{
    /// <summary>
    /// Represents the unique identifier of a project.
    /// </summary>
    public class ProjectIdDto
    {
        /// <summary>
        /// Sole field; Guid.Empty is sent when a body omits it.
        /// </summary>
        public Guid ProjectId { get; set; }
    }
}
