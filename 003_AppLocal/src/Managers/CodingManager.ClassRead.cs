/*
 * Reads semantic information about one or more named classes from the project's solution and
 * returns it as text, plus numbered method blocks for GetMethods. The method points the shared
 * _global state at the request's project root before resolving the solution path, then does all
 * its work inside the navigation engine's solution callback. Class names are trimmed and blank
 * entries dropped, and then one of three paths is taken. Several names for an overview produce one
 * section per name, and several symbols matching one name produce one section per match. A single
 * match gathers every declaration of the type and caps its text at Semantic_MaxOutputLines.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Web;
using App.Local.Engines;
using App.Local.Utilities;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.AppService.Models;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using Contracts.Dto.SemanticNavigation;
using Ignore;
using LibGit2Sharp;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Host.Mef;
using Microsoft.CodeAnalysis.MSBuild;
using Microsoft.CodeAnalysis.Text;
using Microsoft.CSharp;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace App.Local.Managers;

public partial class CodingManager : IManagerService
{
    /// <summary>
    /// Bad input comes back as Success = false with an ErrorMessage, not as an exception: an empty
    /// name list, GetMethods with other than one name, or no matching class. An unknown operation
    /// still reports Success = true.
    /// </summary>
    [RequireAuthenticated]
    public async Task<SemanticClassReadOperationResponseDto> SemanticClassReadOperation(SemanticClassReadOperationRequestDto request)
    {
        // RootDir is assigned first because the next two calls both go through _global and must
        // work against this request's project.
        _global.RootDir = App.Local.Utilities.ProjectPathHelper.GetProjectRoot(request.ProjectName);
        AddOptionalLocalProjectIfExists(_global);
        var solutionPath = _global.GetSolutionFullPath();

        var result = await _semanticNavigationEngine.WithSolutionAsync(solutionPath, async (solution) =>
        {
            // MakeRel uses this root to turn absolute document paths into project-relative ones
            // for headers and block FilePath values.
            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

            string MakeRel(string? filePath)
                => ProjectPathHelper.ToProjectRelativePath(projectRoot, filePath);

            // A null list counts as empty, and null or whitespace entries are dropped, so ["  Foo
            // ", "", null] becomes ["Foo"].
            var classNames = (request.ClassNames ?? new List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .ToList();

            if (classNames.Count == 0)
                return new SemanticClassReadOperationResponseDto { Success = false, ErrorMessage = "No class name provided." };

            // The multi-name path below handles only overviews, so GetMethods must name exactly
            // one class.
            if (request.Operation == SemanticClassReadOperationType.GetMethods && classNames.Count != 1)
                return new SemanticClassReadOperationResponseDto { Success = false, ErrorMessage = "GetMethods requires exactly one class name." };

            // A name with no match adds a "Class not found." section and the loop moves on instead
            // of failing the request. This path returns no blocks and is not line-truncated.
            if (request.Operation == SemanticClassReadOperationType.GetOverview && classNames.Count > 1)
            {
                var multiSb = new StringBuilder();
                foreach (var requestedName in classNames)
                {
                    var matchesForName = await SemanticNavigationEngine.FindClassCandidatesAsync(solution, requestedName).ConfigureAwait(false);
                    if (matchesForName.Count == 0)
                    {
                        multiSb.AppendLine($"=== {requestedName} ===");
                        multiSb.AppendLine("Class not found.");
                        multiSb.AppendLine();
                        continue;
                    }

                    multiSb.AppendLine($"=== {requestedName} ({matchesForName.Count} match(es)) ===");
                    // Matches are sorted by display string with an ordinal comparison, so the
                    // section order does not depend on the order of the search results.
                    foreach (var (doc, classDecl, classSymbol) in matchesForName.OrderBy(x => x.Item3.ToDisplayString(), StringComparer.Ordinal))
                    {
                        var fileRel = MakeRel(doc.FilePath);
                        var sourceText = await doc.GetTextAsync().ConfigureAwait(false);
                        multiSb.AppendLine();
                        multiSb.AppendLine($"--- {classSymbol.ToDisplayString()} ({fileRel}) ---");
                        multiSb.AppendLine(SemanticNavigationEngine.BuildClassOverviewText(sourceText, fileRel, classDecl, classSymbol));
                    }
                    multiSb.AppendLine();
                }

                return new SemanticClassReadOperationResponseDto
                {
                    Success = true,
                    OutputText = multiSb.ToString().TrimEnd(),
                    Blocks = new List<SemanticCodeBlockDto>(),
                    IsTruncated = false,
                    TruncationReason = null
                };
            }

            // From here only one name is left: either a single-name overview, or GetMethods, which
            // was already checked to have exactly one name.
            var className = classNames[0];

            var matches = await SemanticNavigationEngine.FindClassCandidatesAsync(solution, className).ConfigureAwait(false);
            if (matches.Count == 0)
                return new SemanticClassReadOperationResponseDto { Success = false, ErrorMessage = "Class not found." };

            // An ambiguous name, such as the same class name in two namespaces, gets one section
            // per match, rendered from that match's own declaration only. Even for GetMethods the
            // text goes into OutputText with empty Blocks, and nothing is truncated.
            if (matches.Count > 1)
            {
                var multiSb = new StringBuilder();
                multiSb.AppendLine($"Found {matches.Count} matching symbols for '{className}'. Showing results for each:");

                foreach (var (doc, classDecl, classSymbol) in matches.OrderBy(x => x.Item3.ToDisplayString(), StringComparer.Ordinal))
                {
                    var fileRel = MakeRel(doc.FilePath);
                    var sourceText = await doc.GetTextAsync().ConfigureAwait(false);

                    string matchText;
                    switch (request.Operation)
                    {
                        case SemanticClassReadOperationType.GetOverview:
                            matchText = SemanticNavigationEngine.BuildClassOverviewText(sourceText, fileRel, classDecl, classSymbol);
                            break;
                        case SemanticClassReadOperationType.GetMethods:
                            matchText = SemanticNavigationEngine.BuildClassMethodsText(sourceText, fileRel, classDecl, request.TargetMethods);
                            break;
                        default:
                            matchText = "Unsupported operation.";
                            break;
                    }

                    multiSb.AppendLine();
                    multiSb.AppendLine($"=== {classSymbol.ToDisplayString()} ({fileRel}) ===");
                    multiSb.AppendLine(matchText);
                }

                return new SemanticClassReadOperationResponseDto
                {
                    Success = true,
                    OutputText = multiSb.ToString().TrimEnd(),
                    Blocks = new List<SemanticCodeBlockDto>(),
                    IsTruncated = false,
                    TruncationReason = null
                };
            }

            // There is exactly one match, so its symbol drives the lookup of all its declarations.
            var (doc0, classDecl0, classSymbol0) = matches[0];

            // Every declaration of the symbol is collected so a partial class spread over several
            // files is read whole. If the lookup finds none, the declaration from the search is
            // used instead, which also keeps typeParts[0] below valid.
            var typeParts = await SemanticNavigationEngine.FindTypeDeclarationsAsync(solution, classSymbol0).ConfigureAwait(false);
            if (typeParts.Count == 0)
                typeParts.Add((doc0, classDecl0));

            var blocks = new List<SemanticCodeBlockDto>();

            if (request.Operation == SemanticClassReadOperationType.GetOverview)
            {
                var overviewSections = new List<string>();
                foreach (var (partDoc, partDecl) in typeParts)
                {
                    var partText = await partDoc.GetTextAsync().ConfigureAwait(false);
                    var partRel = MakeRel(partDoc.FilePath);
                    overviewSections.Add(SemanticNavigationEngine.BuildClassOverviewText(partText, partRel, partDecl, classSymbol0));
                }

                // Part overviews are separated by a blank line. A non-null truncationReason from
                // TruncateToMaxLines means the text was cut, and it sets IsTruncated.
                var output = string.Join("\n\n", overviewSections);
                var outBounded = SemanticNavigationEngine.TruncateToMaxLines(output, Semantic_MaxOutputLines, out var truncationReason);
                return new SemanticClassReadOperationResponseDto
                {
                    Success = true,
                    OutputText = outBounded,
                    Blocks = new List<SemanticCodeBlockDto>(),
                    IsTruncated = truncationReason != null,
                    TruncationReason = truncationReason
                };
            }
            else if (request.Operation == SemanticClassReadOperationType.GetMethods)
            {
                // An empty target set means every method is returned. Matching is by identifier
                // only and ordinal, so all overloads of "Run" match, but "run" does not.
                var targets = (request.TargetMethods ?? new List<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim())
                    .ToHashSet(StringComparer.Ordinal);

                foreach (var (partDoc, partDecl) in typeParts)
                {
                    var pText = await partDoc.GetTextAsync().ConfigureAwait(false);
                    var pRel = MakeRel(partDoc.FilePath);
                    // Only direct MethodDeclarationSyntax members are taken, so constructors,
                    // properties, local functions and methods of nested types are left out.
                    foreach (var m in partDecl.Members.OfType<MethodDeclarationSyntax>()
                                 .Where(m => targets.Count == 0 || targets.Contains(m.Identifier.ValueText)))
                    {
                        var start = pText.Lines.GetLineFromPosition(m.FullSpan.Start).LineNumber + 1;
                        var end = pText.Lines.GetLineFromPosition(m.Span.End).LineNumber + 1;
                        blocks.Add(new SemanticCodeBlockDto
                        {
                            Kind = "Method",
                            Symbol = m.Identifier.ValueText,
                            FilePath = pRel,
                            StartLine = start,
                            EndLine = end,
                            Text = SemanticNavigationEngine.FormatSpanWithLineNumbers(pText, m.FullSpan)
                        });
                    }
                }

                // Blocks are ordered by file path (ignoring case) and then by start line, so
                // methods from each partial file stay together in source order.
                blocks = blocks.OrderBy(b => b.FilePath, StringComparer.OrdinalIgnoreCase).ThenBy(b => b.StartLine).ToList();
                // This list keeps the request's order and any duplicates for the header line,
                // unlike the set used for matching.
                var targetsOut = (request.TargetMethods ?? new List<string>())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s => s.Trim())
                    .ToList();
                // The header shows only the first part's file; the other files of a partial class
                // appear only in each block's FilePath.
                var fileRelForHeader = MakeRel(typeParts[0].Item1.FilePath);
                var outputMethods = $"File: {fileRelForHeader}\nClass: {classSymbol0.ToDisplayString()}\nReturned {blocks.Count} method block(s).";
                if (targetsOut.Count > 0)
                    outputMethods += "\nTargets: " + string.Join(", ", targetsOut);
                // Only the summary text is truncated; every block in Blocks is returned in full.
                var outBounded = SemanticNavigationEngine.TruncateToMaxLines(outputMethods, Semantic_MaxOutputLines, out var truncationReason);
                return new SemanticClassReadOperationResponseDto
                {
                    Success = true,
                    OutputText = outBounded,
                    Blocks = blocks,
                    IsTruncated = truncationReason != null,
                    TruncationReason = truncationReason
                };
            }
            else
            {
                // Any other operation value ends here with Success = true and this message as
                // output.
                var outputFallback = "Unsupported operation.";
                var outBounded = SemanticNavigationEngine.TruncateToMaxLines(outputFallback, Semantic_MaxOutputLines, out var truncationReason);
                return new SemanticClassReadOperationResponseDto
                {
                    Success = true,
                    OutputText = outBounded,
                    Blocks = blocks,
                    IsTruncated = truncationReason != null,
                    TruncationReason = truncationReason
                };
            }
        }).ConfigureAwait(false);

        // This is whatever the callback returned, including its Success = false responses.
        return result;
    }
}
