/*
 * Finds C# types and methods in a Roslyn solution by name or selector, prints source spans and
 * line ranges with 1-based line numbers, and builds text summaries of a class, its methods and the
 * source types a callable uses. WithSolutionAsync hands the accessor's solution to the caller's
 * action and also stores it in an async-local, which is where FindMethodCandidatesAsync reads it,
 * so that method works only inside a running action. CollectBodyTypes and EnumerateCallableTargets
 * share EnumerateExecutableNodes, which walks a callable's own body but not the bodies of nested
 * lambdas, local functions or other declarations. CompilationCache gives each request its own copy
 * of the accessor's compilations and compiles missing projects on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using App.Local.Accessors;

namespace App.Local.Engines
{
    /// <summary>
    /// Its only instance state is the accessor. Every other member is static and takes its
    /// solution, semantic model or source text as an argument, except FindMethodCandidatesAsync,
    /// which reads the async-local solution.
    /// </summary>
    public class SemanticNavigationEngine
    {
        public const int DefaultMaxOutputLines = 600;

        /// <summary>
        /// The accessor loads the solution and holds the compilation snapshot; this class delegates
        /// both to it.
        /// </summary>
        private readonly RoslynAccessor _roslyn;

        public SemanticNavigationEngine(RoslynAccessor roslyn) => _roslyn = roslyn;

        /// <summary>The solution the current WithSolutionAsync action runs on; FindMethodCandidatesAsync looks documents up in it.</summary>
        private static readonly AsyncLocal<Microsoft.CodeAnalysis.Solution> CurrentSolution = new();

        /// <summary>
        /// The async-local is assigned inside the accessor's callback, before action runs, so the
        /// action and everything it awaits see this solution. AsyncLocal values flow into awaited
        /// calls, but a value set inside the callback does not flow back out to the caller of
        /// WithSolutionAsync.
        /// </summary>
        public Task<T> WithSolutionAsync<T>(Func<Microsoft.CodeAnalysis.Solution, Task<T>> action)
            => _roslyn.WithSolutionAsync(solution => { CurrentSolution.Value = solution; return action(solution); });

        /// <summary>
        /// Same as the overload above, except that the accessor is given the path of the solution
        /// to use.
        /// </summary>
        public Task<T> WithSolutionAsync<T>(string solutionPath, Func<Microsoft.CodeAnalysis.Solution, Task<T>> action)
            => _roslyn.WithSolutionAsync(solutionPath, solution => { CurrentSolution.Value = solution; return action(solution); });

        /// <summary>
        /// Each call builds a new CompilationCache around a new dictionary, so projects added
        /// through GetOrAdd in one request do not appear in the accessor's snapshot or in another
        /// request's cache.
        /// </summary>
        public CompilationCache GetCompilationCacheSnapshot()
            => new CompilationCache(_roslyn.GetCompilationCacheSnapshot());

        /// <summary>
        /// A per-request copy of the accessor's compilations; a project missing from it is compiled
        /// once on first use.
        /// </summary>
        public sealed class CompilationCache
        {
            /// <summary>
            /// A plain Dictionary with no locking, so calls to GetOrAdd on one instance have to
            /// stay sequential.
            /// </summary>
            private readonly Dictionary<Microsoft.CodeAnalysis.ProjectId, Microsoft.CodeAnalysis.Compilation> _items;

            /// <summary>
            /// ToDictionary copies the entries into a dictionary this instance owns. The
            /// compilations themselves are the same objects as in the source.
            /// </summary>
            public CompilationCache(IReadOnlyDictionary<Microsoft.CodeAnalysis.ProjectId, Microsoft.CodeAnalysis.Compilation> items)
                => _items = items.ToDictionary(i => i.Key, i => i.Value);

            public async Task<Microsoft.CodeAnalysis.Compilation> GetOrAdd(Microsoft.CodeAnalysis.Project project)
            {
                // A miss compiles the project and stores the result. Roslyn returns null for a
                // project that does not support compilation; that null is stored as well, and
                // TryGetValue then succeeds for it, so the project is not compiled again on later
                // calls.
                if (!_items.TryGetValue(project.Id, out var compilation))
                {
                    _items[project.Id] = compilation = await project.GetCompilationAsync().ConfigureAwait(false);
                }

                return compilation;
            }
        }

        /// <summary>
        /// Methods named methodName declared in the type (all parts), in the solution of the running
        /// WithSolutionAsync action; a non-blank methodSignature keeps only the overloads it matches.
        /// </summary>
        public static async Task<List<(Microsoft.CodeAnalysis.Document Document, MethodDeclarationSyntax Declaration, Microsoft.CodeAnalysis.IMethodSymbol Symbol)>> FindMethodCandidatesAsync(
            Microsoft.CodeAnalysis.INamedTypeSymbol typeSymbol,
            string methodName,
            string methodSignature)
        {
            // The async-local is null outside a WithSolutionAsync action. The lookup then fails as
            // soon as it reaches a declaration of the type. A blank methodName returns an empty
            // list before any solution is needed.
            var matches = await FindMethodDeclarationsAsync(CurrentSolution.Value, typeSymbol, methodName).ConfigureAwait(false);
            // With a blank signature every overload is returned, ordered by file path and then by
            // position.
            return string.IsNullOrWhiteSpace(methodSignature)
                ? matches
                : matches.Where(m => IsMethodSignatureMatch(m.Symbol, methodSignature)).ToList();
        }

        /// <summary>
        /// Splits on '\n', drops one trailing '\r' from each line, prefixes the line number and a
        /// space, and joins with '\n'. Example: "a\r\nb\n" starting at 10 gives "10 a\n11 b". A
        /// final newline adds no empty numbered line, because the loop ends once i reaches the text
        /// length. Null or empty input returns an empty string.
        /// </summary>
        public static string PrefixLineNumbers(string text, int startingAt)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            var sb = new StringBuilder();
            var lineNo = startingAt;
            var i = 0;

            while (i < text.Length)
            {
                var start = i;
                while (i < text.Length && text[i] != '\n')
                {
                    i++;
                }

                var end = i;
                var line = text.Substring(start, end - start);
                if (line.EndsWith("\r"))
                {
                    line = line[..^1];
                }

                // The first line always makes the builder non-empty, so the separator goes before
                // every line except the first.
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                sb.Append(lineNo.ToString());
                sb.Append(' ');
                sb.Append(line);
                lineNo++;

                if (i < text.Length && text[i] == '\n')
                {
                    i++;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prints the lines the span touches, each with its 1-based number. The last line is taken
        /// from span.End - 1, so a span that ends just after a line break does not print the
        /// following line. Math.Max keeps an empty span on its own line.
        /// </summary>
        public static string FormatSpanWithLineNumbers(Microsoft.CodeAnalysis.Text.SourceText sourceText, Microsoft.CodeAnalysis.Text.TextSpan span)
        {
            var startLine = sourceText.Lines.GetLineFromPosition(span.Start).LineNumber;
            var endLine = sourceText.Lines.GetLineFromPosition(Math.Max(span.Start, span.End - 1)).LineNumber;
            var sb = new StringBuilder();
            for (var lineIndex = startLine; lineIndex <= endLine; lineIndex++)
            {
                var line = sourceText.Lines[lineIndex];
                var lineSpan = line.Span;
                // line.Span excludes the line break. Clipping to the span means the first and last
                // lines show only the part the span covers.
                var overlapStart = Math.Max(lineSpan.Start, span.Start);
                var overlapEnd = Math.Min(lineSpan.End, span.End);
                // This happens when the span starts on a line's break characters. That line is
                // past its text, so it is skipped and not printed as an empty entry.
                if (overlapEnd < overlapStart)
                {
                    continue;
                }

                var segment = Microsoft.CodeAnalysis.Text.TextSpan.FromBounds(overlapStart, overlapEnd);
                // Removes any carriage returns left inside the segment, so the output uses only
                // '\n'.
                var text = sourceText.ToString(segment).Replace("\r", string.Empty);
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                sb.Append((lineIndex + 1).ToString());
                sb.Append(' ');
                sb.Append(text);
            }

            return sb.ToString();
        }

        public static string FormatLineRangeWithLineNumbers(Microsoft.CodeAnalysis.Text.SourceText sourceText, int startLine1Based, int endLine1Based)
        {
            if (startLine1Based < 1)
            {
                startLine1Based = 1;
            }

            if (endLine1Based < startLine1Based)
            {
                endLine1Based = startLine1Based;
            }

            var startLineIndex = startLine1Based - 1;
            var endLineIndex = Math.Min(sourceText.Lines.Count - 1, endLine1Based - 1);
            var sb = new StringBuilder();

            for (var lineIndex = startLineIndex; lineIndex <= endLineIndex; lineIndex++)
            {
                var text = sourceText.Lines[lineIndex].ToString().Replace("\r", string.Empty);
                if (sb.Length > 0)
                {
                    sb.Append('\n');
                }

                sb.Append((lineIndex + 1).ToString());
                sb.Append(' ');
                sb.Append(text);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Counts pieces between '\n' characters, so "a\nb\n" counts as three lines, the last one
        /// empty. truncationReason stays null unless lines were dropped. A maxLines of zero returns
        /// an empty string with a reason set.
        /// </summary>
        public static string TruncateToMaxLines(string text, int maxLines, out string truncationReason)
        {
            truncationReason = null;
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var lines = text.Split('\n');
            if (lines.Length <= maxLines)
            {
                return text;
            }

            truncationReason = $"Output exceeded {maxLines} lines.";
            return string.Join("\n", lines.Take(maxLines));
        }

        /// <summary>
        /// A name containing '.' or '+' is treated as qualified: every type declaration in each
        /// document is bound and compared by its display string. Any other name is first filtered
        /// by identifier text, so only declarations with that simple name are bound. Only documents
        /// whose path ends in ".cs" are searched. The result has one entry per type symbol.
        /// </summary>
        public static async Task<List<(Microsoft.CodeAnalysis.Document Document, TypeDeclarationSyntax Declaration, Microsoft.CodeAnalysis.INamedTypeSymbol Symbol)>> FindClassCandidatesAsync(
            Microsoft.CodeAnalysis.Solution solution,
            string className)
        {
            var name = (className ?? string.Empty).Trim();
            var fq = name.Contains('.') || name.Contains("+");
            var matches = new List<(Microsoft.CodeAnalysis.Document Document, TypeDeclarationSyntax Declaration, Microsoft.CodeAnalysis.INamedTypeSymbol Symbol)>();
            if (string.IsNullOrWhiteSpace(name))
            {
                return matches;
            }

            foreach (var project in solution.Projects)
            {
                foreach (var doc in project.Documents)
                {
                    if (doc.FilePath == null || !doc.FilePath.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var root = await doc.GetSyntaxRootAsync().ConfigureAwait(false);
                    if (root == null)
                    {
                        continue;
                    }

                    // TypeDeclarationSyntax covers classes, structs, interfaces and records. Enums
                    // and delegates are never candidates.
                    var typeDecls = root.DescendantNodes().OfType<TypeDeclarationSyntax>();
                    if (!fq)
                    {
                        typeDecls = typeDecls.Where(c => string.Equals(c.Identifier.ValueText, name, StringComparison.Ordinal));
                    }

                    var semanticModel = await doc.GetSemanticModelAsync().ConfigureAwait(false);
                    if (semanticModel == null)
                    {
                        continue;
                    }

                    foreach (var decl in typeDecls)
                    {
                        // The TypeDeclarationSyntax overload of GetDeclaredSymbol returns the
                        // named type symbol directly.
                        var sym = semanticModel.GetDeclaredSymbol(decl);
                        if (sym == null)
                        {
                            continue;
                        }

                        if (!fq)
                        {
                            matches.Add((doc, decl, sym));
                            continue;
                        }

                        var displayFq = sym.ToDisplayString();
                        // Accepts either the default display form, such as "Ns.Outer.Inner", or
                        // the same text matched against FullyQualifiedFormat with "global::" added
                        // in front.
                        if (string.Equals(displayFq, name, StringComparison.Ordinal) ||
                            string.Equals(sym.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat), "global::" + name, StringComparison.Ordinal))
                        {
                            matches.Add((doc, decl, sym));
                        }
                    }
                }
            }

            // A partial type yields one match for each declaration. Sorting by display name, then
            // file path ignoring case, then position, and keeping the first entry per symbol means
            // the part reported is the one in the alphabetically first file, at its earliest
            // position.
            var ordered = matches
                .OrderBy(m => m.Symbol.ToDisplayString(), StringComparer.Ordinal)
                .ThenBy(m => m.Document.FilePath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(m => m.Declaration.SpanStart)
                .ToList();

            var unique = new List<(Microsoft.CodeAnalysis.Document Document, TypeDeclarationSyntax Declaration, Microsoft.CodeAnalysis.INamedTypeSymbol Symbol)>();
            // SymbolEqualityComparer.Default makes every partial part of one type compare equal,
            // so each type is kept once.
            var seen = new HashSet<Microsoft.CodeAnalysis.INamedTypeSymbol>(Microsoft.CodeAnalysis.SymbolEqualityComparer.Default);
            foreach (var item in ordered)
            {
                if (seen.Add(item.Symbol))
                {
                    unique.Add(item);
                }
            }

            return unique;
        }

        /// <summary>
        /// Reads every partial declaration of the type from DeclaringSyntaxReferences. References
        /// that are not type declarations, and syntax trees that do not belong to the given
        /// solution, are skipped. Parts are ordered by file path, ignoring case, and then by
        /// position.
        /// </summary>
        public static async Task<List<(Microsoft.CodeAnalysis.Document Document, TypeDeclarationSyntax Declaration)>> FindTypeDeclarationsAsync(Microsoft.CodeAnalysis.Solution solution, Microsoft.CodeAnalysis.INamedTypeSymbol typeSymbol)
        {
            var parts = new List<(Microsoft.CodeAnalysis.Document Document, TypeDeclarationSyntax Declaration)>();

            foreach (var reference in typeSymbol.DeclaringSyntaxReferences)
            {
                var node = await reference.GetSyntaxAsync().ConfigureAwait(false);
                if (node is not TypeDeclarationSyntax decl)
                {
                    continue;
                }

                // Returns null for a syntax tree outside this solution, such as one from a
                // different snapshot. That part is left out and no error is raised.
                var doc = solution.GetDocument(node.SyntaxTree);
                if (doc == null)
                {
                    continue;
                }

                parts.Add((doc, decl));
            }

            return parts
                .OrderBy(p => p.Document.FilePath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(p => p.Declaration.SpanStart)
                .ToList();
        }

        /// <summary>
        /// Looks only at methods declared directly in each part of the type. Methods of nested
        /// types, constructors, operators and local functions are not MethodDeclarationSyntax
        /// members here, so they are never returned. Overloads each give their own entry. A blank
        /// name returns an empty list without touching the solution.
        /// </summary>
        public static async Task<List<(Microsoft.CodeAnalysis.Document Document, MethodDeclarationSyntax Declaration, Microsoft.CodeAnalysis.IMethodSymbol Symbol)>> FindMethodDeclarationsAsync(
            Microsoft.CodeAnalysis.Solution solution,
            Microsoft.CodeAnalysis.INamedTypeSymbol typeSymbol,
            string methodName)
        {
            var matches = new List<(Microsoft.CodeAnalysis.Document Document, MethodDeclarationSyntax Declaration, Microsoft.CodeAnalysis.IMethodSymbol Symbol)>();
            var name = (methodName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                return matches;
            }

            var typeDecls = await FindTypeDeclarationsAsync(solution, typeSymbol).ConfigureAwait(false);
            foreach (var (doc, decl) in typeDecls)
            {
                // Each part can live in a different document, so the semantic model is fetched per
                // part. GetDeclaredSymbol has to use the model of the tree that contains the
                // declaration.
                var semanticModel = await doc.GetSemanticModelAsync().ConfigureAwait(false);
                if (semanticModel == null)
                {
                    continue;
                }

                var methods = decl.Members.OfType<MethodDeclarationSyntax>()
                    .Where(m => string.Equals(m.Identifier.ValueText, name, StringComparison.Ordinal));

                foreach (var methodDecl in methods)
                {
                    var sym = semanticModel.GetDeclaredSymbol(methodDecl);
                    if (sym == null)
                    {
                        continue;
                    }

                    matches.Add((doc, methodDecl, sym));
                }
            }

            return matches
                .OrderBy(m => m.Document.FilePath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(m => m.Declaration.SpanStart)
                .ToList();
        }

        /// <summary>
        /// Covers only the members of this one declaration; members in other partial parts are not
        /// listed. Fields, properties and indexers, and constructors each get a section only when
        /// present, and each entry shows a single source line. The Methods heading is always
        /// written, even when there are no methods.
        /// </summary>
        public static string BuildClassOverviewText(
            Microsoft.CodeAnalysis.Text.SourceText sourceText,
            string filePath,
            TypeDeclarationSyntax classDecl,
            Microsoft.CodeAnalysis.INamedTypeSymbol classSymbol)
        {
            // Returns the whole source line containing the position, without its carriage return
            // and trailing spaces.
            string GetLineText(Microsoft.CodeAnalysis.Text.SourceText text, int position)
            {
                var textLine = text.Lines.GetLineFromPosition(position);
                return textLine.ToString().Replace("\r", string.Empty).TrimEnd();
            }

            var sb = new StringBuilder();
            sb.AppendLine($"File: {filePath}");
            sb.AppendLine($"Class: {classSymbol.ToDisplayString()}");
            sb.AppendLine();

            var fields = classDecl.Members.OfType<FieldDeclarationSyntax>().ToList();
            if (fields.Count > 0)
            {
                sb.AppendLine("Fields:");
                foreach (var field in fields)
                {
                    // SpanStart includes any attribute lists, so for a member with an attribute on
                    // its own line, both the number and the text shown are those of the attribute
                    // line.
                    var lineNumber = sourceText.Lines.GetLineFromPosition(field.SpanStart).LineNumber + 1;
                    sb.AppendLine($"{lineNumber} {GetLineText(sourceText, field.SpanStart)}");
                }

                sb.AppendLine();
            }

            var properties = classDecl.Members.OfType<PropertyDeclarationSyntax>().ToList();
            var indexers = classDecl.Members.OfType<IndexerDeclarationSyntax>().ToList();
            if (properties.Count > 0 || indexers.Count > 0)
            {
                sb.AppendLine("Properties:");
                foreach (var prop in properties)
                {
                    var lineNumber = sourceText.Lines.GetLineFromPosition(prop.SpanStart).LineNumber + 1;
                    sb.AppendLine($"{lineNumber} {GetLineText(sourceText, prop.SpanStart)}");
                }

                foreach (var indexer in indexers)
                {
                    var lineNumber = sourceText.Lines.GetLineFromPosition(indexer.SpanStart).LineNumber + 1;
                    sb.AppendLine($"{lineNumber} {GetLineText(sourceText, indexer.SpanStart)}");
                }

                sb.AppendLine();
            }

            var constructors = classDecl.Members.OfType<ConstructorDeclarationSyntax>().ToList();
            if (constructors.Count > 0)
            {
                sb.AppendLine("Constructors:");
                foreach (var ctor in constructors)
                {
                    var lineNumber = sourceText.Lines.GetLineFromPosition(ctor.SpanStart).LineNumber + 1;
                    sb.AppendLine($"{lineNumber} {GetLineText(sourceText, ctor.SpanStart)}");
                }

                sb.AppendLine();
            }

            sb.AppendLine("Methods:");
            foreach (var method in classDecl.Members.OfType<MethodDeclarationSyntax>())
            {
                var lineNumber = sourceText.Lines.GetLineFromPosition(method.SpanStart).LineNumber + 1;
                // Removing the body and expression body and adding a semicolon leaves a
                // declaration-only form. ToFullString keeps leading trivia, so a doc comment is
                // part of the text and the entry can span several lines. Trim only removes
                // whitespace at the two ends.
                var signature = method.WithBody(null)
                    .WithExpressionBody(null)
                    .WithSemicolonToken(Microsoft.CodeAnalysis.CSharp.SyntaxFactory.Token(Microsoft.CodeAnalysis.CSharp.SyntaxKind.SemicolonToken))
                    .ToFullString()
                    .Trim();

                sb.AppendLine($"{lineNumber} {signature}");
            }

            // TrimEnd removes the final newline and the blank line left after the last section.
            return sb.ToString().TrimEnd();
        }


        /// <summary>
        /// The cast to SyntaxNode makes overload resolution pick the general overload. Without it,
        /// this method would call itself with no end.
        /// </summary>
        public static void CollectBodyTypes(MethodDeclarationSyntax methodDecl, Microsoft.CodeAnalysis.SemanticModel semanticModel, List<Microsoft.CodeAnalysis.INamedTypeSymbol> accumulator)
        {
            CollectBodyTypes((Microsoft.CodeAnalysis.SyntaxNode)methodDecl, semanticModel, accumulator);
        }

        /// <summary>
        /// Target names are trimmed, blanks are dropped, and the rest are matched exactly against
        /// identifiers. An empty or null list selects every method. All overloads of a named method
        /// are printed, each under its own heading, with its full text numbered.
        /// </summary>
        public static string BuildClassMethodsText(
            Microsoft.CodeAnalysis.Text.SourceText sourceText,
            string filePath,
            TypeDeclarationSyntax classDecl,
            List<string> targetMethods)
        {
            var targets = new HashSet<string>((targetMethods ?? new List<string>()).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()), StringComparer.Ordinal);
            var decls = classDecl.Members.OfType<MethodDeclarationSyntax>()
                .Where(m => targets.Count == 0 || targets.Contains(m.Identifier.ValueText))
                .ToList();

            if (decls.Count == 0)
            {
                return $"File: {filePath}\nNo matching methods found.";
            }

            var sb = new StringBuilder();
            sb.AppendLine($"File: {filePath}");
            foreach (var decl in decls)
            {
                sb.AppendLine();
                sb.AppendLine($"Method: {decl.Identifier.ValueText}");
                // FullSpan adds leading trivia, such as doc comments, and the trailing line break.
                // The End - 1 rule in FormatSpanWithLineNumbers stops that trailing break from
                // printing an extra line.
                sb.AppendLine(FormatSpanWithLineNumbers(sourceText, decl.FullSpan));
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// When binding fails or is ambiguous, Symbol is null and Roslyn lists the candidates; the
        /// first method candidate is used. Returns null when no method symbol exists at all.
        /// </summary>
        public static Microsoft.CodeAnalysis.IMethodSymbol TryResolveInvocationTarget(Microsoft.CodeAnalysis.SymbolInfo info)
        {
            if (info.Symbol is Microsoft.CodeAnalysis.IMethodSymbol symbol)
            {
                return symbol;
            }

            var candidate = info.CandidateSymbols.OfType<Microsoft.CodeAnalysis.IMethodSymbol>().FirstOrDefault();
            return candidate;
        }

        /// <summary>
        /// Yields the symbol, then its unreduced static form when it is an extension method called
        /// with instance syntax, then its generic definition when the symbol is a constructed
        /// instance. This gives at most three symbols, starting with the most specific.
        /// </summary>
        public static IEnumerable<Microsoft.CodeAnalysis.IMethodSymbol> EnumerateMethodSymbolFallbacks(Microsoft.CodeAnalysis.IMethodSymbol method)
        {
            yield return method;
            if (method.ReducedFrom != null)
            {
                yield return method.ReducedFrom;
            }

            if (!Microsoft.CodeAnalysis.SymbolEqualityComparer.Default.Equals(method.OriginalDefinition, method))
            {
                yield return method.OriginalDefinition;
            }
        }

        /// <summary>
        /// Example: "Ns.Type.Run(int, string)" gives the name "Run" from the text before '(' after
        /// the last '.' or '+'. The whole selector is then matched as a signature.
        /// "Type+Nested.Run", with no parentheses, matches every method named Run, whatever its
        /// parameters. A blank selector matches nothing.
        /// </summary>
        public static List<Microsoft.CodeAnalysis.IMethodSymbol> FindMethodsBySelector(IEnumerable<Microsoft.CodeAnalysis.IMethodSymbol> methods, string selector)
        {
            var normalizedSelector = (selector ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalizedSelector))
            {
                return new List<Microsoft.CodeAnalysis.IMethodSymbol>();
            }

            var parenIndex = normalizedSelector.IndexOf('(');
            var methodNameSelector = parenIndex >= 0
                ? normalizedSelector.Substring(0, parenIndex).Trim()
                : normalizedSelector;
            var lastDot = Math.Max(methodNameSelector.LastIndexOf('.'), methodNameSelector.LastIndexOf('+'));
            var methodName = lastDot >= 0
                ? methodNameSelector[(lastDot + 1)..].Trim()
                : methodNameSelector;

            // The full selector, containing type included, is passed on because
            // IsMethodSignatureMatch compares it against forms that carry the containing type's
            // name.
            var signatureSelector = parenIndex >= 0 ? normalizedSelector : null;

            return methods
                .Where(m => string.Equals(m.Name, methodName, StringComparison.Ordinal))
                .Where(m => signatureSelector == null || IsMethodSignatureMatch(m, signatureSelector))
                .ToList();
        }

        /// <summary>
        /// Both sides have all whitespace and every "global::" removed before an ordinal
        /// comparison. Example: "Run( int count )" becomes "Run(intcount)", which equals the
        /// normalized "Run(int count)" form of a method Run(int count). A blank selector never
        /// matches.
        /// </summary>
        public static bool IsMethodSignatureMatch(Microsoft.CodeAnalysis.IMethodSymbol method, string selector)
        {
            var normalized = NormalizeMethodSelector(selector);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            foreach (var candidate in GetMethodSignatureVariants(method))
            {
                if (string.Equals(NormalizeMethodSelector(candidate), normalized, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Yields eleven strings: the method in three display formats, then name plus parameters
        /// with and without parameter names, each alone and prefixed by the containing type's
        /// simple name, minimally qualified name and fully qualified name. Parameter types use the
        /// minimally qualified format, which writes keyword aliases such as int.
        /// </summary>
        private static IEnumerable<string> GetMethodSignatureVariants(Microsoft.CodeAnalysis.IMethodSymbol method)
        {
            yield return method.ToDisplayString();
            yield return method.ToDisplayString(Microsoft.CodeAnalysis.SymbolDisplayFormat.MinimallyQualifiedFormat);
            yield return method.ToDisplayString(Microsoft.CodeAnalysis.SymbolDisplayFormat.FullyQualifiedFormat);

            var containingTypeName = method.ContainingType?.Name ?? string.Empty;
            var containingType = method.ContainingType?.ToDisplayString(Microsoft.CodeAnalysis.SymbolDisplayFormat.MinimallyQualifiedFormat) ?? string.Empty;
            var containingTypeFull = method.ContainingType?.ToDisplayString(Microsoft.CodeAnalysis.SymbolDisplayFormat.FullyQualifiedFormat) ?? string.Empty;

            var parametersWithNames = string.Join(", ", method.Parameters.Select(p => $"{p.Type.ToDisplayString(Microsoft.CodeAnalysis.SymbolDisplayFormat.MinimallyQualifiedFormat)} {p.Name}".Trim()));
            var parametersTypesOnly = string.Join(", ", method.Parameters.Select(p => p.Type.ToDisplayString(Microsoft.CodeAnalysis.SymbolDisplayFormat.MinimallyQualifiedFormat)));

            yield return $"{method.Name}({parametersWithNames})";
            yield return $"{method.Name}({parametersTypesOnly})";

            // A method without a containing type skips the prefixed forms, because the three type
            // names were set to empty strings.
            if (!string.IsNullOrWhiteSpace(containingTypeName))
            {
                yield return $"{containingTypeName}.{method.Name}({parametersWithNames})";
                yield return $"{containingTypeName}.{method.Name}({parametersTypesOnly})";
            }

            if (!string.IsNullOrWhiteSpace(containingType))
            {
                yield return $"{containingType}.{method.Name}({parametersWithNames})";
                yield return $"{containingType}.{method.Name}({parametersTypesOnly})";
            }

            if (!string.IsNullOrWhiteSpace(containingTypeFull))
            {
                yield return $"{containingTypeFull}.{method.Name}({parametersWithNames})";
                yield return $"{containingTypeFull}.{method.Name}({parametersTypesOnly})";
            }
        }

        private static string NormalizeMethodSelector(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Whitespace is removed rather than collapsed, so spacing differences between the
            // selector and Roslyn's display strings never matter.
            var compact = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            return compact.Replace("global::", string.Empty, StringComparison.Ordinal);
        }

        /// <summary>
        /// Narrows the callable lookup to ordinary methods. When a callable is found but is not a
        /// method, such as a constructor, the document is still returned with a null declaration
        /// and the reason "no method declaration". An earlier failure keeps its own reason.
        /// </summary>
        public static async Task<(Microsoft.CodeAnalysis.Document Document, MethodDeclarationSyntax MethodDecl, string Reason)> FindSourceMethodDeclarationAsync(
            Microsoft.CodeAnalysis.Solution solution,
            Microsoft.CodeAnalysis.IMethodSymbol method)
        {
            var (doc, declaration, reason) = await FindSourceCallableDeclarationAsync(solution, method).ConfigureAwait(false);
            return (doc, declaration as MethodDeclarationSyntax, reason ?? (declaration is MethodDeclarationSyntax ? null : "no method declaration"));
        }

        /// <summary>
        /// Returns a reason string instead of throwing. The reasons follow the order of the checks:
        /// no source location, no tree, no document, no root, and finally no enclosing callable.
        /// Only the first location that is in source is used.
        /// </summary>
        public static async Task<(Microsoft.CodeAnalysis.Document Document, SyntaxNode CallableDecl, string Reason)> FindSourceCallableDeclarationAsync(
            Microsoft.CodeAnalysis.Solution solution,
            Microsoft.CodeAnalysis.IMethodSymbol method)
        {
            var loc = method.Locations.FirstOrDefault(l => l.IsInSource);
            if (loc == null)
            {
                return (null, null, "no source location");
            }

            var tree = loc.SourceTree;
            if (tree == null)
            {
                return (null, null, "no source tree");
            }

            var doc = solution.GetDocument(tree);
            if (doc == null)
            {
                return (null, null, "no document");
            }

            var root = await doc.GetSyntaxRootAsync().ConfigureAwait(false);
            if (root == null)
            {
                return (null, null, "no syntax root");
            }

            // The symbol's location covers its name token, so the node found is the declaration
            // itself or something inside it. The ancestor walk then finds the closest callable
            // kind. Lambdas are not in that list, so a lambda's symbol resolves to the callable
            // that encloses it.
            var node = root.FindNode(loc.SourceSpan, getInnermostNodeForTie: true);
            var callableDecl = node.AncestorsAndSelf(ascendOutOfTrivia: true)
                .FirstOrDefault(n => n is MethodDeclarationSyntax
                    || n is ConstructorDeclarationSyntax
                    || n is LocalFunctionStatementSyntax
                    || n is AccessorDeclarationSyntax
                    || n is OperatorDeclarationSyntax
                    || n is ConversionOperatorDeclarationSyntax
                    || n is DestructorDeclarationSyntax);

            if (callableDecl == null)
            {
                return (doc, null, "no callable declaration");
            }

            return (doc, callableDecl, null);
        }

        /// <summary>
        /// Adds the return type and every parameter type. AddType filters these to types declared
        /// in source and also reaches their generic arguments.
        /// </summary>
        public static void CollectSignatureTypes(Microsoft.CodeAnalysis.IMethodSymbol method, List<Microsoft.CodeAnalysis.INamedTypeSymbol> accumulator)
        {
            AddType(method.ReturnType, accumulator);
            foreach (var param in method.Parameters)
            {
                AddType(param.Type, accumulator);
            }
        }

        /// <summary>
        /// Collects types from object creations, declared variable types, identifiers that bind to
        /// a type (as in a static call), and the containing types of accessed members. For `var`,
        /// GetTypeInfo on the type syntax returns the inferred type. Duplicates are kept;
        /// BuildTypeDefinitionsTextAsync removes them later.
        /// </summary>
        public static void CollectBodyTypes(SyntaxNode callableDecl, Microsoft.CodeAnalysis.SemanticModel semanticModel, List<Microsoft.CodeAnalysis.INamedTypeSymbol> accumulator)
        {
            foreach (var node in EnumerateExecutableNodes(callableDecl))
            {
                switch (node)
                {
                    case ObjectCreationExpressionSyntax objectCreation:
                        AddType(semanticModel.GetTypeInfo(objectCreation).Type, accumulator);
                        break;
                    case ImplicitObjectCreationExpressionSyntax implicitCreation:
                        AddType(semanticModel.GetTypeInfo(implicitCreation).Type, accumulator);
                        break;
                    case VariableDeclarationSyntax variableDeclaration:
                        AddType(semanticModel.GetTypeInfo(variableDeclaration.Type).Type, accumulator);
                        break;
                    case IdentifierNameSyntax identifierName:
                        var identifierSymbol = semanticModel.GetSymbolInfo(identifierName).Symbol as Microsoft.CodeAnalysis.INamedTypeSymbol;
                        if (identifierSymbol != null)
                        {
                            AddType(identifierSymbol, accumulator);
                        }
                        break;
                    case MemberAccessExpressionSyntax memberAccess:
                        AddType(semanticModel.GetSymbolInfo(memberAccess).Symbol?.ContainingType, accumulator);
                        break;
                }
            }
        }

        /// <summary>
        /// Yields each method the callable's own body reaches, paired with the syntax that reaches
        /// it: constructor initializers, invocations, constructors of created objects, and
        /// accessors of properties, indexers and events. The initializer is handled first because
        /// it is not part of the body roots walked below.
        /// </summary>
        public static IEnumerable<(SyntaxNode Node, Microsoft.CodeAnalysis.IMethodSymbol Method)> EnumerateCallableTargets(SyntaxNode callableDecl, Microsoft.CodeAnalysis.SemanticModel semanticModel)
        {
            if (callableDecl is ConstructorDeclarationSyntax ctorDecl && ctorDecl.Initializer != null)
            {
                var initSymbol = semanticModel.GetSymbolInfo(ctorDecl.Initializer).Symbol as Microsoft.CodeAnalysis.IMethodSymbol;
                if (initSymbol != null)
                {
                    yield return (ctorDecl.Initializer, initSymbol);
                }
            }

            foreach (var node in EnumerateExecutableNodes(callableDecl))
            {
                switch (node)
                {
                    case InvocationExpressionSyntax invocation:
                        var invocationMethod = TryResolveInvocationTarget(semanticModel.GetSymbolInfo(invocation));
                        if (invocationMethod != null)
                        {
                            yield return (invocation, invocationMethod);
                        }
                        break;
                    case ObjectCreationExpressionSyntax objectCreation:
                        var creationMethod = semanticModel.GetSymbolInfo(objectCreation).Symbol as Microsoft.CodeAnalysis.IMethodSymbol;
                        if (creationMethod != null)
                        {
                            yield return (objectCreation, creationMethod);
                        }
                        break;
                    case ImplicitObjectCreationExpressionSyntax implicitCreation:
                        var implicitMethod = semanticModel.GetSymbolInfo(implicitCreation).Symbol as Microsoft.CodeAnalysis.IMethodSymbol;
                        if (implicitMethod != null)
                        {
                            yield return (implicitCreation, implicitMethod);
                        }
                        break;
                    case AssignmentExpressionSyntax assignment:
                        // Plain `=` only writes, so it yields the setter alone. A compound form
                        // such as `+=` or `??=` reads before writing, so it yields the getter and
                        // then the setter.
                        foreach (var target in ResolveAccessorTargets(assignment.Left, semanticModel, isWrite: true, includeReadAccessor: assignment.Kind() != Microsoft.CodeAnalysis.CSharp.SyntaxKind.SimpleAssignmentExpression))
                        {
                            yield return (assignment.Left, target);
                        }
                        break;
                    // Increment and decrement both read and write their operand. Other prefix
                    // operators match no case here; their operands are still reached by the walk.
                    case PrefixUnaryExpressionSyntax prefix when prefix.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.PreIncrementExpression) || prefix.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.PreDecrementExpression):
                        foreach (var target in ResolveAccessorTargets(prefix.Operand, semanticModel, isWrite: true, includeReadAccessor: true))
                        {
                            yield return (prefix.Operand, target);
                        }
                        break;
                    case PostfixUnaryExpressionSyntax postfix when postfix.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.PostIncrementExpression) || postfix.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.PostDecrementExpression):
                        foreach (var target in ResolveAccessorTargets(postfix.Operand, semanticModel, isWrite: true, includeReadAccessor: true))
                        {
                            yield return (postfix.Operand, target);
                        }
                        break;
                    // Member accesses that are the left side of an assignment or the operand of an
                    // increment or decrement are skipped here, because those cases already report
                    // them as writes.
                    case MemberAccessExpressionSyntax memberAccess when !IsAssignmentTarget(memberAccess):
                        foreach (var target in ResolveAccessorTargets(memberAccess, semanticModel, isWrite: false, includeReadAccessor: true))
                        {
                            yield return (memberAccess, target);
                        }
                        break;
                    case ElementAccessExpressionSyntax elementAccess when !IsAssignmentTarget(elementAccess):
                        foreach (var target in ResolveAccessorTargets(elementAccess, semanticModel, isWrite: false, includeReadAccessor: true))
                        {
                            yield return (elementAccess, target);
                        }
                        break;
                    // An identifier inside a member access is skipped. The MemberAccess case
                    // reports the accessed member, which avoids reporting its name twice.
                    // Identifiers in qualified names are namespace or type names and are skipped
                    // as well.
                    case IdentifierNameSyntax identifierName when identifierName.Parent is not MemberAccessExpressionSyntax
                        && identifierName.Parent is not QualifiedNameSyntax
                        && !IsAssignmentTarget(identifierName):
                        foreach (var target in ResolveAccessorTargets(identifierName, semanticModel, isWrite: false, includeReadAccessor: true))
                        {
                            yield return (identifierName, target);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Only named types are handled. Arrays, pointers and type parameters add nothing, and
        /// their element types are not reached.
        /// </summary>
        private static void AddType(Microsoft.CodeAnalysis.ITypeSymbol type, List<Microsoft.CodeAnalysis.INamedTypeSymbol> accumulator)
        {
            if (type == null)
            {
                return;
            }

            if (type is Microsoft.CodeAnalysis.INamedTypeSymbol named)
            {
                // A type is added only when it has a source location. Type arguments are searched
                // in every case, so List<Foo> adds Foo even though List itself comes from
                // metadata.
                if (named.Locations.Any(l => l.IsInSource))
                {
                    accumulator.Add(named);
                }

                foreach (var arg in named.TypeArguments)
                {
                    AddType(arg, accumulator);
                }

                return;
            }

            return;
        }

        public static async Task<string> BuildTypeDefinitionsTextAsync(
            Microsoft.CodeAnalysis.Solution solution,
            List<Microsoft.CodeAnalysis.INamedTypeSymbol> types,
            int maxTypeDefinitions)
        {
            // Distinct keeps the first occurrence of each type in order, and only source types are
            // kept. The limit is applied before declarations are looked up, so a type whose
            // declaration cannot be found still uses up a slot. A limit of zero or less returns an
            // empty string.
            var ordered = types.Distinct(Microsoft.CodeAnalysis.SymbolEqualityComparer.Default)
                .Where(t => t.Locations.Any(l => l.IsInSource))
                .Take(maxTypeDefinitions)
                .ToList();

            if (ordered.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var type in ordered)
            {
                // Only the first declaration that can be resolved is printed, so just one part of
                // a partial type appears. A delegate's declaration is neither a type nor an enum
                // declaration and is skipped below.
                var (doc, decl) = await FindDeclarationSyntaxAsync(solution, type).ConfigureAwait(false);
                if (doc == null || decl == null)
                {
                    continue;
                }

                var sourceText = await doc.GetTextAsync().ConfigureAwait(false);
                // Records are TypeDeclarationSyntax, so they are printed under "Type:".
                if (decl is TypeDeclarationSyntax typeDecl)
                {
                    sb.AppendLine();
                    sb.AppendLine($"Type: {type.ToDisplayString()}");
                    sb.AppendLine(FormatSpanWithLineNumbers(sourceText, typeDecl.FullSpan));
                }
                else if (decl is EnumDeclarationSyntax enumDecl)
                {
                    sb.AppendLine();
                    sb.AppendLine($"Enum: {type.ToDisplayString()}");
                    sb.AppendLine(FormatSpanWithLineNumbers(sourceText, enumDecl.FullSpan));
                }
            }

            // Trim removes the blank line that the first entry writes before its heading.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Tries each source location in turn and returns the node at the first one that resolves
        /// to a document and a root. That node is the one covering the symbol's name span. Returns
        /// (null, null) when no location resolves.
        /// </summary>
        public static async Task<(Microsoft.CodeAnalysis.Document Document, SyntaxNode Declaration)> FindDeclarationSyntaxAsync(Microsoft.CodeAnalysis.Solution solution, Microsoft.CodeAnalysis.ISymbol symbol)
        {
            foreach (var loc in symbol.Locations.Where(l => l.IsInSource))
            {
                var tree = loc.SourceTree;
                if (tree == null)
                {
                    continue;
                }

                var doc = solution.GetDocument(tree);
                if (doc == null)
                {
                    continue;
                }

                var root = await doc.GetSyntaxRootAsync().ConfigureAwait(false);
                if (root == null)
                {
                    continue;
                }

                // Passing false returns the outermost of several nodes that share the span.
                var decl = root.FindNode(loc.SourceSpan, getInnermostNodeForTie: false);
                if (decl != null)
                {
                    return (doc, decl);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// Splits at the last '.': "Ns.IFoo.Bar" gives ("Ns.IFoo", "Bar"), and "IFoo" gives
        /// ("IFoo", null). A trailing '.' gives an empty member name. Trim throws on a null
        /// selector, so callers must pass a value.
        /// </summary>
        public static (string TypeSelector, string MemberName) SplitInterfaceSelector(string selector)
        {
            var normalized = selector.Trim();
            var lastDot = normalized.LastIndexOf('.');
            if (lastDot < 0)
            {
                return (normalized, null);
            }

            var typeSelector = normalized[..lastDot];
            var memberName = normalized[(lastDot + 1)..];
            return (typeSelector, memberName);
        }

        /// <summary>
        /// Searches only the types declared in the compilation's own source assembly, not its
        /// references. Results are yielded lazily as the walk proceeds. A simple name is matched
        /// against each type's Name or display string, so "Box" also matches the generic
        /// Box&lt;T&gt;.
        /// </summary>
        public static IEnumerable<Microsoft.CodeAnalysis.INamedTypeSymbol> FindTypesByName(Microsoft.CodeAnalysis.Compilation compilation, string name)
        {
            var trimmed = (name ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                yield break;
            }

            // Selectors may be fully-qualified (e.g. "App.Local.Foo" or
            // "global::App.Local.Foo"). Simple-name comparison cannot match those, so we
            // also check the FullyQualifiedFormat display when the selector contains a dot or
            // the "global::" prefix.
            var isFullyQualifiedSelector = trimmed.Contains('.')
                || trimmed.Contains('+')
                || trimmed.StartsWith("global::", StringComparison.Ordinal);
            // Example: "App.Local.Foo" becomes "global::App.Local.Foo", the FullyQualifiedFormat
            // text of that type. A qualified generic type must include its type parameter list, as
            // in "Ns.Box<T>", because both display forms contain it.
            var normalizedFq = trimmed.StartsWith("global::", StringComparison.Ordinal)
                ? trimmed
                : ("global::" + trimmed);

            foreach (var type in EnumerateAllNamedTypes(compilation.Assembly.GlobalNamespace))
            {
                if (!isFullyQualifiedSelector)
                {
                    if (string.Equals(type.Name, trimmed, StringComparison.Ordinal)
                        || string.Equals(type.ToDisplayString(), trimmed, StringComparison.Ordinal))
                    {
                        yield return type;
                    }
                    continue;
                }

                var displayFq = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
                if (string.Equals(displayFq, normalizedFq, StringComparison.Ordinal)
                    || string.Equals(displayFq, trimmed, StringComparison.Ordinal)
                    || string.Equals(type.ToDisplayString(), trimmed, StringComparison.Ordinal))
                {
                    yield return type;
                }
            }
        }

        public static IEnumerable<Microsoft.CodeAnalysis.INamedTypeSymbol> FindAllTypes(Microsoft.CodeAnalysis.Compilation compilation)
            => EnumerateAllNamedTypes(compilation.Assembly.GlobalNamespace);

        /// <summary>
        /// Walks the namespace tree depth first, covering child namespaces before this namespace's
        /// own types. Each type is followed by its nested types, so the global namespace's types
        /// come after all namespaced types.
        /// </summary>
        public static IEnumerable<Microsoft.CodeAnalysis.INamedTypeSymbol> EnumerateAllNamedTypes(Microsoft.CodeAnalysis.INamespaceSymbol ns)
        {
            foreach (var member in ns.GetNamespaceMembers())
            {
                foreach (var type in EnumerateAllNamedTypes(member))
                {
                    yield return type;
                }
            }

            foreach (var type in ns.GetTypeMembers())
            {
                foreach (var nested in EnumerateAllNamedTypes(type))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Pre-order: the type itself, then each nested type with its own nested types.
        /// </summary>
        private static IEnumerable<Microsoft.CodeAnalysis.INamedTypeSymbol> EnumerateAllNamedTypes(Microsoft.CodeAnalysis.INamedTypeSymbol type)
        {
            yield return type;
            foreach (var nested in type.GetTypeMembers())
            {
                foreach (var item in EnumerateAllNamedTypes(nested))
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Yields each root and its descendants. The predicate stops the walk from entering the
        /// children of nested lambdas, local functions and member declarations; those nodes
        /// themselves are still yielded, but their bodies are not. Calls and types inside a lambda
        /// therefore are not attributed to the enclosing callable.
        /// </summary>
        private static IEnumerable<SyntaxNode> EnumerateExecutableNodes(SyntaxNode callableDecl)
        {
            foreach (var root in GetExecutableRoots(callableDecl))
            {
                yield return root;
                foreach (var descendant in root.DescendantNodes(child => child is not AnonymousFunctionExpressionSyntax and not LocalFunctionStatementSyntax and not MethodDeclarationSyntax and not ConstructorDeclarationSyntax and not AccessorDeclarationSyntax and not OperatorDeclarationSyntax and not ConversionOperatorDeclarationSyntax and not DestructorDeclarationSyntax))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Gives the block body and the expression body for each supported callable kind; a
        /// declaration with neither yields nothing. Constructor initializers are not a root, so
        /// CollectBodyTypes does not see types used in `: base(...)` arguments.
        /// </summary>
        private static IEnumerable<SyntaxNode> GetExecutableRoots(SyntaxNode callableDecl)
        {
            switch (callableDecl)
            {
                case MethodDeclarationSyntax methodDecl:
                    if (methodDecl.Body != null)
                    {
                        yield return methodDecl.Body;
                    }
                    if (methodDecl.ExpressionBody != null)
                    {
                        yield return methodDecl.ExpressionBody.Expression;
                    }
                    break;
                case ConstructorDeclarationSyntax ctorDecl:
                    if (ctorDecl.Body != null)
                    {
                        yield return ctorDecl.Body;
                    }
                    if (ctorDecl.ExpressionBody != null)
                    {
                        yield return ctorDecl.ExpressionBody.Expression;
                    }
                    break;
                case LocalFunctionStatementSyntax localFunction:
                    if (localFunction.Body != null)
                    {
                        yield return localFunction.Body;
                    }
                    if (localFunction.ExpressionBody != null)
                    {
                        yield return localFunction.ExpressionBody.Expression;
                    }
                    break;
                case AccessorDeclarationSyntax accessorDecl:
                    if (accessorDecl.Body != null)
                    {
                        yield return accessorDecl.Body;
                    }
                    if (accessorDecl.ExpressionBody != null)
                    {
                        yield return accessorDecl.ExpressionBody.Expression;
                    }
                    break;
                case OperatorDeclarationSyntax operatorDecl:
                    if (operatorDecl.Body != null)
                    {
                        yield return operatorDecl.Body;
                    }
                    if (operatorDecl.ExpressionBody != null)
                    {
                        yield return operatorDecl.ExpressionBody.Expression;
                    }
                    break;
                case ConversionOperatorDeclarationSyntax conversionDecl:
                    if (conversionDecl.Body != null)
                    {
                        yield return conversionDecl.Body;
                    }
                    if (conversionDecl.ExpressionBody != null)
                    {
                        yield return conversionDecl.ExpressionBody.Expression;
                    }
                    break;
                case DestructorDeclarationSyntax destructorDecl:
                    if (destructorDecl.Body != null)
                    {
                        yield return destructorDecl.Body;
                    }
                    break;
            }
        }

        /// <summary>
        /// True only when the expression is the left side of its parent assignment or the operand
        /// of its parent increment or decrement. The right side, and any deeper nesting, does not
        /// count.
        /// </summary>
        private static bool IsAssignmentTarget(Microsoft.CodeAnalysis.CSharp.Syntax.ExpressionSyntax expression)
            => expression.Parent is AssignmentExpressionSyntax assignment && ReferenceEquals(assignment.Left, expression)
                || expression.Parent?.Kind() is Microsoft.CodeAnalysis.CSharp.SyntaxKind.PreIncrementExpression or Microsoft.CodeAnalysis.CSharp.SyntaxKind.PreDecrementExpression
                    or Microsoft.CodeAnalysis.CSharp.SyntaxKind.PostIncrementExpression or Microsoft.CodeAnalysis.CSharp.SyntaxKind.PostDecrementExpression;

        /// <summary>
        /// For a property or indexer, yields the getter when includeReadAccessor is set and the
        /// setter when isWrite is set, each only when it exists. For an event written with `-=`,
        /// yields the remove accessor; any other write yields the add accessor. A read of an event,
        /// a field, a local, or a failed binding yields nothing, and candidate symbols are not
        /// tried.
        /// </summary>
        private static IEnumerable<Microsoft.CodeAnalysis.IMethodSymbol> ResolveAccessorTargets(Microsoft.CodeAnalysis.CSharp.Syntax.ExpressionSyntax expression, Microsoft.CodeAnalysis.SemanticModel semanticModel, bool isWrite, bool includeReadAccessor)
        {
            var symbol = semanticModel.GetSymbolInfo(expression).Symbol;

            if (symbol is Microsoft.CodeAnalysis.IPropertySymbol property)
            {
                if (includeReadAccessor && property.GetMethod != null)
                {
                    yield return property.GetMethod;
                }

                if (isWrite && property.SetMethod != null)
                {
                    yield return property.SetMethod;
                }

                yield break;
            }

            if (symbol is Microsoft.CodeAnalysis.IEventSymbol eventSymbol && isWrite)
            {
                // Checks the direct parent, so the `-=` test applies only when the event
                // expression is itself the left side of that assignment.
                var parentAssignment = expression.Parent as AssignmentExpressionSyntax;
                if (parentAssignment != null && parentAssignment.IsKind(Microsoft.CodeAnalysis.CSharp.SyntaxKind.SubtractAssignmentExpression))
                {
                    if (eventSymbol.RemoveMethod != null)
                    {
                        yield return eventSymbol.RemoveMethod;
                    }
                }
                else if (eventSymbol.AddMethod != null)
                {
                    yield return eventSymbol.AddMethod;
                }
            }
        }
    }
}
