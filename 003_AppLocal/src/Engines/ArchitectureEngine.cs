using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;

namespace App.Local.Engines;

/// <summary>
/// Turns a parsed project folder into the two trees the client shows: the physical file tree and
/// the tree grouped by architecture (services and their layers, contracts, enums, front-end parts).
/// All file paths are relative to the project root with forward slashes.
/// </summary>
public class ArchitectureEngine
{
    /// <summary>
    /// The physical tree: one directory DTO per folder, files unmarked.
    /// </summary>
    public FileTreeDirectoryDto GetDtoFromDirectory(DirectoryNode directory) => new()
    {
        Name = directory.Name ?? string.Empty,
        Children = directory.Subdirectories.Select(GetDtoFromDirectory).ToList(),
        ChangedFiles = directory.Files.Select(f => ToFile(f.RelativePath ?? f.Name ?? string.Empty)).ToList()
    };

    /// <summary>
    /// Sets every file's DiffState from the changed-file map (keys are repository-relative paths);
    /// files not in the map get None. The tree is changed in place and returned.
    /// </summary>
    public FileTreeDirectoryDto MarkChangeFiles(FileTreeDirectoryDto tree, Dictionary<string, DiffType> changedFileMap)
    {
        var changes = new Dictionary<string, DiffType>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, diff) in changedFileMap)
            changes[Normalize(path)] = diff;

        Mark(tree);
        return tree;

        void Mark(FileTreeDirectoryDto dir)
        {
            foreach (var file in dir.ChangedFiles)
                file.DiffState = changes.TryGetValue(Normalize(file.FilePath), out var diff) ? diff : DiffType.None;
            foreach (var sub in dir.Children)
                Mark(sub);
        }
    }

    /// <summary>
    /// Sorts the project's files into the architecture model by the folders the system context
    /// names: C# files under a service's Managers/Engines/Accessors/Utilities folders, the contract
    /// folders (Enums, Database, Logic, Dto), and the React views, stores and components.
    /// </summary>
    public ArchitectureModel GetArchitectureModelFromDirectory(DirectoryNode directory, GlobalSystemContext global)
    {
        var model = new ArchitectureModel();
        foreach (var service in global.Services)
            model.Services[service.Name] = new ServiceArchitecture();

        foreach (var path in AllFiles(directory))
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            var name = Path.GetFileNameWithoutExtension(path);
            var cls = new Class { Name = name, FilePath = path };

            if (ext == ".cs")
            {
                var service = global.Services.FirstOrDefault(s =>
                    Under(path, s.ManagersRelative) || Under(path, s.EnginesRelative) ||
                    Under(path, s.AccessorsRelative) || Under(path, s.UtilitiesRelative));
                if (service != null)
                {
                    var arch = model.Services[service.Name];
                    if (Under(path, service.ManagersRelative)) arch.Managers.Add(new Manager { Class = cls });
                    else if (Under(path, service.EnginesRelative)) arch.Engines.Add(new Engine { Class = cls });
                    else if (Under(path, service.AccessorsRelative)) arch.Accessors.Add(new Accessor { Class = cls });
                    else arch.Utilities.Add(new Utility { Class = cls });
                }
                else if (Under(path, global.EnumsDirRelative))
                    model.Enums.Add(new Contracts.Domain.Logic.Enum { Name = name, FilePath = path });
                else if (Under(path, global.DatabaseDirRelative))
                    model.Contracts.Add(new Contract { Kind = ContractKind.Database, Class = cls });
                else if (Under(path, global.LogicDirRelative))
                    model.Contracts.Add(new Contract { Kind = ContractKind.Logic, Class = cls });
                else if (Under(path, global.DtosDirRelative))
                    model.Contracts.Add(new Contract { Kind = ContractKind.Dto, Class = cls });
            }
            else if (ext is ".ts" or ".tsx")
            {
                if (Under(path, global.ReactViewsRelative)) model.Views.Add(new View { Name = name, FilePath = path });
                else if (Under(path, global.ReactStoresRelative)) model.Stores.Add(new Store { Name = name, FilePath = path });
                else if (Under(path, global.ReactComponentsRelative)) model.Components.Add(new Component { Name = name, FilePath = path });
            }
        }

        return model;
    }

    /// <summary>
    /// The architecture tree: one folder per service with its layers, then Contracts (by kind),
    /// Enums, Views, Stores and Components. Empty groups are left out.
    /// </summary>
    public FileTreeDirectoryDto GetProjectFileTreeFromArchitectureModel(ArchitectureModel model, string projectRoot)
    {
        var root = new FileTreeDirectoryDto { Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(projectRoot)) };

        foreach (var (serviceName, arch) in model.Services)
        {
            AddGroup(root, serviceName,
                ("Managers", arch.Managers.Select(m => m.Class.FilePath)),
                ("Engines", arch.Engines.Select(e => e.Class.FilePath)),
                ("Accessors", arch.Accessors.Select(a => a.Class.FilePath)),
                ("Utilities", arch.Utilities.Select(u => u.Class.FilePath)));
        }

        AddGroup(root, "Contracts",
            ("Database", model.Contracts.Where(c => c.Kind == ContractKind.Database).Select(c => c.Class.FilePath)),
            ("Logic", model.Contracts.Where(c => c.Kind == ContractKind.Logic).Select(c => c.Class.FilePath)),
            ("Dto", model.Contracts.Where(c => c.Kind == ContractKind.Dto).Select(c => c.Class.FilePath)));
        AddGroup(root, null, ("Enums", model.Enums.Select(e => e.FilePath)));
        AddGroup(root, null,
            ("Views", model.Views.Select(v => v.FilePath)),
            ("Stores", model.Stores.Select(s => s.FilePath)),
            ("Components", model.Components.Select(c => c.FilePath)));

        return root;
    }

    /// <summary>
    /// Adds the non-empty sections under a folder named <paramref name="groupName"/>, or straight
    /// under <paramref name="root"/> when it is null; a group with no files is not added.
    /// </summary>
    private static void AddGroup(FileTreeDirectoryDto root, string? groupName, params (string Name, IEnumerable<string> Paths)[] sections)
    {
        var parent = groupName == null ? root : new FileTreeDirectoryDto { Name = groupName };
        foreach (var (name, paths) in sections)
        {
            var files = paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).Select(ToFile).ToList();
            if (files.Count > 0)
                parent.Children.Add(new FileTreeDirectoryDto { Name = name, ParentDirectory = parent, ChangedFiles = files });
        }

        if (groupName != null && parent.Children.Count > 0)
        {
            parent.ParentDirectory = root;
            root.Children.Add(parent);
        }
    }

    private static FileTreeFileDto ToFile(string relativePath) => new()
    {
        Name = Path.GetFileName(relativePath),
        FilePath = relativePath,
        DiffState = DiffType.None
    };

    private static IEnumerable<string> AllFiles(DirectoryNode node) =>
        node.Files.Select(f => Normalize(f.RelativePath))
            .Concat(node.Subdirectories.SelectMany(AllFiles));

    private static bool Under(string path, string? folder)
    {
        var dir = Normalize(folder);
        return dir.Length > 0 && path.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string? path) => (path ?? string.Empty).Replace('\\', '/').Trim('/');
}
