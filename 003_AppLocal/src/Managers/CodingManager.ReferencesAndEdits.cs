/*
 * Finds where a class, or a named member of it, is declared, implemented and referenced across a
 * loaded solution, and writes, adds or deletes project files. GetReferences does all its Roslyn
 * work inside the semantic navigation engine's solution callback. It gathers declarations first,
 * then interface implementations, then reference sites, each with a cap, and returns a short
 * summary plus code blocks sorted by file and line. UpdateFile and AddNewFile write through the
 * file system accessor and then call GenerateForFileAsync for the same relative path, adding its
 * changed files to the reply. DeleteFile reads manager class names before removing the file and
 * then regenerates or deletes dependent output. Each edit method catches any exception and returns
 * its message as a failed result instead of throwing.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FindSymbols;
using Microsoft.CodeAnalysis.Text;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using Contracts.Dto.SemanticNavigation;
using Newtonsoft.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace App.Local.Managers
{
    public partial class CodingManager : IManagerService
    {
        /// <summary>
        /// Resolves the class name to candidates: no match returns a failure, and several matches
        /// return only their headers. A single match is searched in full. Declarations stop at 120
        /// and references at 200, and reaching either limit sets IsTruncated and puts a '+' after
        /// that count in the summary.
        /// </summary>
        [RequireAuthenticated]
        public async Task<GetReferencesResponseDto> GetReferences(GetReferencesRequestDto request)
        {
            // _global is shared state, so RootDir has to be set first for GetSolutionFullPath two
            // lines below to resolve inside the requested project.
            _global.RootDir = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            // Runs after RootDir is assigned, because it receives the same _global whose root was
            // just changed.
            AddOptionalLocalProjectIfExists(_global);

            var solutionPath = _global.GetSolutionFullPath();

            // The callback's returned DTO becomes this method's result, and every symbol lookup
            // below works on the solution the engine provides for this path.
            var response = await _semanticNavigationEngine.WithSolutionAsync(solutionPath, async (Solution solution) =>
            {
                var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                // Taken once, so every project compilation used in the implementation search below
                // comes from this one snapshot.
                var compilationCache = _semanticNavigationEngine.GetCompilationCacheSnapshot();

                // Each candidate is a (document, declaration node, symbol) tuple.
                var matches = await SemanticNavigationEngine.FindClassCandidatesAsync(solution, request.ClassName).ConfigureAwait(false);
                if (matches.Count == 0)
                {
                    return new GetReferencesResponseDto { Success = false, ErrorMessage = "Class not found." };
                }

                // The name is ambiguous, so no references are searched. Each candidate's header is
                // listed for the caller to choose from, and the reply still counts as a success.
                if (matches.Count > 1)
                {
                    var ambBlocks = new List<SemanticCodeBlockDto>();
                    var ambSb = new StringBuilder();
                    ambSb.AppendLine($"Found {matches.Count} matching symbols for '{request.ClassName}'. Showing results for each:");

                    // Step 1: List all matches
                    foreach (var (doc, node, symbol) in matches.OrderBy(m => m.Symbol.ToDisplayString(), StringComparer.Ordinal))
                    {
                        var rel = ProjectPathHelper.ToProjectRelativePath(projectRoot, doc.FilePath);
                        var text = await doc.GetTextAsync().ConfigureAwait(false);
                        // The header runs from the declaration start to the end of its opening
                        // brace, covering attributes, modifiers and base list. If the brace end is
                        // not past the declaration start, the whole node span is used instead.
                        var openBrace = node.OpenBraceToken;
                        int endPos = openBrace.Span.End;
                        var span = endPos > node.SpanStart ? TextSpan.FromBounds(node.SpanStart, endPos) : node.Span;
                        var formatted = SemanticNavigationEngine.FormatSpanWithLineNumbers(text, span);

                        ambSb.AppendLine($"- {symbol.ToDisplayString()} ({rel})");
                        
                        // Roslyn line numbers are zero-based, so a header starting on line index 4
                        // is reported as StartLine 5.
                        ambBlocks.Add(new SemanticCodeBlockDto
                        {
                            Kind = "MatchHeader",
                            Symbol = symbol.ToDisplayString(),
                            FilePath = rel,
                            StartLine = text.Lines.GetLineFromPosition(span.Start).LineNumber + 1,
                            EndLine = text.Lines.GetLineFromPosition(span.End).LineNumber + 1,
                            Text = formatted
                        });
                    }

                    return new GetReferencesResponseDto
                    {
                        Success = true,
                        OutputText = ambSb.ToString().TrimEnd(),
                        Blocks = ambBlocks,
                        IsTruncated = false,
                        TruncationReason = null
                    };
                }

                // Single match found
                var (classDoc, classDecl, classSymbol) = matches[0];

                // Step 1: Get the symbols we are interested in (target)
                var targetSymbols = new List<ISymbol>();
                // These are filled only when the target is an interface, or a member whose
                // containing type is one. That triggers the implementation search further down.
                var interfaceSymbolsForImplSearch = new List<INamedTypeSymbol>();
                ISymbol? interfaceMemberForImplSearch = null;

                // With no member name the class itself is the target, and an interface is also
                // queued so its implementing classes and structs get listed.
                if (string.IsNullOrWhiteSpace(request.MemberName))
                {
                    targetSymbols.Add(classSymbol);
                    if (classSymbol.TypeKind == TypeKind.Interface)
                    {
                        interfaceSymbolsForImplSearch.Add(classSymbol);
                    }
                }
                else
                {
                    var memberName = request.MemberName.Trim();
                    // GetMembers returns every member declared on this type with that name, so all
                    // overloads become targets together. Inherited members, events and nested
                    // types are not included.
                    var members = classSymbol.GetMembers(memberName)
                        .Where(m => m is IMethodSymbol || m is IPropertySymbol || m is IFieldSymbol)
                        .ToList();

                    if (members.Count == 0)
                    {
                        return new GetReferencesResponseDto { Success = false, ErrorMessage = $"Member '{memberName}' not found on '{classSymbol.ToDisplayString()}'." };
                    }

                    targetSymbols.AddRange(members);

                    // Only the first member whose containing type is an interface drives the
                    // implementation search. With overloads, only this one is matched in each
                    // implementing type.
                    var ifaceMember = members.FirstOrDefault(m => m.ContainingType?.TypeKind == TypeKind.Interface);
                    if (ifaceMember != null)
                    {
                        interfaceSymbolsForImplSearch.Add(ifaceMember.ContainingType);
                        interfaceMemberForImplSearch = ifaceMember;
                    }
                }

                // Removes repeated symbols using Roslyn's symbol comparer, so no target is
                // searched twice.
                targetSymbols = targetSymbols.Distinct(SymbolEqualityComparer.Default).ToList();

                // Step 2: Collect declarations
                var decls = new List<(string FilePath, int Line, string Text)>();
                // Declaration blocks are kept apart from reference blocks and merged with them
                // only at the final sort.
                var declarationBlocks = new List<SemanticCodeBlockDto>();
                // The key is file path plus span, so the same location reached through the class,
                // a member and an implementation is recorded once.
                var declarationKeys = new HashSet<(string FilePath, int Start, int Length)>();

                // Compilations come from the request's compilation cache snapshot.
                Task<Compilation> GetCompilationAsync(Microsoft.CodeAnalysis.Project project) => compilationCache.GetOrAdd(project);

                // Each source declaration of the symbol is recorded once (by file and span), as a
                // line in decls and as a Declaration block.
                async Task AddDeclarationsForSymbolAsync(ISymbol symbol)
                {
                    // Only source locations count. A partial type yields one location per part,
                    // and each part becomes its own declaration.
                    foreach (var location in symbol.Locations.Where(l => l.IsInSource))
                    {
                        var d = solution.GetDocument(location.SourceTree);
                        // The 120 check sits inside this loop so the cap also holds while one
                        // symbol adds many locations.
                        if (d?.FilePath == null || decls.Count >= 120) continue;
                        // HashSet.Add returns false for a key it already holds, so that location
                        // is skipped.
                        if (!declarationKeys.Add((d.FilePath, location.SourceSpan.Start, location.SourceSpan.Length))) continue;

                        var text = await d.GetTextAsync().ConfigureAwait(false);
                        var line = text.Lines.GetLineFromPosition(location.SourceSpan.Start);
                        var rel = ProjectPathHelper.ToProjectRelativePath(projectRoot, d.FilePath);
                        decls.Add((rel, line.LineNumber + 1, line.ToString().Trim()));
                        declarationBlocks.Add(new SemanticCodeBlockDto
                        {
                            Kind = "Declaration",
                            Symbol = symbol.ToDisplayString(),
                            FilePath = rel,
                            StartLine = line.LineNumber + 1,
                            EndLine = line.LineNumber + 1,
                            Text = SemanticNavigationEngine.FormatLineRangeWithLineNumbers(text, line.LineNumber + 1, line.LineNumber + 1)
                        });
                    }
                }

                // Once 120 declarations are reached, the remaining targets add no declarations but
                // are still searched for references below.
                foreach (var ts in targetSymbols)
                {
                    await AddDeclarationsForSymbolAsync(ts).ConfigureAwait(false);
                    if (decls.Count >= 120) break;
                }

                // Resolve implementations
                if (interfaceSymbolsForImplSearch.Count > 0 && decls.Count < 120)
                {
                    // Tracks implementing types already handled so each type's declarations and
                    // member implementation are added once.
                    var seenImplTypes = new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default);

                    foreach (var p in solution.Projects)
                    {
                        // Compilations come from the cache snapshot taken at the start of the
                        // callback.
                        var compilation = await GetCompilationAsync(p).ConfigureAwait(false);
                        if (compilation == null) continue;

                        foreach (var ifaceSym in interfaceSymbolsForImplSearch.Distinct(SymbolEqualityComparer.Default).Cast<INamedTypeSymbol>())
                        {
                            // Only types in the project's own assembly are walked, so types that
                            // come from metadata references are not listed.
                            foreach (var type in SemanticNavigationEngine.EnumerateAllNamedTypes(compilation.Assembly.GlobalNamespace))
                            {
                                // Only classes and structs qualify. AllInterfaces also holds
                                // interfaces inherited through base types or other interfaces, so
                                // indirect implementers count too.
                                if ((type.TypeKind != TypeKind.Class && type.TypeKind != TypeKind.Struct) ||
                                    !type.AllInterfaces.Any(i => SymbolEqualityComparer.Default.Equals(i, ifaceSym)))
                                {
                                    continue;
                                }

                                if (!seenImplTypes.Add(type)) continue;

                                await AddDeclarationsForSymbolAsync(type).ConfigureAwait(false);
                                if (decls.Count >= 120) break;

                                if (interfaceMemberForImplSearch != null)
                                {
                                    // Roslyn finds the member that fills the interface member for
                                    // this type, explicit implementations and ones inherited from
                                    // a base class included; null means none.
                                    var impl = type.FindImplementationForInterfaceMember(interfaceMemberForImplSearch);
                                    if (impl != null)
                                    {
                                        await AddDeclarationsForSymbolAsync(impl).ConfigureAwait(false);
                                        if (decls.Count >= 120) break;
                                    }
                                }
                            }
                            // The break above only leaves the type loop, so the cap is checked
                            // again here to leave the interface loop.
                            if (decls.Count >= 120) break;
                        }
                        // The same check again, to leave the project loop.
                        if (decls.Count >= 120) break;
                    }
                }

                // Step 3: Collect references
                var blocks = new List<SemanticCodeBlockDto>();
                // A reference site reached from several target symbols is counted and shown once,
                // keyed by file and span.
                var referenceKeys = new HashSet<(string FilePath, int Start, int Length)>();
                int referenceCount = 0;

                foreach (var sp in targetSymbols)
                {
                    // Results come grouped by referenced symbol, and every group's source
                    // locations are collected.
                    var refs = await SymbolFinder.FindReferencesAsync(sp, solution).ConfigureAwait(false);
                    foreach (var referencedSymbol in refs)
                    {
                        foreach (var loc in referencedSymbol.Locations)
                        {
                            // Metadata locations have no document, so they are skipped.
                            if (!loc.Location.IsInSource) continue;

                            var d = solution.GetDocument(loc.Location.SourceTree);
                            if (d?.FilePath == null) continue;

                            if (referenceKeys.Add((d.FilePath!, loc.Location.SourceSpan.Start, loc.Location.SourceSpan.Length)))
                            {
                                var text = await d.GetTextAsync().ConfigureAwait(false);
                                var line = text.Lines.GetLineFromPosition(loc.Location.SourceSpan.Start);
                                var lineNumber = line.LineNumber + 1;
                                // Column is one-based: a reference 8 characters past the line
                                // start gives column 9.
                                var column = loc.Location.SourceSpan.Start - line.Start + 1;
                                var lineStart = Math.Max(1, lineNumber - 5);
                                var lineEnd = Math.Min(text.Lines.Count, lineNumber + 5);

                                var snippet = $"Reference: {lineNumber}:{column}\n" +
                                             SemanticNavigationEngine.FormatLineRangeWithLineNumbers(text, lineStart, lineEnd);

                                blocks.Add(new SemanticCodeBlockDto
                                {
                                    Kind = "Reference",
                                    Symbol = string.IsNullOrWhiteSpace(request.MemberName) ? classSymbol.ToDisplayString() : request.MemberName,
                                    FilePath = ProjectPathHelper.ToProjectRelativePath(projectRoot, d.FilePath),
                                    StartLine = lineStart,
                                    EndLine = lineEnd,
                                    Text = snippet
                                });
                                referenceCount++;
                                
                                // Stops at 200 distinct references. This break only leaves the
                                // location loop, so the two checks below carry it outward.
                                if (referenceCount >= 200) break;
                            }
                        }
                        // Leaves the referenced-symbol loop once the cap is hit.
                        if (referenceCount >= 200) break;
                    }
                    // Leaves the target loop, so the remaining targets are not searched.
                    if (referenceCount >= 200) break;
                }

                // Sort decls and blocks for better readability
                decls = decls.Distinct().OrderBy(r => r.FilePath, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Line).ToList();
                // Declarations are placed first before a stable sort by case-insensitive path then
                // start line, so a declaration stays ahead of a reference that starts on the same
                // line.
                blocks = declarationBlocks.Concat(blocks).OrderBy(b => b.FilePath, StringComparer.OrdinalIgnoreCase).ThenBy(b => b.StartLine).ToList();

                var sb = new StringBuilder();
                sb.AppendLine($"Class: {classSymbol.ToDisplayString()}");
                if (!string.IsNullOrWhiteSpace(request.MemberName)) sb.AppendLine($"Member: {request.MemberName}");
                // A '+' marks a count that reached its cap, so the true total may be higher.
                sb.AppendLine($"Declarations: {decls.Count}{(decls.Count >= 120 ? "+" : string.Empty)}");
                sb.AppendLine($"References: {referenceCount}{(referenceCount >= 200 ? "+" : string.Empty)}");
                sb.AppendLine();
                sb.AppendLine("(Reference context returned in Blocks)");

                var raw = sb.ToString().TrimEnd();
                // Only this summary text is cut to Semantic_MaxOutputLines; Blocks are returned
                // whole.
                var outputText = SemanticNavigationEngine.TruncateToMaxLines(raw, Semantic_MaxOutputLines, out var truncationReason);

                return new GetReferencesResponseDto
                {
                    Success = true,
                    OutputText = outputText,
                    Blocks = blocks,
                    IsTruncated = truncationReason != null || referenceCount >= 200 || decls.Count >= 120,
                    TruncationReason = truncationReason ?? (decls.Count >= 120 ? $"Declaration list exceeded {120} items." : null) ?? (referenceCount >= 200 ? $"Reference list exceeded {200} items." : null)
                };
            }).ConfigureAwait(false);

            return response;
        }

        /// <summary>
        /// Builds the new content and, unless DryRun is set, writes it and regenerates front-end
        /// files for the same path. The request fields are read in this order: UnifiedDiff, then
        /// NewContent, then UserEditedContent.
        /// </summary>
        [RequireAuthenticated]
        public async Task<UpdateFileResponseDto> UpdateFile(UpdateFileRequestDto request)
        {
            // The localizer supplies every user-facing message, exception texts included.
            var t = await _localizerFactory.CreateAsync();

            var response = new UpdateFileResponseDto
            {
                DryRun = request.DryRun
            };

            try
            {
                string root = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                string filePath = ResolveProjectPath(root, request.RelativeFilePath);

                // The target must already exist, and paths flagged by IsGeneratedTsFile are
                // refused before anything is read.
                if (!File.Exists(filePath))
                    throw new FileNotFoundException(t.T(LocalStringKey.Coding_SpecifiedFileDoesNotExist));

                if (IsGeneratedTsFile(request.RelativeFilePath))
                {
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, request.RelativeFilePath));
                }

                // The current file text is the base the unified diff is applied to.
                string originalContent = _fileSystemAccessor.ReadFile(filePath).Content;
                string updatedContent;

                // A non-blank diff wins and NewContent is then ignored. The diff uses
                // IsNullOrWhiteSpace but content uses IsNullOrEmpty, so whitespace-only NewContent
                // still counts as content.
                if (!string.IsNullOrWhiteSpace(request.UnifiedDiff))
                {
                    updatedContent = _diffEngine.ApplyUnifiedDiff(originalContent, request.UnifiedDiff, request.RelativeFilePath);
                }
                else if (!string.IsNullOrEmpty(request.NewContent))
                {
                    updatedContent = request.NewContent;
                }
                else
                {
                    throw new InvalidOperationException(t.T(LocalStringKey.Coding_UpdateFileRequiresDiffOrContent));
                }

                // A dry run returns before any write or regeneration, and its preview ignores
                // UserEditedContent.
                if (request.DryRun)
                {

                    response.Success = true;
                    response.PreviewContent = updatedContent;
                    response.Message = string.Format(t.T(LocalStringKey.Coding_ValidatedDiff), request.RelativeFilePath);
                    return response;
                }

                // If user edited content provided, prefer that over the model/diff result
                string finalToWrite = request.UserEditedContent ?? updatedContent;

                // UserEditedContent, when not null, replaces the diff or content result even if it
                // is empty.
                _fileSystemAccessor.WriteFile(filePath, finalToWrite);

                // Regeneration runs after the write. If it throws, the file stays written but the
                // response reports failure.
                var apiGenerationResult = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
                {
                    ProjectName = request.ProjectName,
                    RelativeFilePath = request.RelativeFilePath
                });

                // Files changed by regeneration are reported back, and the message lists them only
                // when there are any.
                response.ChangedFiles.AddRange(apiGenerationResult.ChangedFiles);
                response.Success = true;
                response.Message = string.Format(t.T(LocalStringKey.Coding_FileUpdatedSuccessfully), request.RelativeFilePath);
                if (apiGenerationResult.ChangedFiles.Any())
                {
                    response.Message += " " +
                                        string.Format(t.T(LocalStringKey.Coding_RegeneratedFiles),
                                            string.Join(", ", apiGenerationResult.ChangedFiles));
                }

            }
            catch (Exception ex)
            {
                // Any exception, including a diff that fails to apply, becomes a failed response
                // carrying its message; DryRun keeps its request value.
                response.Success = false;
                response.Message = ex.Message;
            }

            return response;
        }

        /// <summary>
        /// Creates a file that must not exist yet, then regenerates front-end files for it as
        /// UpdateFile does.
        /// </summary>
        [RequireAuthenticated]
        public async Task<CSharpApiGenerationResultDto> AddNewFile(AddFileRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            var result = new CSharpApiGenerationResultDto();
            try
            {
                string root = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                string filePath = ResolveProjectPath(root, request.RelativeFilePath);

                // An existing file is never overwritten; the request fails instead.
                if (File.Exists(filePath))
                    throw new InvalidOperationException(t.T(LocalStringKey.Coding_FileAlreadyExists));

                if (IsGeneratedTsFile(request.RelativeFilePath))
                {
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, request.RelativeFilePath));
                }

                // Content is written as given, and generation runs on the new file straight after.
                _fileSystemAccessor.WriteFile(filePath, request.Content);
                var generationResult = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
                {
                    ProjectName = request.ProjectName,
                    RelativeFilePath = request.RelativeFilePath
                });

                result.ChangedFiles.AddRange(generationResult.ChangedFiles);
                result.Message = string.Format(t.T(LocalStringKey.Coding_FileAddedSuccessfully), request.RelativeFilePath);
                if (generationResult.ChangedFiles.Any())
                {
                    result.Message += " " +
                                      string.Format(t.T(LocalStringKey.Coding_RegeneratedFiles),
                                          string.Join(", ", generationResult.ChangedFiles));
                }
                // Success is set last, so an exception at any earlier step leaves it false.
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Classifies the file by its path and deletes it. Enum and DTO paths reload the workspace
        /// and regenerate, while a manager file has its generated files deleted using class names
        /// captured before the delete.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> DeleteFile(DeleteFileRequestDto request)
        {
            var t = await _localizerFactory.CreateAsync();
            try
            {
                var root = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                var filePath = ResolveProjectPath(root, request.RelativeFilePath);

                // Generated TypeScript is refused before the workspace is touched or anything is
                // deleted.
                if (IsGeneratedTsFile(request.RelativeFilePath))
                {
                    throw new InvalidOperationException(GetGeneratedFileMessage(t, request.RelativeFilePath));
                }

                // RootDir and the workspace are set up first, because the manager class name
                // lookup below needs the loaded solution.
                _global.RootDir = root;
                await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());
                AddOptionalLocalProjectIfExists(_global);

                // Capture manager class names before deleting from disk.
                var normalized = PathUtility.NormalizePath(request.RelativeFilePath).ToLowerInvariant();
                // Matching ignores case because the normalized path is lowered. Enum wins over DTO
                // when both segments appear, because of the else-if chain below.
                var isEnum = normalized.Contains("/enums/");
                var isDtoFile = normalized.Contains("/contracts.dto/");
                var isManagerFile = TryGetManagerService(request.RelativeFilePath) != null;

                // Names are looked up only for a manager file outside enum and DTO paths;
                // otherwise an empty set is used, and only the manager branch reads it.
                HashSet<string> managerClassNamesBeforeDelete =
                    (isEnum || isDtoFile || !isManagerFile)
                        ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        : await GetManagerClassNamesForFileAsync(filePath);

                // A missing file is not an error: the delete is skipped and regeneration still
                // runs.
                if (File.Exists(filePath))
                    File.Delete(filePath);

                // The workspace is reloaded after the delete, so the regenerated enums and DTOs no
                // longer hold the deleted types.
                if (isEnum || isDtoFile)
                    await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());

                if (isEnum)
                {
                    // Enum changes regenerate both enums and DTOs.
                    await RegenerateEnumsAndDtosIfChangedAsync();
                }
                else if (isDtoFile)
                {
                    // A DTO file only regenerates DTOs.
                    await RegenerateDtosIfChangedAsync(null);
                }
                else if (isManagerFile)
                {
                    // Uses the names captured before the delete to remove that manager's generated
                    // files.
                    DeleteGeneratedManagerFiles(managerClassNamesBeforeDelete);
                }

                var message = string.Format(t.T(LocalStringKey.Coding_FileDeletedUpdatedTypescript), request.RelativeFilePath);

                return new OperationResultDto { Success = true, Message = message };
            }
            catch (Exception ex)
            {
                // Any failure, including a refused generated file, becomes an unsuccessful result
                // with the exception message.
                return new OperationResultDto { Success = false, Message = ex.Message };
            }
        }
    }
}
