using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Contracts.Dto;
using App.Local.Accessors;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using App.Local.Utilities.I18n;

namespace App.Local.Engines;

public class PackageManagementEngine
{
    private readonly FileSystemAccessor _fileSystemAccessor;
    private readonly NpmRegistryAccessor _npmRegistryAccessor;
    private readonly NugetRegistryAccessor _nugetRegistryAccessor;
    private readonly NodeProcessAccessor _nodeProcessAccessor;
    private readonly LocalizerFactory _localizerFactory;
    /// <summary>
    /// Replacement text written over any string longer than MaxLeafStringChars; the original
    /// content is lost in the returned object.
    /// </summary>
    private const string LargeContentPlaceholder = "large content, removed to reduce context usage";
    /// <summary>
    /// Strict upper bound on kept string length: a string of exactly 4000 characters stays, while
    /// one of 4001 is replaced by LargeContentPlaceholder.
    /// </summary>
    private const int MaxLeafStringChars = 4000;

    public PackageManagementEngine(
        FileSystemAccessor fileSystemAccessor,
        NpmRegistryAccessor npmRegistryAccessor,
        NugetRegistryAccessor nugetRegistryAccessor,
        NodeProcessAccessor nodeProcessAccessor,
        LocalizerFactory localizerFactory)
    {
        _fileSystemAccessor = fileSystemAccessor;
        _npmRegistryAccessor = npmRegistryAccessor;
        _nugetRegistryAccessor = nugetRegistryAccessor;
        _nodeProcessAccessor = nodeProcessAccessor;
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Walks the object graph of a result in place and replaces over-long strings found in
    /// dictionary values, array and list items, and public read/write properties. The same instance
    /// is returned so callers can discard the return value, as every public method here does. A
    /// string passed directly as value is returned unchanged, because only containers replace
    /// strings.
    /// </summary>
    private static T RedactLargeLeafStrings<T>(T value)
    {
        if (value is null)
        {
            return value;
        }

        // Tracks reference-type nodes by identity rather than by Equals, so cycles and shared
        // sub-objects are walked once even if their types override equality.
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        RedactLargeLeafStringsInternal(value, visited);
        return value;
    }

    /// <summary>
    /// Dispatches on the runtime type: scalars are skipped, then dictionaries, arrays, lists and
    /// other enumerables are handled, and any remaining object is walked through its properties.
    /// Each container inspects its own string children because a string cannot be replaced from
    /// inside this method.
    /// </summary>
    private static void RedactLargeLeafStringsInternal(object obj, HashSet<object> visited)
    {
        if (obj is null)
        {
            return;
        }

        var t = obj.GetType();
        if (t == typeof(string))
        {
            // Strings are only redacted by their enclosing container/property.
            return;
        }

        // Primitives, enums and the fixed value types below hold no strings, so walking their
        // properties would only waste reflection calls.
        if (t.IsPrimitive || t.IsEnum)
        {
            return;
        }

        if (t == typeof(decimal) || t == typeof(DateTime) || t == typeof(DateTimeOffset) || t == typeof(Guid) || t == typeof(TimeSpan))
        {
            return;
        }

        // Value types are not recorded, because each boxing creates a new object and identity
        // tracking would never match; a reference already in visited is skipped to stop infinite
        // recursion on cycles.
        if (!t.IsValueType && !visited.Add(obj))
        {
            return;
        }

        // Dictionaries are matched before the list and enumerable branches because they are also
        // enumerable, and only this branch can write a value back by its key.
        if (obj is IDictionary dict)
        {
            foreach (DictionaryEntry entry in dict)
            {
                if (entry.Value is string s)
                {
                    if (s.Length > MaxLeafStringChars)
                    {
                        dict[entry.Key] = LargeContentPlaceholder;
                    }
                }
                else if (entry.Value is not null)
                {
                    RedactLargeLeafStringsInternal(entry.Value, visited);
                }
            }

            return;
        }

        // Arrays are handled through GetValue and SetValue so that arrays of any element type and
        // rank-one layout can have items replaced by index.
        if (obj is Array arr)
        {
            for (var i = 0; i < arr.Length; i++)
            {
                var item = arr.GetValue(i);
                if (item is string s)
                {
                    if (s.Length > MaxLeafStringChars)
                    {
                        arr.SetValue(LargeContentPlaceholder, i);
                    }
                }
                else if (item is not null)
                {
                    RedactLargeLeafStringsInternal(item, visited);
                }
            }

            return;
        }

        // Lists allow replacement by index; a non-string item is recursed into instead.
        if (obj is IList list)
        {
            for (var i = 0; i < list.Count; i++)
            {
                var item = list[i];
                if (item is string s)
                {
                    if (s.Length > MaxLeafStringChars)
                    {
                        list[i] = LargeContentPlaceholder;
                    }
                }
                else if (item is not null)
                {
                    RedactLargeLeafStringsInternal(item, visited);
                }
            }

            return;
        }

        // Plain enumerables cannot be written back, so over-long strings directly inside them are
        // kept and only nested objects are walked.
        if (obj is IEnumerable enumerable and not string)
        {
            foreach (var item in enumerable)
            {
                if (item is not null)
                {
                    RedactLargeLeafStringsInternal(item, visited);
                }
            }

            return;
        }

        // Only public instance properties are visited; fields and non-public members are not
        // redacted.
        foreach (var p in t.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            // A property must be both readable and writable and not an indexer; get-only
            // properties are skipped entirely, so objects reachable only through them are not
            // walked.
            if (!p.CanRead || !p.CanWrite || p.GetIndexParameters().Length is not 0)
            {
                continue;
            }

            object? value;
            try
            {
                // A getter that throws causes just that property to be skipped rather than
                // aborting the whole walk.
                value = p.GetValue(obj);
            }
            catch
            {
                continue;
            }

            if (value is string s)
            {
                if (s.Length > MaxLeafStringChars)
                {
                    try
                    {
                        // Setter failures are swallowed so that one property that cannot be
                        // written does not stop redaction of its siblings.
                        p.SetValue(obj, LargeContentPlaceholder);
                    }
                    catch
                    {
                        // ignore setter failures
                    }
                }
            }
            else if (value is not null)
            {
                RedactLargeLeafStringsInternal(value, visited);
            }
        }
    }

    /// <summary>
    /// Identity comparer used by the visited set; RuntimeHelpers.GetHashCode gives the
    /// reference-based hash even when a type overrides GetHashCode.
    /// </summary>
    private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new();
        public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
        public int GetHashCode(object obj) => RuntimeHelpers.GetHashCode(obj);
    }

