/*
 * Maps a project's flavor between web and Electron desktop. Web and Desktop build a fresh instance
 * on each access, so callers can change the result without affecting others. FromEntity copies
 * both flags from the entity.
 */
using Contracts.Domain.Database;

namespace Contracts.Dto.Projects;

public class ProjectFlavorDto
{
    /// <summary>
    /// A freshly constructed instance is web unless a caller overwrites it.
    /// </summary>
    public bool IsWeb { get; set; } = true;

    public bool IsDesktopElectron { get; set; }

    public static ProjectFlavorDto Web => new()
    {
        IsWeb = true,
        IsDesktopElectron = false
    };

    public static ProjectFlavorDto Desktop => new()
    {
        IsWeb = false,
        IsDesktopElectron = true
    };

    public static ProjectFlavorDto FromEntity(ProjectFlavor? flavor)
    {
        // A missing flavor falls back to the web preset.
        if (flavor == null)
        {
            return Web;
        }

        return new ProjectFlavorDto
        {
            IsWeb = flavor.IsWeb,
            IsDesktopElectron = flavor.IsDesktopElectron
        };
    }
}
