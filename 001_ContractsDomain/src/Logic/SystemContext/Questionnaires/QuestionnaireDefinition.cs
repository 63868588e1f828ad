/*
 * Holds the ordered list of question definitions, which starts empty rather than null.
 */
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext.Questionnaires;

public class QuestionnaireDefinition
{
    public List<QuestionDefinition> Questions { get; set; } = new List<QuestionDefinition>();
}
