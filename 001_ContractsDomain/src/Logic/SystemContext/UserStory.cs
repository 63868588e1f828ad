/*
 * User story with an id, user type, action, benefit and acceptance criteria, rendered as one
 * bulleted sentence followed by indented criteria lines.
 */
using System.Collections.Generic;
using System.Text;

namespace Contracts.Domain.Logic.SystemContext;

public class UserStory
{
    public int Id { get; set; }
    public string UserTypeName { get; set; }
    public string Action { get; set; }
    public string Benefit { get; set; }
    public List<string> AcceptanceCriteria { get; set; } = new();

    public string ToReadableString()
    {
        StringBuilder sb = new StringBuilder();
        string userTypeName = string.IsNullOrWhiteSpace(UserTypeName) ? "user" : UserTypeName.Trim();
        string action = string.IsNullOrWhiteSpace(Action) ? "do something" : Action.Trim();
        string benefit = string.IsNullOrWhiteSpace(Benefit) ? "achieve a goal" : Benefit.Trim();
        sb.AppendLine($"- As a {userTypeName}, I want to {action} so that {benefit}.");

        // The property pattern skips the header and bullets when the list is null or empty.
        if (AcceptanceCriteria is { Count: > 0 })
        {
            sb.AppendLine("  Acceptance Criteria:");
            foreach (string criterion in AcceptanceCriteria)
            {
                sb.AppendLine($"  - {criterion}");
            }
        }

        return sb.ToString();
    }
}
