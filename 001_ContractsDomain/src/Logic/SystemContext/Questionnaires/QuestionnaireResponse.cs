/*
 * Holds a list of answers, a creation time that defaults to UTC now, and a submission time that
 * stays null until set.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Domain.Logic.SystemContext.Questionnaires;

public class QuestionnaireResponse
{
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime? SubmittedAtUtc { get; set; }
    public List<QuestionAnswer> Answers { get; set; } = new List<QuestionAnswer>();
}
