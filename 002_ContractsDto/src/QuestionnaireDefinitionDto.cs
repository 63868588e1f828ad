/*
 * Converts a questionnaire and its questions in both directions between these transfer classes and
 * the logic-layer QuestionnaireDefinition and QuestionDefinition types. Each conversion builds
 * fresh lists with Select and ToList, so item order is kept. Null question or option lists become
 * empty lists on either side rather than throwing.
 */
using System.Collections.Generic;
using System.Linq;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.SystemContext.Questionnaires;

namespace Contracts.Dto;

/// <summary>
/// Data Transfer Object for a definition of a questionnaire.
/// </summary>
public class QuestionnaireDefinitionDto
{
    public List<QuestionDefinitionDto> Questions { get; set; } = new();

    /// <summary>
    /// Maps each logic question through QuestionDefinitionDto.FromLogic; a null Questions list
    /// yields an empty list, but a null q itself throws.
    /// </summary>
    public static QuestionnaireDefinitionDto FromLogic(QuestionnaireDefinition q)
    {
        return new QuestionnaireDefinitionDto
        {
            Questions = (q.Questions ?? new List<QuestionDefinition>()).Select(QuestionDefinitionDto.FromLogic).ToList()
        };
    }

    /// <summary>
    /// Reverse of FromLogic: a questionnaire whose Questions was set to null converts to one with
    /// no questions.
    /// </summary>
    public QuestionnaireDefinition ToLogic()
    {
        return new QuestionnaireDefinition
        {
            Questions = (Questions ?? new List<QuestionDefinitionDto>()).Select(q => q.ToLogic()).ToList()
        };
    }
}

/// <summary>
/// Question definition for the questionnaire.
/// </summary>
public class QuestionDefinitionDto
{
    public string Key { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public string? HelpText { get; set; }
    public QuestionnaireQuestionType Type { get; set; }
    public bool IsRequired { get; set; }
    public List<AnswerOptionDto> Options { get; set; } = new();
    public QuestionConstraintsDto Constraints { get; set; } = new();

    /// <summary>
    /// Copies scalar fields directly; options go through AnswerOptionDto.FromLogic, and constraints
    /// go through QuestionConstraintsDto.FromLogic, which receives q.Constraints as given.
    /// </summary>
    public static QuestionDefinitionDto FromLogic(QuestionDefinition q)
    {
        return new QuestionDefinitionDto
        {
            Key = q.Key,
            Prompt = q.Prompt,
            HelpText = q.HelpText,
            Type = q.Type,
            IsRequired = q.IsRequired,
            Options = (q.Options ?? new List<AnswerOption>()).Select(AnswerOptionDto.FromLogic).ToList(),
            Constraints = QuestionConstraintsDto.FromLogic(q.Constraints)
        };
    }

    /// <summary>
    /// A null Options list or Constraints object is replaced with an empty default before
    /// conversion, so ToLogic never dereferences null there.
    /// </summary>
    public QuestionDefinition ToLogic()
    {
        return new QuestionDefinition
        {
            Key = Key,
            Prompt = Prompt,
            HelpText = HelpText,
            Type = Type,
            IsRequired = IsRequired,
            Options = (Options ?? new List<AnswerOptionDto>()).Select(o => o.ToLogic()).ToList(),
            Constraints = (Constraints ?? new QuestionConstraintsDto()).ToLogic()
        };
    }
}
