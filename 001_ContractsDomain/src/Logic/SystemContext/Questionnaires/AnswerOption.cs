/*
 * One selectable answer with a key, a label, an optional description and an IsOther flag.
 */
namespace Contracts.Domain.Logic.SystemContext.Questionnaires;

public class AnswerOption
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; }
    public bool IsOther { get; set; }
}
