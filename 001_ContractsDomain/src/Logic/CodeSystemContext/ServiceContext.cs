/*
 * One buildable service: its name, its csproj path, and optional folder paths for managers,
 * engines, accessors and utilities. All of these are relative to the RootDir of the
 * GlobalSystemContext that each getter takes as an argument.
 */
namespace Contracts.Domain.Logic.CodeSystemContext
{
    /// <summary>
    /// Represents a buildable service in the system (had own csproj)
    /// </summary>
    public class ServiceContext
    {
        /// <summary>
        /// A placeholder only, since the constructor always overwrites it.
        /// </summary>
        public string Name { get; set; } = "UnknownService";

        public string CsprojRelative { get; set; }

        public string ManagersRelative { get; set; }
        public string EnginesRelative { get; set; }
        public string AccessorsRelative { get; set; }
        public string UtilitiesRelative { get; set; }

        public ServiceContext(string name, string csprojRelative)
        {
            Name = name;
            CsprojRelative = csprojRelative;
        }

        /// <summary>
        /// Has no guard, unlike the folder getters, so a null CsprojRelative makes Path.Combine
        /// throw.
        /// </summary>
        public string GetCsprojFullPath(GlobalSystemContext global)
        {
            return Path.Combine(global.RootDir, CsprojRelative);
        }

        /// <summary>
        /// Returns null when the relative path is null or empty; without that check an empty path
        /// would make Path.Combine return RootDir itself. For example, "/repo" with "Svc/Managers"
        /// gives "/repo/Svc/Managers".
        /// </summary>
        public string? GetManagersFullPath(GlobalSystemContext global)
        {
            if (!string.IsNullOrEmpty(ManagersRelative))
            {
                return Path.Combine(global.RootDir, ManagersRelative);
            }

            return null;
        }

        /// <summary>
        /// Uses the same null-or-empty check as GetManagersFullPath.
        /// </summary>
        public string? GetEnginesFullPath(GlobalSystemContext global)
        {
           if (!string.IsNullOrEmpty(EnginesRelative))
            {
                return Path.Combine(global.RootDir, EnginesRelative);
            }

            return null;
         }

        /// <summary>
        /// Same check: a missing accessors folder yields null, not RootDir.
        /// </summary>
        public string? GetAccessorsFullPath(GlobalSystemContext global)
        {
           if (!string.IsNullOrEmpty(AccessorsRelative))
            {
                return Path.Combine(global.RootDir, AccessorsRelative);
            }

            return null;
        }

        /// <summary>
        /// Same check again for the utilities folder.
        /// </summary>
        public string? GetUtilitiesFullPath(GlobalSystemContext global)
        {
           if (!string.IsNullOrEmpty(UtilitiesRelative))
            {
                return Path.Combine(global.RootDir, UtilitiesRelative);
            }

            return null;
        }
    }
}
