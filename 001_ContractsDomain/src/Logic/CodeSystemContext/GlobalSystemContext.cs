/*
 * Describes a code base for scanning: a root directory, relative paths to the solution, the domain
 * and DTO projects, source folders and React frontend folders, plus a list of per-service
 * contexts. Each getter joins RootDir with one relative path through Path.Combine, and
 * ServiceContext resolves its own paths against the same RootDir.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.CodeSystemContext
{
    /// <summary>
    /// Global scan context for API, workers, MCPs, and React frontend.
    /// All paths are relative to RootDir.
    /// </summary>
    public class GlobalSystemContext
    {
        public string RootDir { get; set; }

        /// <summary>
        /// Only RootDir is set by the constructor; this path and the other relative paths stay null
        /// until assigned.
        /// </summary>
        public string SolutionRelative { get; set; }

        public string ContractsDomainProjRelative { get; set; }
        public string ContractsDomainDirRelative { get; set; }
        public string ContractsDtoProjRelative { get; set; }

        public string EnumsDirRelative { get; set; }
        public string LogicDirRelative { get; set; }
        public string DatabaseDirRelative { get; set; }

        public string DtosDirRelative { get; set; }

        public string ReactRootRelative { get; set; }

        public string TsOutputRelative { get; set; }
        public string ReactViewsRelative { get; set; }
        public string ReactStoresRelative { get; set; }
        public string ReactComponentsRelative { get; set; }

        public List<ServiceContext> Services { get; set; } = new List<ServiceContext>();

        public GlobalSystemContext(string rootDir)
        {
            RootDir = rootDir;
        }

        /// <summary>
        /// Path.Combine throws ArgumentNullException while the relative path is null, and returns
        /// the second part alone if it is rooted. For example, RootDir "/repo" with
        /// SolutionRelative "App.sln" gives "/repo/App.sln", while "/other/App.sln" would drop
        /// RootDir. The other getters below behave the same way.
        /// </summary>
        public string GetSolutionFullPath()
        {
            return Path.Combine(RootDir, SolutionRelative);
        }

        public string GetDomainProjFullPath()
        {
            return Path.Combine(RootDir, ContractsDomainProjRelative);
        }

        public string GetDtoProjFullPath()
        {
            return Path.Combine(RootDir, ContractsDtoProjRelative);
        }

        public string GetEnumsFullPath()
        {
            return Path.Combine(RootDir, EnumsDirRelative);
        }

        public string GetDtosFullPath()
        {
           return Path.Combine(RootDir, DtosDirRelative);
        }

        public string GetReactRoot()
        {
            return Path.Combine(RootDir, ReactRootRelative);
        }

        public string GetTsOutputDir()
        {
            return Path.Combine(RootDir, TsOutputRelative);
        }

        public string GetReactViewsDir()
        {
            return Path.Combine(RootDir, ReactViewsRelative);
        }

        public string GetReactStoresDir()
        {
           return Path.Combine(RootDir, ReactStoresRelative);
        }
    }
}
