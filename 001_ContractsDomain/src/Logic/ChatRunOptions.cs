/*
 * Immutable chat settings: the constructor fixes the model, reasoning effort and verbosity, and
 * they are exposed read-only.
 */
namespace Contracts.Domain.Logic;

public sealed class ChatRunOptions
{
    public ChatRunOptions(string model, string reasoningEffort, string verbosity)
    {
        Model = model;
        ReasoningEffort = reasoningEffort;
        Verbosity = verbosity;
    }

    public string Model { get; }
    public string ReasoningEffort { get; }
    public string Verbosity { get; }
}
