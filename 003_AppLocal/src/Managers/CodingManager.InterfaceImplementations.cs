/*
 * Lists the classes and structs in a project's solution that implement a named interface or, when
 * the selector also names an interface method, the methods that implement that method. The
 * request's project name sets the root directory, the solution is opened through the semantic
 * navigation engine, and all lookups run inside its callback against compilations taken from one
 * cache snapshot. The selector is first matched as a whole interface name and is split into a type
 * part and a method part only if that finds nothing. One match yields a text summary plus code
 * blocks, while several matches yield a header block per interface followed by its own
 * implementation blocks. Implementations are capped at Semantic_MaxInterfaceImpls per interface,
 * and file paths are made relative to the project root where possible.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.Encodings.Web;
using System.Collections.Generic;
using System.Web;
using Microsoft.AspNetCore.Http;
using Jering.Javascript.NodeJS;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.CodeAnalysis.Text;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using App.Local.Engines;
using App.Local.Utilities;
using Contracts.Dto.SemanticNavigation;

namespace App.Local.Managers
{
	/// <summary>
	/// Coding Manager
	/// </summary>
	public partial class CodingManager : IManagerService
	{
        /// <summary>
        /// Authenticated entry point. Validation and lookup failures are returned as a response
        /// with Success false rather than thrown.
        /// </summary>
        [RequireAuthenticated]
        public async Task<ListInterfaceImplementationsResponseDto> ListInterfaceImplementations(ListInterfaceImplementationsRequestDto request)
        {
            // RootDir is assigned and the optional local project is added on the shared _global
            // object before the solution path is read from that same object.
            _global.RootDir = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            AddOptionalLocalProjectIfExists(_global);
            var slnPath = _global.GetSolutionFullPath();

            // The whole search runs inside the engine's solution callback, and whatever response
            // the callback builds is returned unchanged.
            var result = await _semanticNavigationEngine.WithSolutionAsync(slnPath, async (solution) =>
            {
                var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                // Turns an absolute file path into one relative to the project root with '/'
                // separators, for example "C:\repo\src\A.cs" under root "C:\repo" becomes
                // "src/A.cs". An empty or null path gives an empty string.
                string Relativize(string filePath)
                {
                    if (string.IsNullOrEmpty(filePath)) return string.Empty;
                    try
                    {
                        var rel = Path.GetRelativePath(projectRoot, filePath);
                        return rel.Replace(Path.DirectorySeparatorChar, '/');
                    }
                    catch
                    {
                        // If GetRelativePath throws, for instance on an empty root, the absolute
                        // path is kept and only its separators are normalized.
                        return filePath.Replace(Path.DirectorySeparatorChar, '/');
                    }
                }

                // A null name and a name of only spaces both end up here as an empty or blank
                // selector and are rejected before any compilation is touched.
                var selectorRaw = request.Name?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(selectorRaw))
                {
                    return new ListInterfaceImplementationsResponseDto { Success = false, ErrorMessage = "Name is required." };
                }

                // First pass treats the entire selector as an interface name, with no method part.
                string ifaceName = selectorRaw;
                string? methodName = null;

                // Try to find interface across projects
                var compilationCache = _semanticNavigationEngine.GetCompilationCacheSnapshot();
                var ifaceSymbols = new List<INamedTypeSymbol>();

                foreach (var project in solution.Projects)
                {
                    // Each project's compilation comes from the snapshot cache. Projects whose
                    // compilation is null are skipped, so their types never match.
                    var compilation = await compilationCache.GetOrAdd(project).ConfigureAwait(false);
                    if (compilation == null) continue;

                    // Only symbols of interface kind are kept, so a class or struct with the
                    // requested name does not count as a match.
                    var found = SemanticNavigationEngine.FindTypesByName(compilation, ifaceName)
                        .Where(t => t.TypeKind == TypeKind.Interface);

                    ifaceSymbols.AddRange(found);
                }

                if (ifaceSymbols.Count == 0)
                {
                    // Reached only when the whole selector matched no interface.
                    // SplitInterfaceSelector yields a type part and a method part, and the search
                    // repeats with the type part while methodName carries the method part into
                    // later steps.
                    var (typePart, methodPart) = SemanticNavigationEngine.SplitInterfaceSelector(selectorRaw);
                    ifaceName = typePart;
                    methodName = methodPart;

                    foreach (var project in solution.Projects)
                    {
                        var compilation = await compilationCache.GetOrAdd(project).ConfigureAwait(false);
                        if (compilation == null) continue;

                        var found = SemanticNavigationEngine.FindTypesByName(compilation, ifaceName)
                            .Where(t => t.TypeKind == TypeKind.Interface);

                        ifaceSymbols.AddRange(found);
                    }
                }

                var uniqueIfaces = new List<INamedTypeSymbol>();
                // Deduplicates with Roslyn symbol equality while keeping the order of first
                // appearance, so a symbol added more than once across the project loops yields
                // only one result.
                var seen = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
                foreach (var iface in ifaceSymbols)
                {
                    if (seen.Add(iface))
                    {
                        uniqueIfaces.Add(iface);
                    }
                }

                // Empty after both passes means neither the whole selector nor its type part named
                // an interface.
                if (uniqueIfaces.Count == 0)
                {
                    return new ListInterfaceImplementationsResponseDto { Success = false, ErrorMessage = "Interface not found." };
                }

                // Several distinct interfaces share the name. Each one is reported separately
                // instead of the request being refused as ambiguous.
                if (uniqueIfaces.Count > 1)
                {
                    // Output each matching interface and its method (if provided) without requiring additional selector
                    var sbMulti = new StringBuilder();
                    sbMulti.AppendLine($"Found {uniqueIfaces.Count} matching symbols for '{selectorRaw}'. Showing results for each:");

                    var blocksMulti = new List<SemanticCodeBlockDto>();
                    bool anyMultiTruncation = false;

                    // Ordinal ordering by display string keeps block order stable between calls
                    // regardless of project order.
                    foreach (var iface in uniqueIfaces.OrderBy(s => s.ToDisplayString(), StringComparer.Ordinal))
                    {
                        // Interfaces without a declaration document or syntax node add no blocks
                        // at all, not even a no-results block.
                        var (declDoc, declNode) = await SemanticNavigationEngine.FindDeclarationSyntaxAsync(solution, iface).ConfigureAwait(false);
                        if (declDoc?.FilePath != null && declNode != null)
                        {
                            var sourceText = await declDoc.GetTextAsync().ConfigureAwait(false);
                            TextSpan ifaceSpan;
                            // The header span runs from the declaration start through the opening
                            // brace, so "public interface IFoo" on one line and "{" on the next
                            // gives a two-line header. If the brace token ends at or before the
                            // start, the whole node span is used.
                            if (declNode is TypeDeclarationSyntax tds && tds.OpenBraceToken.Span.End > tds.SpanStart)
                            {
                                ifaceSpan = TextSpan.FromBounds(tds.SpanStart, tds.OpenBraceToken.Span.End);
                            }
                            else
                            {
                                ifaceSpan = declNode.Span;
                            }

                            // Line numbers are converted from Roslyn's zero-based lines to
                            // one-based, which is the form FormatSpanWithLineNumbers output sits
                            // beside.
                            blocksMulti.Add(new SemanticCodeBlockDto
                            {
                                Kind = "MatchHeader",
                                Symbol = iface.ToDisplayString(),
                                FilePath = Relativize(declDoc.FilePath),
                                StartLine = sourceText.Lines.GetLineFromPosition(ifaceSpan.Start).LineNumber + 1,
                                EndLine = sourceText.Lines.GetLineFromPosition(ifaceSpan.End).LineNumber + 1,
                                Text = SemanticNavigationEngine.FormatSpanWithLineNumbers(sourceText, ifaceSpan)
                            });

                            // If a method was part of the selector, show the member
                            IMethodSymbol? ifaceMethodForMatch = null;
                            if (!string.IsNullOrWhiteSpace(methodName))
                            {
                                // A method name that matches no member or more than one member of
                                // this interface adds an explanatory block and moves on to the
                                // next interface, skipping its implementation scan.
                                var methods = FindInterfaceMethodCandidates(iface, methodName);
                                if (methods.Count == 0)
                                {
                                    blocksMulti.Add(new SemanticCodeBlockDto
                                    {
                                        Kind = "MatchNoResults",
                                        Symbol = iface.ToDisplayString(),
                                        FilePath = string.Empty,
                                        StartLine = 0,
                                        EndLine = 0,
                                        Text = $"Interface method '{methodName}' not found."
                                    });
                                    continue;
                                }
                                if (methods.Count > 1)
                                {
                                    blocksMulti.Add(new SemanticCodeBlockDto
                                    {
                                        Kind = "MatchNoResults",
                                        Symbol = iface.ToDisplayString(),
                                        FilePath = string.Empty,
                                        StartLine = 0,
                                        EndLine = 0,
                                        Text = $"Interface method is ambiguous. Provide a more specific selector. Candidates:\n" + string.Join("\n", methods.Select(m => m.ToDisplayString()))
                                    });
                                    continue;
                                }
                                ifaceMethodForMatch = methods[0];
                            }

                            // Enumerate implementations for this interface
                            int implCountLocal = 0;
                            bool implLimitReachedLocal = false;
                            foreach (var project in solution.Projects)
                            {
                                var compilation = await compilationCache.GetOrAdd(project).ConfigureAwait(false);
                                if (compilation == null) continue;

                                // AllInterfaces includes interfaces inherited through base types
                                // and base interfaces, so a class deriving from an implementing
                                // base also counts as an implementation.
                                var implEnumerableLocal = SemanticNavigationEngine.FindAllTypes(compilation)
                                    .Where(t => (t.TypeKind == TypeKind.Class || t.TypeKind == TypeKind.Struct) &&
                                                t.AllInterfaces.Any(intf => SymbolEqualityComparer.Default.Equals(intf, iface)));

                                foreach (var type in implEnumerableLocal)
                                {
                                    // The check sits before handling a type, so with a cap of 50,
                                    // exactly 50 implementations set no flag, and the flag is set
                                    // only when a 51st exists.
                                    if (implCountLocal >= Semantic_MaxInterfaceImpls) { implLimitReachedLocal = true; break; }

                                    if (ifaceMethodForMatch == null)
                                    {
                                        var (tDoc, tNode) = await SemanticNavigationEngine.FindDeclarationSyntaxAsync(solution, type).ConfigureAwait(false);
                                        // A type without source declaration is skipped here and is
                                        // not counted toward the cap.
                                        if (tDoc?.FilePath == null || tNode == null) continue;
                                        var typeText = await tDoc.GetTextAsync().ConfigureAwait(false);
                                        TextSpan typeSpan;
                                        if (tNode is TypeDeclarationSyntax tds2 && tds2.OpenBraceToken.Span.End > tds2.SpanStart)
                                        {
                                            typeSpan = TextSpan.FromBounds(tds2.SpanStart, tds2.OpenBraceToken.Span.End);
                                        }
                                        else
                                        {
                                            typeSpan = tNode.Span;
                                        }

                                        blocksMulti.Add(new SemanticCodeBlockDto
                                        {
                                            Kind = "Implementation",
                                            Symbol = type.ToDisplayString(),
                                            FilePath = Relativize(tDoc.FilePath),
                                            StartLine = typeText.Lines.GetLineFromPosition(typeSpan.Start).LineNumber + 1,
                                            EndLine = typeText.Lines.GetLineFromPosition(typeSpan.End).LineNumber + 1,
                                            Text = SemanticNavigationEngine.FormatSpanWithLineNumbers(typeText, typeSpan)
                                        });
                                        implCountLocal++;
                                        // Without a method selector, only the type header is
                                        // emitted, and the method lookup below is skipped.
                                        continue;
                                    }

                                    // Types that do not supply an implementation for the chosen
                                    // interface method, or whose implementation is not a method
                                    // symbol, are skipped without counting.
                                    var implMember = type.FindImplementationForInterfaceMember(ifaceMethodForMatch) as IMethodSymbol;
                                    if (implMember == null) continue;
                                    var (implDoc, implNode) = await SemanticNavigationEngine.FindDeclarationSyntaxAsync(solution, implMember).ConfigureAwait(false);
                                    if (implDoc?.FilePath == null) continue;
                                    // Only implementations declared as ordinary method syntax
                                    // produce a block; any other declaration shape is skipped
                                    // uncounted.
                                    if (!(implNode is MethodDeclarationSyntax implMethodDecl)) continue;
                                    var implText = await implDoc.GetTextAsync().ConfigureAwait(false);
                                    blocksMulti.Add(new SemanticCodeBlockDto
                                    {
                                        Kind = "InterfaceImplementation",
                                        Symbol = implMember.ToDisplayString(),
                                        FilePath = Relativize(implDoc.FilePath),
                                        StartLine = implText.Lines.GetLineFromPosition(implMethodDecl.FullSpan.Start).LineNumber + 1,
                                        EndLine = implText.Lines.GetLineFromPosition(implMethodDecl.Span.End).LineNumber + 1,
                                        Text = SemanticNavigationEngine.FormatSpanWithLineNumbers(implText, implMethodDecl.FullSpan)
                                    });
                                    implCountLocal++;
                                }

                                // The inner break only leaves the current project, so this stops
                                // scanning the remaining projects for this interface.
                                if (implLimitReachedLocal) break;
                            }

                            // Zero also covers the case where every implementing type was skipped
                            // for lacking source or a method declaration.
                            if (implCountLocal == 0)
                            {
                                blocksMulti.Add(new SemanticCodeBlockDto
                                {
                                    Kind = "MatchNoResults",
                                    Symbol = iface.ToDisplayString(),
                                    FilePath = string.Empty,
                                    StartLine = 0,
                                    EndLine = 0,
                                    Text = "No implementations found."
                                });
                            }
                            else if (implLimitReachedLocal)
                            {
                                // Marks the whole response as truncated when any one interface hit
                                // its cap.
                                anyMultiTruncation = true;
                                blocksMulti.Add(new SemanticCodeBlockDto
                                {
                                    Kind = "MatchNoResults",
                                    Symbol = iface.ToDisplayString(),
                                    FilePath = string.Empty,
                                    StartLine = 0,
                                    EndLine = 0,
                                    Text = $"Implementation list exceeded {Semantic_MaxInterfaceImpls} items."
                                });
                            }
                        }
                    }

                    // OutputText holds only the match-count header line; all per-interface detail
                    // is carried in Blocks.
                    return new ListInterfaceImplementationsResponseDto
                    {
                        Success = true,
                        OutputText = sbMulti.ToString().TrimEnd(),
                        Blocks = blocksMulti,
                        IsTruncated = anyMultiTruncation,
                        TruncationReason = anyMultiTruncation ? $"Implementation list exceeded {Semantic_MaxInterfaceImpls} items for at least one interface match." : null
                    };
                }

                // Exactly one interface remains at this point.
                var ifaceSym = uniqueIfaces[0];

                IMethodSymbol? ifaceMethod = null;
                // Unlike the multi-match path, a missing or ambiguous method here fails the whole
                // request.
                if (!string.IsNullOrWhiteSpace(methodName))
                {
                    var methods = FindInterfaceMethodCandidates(ifaceSym, methodName);
                    if (methods.Count == 0)
                    {
                        return new ListInterfaceImplementationsResponseDto { Success = false, ErrorMessage = $"Interface method '{methodName}' not found on '{ifaceSym.ToDisplayString()}'." };
                    }
                    if (methods.Count > 1)
                    {
                        return new ListInterfaceImplementationsResponseDto { Success = false, ErrorMessage = $"Interface method is ambiguous. Provide a more specific selector. Candidates:\n" + string.Join("\n", methods.Select(m => m.ToDisplayString())) };
                    }
                    ifaceMethod = methods[0];
                }

                // The text summary is built alongside the blocks and later trimmed to a line
                // budget.
                var sb = new StringBuilder();
                sb.AppendLine($"Interface: {ifaceSym.ToDisplayString()}");
                if (ifaceMethod != null)
                {
                    sb.AppendLine($"Method: {ifaceMethod.Name}");
                }

                var blocks = new List<SemanticCodeBlockDto>();

                int implCount = 0;
                bool implLimitReached = false;
                foreach (var project in solution.Projects)
                {
                    var compilation = await compilationCache.GetOrAdd(project).ConfigureAwait(false);
                    if (compilation == null) continue;

                    // compilation.Assembly is the project's own source assembly, so each project
                    // contributes only the types it declares.
                    var allTypes = SemanticNavigationEngine.EnumerateAllNamedTypes(compilation.Assembly.GlobalNamespace);

                    var impls = allTypes
                        .Where(t => (t.TypeKind == TypeKind.Class || t.TypeKind == TypeKind.Struct) &&
                                    t.AllInterfaces.Any(intf => SymbolEqualityComparer.Default.Equals(intf, ifaceSym)));

                    foreach (var type in impls)
                    {
                        // As in the multi-match path, the limit flag is set only when one more
                        // implementation exists past the cap.
                        if (implCount >= Semantic_MaxInterfaceImpls) { implLimitReached = true; break; }

                        // A blank line separates each implementation entry in the text output.
                        sb.AppendLine();
                        sb.AppendLine($"Implementation: {type.ToDisplayString()}");

                        // In this path the type is counted even when no declaration is found and
                        // no block is added.
                        if (ifaceMethod == null)
                        {
                            // include type declaration
                            var (declDoc, declNode) = await SemanticNavigationEngine.FindDeclarationSyntaxAsync(solution, type).ConfigureAwait(false);
                            if (declDoc?.FilePath != null && declNode != null)
                            {
                                var sourceText = await declDoc.GetTextAsync().ConfigureAwait(false);
                                TextSpan typeSpan;
                                if (declNode is TypeDeclarationSyntax tds3 && tds3.OpenBraceToken.Span.End > tds3.SpanStart)
                                {
                                    typeSpan = TextSpan.FromBounds(tds3.SpanStart, tds3.OpenBraceToken.Span.End);
                                }
                                else
                                {
                                    typeSpan = declNode.Span;
                                }

                                blocks.Add(new SemanticCodeBlockDto
                                {
                                    Kind = "Implementation",
                                    Symbol = type.ToDisplayString(),
                                    FilePath = Relativize(declDoc.FilePath),
                                    StartLine = sourceText.Lines.GetLineFromPosition(typeSpan.Start).LineNumber + 1,
                                    EndLine = sourceText.Lines.GetLineFromPosition(typeSpan.End).LineNumber + 1,
                                    Text = SemanticNavigationEngine.FormatSpanWithLineNumbers(sourceText, typeSpan)
                                });
                            }
                        }
                        else
                        {
                            // Get implemented method on this type
                            var implSymbol = type.FindImplementationForInterfaceMember(ifaceMethod) as IMethodSymbol;

                            // A type that lists the interface but has no implementing member still
                            // gets its text entry and still counts toward the cap.
                            if (implSymbol == null)
                            {
                                sb.AppendLine("No implementing member found for the requested interface method.");
                            }
                            else
                            {
                                var (declDoc, declNode) = await SemanticNavigationEngine.FindDeclarationSyntaxAsync(solution, implSymbol).ConfigureAwait(false);
                                // Metadata-only implementations and non-method declarations fall
                                // through to the "(no source)" text line without a block.
                                if (declDoc != null && declNode is MethodDeclarationSyntax implMethodDecl)
                                {
                                    sb.AppendLine($"Implements: {ifaceMethod.ToDisplayString()} -> {implSymbol.ToDisplayString()}");
                                    sb.AppendLine($"File: {Relativize(declDoc.FilePath)}");
                                    var implText = await declDoc.GetTextAsync().ConfigureAwait(false);
                                    var block = SemanticNavigationEngine.FormatSpanWithLineNumbers(implText, implMethodDecl.FullSpan);
                                    blocks.Add(new SemanticCodeBlockDto
                                    {
                                        Kind = "InterfaceImplementation",
                                        Symbol = implSymbol.ToDisplayString(),
                                        FilePath = Relativize(declDoc.FilePath),
                                        StartLine = implText.Lines.GetLineFromPosition(implMethodDecl.FullSpan.Start).LineNumber + 1,
                                        EndLine = implText.Lines.GetLineFromPosition(implMethodDecl.Span.End).LineNumber + 1,
                                        Text = block
                                    });
                                }
                                else
                                {
                                    sb.AppendLine($"Implements: {ifaceMethod.ToDisplayString()} -> {implSymbol.ToDisplayString()} (no source)");
                                }
                            }
                        }

                        // Runs for every type reaching this point, whatever the outcome of the
                        // branches above.
                        implCount++;
                    }

                    // Stops scanning the remaining projects once one more implementation past the
                    // cap is seen, because the inner break only leaves the current project.
                    if (implLimitReached) break;
                }

                // TrimEnd drops the trailing newline left by the last AppendLine before the line
                // limit is applied.
                var output = sb.ToString().TrimEnd();
                // Only the text is cut to Semantic_MaxOutputLines; Blocks keep every entry
                // collected. A non-null reason signals the text was shortened.
                var truncated = SemanticNavigationEngine.TruncateToMaxLines(output, Semantic_MaxOutputLines, out var truncationReason);
                return new ListInterfaceImplementationsResponseDto
                {
                    Success = true,
                    OutputText = truncated,
                    Blocks = blocks,
                    IsTruncated = truncationReason != null || implLimitReached,
                    TruncationReason = truncationReason ?? (implLimitReached ? $"Implementation list exceeded {Semantic_MaxInterfaceImpls} items." : null)
                };
            }).ConfigureAwait(false);

            // Returns the response produced inside the solution callback.
            return result;
        }
	}
}
