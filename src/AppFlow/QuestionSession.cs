/*
 * Holds one question-answering run over a bank and menu: answers and per-question seconds live in
 * two dictionaries, and the question timer is driven by calling EnterQuestion on each switch.
 * EnterQuestion first banks the elapsed time for the question being left, then restarts the clock
 * for the new one. RecordCurrentQuestionTime can also be called alone, for example before saving,
 * to bank the time without switching.
 */
using System;
using System.Collections.Generic;
using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.AppFlow;

public sealed class QuestionSession
{
    private string? _activeQuestionId;

    public required CardMenu Menu { get; init; }

    public required ExamBank Bank { get; init; }

    public required QuestionModel Model { get; init; }

    public bool IsReview { get; init; }

    public string? HistoryRecordId { get; init; }

    public int PreviousCostTime { get; init; }

    public int InitialQuestionIndex { get; init; }

    /// <summary>
    /// Filled by callers. UseTimes maps a question id to whole seconds, summed over every visit.
    /// </summary>
    public Dictionary<string, string> Answers { get; } = [];
    public Dictionary<string, int> UseTimes { get; } = [];
    public DateTime StartedAt { get; } = DateTime.UtcNow;
    /// <summary>
    /// Start of the current visit to _activeQuestionId; moved forward each time time is banked, so
    /// no second is counted twice.
    /// </summary>
    private DateTime _questionStartedAt = DateTime.UtcNow;

    public void EnterQuestion(string questionId)
    {
        // Must run before _activeQuestionId changes, or the elapsed time would be credited to the
        // new question.
        RecordCurrentQuestionTime();
        _activeQuestionId = questionId;
        _questionStartedAt = DateTime.UtcNow;
    }

    public void RecordCurrentQuestionTime()
    {
        // Before the first EnterQuestion there is no question to charge, so nothing is recorded.
        if (string.IsNullOrWhiteSpace(_activeQuestionId))
        {
            return;
        }

        // Truncates to whole seconds and clamps negatives to 0: a 2.7 s visit adds 2, and a clock
        // step backwards adds nothing.
        var elapsed = Math.Max((int)(DateTime.UtcNow - _questionStartedAt).TotalSeconds, 0);
        if (elapsed > 0)
        {
            // GetValueOrDefault yields 0 on the first visit, so time accumulates: visits of 3 s
            // and 5 s store 8.
            UseTimes[_activeQuestionId] = UseTimes.GetValueOrDefault(_activeQuestionId) + elapsed;
        }

        _questionStartedAt = DateTime.UtcNow;
    }
}
