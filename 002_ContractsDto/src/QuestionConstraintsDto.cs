/*
 * Carries the optional limits of a questionnaire answer (text length, numeric range and number of
 * selections) across the API, converting each way with the domain QuestionConstraints. Every limit
 * is nullable, and null leaves it unset.
 */
using Contracts.Domain.Logic.SystemContext.Questionnaires;

namespace Contracts.Dto;

public class QuestionConstraintsDto
{
    public int? MinLength { get; set; }
    public int? MaxLength { get; set; }
    public double? MinValue { get; set; }
    public double? MaxValue { get; set; }
    public int? MinSelections { get; set; }
    public int? MaxSelections { get; set; }

    /// <summary>
    /// Null constraints map to empty ones.
    /// </summary>
    public static QuestionConstraintsDto FromLogic(QuestionConstraints? c)
    {
        if (c == null) return new QuestionConstraintsDto();
        // Copies all six limits as they are, nulls included.
        return new QuestionConstraintsDto
        {
            MinLength = c.MinLength,
            MaxLength = c.MaxLength,
            MinValue = c.MinValue,
            MaxValue = c.MaxValue,
            MinSelections = c.MinSelections,
            MaxSelections = c.MaxSelections
        };
    }

    public QuestionConstraints ToLogic()
    {
        // Builds a new domain object from the same six fields, so a DTO made from null constraints
        // turns into constraints with all six limits null.
        return new QuestionConstraints
        {
            MinLength = MinLength,
            MaxLength = MaxLength,
            MinValue = MinValue,
            MaxValue = MaxValue,
            MinSelections = MinSelections,
            MaxSelections = MaxSelections
        };
    }
}
