/*
 * Loads a C# solution through an MSBuild workspace with Roslyn, keeps the loaded solution, and
 * turns its documents into CSharpFile models holding classes, properties, methods, parameters and
 * enums. EnsureWorkspaceForSolutionAsync must run before any query; until then WithSolutionAsync
 * and the path lookups throw InvalidOperationException. Loads and reads of the current solution
 * are serialized by a semaphore. Each dictionary cache is guarded by a lock on itself. A revision
 * counter lets the per-project compilation refresh, which runs outside the semaphore, drop its
 * results when a newer load has started. Parsed files are reused per document until the document's
 * text version changes.
 */
using Contracts.Domain.Logic.CSharp;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.Extensions.Logging;

namespace App.Local.Accessors
{
	/// <summary>
	/// Loads a solution and holds its <see cref="Solution"/> for the session.
	/// Parse results are cached per <see cref="DocumentId"/>, invalidated when that document's <see cref="TextDocument.GetTextVersionAsync"/> changes.
	/// Strict policy in this accessor: no filesystem watching. Reload occurs only on explicit init/switch and per call to EnsureWorkspace.
	/// </summary>
	public class RoslynAccessor : IDisposable
	{
		private readonly Microsoft.Extensions.Logging.ILogger<RoslynAccessor> _logger;
		/// <summary>
		/// Created on first load and replaced by a fresh instance when opening a solution in the
		/// existing one throws.
		/// </summary>
		private MSBuildWorkspace? _workspace;
		private Solution? _solution;
		/// <summary>
		/// Stored as a full path; it is compared ignoring case to decide between a reload and a
		/// switch.
		/// </summary>
		private string? _currentSolutionPath;
		/// <summary>Bumped after each successful solution load; closure snapshots and <see cref="_compilationCache"/> refresh use it to detect races.</summary>
		private int _solutionRevision;
		/// <summary>
		/// Each entry keeps the text version seen when the document was parsed, so a stale entry is
		/// detected on lookup. Failed parses are not stored.
		/// </summary>
		private readonly Dictionary<DocumentId, (VersionStamp VersionStamp, CSharpFile File)> _parsedFileCache = new();
		/// <summary>
		/// A semaphore rather than lock because the load path awaits while holding it.
		/// </summary>
		private readonly SemaphoreSlim _workspaceLock = new(1, 1);
		/// <summary>
		/// A null value means the project's compilation threw or returned null. The cache stays
		/// empty between a load and the end of its refresh.
		/// </summary>
		private readonly Dictionary<ProjectId, Compilation?> _compilationCache = new();

		/// <summary>
		/// Keeps the nullable marker on reference types, so a property declared as string? is
		/// reported as "string?" rather than "string".
		/// </summary>
		private static readonly SymbolDisplayFormat TypeNameDisplayFormat =
			SymbolDisplayFormat.MinimallyQualifiedFormat.WithMiscellaneousOptions(
				SymbolDisplayFormat.MinimallyQualifiedFormat.MiscellaneousOptions
				| SymbolDisplayMiscellaneousOptions.IncludeNullableReferenceTypeModifier);

		public RoslynAccessor(Microsoft.Extensions.Logging.ILogger<RoslynAccessor> logger)
		{
			_logger = logger;
			_logger.LogInformation("RoslynAccessor policy: filesystem watching disabled; reload on EnsureWorkspace when already initialized.");
		}

		/// <summary>
		/// Must be applied to every new workspace, including the retry one, so load diagnostics are
		/// logged; they never abort a load.
		/// </summary>
		private void ConfigureWorkspace(MSBuildWorkspace workspace)
		{
			workspace.WorkspaceFailed += (sender, args) =>
			{
				_logger.LogWarning("Roslyn workspace warning/error: {Message}", args.Diagnostic?.Message);
			};
		}

