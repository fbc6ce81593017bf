/*
 * Contract for an agent that runs prompts and reports accumulated cost.
 */
namespace AiCodingAgent;

public interface ICodingAgent : IDisposable
{
	double TotalCostUsd { get; }
	Task<bool> PromptAsync(string prompt, CancellationToken cancellation_token = default);
}
