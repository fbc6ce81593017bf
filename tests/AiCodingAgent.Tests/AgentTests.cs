/*
 * Tests that drive AgentFactory and its agents in-process, with the CLI path pointing at a script
 * under the repository's stubs folder, and that read the agent's console output through Prompt.
 * They cover how the Claude model is chosen from environment variables and an effort level, which
 * factory arguments are refused, session resumption with cost totals, and failure results.
 * Environment variables are set inside try blocks and cleared or restored in finally, so a failed
 * assertion leaves no setting behind for later tests.
 */
using System.Text.RegularExpressions;
using static AiCodingAgent.Tests.Support;

namespace AiCodingAgent.Tests;

public class AgentTests
{
	const string sonnet_variable = "ANTHROPIC_DEFAULT_SONNET_MODEL";
	const string opus_variable = "ANTHROPIC_DEFAULT_OPUS_MODEL";

	/// <summary>
	/// Builds a Claude agent with the given override, sends one prompt and pulls the model name out
	/// of the "Session started (model: ...)" line; with no such line the group is empty and this
	/// returns "".
	/// </summary>
	static async Task<string> ModelSeen (string? model_override)
	{
		using var agent = AgentFactory.Create (Folder (), "claude", Stub ("claude"), model_override);
		var (_, output) = await Prompt (agent, "which model");
		return Regex.Match (output, @"Session started \(model: (.*)\)").Groups[1].Value;
	}

	[Fact]
	public async Task ClaudeModelComesFromEffortLevelOrPassesThrough ()
	{
		// With sonnet "claude-sonnet-9" and opus unset, the expected opus name is "claude-opus-9",
		// and with only opus "claude-opus-8" the expected sonnet is "claude-sonnet-8"; "HIGH"
		// shows effort levels match in any case, and null behaves like "medium".
		try {
			Environment.SetEnvironmentVariable (sonnet_variable, "claude-sonnet-9");
			Environment.SetEnvironmentVariable (opus_variable, null);
			Assert.Equal ("claude-sonnet-9", await ModelSeen ("medium"));
			Assert.Equal ("claude-opus-9", await ModelSeen ("HIGH"));
			Assert.Equal ("claude-custom", await ModelSeen ("claude-custom"));
			Assert.Equal ("claude-sonnet-9", await ModelSeen (null));

			Environment.SetEnvironmentVariable (sonnet_variable, null);
			Environment.SetEnvironmentVariable (opus_variable, "claude-opus-8");
			Assert.Equal ("claude-sonnet-8", await ModelSeen ("medium"));
			Assert.Equal ("claude-opus-8", await ModelSeen ("high"));

			Environment.SetEnvironmentVariable (opus_variable, null);
			// With both variables cleared and no override, creating the agent throws instead of
			// returning.
			var error = Assert.Throws<InvalidOperationException> (() => AgentFactory.Create (Folder (), "claude", Stub ("claude")));
			Assert.Contains ("No model configured", error.Message);
		} finally {
			Environment.SetEnvironmentVariable (sonnet_variable, null);
			Environment.SetEnvironmentVariable (opus_variable, null);
		}
	}

	[Fact]
	public void FactoryRefusesUnknownAgentsCopilotWithFoldersAndNoCli ()
	{
		var work = Folder ();
		var error = Assert.Throws<InvalidOperationException> (() => AgentFactory.Create (work, "cursor", null));
		Assert.Contains ("Unknown agent type: 'cursor'", error.Message);

		error = Assert.Throws<InvalidOperationException> (() => AgentFactory.Create (work, "copilot", Stub ("copilot"), add_dirs: [work]));
		Assert.Contains ("Copilot CLI does not support --add-dir", error.Message);

		// HOME is pointed at an empty folder so auto-detection finds no CLI, then restored in
		// finally.
		var home = Environment.GetEnvironmentVariable ("HOME");
		try {
			Environment.SetEnvironmentVariable ("HOME", Folder ());
			error = Assert.Throws<InvalidOperationException> (() => AgentFactory.Create (work, null, null));
			Assert.Contains ("No coding agent CLI found", error.Message);
		} finally {
			Environment.SetEnvironmentVariable ("HOME", home);
		}
	}

	[Fact]
	public async Task ClaudeResumesItsSessionAndAddsUpCost ()
	{
		// The cast exposes TotalCostUsd and Reset, which the test needs beyond the interface.
		var agent = (ClaudeCodeAgent) AgentFactory.Create (Folder ("a.txt"), "claude", Stub ("claude"), "claude-test");

		var (first_success, first) = await Prompt (agent, "first");
		var first_cost = agent.TotalCostUsd;
		var (second_success, second) = await Prompt (agent, "second");
		Assert.True (first_success && second_success);
		Assert.DoesNotContain ("Resuming session", first);
		Assert.Contains ("Resuming session", second);
		// Reads the second prompt's own cost from its "Cost: $... " line so the running total can
		// be checked against both prompts.
		var second_cost = double.Parse (Regex.Match (second, @"Cost: \$(\S+) ").Groups[1].Value);
		Assert.True (first_cost > 0);
		Assert.Equal (first_cost + second_cost, agent.TotalCostUsd, 4);

		// After Reset the next prompt starts a new session rather than resuming.
		agent.Reset ();
		var (_, third) = await Prompt (agent, "third");
		Assert.DoesNotContain ("Resuming session", third);
	}

	[Fact]
	public async Task FailedResultAndMissingCliReturnFalse ()
	{
		var work = Folder ();
		// An added folder that does not exist makes the prompt report failure.
		var (success, _) = await Prompt (AgentFactory.Create (work, "claude", Stub ("claude"), "claude-test", [Path.Combine (work, "missing")]), "list");
		Assert.False (success);

		(success, var output) = await Prompt (AgentFactory.Create (work, "claude", Path.Combine (work, "no-such-cli"), "claude-test"), "list");
		// A CLI path with nothing at it also yields false, with the error written to the console.
		Assert.False (success);
		Assert.Contains ("Error executing claude", output);
	}
}