		/// <summary>Loads the solution when it is not yet initialized or when <paramref name="solutionPath"/> differs from the current solution, and reloads it otherwise. Uses <see cref="_workspaceLock"/>.</summary>
		public async Task EnsureWorkspaceForSolutionAsync(string solutionPath)
		{
			// Captured inside the lock so the compilation refresh after release works on a fixed
			// solution and revision.
			Solution? solutionSnapshotAfterLoad = null;
			var solutionRevisionAfterLoad = 0;

			await _workspaceLock.WaitAsync().ConfigureAwait(false);
			try
			{
				// Checked inside the try so the finally still releases the semaphore when this
				// throws.
				if (string.IsNullOrWhiteSpace(solutionPath))
				{
					throw new InvalidOperationException("Solution path is required.");
				}

				// Makes relative and absolute spellings of one file match; with the
				// case-insensitive compare, "C:\Repo\A.sln" and "c:\repo\a.sln" count as the same
				// solution.
				var normalizedSolutionPath = Path.GetFullPath(solutionPath);
				if (_workspace != null &&
					_solution != null &&
					string.Equals(_currentSolutionPath, normalizedSolutionPath, StringComparison.OrdinalIgnoreCase))
				{
					// The same path reloads every time. A failed reload is only logged, so the old
					// solution and revision stay and the refresh below recomputes compilations for
					// them.
					await ReloadSolution_NoLockAsync("Reload per EnsureWorkspace call (no file watching policy).").ConfigureAwait(false);

					solutionSnapshotAfterLoad = _solution;
					solutionRevisionAfterLoad = _solutionRevision;
					// Fall through and refresh the compilation cache after the lock.
				}
				else
				{
					// Cleared before opening, so no entries from the previous solution remain even
					// if opening fails.
					lock (_parsedFileCache)
					{
						_parsedFileCache.Clear();
					}

					if (_workspace == null)
					{
						_workspace = MSBuildWorkspace.Create();
						ConfigureWorkspace(_workspace);
					}
					else
					{
						try
						{
							// A failed close is only logged; opening the new solution still goes
							// ahead.
							_workspace.CloseSolution();
						}
						catch (Exception closeEx)
						{
							_logger.LogWarning(closeEx, "Roslyn workspace failed to close prior solution cleanly.");
						}
					}

					try
					{
						_solution = await _workspace.OpenSolutionAsync(normalizedSolutionPath).ConfigureAwait(false);
					}
					catch (Exception openEx)
					{
						// The second attempt is not caught, so its failure reaches the caller. The
						// path and revision then keep their prior values, and the parse cache has
						// already been cleared.
						_logger.LogWarning(openEx, "Failed to open solution in existing MSBuildWorkspace. Recreating workspace and retrying.");
						_workspace?.Dispose();

						_workspace = MSBuildWorkspace.Create();
						ConfigureWorkspace(_workspace);

						_solution = await _workspace.OpenSolutionAsync(normalizedSolutionPath).ConfigureAwait(false);
					}

					_currentSolutionPath = normalizedSolutionPath;
					// Bumped before the cache is cleared, so a refresh still running for the
					// previous load sees the mismatch and discards its results.
					_solutionRevision++;
					InvalidateCompilationCache();
					solutionSnapshotAfterLoad = _solution;
					solutionRevisionAfterLoad = _solutionRevision;
				}
			}
			finally
			{
				_workspaceLock.Release();
			}

			if (solutionSnapshotAfterLoad != null)
			{
				// Runs after the semaphore is released, so queries are not blocked while projects
				// compile. The caller still awaits it, so this method returns once the cache is
				// filled or the refresh is superseded.
				await RefreshCompilationCacheAsync(solutionSnapshotAfterLoad, solutionRevisionAfterLoad).ConfigureAwait(false);
			}
		}

		public async Task EnsureWorkspaceForRoot(string solutionPath)
		{
			await EnsureWorkspaceForSolutionAsync(solutionPath).ConfigureAwait(false);
		}

		public async Task<IEnumerable<CSharpFile>> GetAllProjectFilesByPathAsync(string csprojPath)
		{
			var full = Path.GetFullPath(csprojPath);
			return await WithSolutionAsync(async solution =>
			{
				// The first project whose full path matches, ignoring case, is used. An unknown
				// path gives an empty sequence rather than an error.
				var project = solution.Projects.FirstOrDefault(p =>
					p.FilePath != null &&
					Path.GetFullPath(p.FilePath).Equals(full, StringComparison.OrdinalIgnoreCase));
				if (project == null)
				{
					return Enumerable.Empty<CSharpFile>();
				}

				var parsed = new List<CSharpFile>();
				// Documents whose parse yields null are left out of the result.
				foreach (var doc in project.Documents)
				{
					var cs = await ParseDocumentCachedAsync(doc).ConfigureAwait(false);
					if (cs != null)
					{
						parsed.Add(cs);
					}
				}

				return parsed;
			}).ConfigureAwait(false);
		}

		public async Task<CSharpFile?> GetFileByPathAsync(string absolutePath)
		{
			var norm = Path.GetFullPath(absolutePath);
			return await WithSolutionAsync(async solution =>
			{
				// Searches every project in order, so a file included in several projects resolves
				// to the first one's document. A path that is not found returns null.
				var doc = solution.Projects.SelectMany(p => p.Documents)
					.FirstOrDefault(d => d.FilePath != null && Path.GetFullPath(d.FilePath).Equals(norm, StringComparison.OrdinalIgnoreCase));
				if (doc == null)
				{
					return null;
				}
				return await ParseDocumentCachedAsync(doc).ConfigureAwait(false);
			}).ConfigureAwait(false);
		}

