/*
 * Install request naming an ecosystem, project and optional target project, with a package list
 * starting empty.
 */
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class PackageManagerInstallRequestDto
{
    public PackageEcosystem Ecosystem { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string? TargetProject { get; set; }
    public List<PackageInstallPackageDto> Packages { get; set; } = new();
}
