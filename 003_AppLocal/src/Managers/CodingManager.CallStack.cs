/*
 * Builds a text call-stack report for one method. It resolves a class and method by name in the
 * project's solution, then walks the source methods it calls breadth-first and adds the source
 * types those methods use. For some classes it also searches a React app for TypeScript call
 * sites, and it folds all of this into one "CallStack" block. When several classes match, it
 * instead returns a summary plus header and start-method blocks for up to five of them, with no
 * call walk. The walk is bounded by Semantic_MaxCallStackDepth and Semantic_MaxCallStackNodes, and
 * only the node limit is reported as truncation.
 */
using System.Text;
using System.Text.Json;
using Contracts.Dto.SemanticNavigation;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using App.Local.Engines;
using App.Local.Utilities;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;

namespace App.Local.Managers;

public partial class CodingManager : IManagerService
{
    // ───── READ SEMANTIC FLOW ─────

    [RequireAuthenticated]
    public async Task<ReadCallStackResponseDto> ReadCallStack(ReadCallStackRequestDto request)
    {
        // RootDir is set on the shared _global object for this request before the optional local
        // project is added and before the solution path is read from that same object, so these
        // three steps run in this order.
        _global.RootDir = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        AddOptionalLocalProjectIfExists(_global);
        var solutionPath = _global.GetSolutionFullPath();

        // All Roslyn work runs inside the engine's callback, which receives the loaded solution
        // and whose result becomes this method's response.
        return await _semanticNavigationEngine.WithSolutionAsync(solutionPath, async solution =>
        {
            // The same project root as above, kept for building the React source path and the
            // relative paths of frontend files.
            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            // Each candidate is a (Document, Declaration, Symbol) tuple, as the deconstruction
            // further down shows.
            var classCandidates = await SemanticNavigationEngine
                .FindClassCandidatesAsync(solution, request.ClassName)
                .ConfigureAwait(false);

            if (classCandidates.Count == 0)
            {
                return new ReadCallStackResponseDto
                {
                    Success = false,
                    Message = "Class not found."
                };
            }

            // With more than one class match there is no call walk. Each shown candidate produces
            // either one "MatchNoResults" block or a "MatchHeader" plus "StartMethod" pair.
            if (classCandidates.Count > 1)
            {
                const int maxMatches = 5;
                var matchBlocks = new List<SemanticCodeBlockDto>();
                var sb = new StringBuilder();
                sb.AppendLine($"Found {classCandidates.Count} matching symbols for '{request.ClassName}'. Showing results for each:");

                // Ordinal sorting by display string makes the choice of the first five repeatable
                // across runs; for example 7 matches give 5 shown and omitted = 2.
                var orderedCandidates = classCandidates
                    .OrderBy(c => c.Symbol.ToDisplayString(), StringComparer.Ordinal)
                    .ToList();
                var candidateMatches = orderedCandidates.Take(maxMatches).ToList();
                var omitted = orderedCandidates.Count - candidateMatches.Count;
                if (omitted > 0)
                {
                    sb.AppendLine($"(Showing first {candidateMatches.Count}; omitted {omitted} more.)");
                }

                foreach (var c in candidateMatches)
                {
                    var rel = ToProjectRelativePath(c.Document.FilePath);
                    // The optional MethodSignature narrows overloads; without it, two overloads
                    // with the same name give a count above one.
                    var matchMethods = await SemanticNavigationEngine.FindMethodCandidatesAsync(
                            c.Symbol,
                            request.MethodName,
                            request.MethodSignature)
                        .ConfigureAwait(false);

                    if (matchMethods.Count == 0)
                    {
                        matchBlocks.Add(new SemanticCodeBlockDto
                        {
                            Kind = "MatchNoResults",
                            Symbol = c.Symbol.ToDisplayString(),
                            FilePath = rel,
                            StartLine = 0,
                            EndLine = 0,
                            Text = $"Method '{request.MethodName}' not found."
                        });
                        continue;
                    }

                    // In the single-class path below, ambiguity fails the whole request. Here it
                    // becomes one block for this candidate and the loop moves on to the next
                    // class.
                    if (matchMethods.Count > 1)
                    {
                        var optionLines = new List<string>();
                        foreach (var cand in matchMethods)
                        {
                            var sourceText = await cand.Document.GetTextAsync().ConfigureAwait(false);
                            var line = sourceText.Lines.GetLineFromPosition(cand.Declaration.SpanStart);
                            // Roslyn line numbers are zero-based, so +1 gives the editor line
                            // shown in the "path:line signature" option text.
                            var lineNumber = line.LineNumber + 1;
                            var path = ToProjectRelativePath(cand.Document.FilePath);
                            optionLines.Add($"{path}:{lineNumber} {cand.Symbol.ToDisplayString()}");
                        }

                        matchBlocks.Add(new SemanticCodeBlockDto
                        {
                            Kind = "MatchNoResults",
                            Symbol = c.Symbol.ToDisplayString(),
                            FilePath = rel,
                            StartLine = 0,
                            EndLine = 0,
                            Text = "Method name is ambiguous. Provide methodSignature. Candidates:\n" + string.Join("\n", optionLines)
                        });

                        continue;
                    }

                    var (methodDoc, selectedMethodDecl, selectedMethodSymbol) = matchMethods[0];
                    var classText = await c.Document.GetTextAsync().ConfigureAwait(false);
                    // The header span runs from the declaration start to the end of the opening
                    // brace, so only the class line with its attributes and base list is shown,
                    // not the members. If the brace end is not past the start, the whole
                    // declaration span is used instead.
                    var openBraceEnd = c.Declaration.OpenBraceToken.Span.End;
                    var classSpan = openBraceEnd > c.Declaration.SpanStart
                        ? TextSpan.FromBounds(c.Declaration.SpanStart, openBraceEnd)
                        : c.Declaration.Span;
                    matchBlocks.Add(new SemanticCodeBlockDto
                    {
                        Kind = "MatchHeader",
                        Symbol = c.Symbol.ToDisplayString(),
                        FilePath = rel,
                        StartLine = classText.Lines.GetLineFromPosition(classSpan.Start).LineNumber + 1,
                        EndLine = classText.Lines.GetLineFromPosition(classSpan.End).LineNumber + 1,
                        Text = SemanticNavigationEngine.FormatSpanWithLineNumbers(classText, classSpan)
                    });

                    var resolvedMethodText = await methodDoc.GetTextAsync().ConfigureAwait(false);
                    // FullSpan includes leading trivia such as doc comments, so StartLine below
                    // comes from FullSpan while EndLine comes from Span.End, which leaves trailing
                    // trivia out of the line range.
                    var resolvedMethodFormatted = SemanticNavigationEngine.FormatSpanWithLineNumbers(resolvedMethodText, selectedMethodDecl.FullSpan);
                    matchBlocks.Add(new SemanticCodeBlockDto
                    {
                        Kind = "StartMethod",
                        Symbol = selectedMethodSymbol.ToDisplayString(),
                        FilePath = ToProjectRelativePath(methodDoc.FilePath),
                        StartLine = resolvedMethodText.Lines.GetLineFromPosition(selectedMethodDecl.FullSpan.Start).LineNumber + 1,
                        EndLine = resolvedMethodText.Lines.GetLineFromPosition(selectedMethodDecl.Span.End).LineNumber + 1,
                        Text = resolvedMethodFormatted
                    });
                }

                // The summary block is placed first, and Success is true even when every candidate
                // ended in "MatchNoResults".
                return new ReadCallStackResponseDto
                {
                    Success = true,
                    Blocks = new List<SemanticCodeBlockDto>
                    {
                        new SemanticCodeBlockDto
                        {
                            Kind = "Summary",
                            Symbol = request.ClassName,
                            FilePath = string.Empty,
                            StartLine = 0,
                            EndLine = 0,
                            Text = sb.ToString().TrimEnd()
                        }
                    }.Concat(matchBlocks).ToList(),
                    IsTruncated = omitted > 0,
                    TruncationReason = omitted > 0 ? "Too many matches; truncated to first 5." : null
                };
            }

            var (classDoc, classDecl, classSymbol) = classCandidates[0];

            var allMethods = await SemanticNavigationEngine
                .FindMethodCandidatesAsync(classSymbol, request.MethodName, request.MethodSignature)
                .ConfigureAwait(false);

            if (allMethods.Count == 0)
            {
                return new ReadCallStackResponseDto
                {
                    Success = false,
                    Message = $"Method '{request.MethodName}' not found on class '{classSymbol.ToDisplayString()}'."
                };
            }

            if (allMethods.Count > 1)
            {
                // Each overload is listed as "relative/path:line display" so the caller can pick a
                // signature and retry. The response fails rather than choosing one.
                var optionLines = new List<string>();
                foreach (var cand in allMethods)
                {
                    var sourceText = await cand.Document.GetTextAsync().ConfigureAwait(false);
                    var line = sourceText.Lines.GetLineFromPosition(cand.Declaration.SpanStart);
                    var lineNumber = line.LineNumber + 1;
                    var path = ToProjectRelativePath(cand.Document.FilePath);
                    optionLines.Add($"{path}:{lineNumber} {cand.Symbol.ToDisplayString()}");
                }

                return new ReadCallStackResponseDto
                {
                    Success = false,
                    Message = "Method name is ambiguous. Provide methodSignature. Candidates:\n" + string.Join("\n", optionLines)
                };
            }
            var (doc, methodDecl, methodSymbol) = allMethods[0];

            // Get semantic model for the document
            var semanticModel = await doc.GetSemanticModelAsync().ConfigureAwait(false);
            // Without a semantic model, body types and calls can't be resolved, so the request
            // stops here and reports the failure through ErrorMessage.
            if (semanticModel == null)
            {
                return new ReadCallStackResponseDto { Success = false, ErrorMessage = "Unable to create semantic model." };
            }

            // visited holds the fully qualified signatures of methods already scanned.
            // neededTypeDefs gathers types in discovery order and may hold duplicates until they
            // are filtered further down.
            var visited = new HashSet<string>(StringComparer.Ordinal);
            var neededTypeDefs = new List<INamedTypeSymbol>();
            var blocks = new List<SemanticCodeBlockDto>();
            var reachedNodeLimit = false;

            // Add start method first
            var startMethodText = await doc.GetTextAsync().ConfigureAwait(false);
            var methodFormatted = SemanticNavigationEngine.FormatSpanWithLineNumbers(startMethodText, methodDecl.FullSpan);
            blocks.Add(new SemanticCodeBlockDto
            {
                Kind = "StartMethod",
                Symbol = methodSymbol.ToDisplayString(),
                FilePath = ToProjectRelativePath(doc.FilePath),
                StartLine = startMethodText.Lines.GetLineFromPosition(methodDecl.FullSpan.Start).LineNumber + 1,
                EndLine = startMethodText.Lines.GetLineFromPosition(methodDecl.Span.End).LineNumber + 1,
                Text = methodFormatted
            });

            // Types from the start method's signature and body are gathered before any callee's,
            // so they lead the type list.
            SemanticNavigationEngine.CollectSignatureTypes(methodSymbol, neededTypeDefs);
            SemanticNavigationEngine.CollectBodyTypes(methodDecl, semanticModel, neededTypeDefs);

            // BFS to collect methods in body and their types
            var queue = new Queue<(Document doc, SyntaxNode decl, IMethodSymbol symbol, int depth)>();
            queue.Enqueue((doc, methodDecl, methodSymbol, 0));
            // nodeCount counts only callees that were resolved to source and enqueued; skipped
            // property, interface and unresolved targets do not count.
            var nodeCount = 0;
            var propertyAccesses = new List<(string Property, string File, int Line)>();

            while (queue.Count > 0)
            {
                var (methodDoc, curDecl, curSymbol, depth) = queue.Dequeue();
                // Depth is checked on dequeue, and the start method has depth 0. With a max depth
                // of 3, methods at depths 0 to 2 are scanned for calls. Callees found at depth 2
                // still get blocks and are enqueued at depth 3, but they are never scanned.
                if (depth >= Semantic_MaxCallStackDepth) continue;

                var methodSemanticModel = await methodDoc.GetSemanticModelAsync().ConfigureAwait(false);
                if (methodSemanticModel == null) continue;

                var methodSig = curSymbol.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                // A method called from several places gets a Call block each time but is scanned
                // only once. Repeated blocks with identical fields are removed by the later de-dup
                // step.
                if (!visited.Add(methodSig)) continue;

                foreach (var (callSite, target) in SemanticNavigationEngine.EnumerateCallableTargets(curDecl, methodSemanticModel))
                {
                    // Property getters and setters are not followed. Only the access site is
                    // recorded in propertyAccesses, as display name, relative file and 1-based
                    // line.
                    if (target.MethodKind is MethodKind.PropertyGet or MethodKind.PropertySet)
                    {
                        var methodSrc = await methodDoc.GetTextAsync().ConfigureAwait(false);
                        var startLine = methodSrc.Lines.GetLineFromPosition(callSite.Span.Start).LineNumber + 1;
                        propertyAccesses.Add((target.ToDisplayString(), ToProjectRelativePath(methodDoc.FilePath), startLine));
                        continue;
                    }

                    // Calls on interface members are skipped entirely: no block, no enqueue and no
                    // node count.
                    if (target.ContainingType?.TypeKind == TypeKind.Interface)
                    {
                        continue;
                    }

                    // The limit is checked before resolving the next callee, so at most
                    // Semantic_MaxCallStackNodes Call blocks are produced. This break leaves only
                    // the current method's call loop; the check after that loop stops the whole
                    // walk.
                    if (nodeCount >= Semantic_MaxCallStackNodes)
                    {
                        reachedNodeLimit = true;
                        break;
                    }

                    Document? targetDoc = null;
                    SyntaxNode? targetDecl = null;
                    string? declarationBuildError = null;
                    // Each fallback symbol from the engine is tried in turn. The first one that
                    // resolves to a source document and declaration without a build error wins,
                    // and declarationBuildError is cleared so an earlier failed fallback cannot
                    // discard that success.
                    foreach (var candidateTarget in SemanticNavigationEngine.EnumerateMethodSymbolFallbacks(target))
                    {
                        var (foundDoc, foundDecl, buildError) = await SemanticNavigationEngine
                            .FindSourceCallableDeclarationAsync(solution, candidateTarget)
                            .ConfigureAwait(false);

                        if (buildError == null && foundDoc != null && foundDecl != null)
                        {
                            targetDoc = foundDoc;
                            targetDecl = foundDecl;
                            declarationBuildError = null;
                            break;
                        }

                        declarationBuildError = buildError;
                    }

                    // Targets with no source declaration, or whose last fallback reported an
                    // error, are skipped without a block or a node count.
                    if (declarationBuildError != null || targetDoc == null || targetDecl == null)
                    {
                        continue;
                    }

                    var targetText = await targetDoc.GetTextAsync().ConfigureAwait(false);
                    var targetFormatted = SemanticNavigationEngine.FormatSpanWithLineNumbers(targetText, targetDecl.FullSpan);
                    blocks.Add(new SemanticCodeBlockDto
                    {
                        Kind = "Call",
                        Symbol = target.ToDisplayString(),
                        FilePath = ToProjectRelativePath(targetDoc.FilePath),
                        StartLine = targetText.Lines.GetLineFromPosition(targetDecl.FullSpan.Start).LineNumber + 1,
                        EndLine = targetText.Lines.GetLineFromPosition(targetDecl.Span.End).LineNumber + 1,
                        Text = targetFormatted
                    });

                    // Signature and body types are gathered for every emitted callee, including
                    // callees at the depth limit that will not be scanned further.
                    SemanticNavigationEngine.CollectSignatureTypes(target, neededTypeDefs);
                    var targetSemanticModel = await targetDoc.GetSemanticModelAsync().ConfigureAwait(false);
                    if (targetSemanticModel != null)
                    {
                        SemanticNavigationEngine.CollectBodyTypes(targetDecl, targetSemanticModel, neededTypeDefs);
                    }

                    // The callee is queued one level deeper, and nodeCount rises only after its
                    // block has been added.
                    queue.Enqueue((targetDoc, targetDecl, target, depth + 1));
                    nodeCount++;
                }

                // Check if we've reached max nodes and break out; callees still queued for
                // expansion are left out, so the result is truncated.
                if (nodeCount >= Semantic_MaxCallStackNodes)
                {
                    // When the walk stops on the node limit, truncation is also flagged if a
                    // queued method still sits below the depth limit and might have been scanned.
                    // Entries already at the depth limit would have been skipped anyway, so they
                    // do not count.
                    reachedNodeLimit |= queue.Any(q => q.depth < Semantic_MaxCallStackDepth);
                    break;
                }
            }

            // Include referenced type definitions (de-dup by symbol, keep stable order)
            var typeSymbols = neededTypeDefs
                .Distinct(SymbolEqualityComparer.Default)
                .Where(s => s.Locations.Any(l => l.IsInSource))
                .Take(Semantic_MaxTypeDefinitions)
                .ToList();

            // Only types declared in source are kept, so metadata types do not use up the
            // Semantic_MaxTypeDefinitions slots, which are applied after that filter. Any type
            // whose declaration or file path can't be found is skipped without a block.
            foreach (var t in typeSymbols)
            {
                var (tdoc, tdecl) = await SemanticNavigationEngine.FindDeclarationSyntaxAsync(solution, t).ConfigureAwait(false);
                
                if (tdoc?.FilePath != null && tdecl != null)
                {
                    var sourceText = await tdoc.GetTextAsync().ConfigureAwait(false);
                    var span = tdecl.FullSpan;
                    var formatted = SemanticNavigationEngine.FormatSpanWithLineNumbers(sourceText, span);
                    blocks.Add(new SemanticCodeBlockDto
                    {
                        Kind = "TypeDefinition",
                        Symbol = t.ToDisplayString(),
                        FilePath = ToProjectRelativePath(tdoc.FilePath),
                        StartLine = sourceText.Lines.GetLineFromPosition(span.Start).LineNumber + 1,
                        EndLine = sourceText.Lines.GetLineFromPosition(tdecl.Span.End).LineNumber + 1,
                        Text = formatted
                    });
                }
            }

            // Only the node limit sets truncation; hitting the type-definition cap or the frontend
            // usage cap does not.
            var isTruncated = reachedNodeLimit;
            string? truncationReason = reachedNodeLimit ? $"Call expansion exceeded maxNodes={Semantic_MaxCallStackNodes}." : null;

            // ── Frontend Usages ─────────────────────────────────────────────
            // If the root method belongs to our C# Manager, search React app for TS/TSX call-sites.
            try
            {
                var rootFile = ToProjectRelativePath(doc.FilePath);
                // The frontend search runs only for classes whose name ends in "Manager"
                // (case-sensitive) and whose relative file path contains
                // "Services/App.Api/Managers/" in any letter case.
                var isManager = classSymbol.Name.EndsWith("Manager", StringComparison.Ordinal) &&
                                rootFile.Contains("Services/App.Api/Managers/", StringComparison.OrdinalIgnoreCase);

                if (isManager)
                {
                    // The React source root is built from projectRoot; if that folder is absent,
                    // no frontend blocks are added.
                    var reactSrcRoot = Path.Combine(projectRoot, "react-app", "src");
                    if (Directory.Exists(reactSrcRoot))
                    {
                        // The "*.ts*" pattern picks up .ts and .tsx files. Paths containing
                        // react-app/src/api are excluded, and ordinal case-insensitive sorting
                        // keeps the scan order the same on every run.
                        var tsFiles = Directory.GetFiles(reactSrcRoot, "*.ts*", SearchOption.AllDirectories)
                            .Where(p => !p.Contains(Path.Combine("react-app", "src", "api"), StringComparison.OrdinalIgnoreCase))
                            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        const int maxUsages = 30;
                        var foundUsages = 0;
                        // For class OrderManager and method Save, needle is "OrderManager.Save"
                        // and needleCall is ".Save(". A line matches on either text, including a
                        // ".Save(" call on any other object.
                        var needle = $"{classSymbol.Name}.{request.MethodName}";
                        var needleCall = "." + request.MethodName + "(";

                        foreach (var file in tsFiles)
                        {
                            if (foundUsages >= maxUsages) break;
                            string[] lines;
                            // Unreadable files are skipped rather than failing the search.
                            try { lines = File.ReadAllLines(file); } catch { continue; }

                            for (var i = 0; i < lines.Length; i++)
                            {
                                if (foundUsages >= maxUsages) break;
                                var line = lines[i];
                                var hasFqName = line.Contains(needle, StringComparison.Ordinal);
                                var hasDotCall = line.Contains(needleCall, StringComparison.Ordinal);
                                if (!hasFqName && !hasDotCall) continue;

                                var center = i + 1;
                                var startLine = Math.Max(1, center - 3);
                                var endLine = Math.Min(lines.Length, center + 3);
                                var snippet = string.Join("\n", lines.Skip(startLine - 1).Take(endLine - startLine + 1));
                                snippet = SemanticNavigationEngine.PrefixLineNumbers(snippet, startLine);

                                string rel;
                                try
                                {
                                    // If a relative path can't be computed, the bare file name is
                                    // used instead.
                                    rel = PathUtility.NormalizePath(Path.GetRelativePath(projectRoot, file));
                                }
                                catch
                                {
                                    rel = Path.GetFileName(file);
                                }

                                blocks.Add(new SemanticCodeBlockDto
                                {
                                    Kind = "FrontendUsage",
                                    Symbol = $"{classSymbol.Name}.{request.MethodName}",
                                    FilePath = rel,
                                    StartLine = startLine,
                                    EndLine = endLine,
                                    Text = snippet
                                });

                                // The cap of 30 counts matching lines across all files, and both
                                // loops check it, so scanning ends once it is reached.
                                foundUsages++;
                            }
                        }

                        // Stable ordering for frontend usage blocks (helps deterministic output across runs).
                        if (foundUsages > 0)
                        {
                            // This sorting orders only the frontend blocks, after the others,
                            // which keep their BFS order, and only runs when a usage was found. It
                            // also drops blocks that share kind, path and line range even if their
                            // symbols differ.
                            blocks = blocks
                                .DistinctBy(b => (b.Kind, b.FilePath, b.StartLine, b.EndLine))
                                .OrderBy(b => b.Kind == "FrontendUsage")
                                .ThenBy(b => b.Kind == "FrontendUsage" ? b.FilePath : null, StringComparer.OrdinalIgnoreCase)
                                .ThenBy(b => b.Kind == "FrontendUsage" ? b.StartLine : 0)
                                .ToList();
                        }
                    }
                }
            }
            catch
            {
                // Swallow usage-search errors; never break call-stack output.
            }

            // De-dup exact duplicates and keep stable order within each file group.
            var deduped = blocks
                .DistinctBy(b => (b.Kind, b.Symbol, b.FilePath, b.StartLine, b.EndLine))
                .Select((b, i) => (Block: b, Index: i))
                .ToList();

            // Blocks are sorted by the GetFileOrder key of their path. The index taken after
            // de-dup breaks ties, so blocks sharing a key keep their earlier relative order.
            var ordered = deduped
                .OrderBy(x => GetFileOrder(x.Block.FilePath))
                .ThenBy(x => x.Index)
                .Select(x => x.Block)
                .ToList();

            // Merge adjacent single-line call blocks in the same file.
            var merged = new List<SemanticCodeBlockDto>();
            // For example, two "Call" blocks in the same file spanning 12–12 and 13–13 become one
            // block spanning 12–13, with both texts joined by a newline. The earlier block object
            // is changed in place. The merged block is no longer single-line, so a following 14–14
            // block stays separate.
            foreach (var b in ordered)
            {
                if (merged.Count == 0)
                {
                    merged.Add(b);
                    continue;
                }

                var prev = merged[^1];
                var samePath = string.Equals(prev.FilePath, b.FilePath, StringComparison.OrdinalIgnoreCase);
                var sameKind = string.Equals(prev.Kind, b.Kind, StringComparison.Ordinal);
                // Blocks with a zero start or end line never count as single-line, so they are
                // never merged.
                var singleLine = prev.StartLine > 0 && prev.EndLine > 0 && prev.StartLine == prev.EndLine;
                var nextSingleLine = b.StartLine > 0 && b.EndLine > 0 && b.StartLine == b.EndLine;
                var isAdjacent = prev.EndLine + 1 == b.StartLine;

                if (samePath && sameKind && singleLine && nextSingleLine && isAdjacent && prev.Kind == "Call")
                {
                    prev.EndLine = b.EndLine;
                    prev.Text = string.IsNullOrWhiteSpace(prev.Text)
                        ? b.Text
                        : prev.Text.TrimEnd() + "\n" + (b.Text ?? string.Empty).TrimEnd();
                    continue;
                }

                merged.Add(b);
            }

            // Render the blocks grouped by file order, with a header line for each group.
            var callStackText = new StringBuilder();
            callStackText.AppendLine("ReadCallStack result");

            // GroupBy keeps the blocks' order within each group, and the groups are ordered by the
            // same GetFileOrder key used in the earlier sort.
            var grouped = merged
                .Select((b, i) => (Block: b, Index: i, FileKey: GetFileOrder(b.FilePath)))
                .GroupBy(x => x.FileKey)
                .OrderBy(g => g.Key)
                .ToList();

            foreach (var fileGroup in grouped)
            {
                callStackText.AppendLine();
                callStackText.AppendLine($"=== {GetDisplayName(fileGroup.Key)} ===");

                foreach (var entry in fileGroup)
                {
                    var b = entry.Block;
                    // A block with StartLine 0 gets no ":line" suffix in its header. Symbol is
                    // appended only when it is not blank, and Text is written with trailing
                    // whitespace trimmed.
                    var location = b.StartLine > 0 ? $":{b.StartLine}" : string.Empty;
                    var header = $"[{b.Kind}] {b.FilePath}{location}";
                    if (!string.IsNullOrWhiteSpace(b.Symbol))
                    {
                        header += " — " + b.Symbol;
                    }

                    callStackText.AppendLine(header);
                    if (!string.IsNullOrWhiteSpace(b.Text))
                    {
                        callStackText.AppendLine(b.Text.TrimEnd());
                    }
                }
            }

            // The whole report collapses into one block named after the start method and its file.
            // Its StartLine and EndLine are 0 because it spans many files.
            var callStackBlock = new SemanticCodeBlockDto
            {
                Kind = "CallStack",
                Symbol = methodSymbol.ToDisplayString(),
                FilePath = ToProjectRelativePath(doc.FilePath),
                StartLine = 0,
                EndLine = 0,
                Text = callStackText.ToString().TrimEnd()
            };

            // Truncation is reported through the response fields, not inside the report text.
            return new ReadCallStackResponseDto
            {
                Success = true,
                Blocks = new List<SemanticCodeBlockDto> { callStackBlock },
                IsTruncated = isTruncated,
                TruncationReason = truncationReason
            };
        }).ConfigureAwait(false);
    }
}