		/// <summary>Runs against the current <see cref="Solution"/> without force reload (reload is per-EnsureWorkspace call).</summary>
		public async Task<T> WithSolutionAsync<T>(Func<Solution, Task<T>> action)
		{
			// The semaphore is held only long enough to read the current solution. The action then
			// runs on that snapshot outside it, so a concurrent reload does not change what the
			// action sees.
			await _workspaceLock.WaitAsync().ConfigureAwait(false);
			Solution snapshot;
			try
			{
				if (_solution == null)
				{
					throw new InvalidOperationException("Roslyn workspace is not initialized. Call EnsureWorkspaceForSolutionAsync first.");
				}

				snapshot = _solution;
			}
			finally
			{
				_workspaceLock.Release();
			}

			return await action(snapshot).ConfigureAwait(false);
		}

		/// <summary>
		/// Because the ensure step reloads even for the current path, every call to this overload
		/// reopens the solution.
		/// </summary>
		public async Task<T> WithSolutionAsync<T>(string solutionPath, Func<Solution, Task<T>> action)
		{
			await EnsureWorkspaceForSolutionAsync(solutionPath).ConfigureAwait(false);
			return await WithSolutionAsync(action).ConfigureAwait(false);
		}

		public IReadOnlyDictionary<ProjectId, Compilation?> GetCompilationCacheSnapshot()
		{
			// A copy taken under the lock, so callers can enumerate it while a refresh rewrites
			// the cache.
			lock (_compilationCache)
			{
				return new Dictionary<ProjectId, Compilation?>(_compilationCache);
			}
		}

		private async Task<CSharpFile?> ParseDocumentCachedAsync(Document doc)
		{
			// The version is read before parsing and stored with the result. If the text changes
			// in between, the older stamp is kept and the next call parses again.
			var curVersion = await doc.GetTextVersionAsync().ConfigureAwait(false);
			lock (_parsedFileCache)
			{
				if (_parsedFileCache.TryGetValue(doc.Id, out var hit) && hit.VersionStamp.Equals(curVersion))
				{
					return hit.File;
				}
			}

			// Parsing runs outside the lock, so two concurrent calls for one document may both
			// parse; the later write wins.
			var parsed = await ParseDocumentNoCacheAsync(doc).ConfigureAwait(false);
			if (parsed == null)
			{
				return null;
			}

			lock (_parsedFileCache)
			{
				_parsedFileCache[doc.Id] = (curVersion, parsed);
			}

			return parsed;
		}

		/// <summary>
		/// Returns null when the syntax root or semantic model is unavailable. Every class and enum
		/// declaration in the tree, nested ones included, is added to a flat list.
		/// </summary>
		private static async Task<CSharpFile?> ParseDocumentNoCacheAsync(Document doc)
		{
			var root = await doc.GetSyntaxRootAsync().ConfigureAwait(false);
			if (root == null)
			{
				return null;
			}

			var model = await doc.GetSemanticModelAsync().ConfigureAwait(false);
			if (model == null)
			{
				return null;
			}

			var sourceText = await doc.GetTextAsync().ConfigureAwait(false);
			var text = sourceText.ToString();
			// Documents without a file path get an empty string.
			var filePath = doc.FilePath ?? string.Empty;
			var csharpFile = new CSharpFile { FilePath = filePath, OriginalText = text };

			foreach (var classDecl in root.DescendantNodes().OfType<ClassDeclarationSyntax>())
			{
				csharpFile.Classes.Add(BuildCSharpClass(classDecl, model, filePath));
			}

			foreach (var enumDecl in root.DescendantNodes().OfType<EnumDeclarationSyntax>())
			{
				csharpFile.Enums.Add(BuildCSharpEnum(enumDecl, filePath));
			}

			return csharpFile;
		}

