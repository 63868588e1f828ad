/*
 * Carries one questionnaire answer option across the API; FromLogic and ToLogic copy the same four
 * fields each way, so a round trip keeps them unchanged.
 */
using Contracts.Domain.Logic.SystemContext.Questionnaires;

namespace Contracts.Dto;

public class AnswerOptionDto
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsOther { get; set; }

    public static AnswerOptionDto FromLogic(AnswerOption o)
    {
        return new AnswerOptionDto
        {
            Key = o.Key,
            Label = o.Label,
            Description = o.Description,
            IsOther = o.IsOther
        };
    }

    /// <summary>
    /// Builds a new domain object, so later edits to this DTO do not reach it.
    /// </summary>
    public AnswerOption ToLogic()
    {
        return new AnswerOption
        {
            Key = Key,
            Label = Label,
            Description = Description,
            IsOther = IsOther
        };
    }
}
