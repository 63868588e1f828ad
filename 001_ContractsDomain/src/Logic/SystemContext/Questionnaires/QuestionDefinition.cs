/*
 * Defines one question by key, prompt, help text, type and required flag; Options and Constraints
 * start non-null and empty, though callers may still assign null.
 */
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext.Questionnaires;

public class QuestionDefinition
{
    public string Key { get; set; } = string.Empty;
    public string Prompt { get; set; } = string.Empty;
    public string HelpText { get; set; }
    public QuestionnaireQuestionType Type { get; set; }
    public bool IsRequired { get; set; }
    public List<AnswerOption> Options { get; set; } = new List<AnswerOption>();
    public QuestionConstraints Constraints { get; set; } = new QuestionConstraints();
}