		/// <summary>
		/// Each declaration of a partial class yields its own model, holding only the properties
		/// and methods written directly in that declaration.
		/// </summary>
		private static CSharpClass BuildCSharpClass(ClassDeclarationSyntax cd, SemanticModel model, string filePath)
		{
			var result = new CSharpClass
			{
				Name = cd.Identifier.Text,
				Namespace = GetNamespace(cd),
				RawText = cd.ToFullString(),
				Accessibility = ResolveAccessibility(cd.Modifiers),
				FilePath = filePath,
				IsAbstract = cd.Modifiers.Any(m => m.IsKind(SyntaxKind.AbstractKeyword)),
				IsPartial = cd.Modifiers.Any(m => m.IsKind(SyntaxKind.PartialKeyword))
			};

			// Resolve well-known base/implemented types
			var declaredSymbol = model.GetDeclaredSymbol(cd);
			if (declaredSymbol != null)
			{
				// AllInterfaces includes inherited interfaces. An interface whose simple name
				// matches counts, whatever its namespace.
				result.ImplementsIManagerService = declaredSymbol.AllInterfaces.Any(i =>
					string.Equals(i.Name, nameof(App.ServiceInvoker.Interfaces.IManagerService), StringComparison.Ordinal) ||
					string.Equals(i.ToDisplayString(), "App.ServiceInvoker.Interfaces.IManagerService", StringComparison.Ordinal));
			}

			foreach (var prop in cd.Members.OfType<PropertyDeclarationSyntax>())
			{
				result.Properties.Add(BuildCSharpProperty(prop, model));
			}

			foreach (var method in cd.Members.OfType<MethodDeclarationSyntax>())
			{
				result.Methods.Add(BuildCSharpMethod(method, model));
			}

			// Only the first documentation comment in the class's leading trivia is kept.
			var leadingDoc = cd.GetLeadingTrivia()
				.Select(t => t.GetStructure())
				.OfType<DocumentationCommentTriviaSyntax>()
				.FirstOrDefault();
			if (leadingDoc != null)
			{
				result.DocumentationXml = leadingDoc.ToFullString();
			}

			return result;
		}

		private static CSharpProperty BuildCSharpProperty(PropertyDeclarationSyntax prop, SemanticModel model)
		{
			var declared = model.GetDeclaredSymbol(prop);
			// Tries the declared symbol, then the bound type of the syntax, and finally the raw
			// type text, so a result is always produced.
			var typeName = declared?.Type.ToDisplayString(TypeNameDisplayFormat)
				?? model.GetTypeInfo(prop.Type).Type?.ToDisplayString(TypeNameDisplayFormat)
				?? prop.Type.ToString();

			// An expression-bodied property has no accessor list; default gives an empty list, and
			// its expression body counts as the getter.
			var accessors = prop.AccessorList?.Accessors ?? default;
			// For example, "int X => 1;" yields a getter only, and "{ get; init; }" yields both,
			// because init counts as a setter.
			var hasGetter = prop.ExpressionBody != null || accessors.Any(a => a.IsKind(SyntaxKind.GetAccessorDeclaration));
			var hasSetter = accessors.Any(a => a.IsKind(SyntaxKind.SetAccessorDeclaration) || a.IsKind(SyntaxKind.InitAccessorDeclaration));

			return new CSharpProperty
			{
				Name = prop.Identifier.Text,
				Accessibility = ResolveAccessibility(prop.Modifiers),
				Type = typeName,
				HasGetter = hasGetter,
				HasSetter = hasSetter,
				RawText = prop.ToFullString()
			};
		}

		private static CSharpMethod BuildCSharpMethod(MethodDeclarationSyntax method, SemanticModel model)
		{
			var declared = model.GetDeclaredSymbol(method);
			var returnType = declared?.ReturnType.ToDisplayString(TypeNameDisplayFormat)
				?? model.GetTypeInfo(method.ReturnType).Type?.ToDisplayString(TypeNameDisplayFormat)
				?? method.ReturnType.ToString();

			var result = new CSharpMethod
			{
				Name = method.Identifier.Text,
				Accessibility = ResolveAccessibility(method.Modifiers),
				ReturnType = returnType,
				RawText = method.ToFullString()
			};

			foreach (var parameter in method.ParameterList.Parameters)
			{
				var parameterSymbol = model.GetDeclaredSymbol(parameter);
				// A parameter with no type syntax is recorded as "object".
				var parameterType = parameter.Type != null
					? parameterSymbol?.Type.ToDisplayString(TypeNameDisplayFormat)
						?? model.GetTypeInfo(parameter.Type).Type?.ToDisplayString(TypeNameDisplayFormat)
						?? parameter.Type.ToString()
					: "object";
				var hasDefault = parameter.Default != null;
				result.Parameters.Add(new CSharpParameter
				{
					Name = parameter.Identifier.Text,
					Type = parameterType,
					HasDefaultValue = hasDefault,
					DefaultValue = hasDefault ? parameter.Default!.Value.ToString() : string.Empty
				});
			}

			return result;
		}

