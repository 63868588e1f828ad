/*
 * Holds an architecture model of a code system and renders it as indented plain text. The model
 * covers services with their managers, engines, accessors and utilities, plus global contracts,
 * enums, and front-end views, stores and components. BuildArchitectureOverview only reads these
 * collections, so callers fill them first. It returns an outline with two spaces of indentation
 * per level and a blank line after each section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Contracts.Domain.Enums;
using System.Text.Json.Serialization;

namespace Contracts.Domain.Logic;

/// <summary>
/// Architecture-level model of a code system, with helpers
/// such as building a human‑readable overview (e.g., for LLM prompts).
/// </summary>
public class ArchitectureModel
{
    /// <summary>
    /// Service keys compare case-insensitively, so "Billing" and "billing" name the same entry.
    /// </summary>
    public Dictionary<string, CodeSystemContext.ServiceArchitecture> Services { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public List<Contract> Contracts { get; set; } = [];
    public List<Enum> Enums { get; set; } = [];
    public List<View> Views { get; set; } = [];
    public List<Component> Components { get; set; } = [];
    public List<Store> Stores { get; set; } = [];

    /// <summary>
    /// Builds a concise, human‑readable overview of the system architecture.
    /// Useful for inserting into LLM prompts to give the model a clear mental picture.
    /// </summary>
    public string BuildArchitectureOverview()
    {
        // Sections are appended in a fixed order: services, non-Dto contracts, enums, views,
        // stores, then components. An empty model yields an empty string.
        var sb = new StringBuilder();

        // A service "Billing" with one manager "BillingManager" summarised "Handles invoices"
        // writes "SERVICE: Billing", "  MANAGERS:", "    - BillingManager", "      Summary:
        // Handles invoices", then a blank line.
        foreach (var (serviceKey, serviceArch) in Services)
        {
            sb.AppendLine($"SERVICE: {serviceKey}");

            // Each role heading is written only when that role has entries. A Summary line is
            // written only when the summary is non-empty, so sparse services stay short.
            if (serviceArch.Managers.Any())
            {
                sb.AppendLine("  MANAGERS:");
                foreach (var m in serviceArch.Managers)
                {
                    sb.AppendLine($"    - {m.Class.Name}");
                    if (!string.IsNullOrEmpty(m.Summary))
                        sb.AppendLine($"      Summary: {m.Summary}");
                }
            }

            if (serviceArch.Engines.Any())
            {
                sb.AppendLine("  ENGINES:");
                foreach (var e in serviceArch.Engines)
                {
                    sb.AppendLine($"    - {e.Class.Name}");
                    if (!string.IsNullOrEmpty(e.Summary))
                        sb.AppendLine($"      Summary: {e.Summary}");
                }
            }

            if (serviceArch.Accessors.Any())
            {
                sb.AppendLine("  ACCESSORS:");
                foreach (var a in serviceArch.Accessors)
                {
                    sb.AppendLine($"    - {a.Class.Name}");
                    if (!string.IsNullOrEmpty(a.Summary))
                        sb.AppendLine($"      Summary: {a.Summary}");
                }
            }

            if (serviceArch.Utilities.Any())
            {
                sb.AppendLine("  UTILITIES:");
                foreach (var u in serviceArch.Utilities)
                {
                    sb.AppendLine($"    - {u.Class.Name}");
                    if (!string.IsNullOrEmpty(u.Summary))
                        sb.AppendLine($"      Summary: {u.Summary}");
                }
            }

            sb.AppendLine();
        }

        // Global contracts
        if (Contracts.Any())
        {
            sb.AppendLine("GLOBAL CONTRACTS:");
            // Dto contracts are left out of the listing. The heading is still written whenever any
            // contract exists, so a list made only of Dto contracts gives a heading with no
            // entries.
            foreach (var c in Contracts.Where(c => c.Kind != ContractKind.Dto))
            {
                sb.AppendLine($"  - [{c.Kind}] {c.Class.Name}");
            }
            sb.AppendLine();
        }

        // Global enums
        if (Enums.Any())
        {
            sb.AppendLine("ENUMS:");
            foreach (var e in Enums)
            {
                sb.AppendLine($"  - {e.Name}");
            }
            sb.AppendLine();
        }

        // Front-end
        if (Views.Any())
        {
            sb.AppendLine("FRONT-END VIEWS:");
            foreach (var v in Views)
                sb.AppendLine($"  - {v.Name}");
            sb.AppendLine();
        }

        if (Stores.Any())
        {
            sb.AppendLine("FRONT-END STORES:");
            foreach (var s in Stores)
                sb.AppendLine($"  - {s.Name}");
            sb.AppendLine();
        }

        if (Components.Any())
        {
            sb.AppendLine("FRONT-END COMPONENTS:");
            foreach (var c in Components)
                sb.AppendLine($"  - {c.Name}");
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
