/*
 * Package ecosystems, npm or NuGet; Npm is zero, so it is the default.
 */
namespace Contracts.Domain.Enums;

public enum PackageEcosystem
{
    Npm,
    Nuget
}