		/// <summary>
		/// Only member names are recorded; explicit member values are not.
		/// </summary>
		private static CSharpEnum BuildCSharpEnum(EnumDeclarationSyntax ed, string filePath)
		{
			var result = new CSharpEnum
			{
				Name = ed.Identifier.Text,
				Namespace = GetNamespace(ed),
				FilePath = filePath
			};

			foreach (var member in ed.Members)
			{
				result.Members.Add(member.Identifier.Text);
			}

			return result;
		}

		/// <summary>
		/// Checks public first, then internal, then protected. "protected internal" gives
		/// ProtectedInternal, "private protected" gives Protected, and no access modifier gives
		/// Private.
		/// </summary>
		private static AccessibilityEnum ResolveAccessibility(SyntaxTokenList modifiers)
		{
			if (modifiers.Any(m => m.IsKind(SyntaxKind.PublicKeyword)))
			{
				return AccessibilityEnum.Public;
			}

			if (modifiers.Any(m => m.IsKind(SyntaxKind.InternalKeyword)))
			{
				if (modifiers.Any(m => m.IsKind(SyntaxKind.ProtectedKeyword)))
				{
					return AccessibilityEnum.ProtectedInternal;
				}

				return AccessibilityEnum.Internal;
			}

			if (modifiers.Any(m => m.IsKind(SyntaxKind.ProtectedKeyword)))
			{
				return AccessibilityEnum.Protected;
			}

			return AccessibilityEnum.Private;
		}

		/// <summary>
		/// Returns the nearest enclosing namespace declaration's name. For "namespace A { namespace
		/// B { ... } }" that is "B". Code outside any namespace gets an empty string.
		/// </summary>
		private static string GetNamespace(SyntaxNode node)
		{
			for (var current = node; current != null; current = current.Parent)
			{
				if (current is NamespaceDeclarationSyntax block)
				{
					return block.Name.ToString();
				}

				if (current is FileScopedNamespaceDeclarationSyntax fileScoped)
				{
					return fileScoped.Name.ToString();
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// Compiles projects one after another into a local dictionary. A project that throws is
		/// logged and stored as null, so the other projects still get entries.
		/// </summary>
		private async Task RefreshCompilationCacheAsync(Solution solutionSnapshot, int solutionRevision)
		{
			var compilations = new Dictionary<ProjectId, Compilation?>();
			foreach (var project in solutionSnapshot.Projects)
			{
				try
				{
					compilations[project.Id] = await project.GetCompilationAsync().ConfigureAwait(false);
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Failed to build Roslyn compilation for project {ProjectName}", project.Name);
					compilations[project.Id] = null;
				}
			}

			// For example, a refresh started at revision 3 finds revision 4 after a newer load and
			// returns without touching the cache.
			if (solutionRevision != Volatile.Read(in _solutionRevision))
			{
				return;
			}

			lock (_compilationCache)
			{
				// Checked again under the lock because the revision may change between the first
				// check and acquiring it.
				if (solutionRevision != Volatile.Read(in _solutionRevision))
				{
					return;
				}

				_compilationCache.Clear();
				foreach (var (projectId, compilation) in compilations)
				{
					_compilationCache[projectId] = compilation;
				}
			}
		}

		private void InvalidateCompilationCache()
		{
			lock (_compilationCache)
			{
				_compilationCache.Clear();
			}
		}

		/// <summary>
		/// Callers must already hold the semaphore. Without a workspace or a current path it does
		/// nothing.
		/// </summary>
		private async Task ReloadSolution_NoLockAsync(string reason)
		{
			if (_workspace == null || string.IsNullOrWhiteSpace(_currentSolutionPath))
			{
				return;
			}

			try
			{
				_logger.LogInformation("Reloading Roslyn solution: {SolutionPath}. Reason: {Reason}", _currentSolutionPath, reason);
				_solution = await _workspace.OpenSolutionAsync(_currentSolutionPath).ConfigureAwait(false);
				_solutionRevision++;

				lock (_parsedFileCache)
				{
					_parsedFileCache.Clear();
				}

				InvalidateCompilationCache();
			}
			catch (Exception ex)
			{
				// On failure the solution, revision and both caches keep their previous contents.
				_logger.LogError(ex, "Failed to reload Roslyn solution. Semantic results may be stale until re-init.");
			}
		}

		public void Dispose()
		{
			// Caches are cleared first; after the semaphore is disposed, any further call that
			// waits on it throws ObjectDisposedException.
			lock (_parsedFileCache)
			{
				_parsedFileCache.Clear();
			}

			lock (_compilationCache)
			{
				_compilationCache.Clear();
			}

			// No FileSystemWatcher to dispose (filesystem watching disabled by policy).
			_workspace?.Dispose();
			_workspaceLock.Dispose();
		}
	}
}
