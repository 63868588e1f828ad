/*
 * Answer formats for questionnaire questions; ShortText is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum QuestionnaireQuestionType
{
    ShortText,
    LongText,
    MultipleChoiceSingle,
    MultipleChoiceMultiple,
    Boolean,
    Integer
}
