namespace Contracts.Dto;

/// <summary>
/// Tool request payload for showing a guided questionnaire dialogue to the human user.
/// The end user fills it out in-app and the result returns to the LLM as plain text in the next message.
/// </summary>
public class ShowQuestionnaireToUserToolRequestDto
{
    /// <summary>
    /// Optional introduction text shown above the questionnaire.
    /// </summary>
    public string? IntroMessage { get; set; }

    /// <summary>
    /// The questionnaire the user must complete.
    /// </summary>
    public QuestionnaireDefinitionDto Questionnaire { get; set; } = new();
}