    /// <summary>
    /// Forwards the search to the NuGet registry accessor and trims long strings from the result
    /// before returning it.
    /// </summary>
    public async Task<NugetPackageSearchResultDto> SearchNugetPackagesAsync(NugetPackageSearchRequestDto request)
    {
        var result = await _nugetRegistryAccessor.SearchAsync(request);
        _ = RedactLargeLeafStrings(result);
        return result;
    }

    /// <summary>
    /// Edits the .csproj XML directly rather than running a restore: each requested package gets a
    /// PackageReference added or its Version updated, the file is saved, then re-read and checked.
    /// BeforeCsproj and AfterCsproj carry the raw file text around the edit.
    /// </summary>
    public async Task<AddNugetPackageResultDto> AddNugetPackageAsync(AddNugetPackageRequestDto request, string csprojPath)
    {
        var localizer = _localizerFactory.Create();
        // The raw text is captured before parsing so the result can show the file exactly as it
        // was, independent of how XDocument reformats it on save.
        var beforeCsproj = System.IO.File.ReadAllText(csprojPath);

        var doc = XDocument.Load(csprojPath);
        // A file with no root element cannot hold package references, so this throws instead of
        // returning a failure result.
        var root = doc.Root ?? throw new InvalidOperationException(localizer.T(LocalStringKey.Package_InvalidCsprojMissingRoot));

        // The first ItemGroup is matched by local name, so it is found in either a namespaced or
        // an unqualified project, whatever items it already holds. Only this ItemGroup is searched
        // for existing references below, so a PackageReference placed in another ItemGroup is not
        // seen during the edit.
        var itemGroup = root.Elements().FirstOrDefault(e => e.Name.LocalName == "ItemGroup");
        if (itemGroup is null)
        {
            // With no ItemGroup present, one is created in the root's default namespace so the new
            // element serializes without an extra xmlns.
            itemGroup = new XElement(root.GetDefaultNamespace() + "ItemGroup");
            root.Add(itemGroup);
        }

        var ns = root.GetDefaultNamespace();

        // PackageReference is typically unqualified (no xmlns), but be prepared for namespaces too.
        var packageRefName = ns + "PackageReference";

        // Build list of packages to add or update
        var packagesToProcess = new List<(string PackageId, string Version)>();

        // A non-empty Packages list takes precedence; the single PackageId/Version pair is used
        // only when Packages is null or empty. Entries missing either id or version are dropped,
        // and both values are trimmed.
        if (request.Packages != null && request.Packages.Count > 0)
        {
            foreach (var pkg in request.Packages)
            {
                if (pkg is null || string.IsNullOrWhiteSpace(pkg.PackageId) || string.IsNullOrWhiteSpace(pkg.Version))
                {
                    continue;
                }

                packagesToProcess.Add((pkg.PackageId.Trim(), pkg.Version.Trim()));
            }
        }
        else if (!string.IsNullOrWhiteSpace(request.PackageId) && !string.IsNullOrWhiteSpace(request.Version))
        {
            // Fallback to single package mode for backward compatibility
            packagesToProcess.Add((request.PackageId!.Trim(), request.Version!.Trim()));
        }

        // Reached when nothing usable was supplied, including a non-empty Packages list whose
        // entries were all blank; the file is left untouched and before and after text are
        // identical.
        if (packagesToProcess.Count == 0)
        {
            var empty = new AddNugetPackageResultDto
            {
                Success = false,
                Message = "No packages were provided.",
                CsprojPath = csprojPath,
                BeforeCsproj = beforeCsproj,
                AfterCsproj = beforeCsproj,
                InstallLog = string.Empty,
                PackageResults =
                [
                ]
            };
            _ = RedactLargeLeafStrings(empty);
            return empty;
        }

        // Track results for each package
        var results = new List<AddNugetPackageResultItemDto>();

        // Process each package
        foreach (var (packageId, version) in packagesToProcess)
        {
            // Matching on Include is case-insensitive, as is the version comparison below. With
            // duplicate ids such as A 1.0 then A 2.0, the second pass finds the element added by
            // the first and changes its Version to 2.0.
            var existing = itemGroup
                .Elements(packageRefName)
                .FirstOrDefault(e =>
                    string.Equals(e.Attribute("Include")?.Value, packageId, StringComparison.OrdinalIgnoreCase));

            // Check if package already exists with target version
            if (existing is not null)
            {
                // An identical version records success without touching the element; such packages
                // still count toward the success total in the final message.
                if (string.Equals(existing.Attribute("Version")?.Value, version, StringComparison.OrdinalIgnoreCase))
                {
                    // Package already exists with target version - no change needed
                    results.Add(new AddNugetPackageResultItemDto
                    {
                        PackageId = packageId,
                        Version = version,
                        Success = true,
                        Message = string.Format(localizer.T(LocalStringKey.Package_NugetAlreadyInstalledNoChanges), packageId, version)
                    });
                    continue;
                }
            }

            // Package doesn't exist or version doesn't match - add or update
            if (existing is not null)
            {
                // Updating the attribute keeps the element in place along with any other
                // attributes or child elements it already has.
                existing.SetAttributeValue("Version", version);
            }
            else
            {
                itemGroup.Add(new XElement(packageRefName,
                    new XAttribute("Include", packageId),
                    new XAttribute("Version", version)));
            }

            results.Add(new AddNugetPackageResultItemDto
            {
                PackageId = packageId,
                Version = version,
                Success = true,
                Message = string.Format(localizer.T(LocalStringKey.Package_NugetAddedOrUpdated), packageId, version)
            });
        }

        // The document is saved whenever at least one package was processed, even when every
        // package was already at its target version.
        doc.Save(csprojPath);

        // "after" is the resulting .csproj content
        var afterCsproj = System.IO.File.ReadAllText(csprojPath);

        // Re-validate to ensure the packages are present.
        var afterDoc = XDocument.Parse(afterCsproj);
        // Re-parsing the saved text checks the file as written rather than the in-memory tree; it
        // searches all descendants, not just the chosen ItemGroup. In the duplicate example above,
        // the file holds A 2.0, so the A 1.0 result is switched to failure here.
        var afterRoot = afterDoc.Root;
        if (afterRoot is not null)
        {
            var afterNs = afterRoot.GetDefaultNamespace();
            foreach (var result in results)
            {
                var hasExactMatch = afterRoot
                    .Descendants(afterNs + "PackageReference")
                    .Any(e =>
                        string.Equals(e.Attribute("Include")?.Value, result.PackageId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(e.Attribute("Version")?.Value, result.Version, StringComparison.OrdinalIgnoreCase));

                if (!hasExactMatch && !string.IsNullOrWhiteSpace(result.PackageId) && !string.IsNullOrWhiteSpace(result.Version))
                {
                    result.Success = false;
                    result.Message = string.Format(localizer.T(LocalStringKey.Package_NugetAddFailed), result.PackageId, result.Version);
                }
            }
        }

        // Build result
        var successCount = results.Count(p => p.Success);
        // Overall success requires every per-package result to succeed. For three packages with
        // one flagged in re-validation, the message reads "Added/updated 2/3 package(s)."
        var overallSuccess = results.All(p => p.Success);

        var packageMessage = overallSuccess
            ? $"Added/updated {successCount} package(s)."
            : $"Added/updated {successCount}/{results.Count} package(s).";

        var finalResult = new AddNugetPackageResultDto
        {
            Success = overallSuccess,
            Message = packageMessage,
            CsprojPath = csprojPath,
            BeforeCsproj = beforeCsproj,
            AfterCsproj = afterCsproj,
            InstallLog = string.Empty,
            PackageResults = results
        };

        // Redaction runs last because the before and after .csproj texts are the strings most
        // likely to exceed the length limit.
        _ = RedactLargeLeafStrings(finalResult);
        return finalResult;
    }

    /// <summary>
    /// Forwards the search to the npm registry accessor and trims long strings from the result
    /// before returning it.
    /// </summary>
    public async Task<NpmPackageSearchResultDto> SearchNpmPackagesAsync(NpmPackageSearchRequestDto request)
    {
        var result = await _npmRegistryAccessor.SearchAsync(request);
        _ = RedactLargeLeafStrings(result);
        return result;
    }


    /// <summary>
    /// Supports installing one or more npm packages. If a version is provided it will be used.
    /// Otherwise attempts to resolve the latest available version from the npm registry.
    /// </summary>
    public async Task<AddNpmPackageResultDto> AddNpmPackageAsync(AddNpmPackageRequestDto request, string packageJsonPath)
    {
        // debugLogs collects diagnostics from every step and is passed into the registry accessors
        // too; it appears in InstallLog only on early exits and on final failure.
        var localizer = _localizerFactory.Create();
        // debug logs to include in final result
        string cwd = Path.GetDirectoryName(packageJsonPath)!;
        var debugLogs = new List<string>
        {
            "[Debug] packageJsonPath: " + packageJsonPath,
            "[Debug] cwd: " + cwd,
            $"[Debug] package.json exists: {System.IO.File.Exists(packageJsonPath)}"
        };

        // A missing package.json yields an empty string, which the check below turns into a read
        // failure.
        var beforePkg = System.IO.File.Exists(packageJsonPath) ? System.IO.File.ReadAllText(packageJsonPath) : string.Empty;
        debugLogs.Add($"[Debug] beforePkg length: {beforePkg.Length}");

        // Read lock file before (if present)
        var beforeLock = System.IO.File.Exists(Path.Combine(cwd, "package-lock.json")) ? System.IO.File.ReadAllText(Path.Combine(cwd, "package-lock.json")) : string.Empty;
        debugLogs.Add($"[Debug] beforeLock length: {beforeLock.Length}");

        if (string.IsNullOrWhiteSpace(beforePkg))
        {
            var result = new AddNpmPackageResultDto
            {
                Success = false,
                Message = localizer.T(LocalStringKey.Package_NpmFailedToReadPackageJson),
                PackageJsonPath = packageJsonPath,
                BeforePackageJson = beforePkg,
                AfterPackageJson = beforePkg,
                InstallLog = string.Join("\n", debugLogs)
            };
            _ = RedactLargeLeafStrings(result);
            return result;
        }

        System.Text.Json.Nodes.JsonNode? rootNode;
        try
        {
            // Parse errors are caught so that a malformed package.json becomes a failure result
            // carrying the exception text in the log, instead of an exception to the caller.
            rootNode = System.Text.Json.Nodes.JsonNode.Parse(beforePkg);
        }
        catch (Exception ex)
        {
            debugLogs.Add($"[Debug] Error parsing package.json: {ex}");
            var result = new AddNpmPackageResultDto
            {
                Success = false,
                Message = localizer.T(LocalStringKey.Package_NpmPackageJsonParseFailed),
                PackageJsonPath = packageJsonPath,
                BeforePackageJson = beforePkg,
                AfterPackageJson = beforePkg,
                InstallLog = string.Join("\n", debugLogs)
            };
            _ = RedactLargeLeafStrings(result);
            return result;
        }

        // Valid JSON that is not an object, such as an array or a bare string, cannot hold
        // dependency sections, so it is rejected.
        var rootObject = rootNode as System.Text.Json.Nodes.JsonObject;
        if (rootObject is null)
        {
            debugLogs.Add("[Debug] package.json root was not an object.");
            var result = new AddNpmPackageResultDto
            {
                Success = false,
                Message = localizer.T(LocalStringKey.Package_NpmPackageJsonNotObject),
                PackageJsonPath = packageJsonPath,
                BeforePackageJson = beforePkg,
                AfterPackageJson = beforePkg,
                InstallLog = string.Join("\n", debugLogs)
            };
            _ = RedactLargeLeafStrings(result);
            return result;
        }

        // Each section is stored back on the root so later writes land in an object attached to
        // rootObject; a missing section, or one that is not an object, is replaced by a new empty
        // object that will be serialized if the file is written.
        var dependencies = rootObject["dependencies"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
        rootObject["dependencies"] = dependencies;

        var devDependencies = rootObject["devDependencies"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
        rootObject["devDependencies"] = devDependencies;

        // Build list of packages to add
        var packagesToProcess = new List<(string PackageName, string? Version)>();

        // Same precedence as the NuGet path: a non-empty Packages list wins over the
        // single-package fields. Unlike NuGet, a blank or missing version is kept as null and
        // means "resolve the latest".
        if (request.Packages != null && request.Packages.Count > 0)
        {
            foreach (var pkg in request.Packages)
            {
                if (pkg is null || string.IsNullOrWhiteSpace(pkg.PackageName))
                {
                    continue;
                }

                packagesToProcess.Add((pkg.PackageName.Trim(), string.IsNullOrWhiteSpace(pkg.Version) ? null : pkg.Version.Trim()));
            }
        }
        else if (!string.IsNullOrWhiteSpace(request.PackageName))
        {
            // Fallback to single package mode for backward compatibility
            packagesToProcess.Add((request.PackageName.Trim(), string.IsNullOrWhiteSpace(request.Version) ? null : request.Version.Trim()));
        }

        // Nothing usable was supplied, so neither package.json nor node_modules is touched.
        if (packagesToProcess.Count == 0)
        {
            var empty = new AddNpmPackageResultDto
            {
                Success = false,
                Message = "No packages were provided.",
                PackageJsonPath = packageJsonPath,
                BeforePackageJson = beforePkg,
                AfterPackageJson = beforePkg,
                InstallLog = string.Empty,
                PackageResults = []
            };
            _ = RedactLargeLeafStrings(empty);
            return empty;
        }

            // Track results for each package
            var perPackageResults = new List<AddNpmPackageResultItemDto>();
            var plannedChanges = false;

            // Decide whether to also add @types packages for TypeScript projects
            var useTypes = System.IO.File.Exists(System.IO.Path.Combine(cwd, "tsconfig.json"));

            // Process each package
            foreach (var (pkgName, requestedVersion) in packagesToProcess)
            {
                // If a specific version was requested, validate it exists on the registry first.
                // If it doesn't, return a per-package failure without attempting installation.
                var spec = requestedVersion is null ? pkgName : pkgName + "@" + requestedVersion;
                if (!string.IsNullOrWhiteSpace(requestedVersion))
                {
                    var normalizedRequested = requestedVersion!.Trim();
                    // A requested version that the registry does not report as existing fails only
                    // this package; the loop moves on and nothing is written for it.
                    var exists = await _npmRegistryAccessor.PackageVersionExistsAsync(pkgName, normalizedRequested, debugLogs);
                    if (!exists)
                    {
                        perPackageResults.Add(new AddNpmPackageResultItemDto
                        {
                            PackageName = pkgName,
                            Version = normalizedRequested,
                            Success = false,
                            Message = $"No matching version found for {pkgName}@{normalizedRequested}."
                        });
                        continue;
                    }
                }

                // decide version to write
                string? versionToWrite;
                if (!string.IsNullOrWhiteSpace(requestedVersion))
                {
                    versionToWrite = requestedVersion!.Trim();
                }
                else
                {
                    // Without a requested version the latest is resolved and written as a caret
                    // range, so a latest of 4.17.21 becomes "^4.17.21". If resolution returns
                    // null, the literal "latest" tag is written instead.
                    var latest = await _npmRegistryAccessor.TryResolveLatestVersionAsync(pkgName, debugLogs);
                    versionToWrite = latest is not null ? "^" + latest : "latest";
                    debugLogs.Add("[Debug] resolved version for " + pkgName + ": " + versionToWrite);
                }

                // Determine whether the package is already installed with same version
                var isAlreadyInstalled = false;
                try
                {
                    // dependencies is checked first; if the name exists there, devDependencies is
                    // not consulted. The comparison is exact text, so an existing "^4.17.21" does
                    // not match a requested "4.17.21" and is overwritten.
                    if (dependencies.TryGetPropertyValue(pkgName, out var existing)
                        && existing is System.Text.Json.Nodes.JsonValue jv)
                    {
                        var existingVer = jv.ToString()?.Trim() ?? string.Empty;
                        isAlreadyInstalled = !string.IsNullOrWhiteSpace(existingVer)
                            && string.Equals(existingVer, versionToWrite, StringComparison.OrdinalIgnoreCase);
                    }
                    else if (devDependencies.TryGetPropertyValue(pkgName, out var existingDev)
                        && existingDev is System.Text.Json.Nodes.JsonValue devJv)
                    {
                        var existingDevVer = devJv.ToString()?.Trim() ?? string.Empty;
                        isAlreadyInstalled = !string.IsNullOrWhiteSpace(existingDevVer)
                            && string.Equals(existingDevVer, versionToWrite, StringComparison.OrdinalIgnoreCase);
                    }
                }
                catch (Exception ex)
                {
                    // A failure while inspecting existing entries is logged, and the package is
                    // treated as not installed, so it is written.
                    debugLogs.Add($"[Debug] Failed to detect existing version for {pkgName}: {ex}");
                }

                // If not already installed at same version, add to package.json
                if (!isAlreadyInstalled)
                {
                    // New or changed packages always go into dependencies, even if the name
                    // previously appeared only in devDependencies.
                    dependencies[pkgName] = versionToWrite;
                    plannedChanges = true;
                }

                // If TypeScript project, also add corresponding @types package to devDependencies (non-fatal if missing)
                if (useTypes)
                {
                    // The @types name is derived from the package name; @types packages themselves
                    // and malformed scoped names yield null and are skipped.
                    var typesName = GetTypesPackageName(pkgName);
                    if (!string.IsNullOrWhiteSpace(typesName))
                    {
                        // skip if types already present in dependencies or devDependencies
                        var alreadyHasTypes = dependencies.TryGetPropertyValue(typesName, out _) || devDependencies.TryGetPropertyValue(typesName, out _);
                        if (!alreadyHasTypes)
                        {
                            // The registry is asked first so no @types entry is written for
                            // packages that have none; these additions get no entry of their own
                            // in perPackageResults.
                            var typesExists = await _npmRegistryAccessor.PackageExistsAsync(typesName, debugLogs);
                            if (typesExists)
                            {
                                var latestTypes = await _npmRegistryAccessor.TryResolveLatestVersionAsync(typesName, debugLogs);
                                var typesVersionToWrite = latestTypes is not null ? "^" + latestTypes : "latest";
                                devDependencies[typesName] = typesVersionToWrite;
                                plannedChanges = true;
                                debugLogs.Add($"[Debug] will add types {typesName}@{typesVersionToWrite} for {pkgName}");
                            }
                        }
                    }
                }

                // Every package that passed validation is recorded as successful here; the success
                // may be revoked after the install if it is missing from the final package.json.
                perPackageResults.Add(new AddNpmPackageResultItemDto
                {
                    PackageName = pkgName,
                    Version = versionToWrite,
                    Success = true,
                    Message = isAlreadyInstalled
                        ? string.Format(localizer.T(LocalStringKey.Package_NpmAlreadyInstalledNoChanges), spec)
                        : string.Format(localizer.T(LocalStringKey.Package_NpmInstalled), spec)
                });
            }
        // With no planned change the file is not written and no install runs. Success holds only
        // when every package succeeded, so a run where every requested version was missing returns
        // false with "No packages were installed."
        if (!plannedChanges)
        {
                debugLogs.Add("[Debug] All requested npm packages already installed; no changes.");

                var noChangesResult = new AddNpmPackageResultDto
                {
                    Success = perPackageResults.All(p => p.Success),
                    Message = perPackageResults.All(p => p.Success) ? "All packages already installed; no changes." : "No packages were installed.",
                    PackageJsonPath = packageJsonPath,
                    BeforePackageJson = string.Empty,
                    AfterPackageJson = string.Empty,
                    InstallLog = string.Empty,
                    PackageResults = perPackageResults
                };
                _ = RedactLargeLeafStrings(noChangesResult);
                return noChangesResult;
        }

        // Serializing with indentation rewrites the whole file, so formatting and whitespace of
        // the original may change along with the dependency edits.
        var options = new System.Text.Json.JsonSerializerOptions { WriteIndented = true };
        var updated = rootObject.ToJsonString(options);
        await System.IO.File.WriteAllTextAsync(packageJsonPath, updated);
        debugLogs.Add("[Debug] package.json updated; invoking dependency install via accessor");

        // Installation runs in the package.json directory after the file has been written, so it
        // sees the updated dependency list.
        var (success, stdout, stderr) = _nodeProcessAccessor.InstallDependencies(cwd);

            // Read after state
            string finalPkg = System.IO.File.Exists(packageJsonPath) ? System.IO.File.ReadAllText(packageJsonPath) : string.Empty;
            string finalLockPath = Path.Combine(cwd, "package-lock.json");
            string finalLock = System.IO.File.Exists(finalLockPath) ? System.IO.File.ReadAllText(finalLockPath) : string.Empty;
            debugLogs.Add($"[Debug] finalPkg length: {finalPkg.Length}");
            debugLogs.Add($"[Debug] finalLock length: {finalLock.Length}");

            // determine whether package.json was edited; success should follow edits as well
            var editedPackageJson = beforePkg != finalPkg;
            // The text comparison treats any difference, including reformatting alone, as an edit;
            // identical text means the write did not take effect and the run is reported as
            // failed.
            success = success && editedPackageJson;

            // Build message
            string messageBase;
            if (success)
            {
                var successCount = perPackageResults.Count(p => p.Success);
                // Counts include packages already installed at the target version. With 3 results
                // and 1 failed version check, the message is "Installed 2/3 package(s)."
                messageBase = successCount == perPackageResults.Count
                    ? $"Installed {successCount} package(s)."
                    : $"Installed {successCount}/{perPackageResults.Count} package(s).";
            }
            else if (!editedPackageJson)
            {
                messageBase = "Failed to update package.json.";
            }
            else
            {
                // When the install itself failed, its trimmed stderr becomes the message if there
                // is any.
                messageBase = !string.IsNullOrWhiteSpace(stderr) ? stderr.Trim() : "Failed to install packages.";
            }

            if (success)
            {
                try
                {
                    // Verification reads the file after the install, so changes the install step
                    // made to package.json are reflected here.
                    var parsedAfter = System.Text.Json.Nodes.JsonNode.Parse(finalPkg);
                    var afterObj = parsedAfter as System.Text.Json.Nodes.JsonObject;
                    var afterDeps = afterObj?["dependencies"] as System.Text.Json.Nodes.JsonObject;
                    var afterDevDeps = afterObj?["devDependencies"] as System.Text.Json.Nodes.JsonObject;
                    
                    // If the final package.json doesn't include all successfully added packages, update results.
                    foreach (var result in perPackageResults.Where(p => p.Success))
                    {
                        // Only the presence of the package name in either section is checked; the
                        // version written there is not compared.
                        var hasExpected = (afterDeps?.TryGetPropertyValue(result.PackageName, out _) == true)
                            || (afterDevDeps?.TryGetPropertyValue(result.PackageName, out _) ?? false);

                        if (!hasExpected)
                        {
                            result.Success = false;
                            result.Message = string.Format(localizer.T(LocalStringKey.Package_NpmFailedToInstall), result.PackageName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A verification error is logged and leaves the per-package results as they
                    // were.
                    debugLogs.Add("[Debug] Failed to verify package.json after install: " + ex.Message);
                }

                // One package missing after the install turns the whole run into a failure and
                // rewrites the message as a count, for example "Installed 2/3 package(s)."
                success = success && perPackageResults.All(p => p.Success);
                if (!success)
                    messageBase = $"Installed {perPackageResults.Count(p => p.Success)}/{perPackageResults.Count} package(s).";
            }

            // stdout and stderr are trimmed and joined with newlines, skipping whichever is blank.
            string installLog = string.Join("\n", new[] { stdout, stderr }.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));

            // On success the before/after text and logs are cleared; on failure they carry the
            // original and final package.json plus the debug trail followed by the install output.
            var finalResult = new AddNpmPackageResultDto
            {
                Success = success,
                Message = messageBase,
                PackageJsonPath = packageJsonPath,
                BeforePackageJson = success ? string.Empty : beforePkg,
                AfterPackageJson = success ? string.Empty : finalPkg,
                InstallLog = success ? string.Empty : string.Join("\n", debugLogs.Append(installLog).Where(s => !string.IsNullOrWhiteSpace(s))),
                PackageResults = perPackageResults
            };

            _ = RedactLargeLeafStrings(finalResult);
            return finalResult;
    }

    /// <summary>
    /// Best-effort guess for the companion types package name.
    /// - foo -> @types/foo
    /// - @scope/pkg -> @types/scope__pkg (TypeScript convention)
    /// Returns null if no sensible name can be produced.
    /// </summary>
    private static string? GetTypesPackageName(string packageName)
    {
        // Names already in the @types scope return null so no @types/@types package is looked up.
        if (string.IsNullOrWhiteSpace(packageName)) return null;
        if (packageName.StartsWith("@types/", StringComparison.OrdinalIgnoreCase)) return null;

        if (packageName.StartsWith("@", StringComparison.Ordinal))
        {
            // A scoped name must split into exactly two non-empty segments: "@babel/core" gives
            // "@types/babel__core", while "@a/b/c" or "@a" gives null.
            var parts = packageName.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                var scope = parts[0].TrimStart('@');
                var name = parts[1];
                return "@types/" + scope + "__" + name;
            }

            return null;
        }

        // An unscoped name is prefixed directly, so "lodash" maps to "@types/lodash".
        return "@types/" + packageName;
    }

}
