/*
 * Install outcome with success flag, message and normalized package list; the NuGet and npm result
 * objects and the resolved target project are nullable and stay null unless set.
 */
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class PackageManagerInstallResultDto
{
    public PackageEcosystem Ecosystem { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<PackageInstallPackageDto> NormalizedPackages { get; set; } = new();
    public AddNugetPackageResultDto? NugetResult { get; set; }
    public AddNpmPackageResultDto? NpmResult { get; set; }
    public string? ResolvedTargetProject { get; set; }
}
