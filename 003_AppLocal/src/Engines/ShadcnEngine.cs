/*
 * Builds shadcn CLI command lines for searching registries, viewing items and adding components,
 * and runs each through npx in the given React app directory. The result comes back as a
 * ShadcnToolResultDto. All three operations pass the same environment dictionary, built once in
 * the constructor, to every run. Every argument goes through QuoteArgument before being joined
 * with spaces into one command string. Success mirrors the process's ok flag, and Output holds
 * only the trimmed stdout.
 */
using App.Local.Accessors;
using Contracts.Dto;
using System.Text;

namespace App.Local.Engines
{
    /// <summary>
    /// Wraps ShadCN CLI commands used to search, inspect, and add registry components to a React app.
    /// </summary>
    public class ShadcnEngine
    {
        private readonly NodeProcessAccessor _nodeProcessAccessor;
        /// <summary>
        /// The ShadcnRegistryUrl value is copied into this dictionary at construction, so later
        /// changes to that config property are not seen by these runs.
        /// </summary>
        private readonly Dictionary<string, string> _cliEnvironment;

        public ShadcnEngine(NodeProcessAccessor nodeProcessAccessor, LocalAppConfiguration config)
        {
            _nodeProcessAccessor = nodeProcessAccessor;
            // REGISTRY_URL is the CLI's own setting for the base URL of the @shadcn registry; npx
            // fetches the CLI without asking (without a terminal to ask on, it would cancel).
            _cliEnvironment = new Dictionary<string, string> { ["REGISTRY_URL"] = config.ShadcnRegistryUrl, ["npm_config_yes"] = "true" };
        }

        /// <summary>
        /// Searches registries for available ShadCN components.
        /// </summary>
        public async Task<ShadcnToolResultDto> SearchAsync(string reactAppDirectory, ShadcnToolRequestDto request, CancellationToken cancellationToken = default)
        {
            // Blank entries are dropped, the rest are trimmed, and duplicates are removed
            // case-insensitively, keeping the first spelling. For example, [" @acme ", "@ACME",
            // ""] becomes ["@acme"].
            var registries = (request.Registries ?? [])
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => r.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (registries.Count == 0)
            {
                // With no usable registry given, the search falls back to the single default
                // registry name.
                registries.Add("@shadcn");
            }

            var query = (request.Query ?? string.Empty).Trim();
            // Defaults are applied only when the values are null and are not range-checked. For
            // example, Limit null and Offset 40 append " -l 20 -o 40".
            var limit = request.Limit ?? 20;
            var offset = request.Offset ?? 0;

            var command = new StringBuilder();
            command.Append("shadcn search ");
            command.Append(string.Join(" ", registries.Select(QuoteArgument)));

            // The -q flag is left out entirely when the query is empty or whitespace, instead of
            // passing an empty quoted string.
            if (!string.IsNullOrWhiteSpace(query))
            {
                command.Append(" -q ");
                command.Append(QuoteArgument(query));
            }

            command.Append($" -l {limit} -o {offset}");

            // When the run fails, only the message changes; Output still carries whatever stdout
            // came back.
            var result = await _nodeProcessAccessor.RunNpxCommandAsync(reactAppDirectory, command.ToString(), cancellationToken, _cliEnvironment);

            return new ShadcnToolResultDto
            {
                Success = result.ok,
                Operation = "Search",
                Message = result.ok
                    ? "Searched ShadCN registries."
                    : "Failed to search ShadCN registries.",
                Output = (result.stdout ?? string.Empty).Trim()
            };
        }

        /// <summary>
        /// Views one or more ShadCN items before installation.
        /// </summary>
        public async Task<ShadcnToolResultDto> ViewAsync(string reactAppDirectory, ShadcnToolRequestDto request, CancellationToken cancellationToken = default)
        {
            var viewedItems = NormalizeItemNames(request.ComponentNames);

            // This returns before any process starts, and ViewedItems is left unset on this
            // failure result.
            if (viewedItems.Count == 0)
            {
                return new ShadcnToolResultDto
                {
                    Success = false,
                    Operation = "View",
                    Message = "At least one non-empty ShadCN item name is required for View."
                };
            }

            // This builds one quoted argument per item, for example ["button", "card"] gives
            // shadcn view "button" "card".
            var command = new StringBuilder();
            command.Append("shadcn view ");
            command.Append(string.Join(" ", viewedItems.Select(QuoteArgument)));

            var result = await _nodeProcessAccessor.RunNpxCommandAsync(reactAppDirectory, command.ToString(), cancellationToken, _cliEnvironment);

            return new ShadcnToolResultDto
            {
                Success = result.ok,
                Operation = "View",
                Message = result.ok
                    ? "Viewed ShadCN item(s): " + string.Join(", ", viewedItems)
                    : "Failed to view ShadCN item(s).",
                ViewedItems = viewedItems,
                Output = (result.stdout ?? string.Empty).Trim()
            };
        }

        /// <summary>
        /// Adds one or more components to the target React application.
        /// </summary>
        public async Task<ShadcnToolResultDto> AddAsync(string reactAppDirectory, ShadcnToolRequestDto request, CancellationToken cancellationToken = default)
        {
            // AddAsync uses the same normalization as ViewAsync, so case-only duplicates are added
            // once.
            var componentNames = NormalizeItemNames(request.ComponentNames);

            if (componentNames.Count == 0)
            {
                return new ShadcnToolResultDto
                {
                    Success = false,
                    Operation = "Add",
                    Message = "At least one non-empty ShadCN component name is required."
                };
            }

            var command = new StringBuilder();
            command.Append("shadcn add ");
            command.Append(string.Join(" ", componentNames.Select(QuoteArgument)));

            // The --overwrite flag is appended after the component list and only when requested.
            if (request.OverwriteExisting)
            {
                command.Append(" --overwrite");
            }

            var result = await _nodeProcessAccessor.RunNpxCommandAsync(reactAppDirectory, command.ToString(), cancellationToken, _cliEnvironment);

            // ComponentNames echoes the normalized list, not the raw request list, whether or not
            // the run succeeded.
            return new ShadcnToolResultDto
            {
                Success = result.ok,
                Operation = "Add",
                Message = result.ok
                    ? "Added ShadCN component(s): " + string.Join(", ", componentNames)
                    : "Failed to add ShadCN component(s).",
                ComponentNames = componentNames,
                Output = (result.stdout ?? string.Empty).Trim()
            };
        }

        /// <summary>
        /// Normalizes ShadCN item names for search, view, and add operations.
        /// </summary>
        private static List<string> NormalizeItemNames(List<string> itemNames)
        {
            // A null list yields an empty list. Otherwise [" button", "Button", null, "card"]
            // becomes ["button", "card"]: whitespace-only and null entries are dropped, and the
            // first-seen casing is kept.
            return (itemNames ?? [])
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Quotes a shell argument for Windows command execution.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            // Embedded double quotes are removed rather than escaped. Trailing backslashes are
            // stripped so they cannot precede the closing quote. For example, a"b\ becomes ab and
            // is returned as "ab".
            var sanitized = value.Replace("\"", string.Empty).TrimEnd('\\');
            return "\"" + sanitized + "\"";
        }
    }
}
