using System;
using System.IO;

namespace AiCodingAgent
{
	/// <summary>
	/// Factory for creating coding agent instances.
	/// </summary>
	public static class AgentFactory
	{
		/// <summary>
		/// Creates an agent by name. If no name is given, auto-detects the first available CLI.
		/// </summary>
		/// <param name="working_directory">Working directory for the agent.</param>
		/// <param name="agent_type">Agent type: "claude", "copilot", or "gemini". Null for auto-detect.</param>
		/// <param name="cli_path">Path to the CLI executable. Null for auto-detect.</param>
		/// <param name="model_override">Model effort level or model ID. Null to use env var.</param>
		/// <param name="add_dirs">Additional allowed directories.</param>
		/// <param name="allow_all_paths">Allow access to all file system paths (Copilot --allow-all-paths).</param>
		public static ICodingAgent Create (string working_directory, string? agent_type, string? cli_path, string? model_override = null, string[]? add_dirs = null, bool allow_all_paths = false)
		{
			// An empty add_dirs array counts as none, so Copilot stays usable when --add-dir is
			// given with no values.
			bool has_add_dirs = add_dirs != null && add_dirs.Length > 0;
			// An explicit agent_type bypasses detection; detection skips Copilot only when
			// directories were requested without --allow-all-paths.
			string? resolved = agent_type ?? AutoDetect (has_add_dirs && !allow_all_paths);

			// Catches an explicitly chosen Copilot that auto-detection would have skipped.
			if (resolved == "copilot" && has_add_dirs && !allow_all_paths) {
				throw new InvalidOperationException ("⚠️  Copilot CLI does not support --add-dir as a command-line flag. Use --allow-all-paths to grant access to all paths, or choose a different agent (claude, gemini).");
			}

			return resolved switch {
				"claude" => new ClaudeCodeAgent (working_directory, cli_path, model_override: ResolveClaudeModel (model_override), add_dirs: add_dirs),
				"copilot" => new CopilotAgent (working_directory, cli_path, allow_all_paths: allow_all_paths),
				"gemini" => new GeminiAgent (working_directory, cli_path, add_dirs: add_dirs),
				_ => throw new InvalidOperationException ($"Unknown agent type: '{resolved}'. Valid types: claude, copilot, gemini"),
			};
		}

		/// <summary>
		/// Resolves Claude model string from effort level name or direct model ID.
		/// "medium" → medium-effort model (Sonnet), "high" → high-effort model (Opus).
		/// </summary>
		private static string? ResolveClaudeModel (string? model)
		{
			// Effort names match case-insensitively; anything else, including null, passes through
			// unchanged.
			return model?.ToLowerInvariant () switch {
				"medium" => ResolveMediumEffortModel (),
				"high" => ResolveHighEffortModel (),
				_ => model, // Direct model ID or null
			};
		}

		/// <summary>
		/// Preference order is claude, then copilot, then gemini; the first CLI found on disk wins.
		/// </summary>
		private static string AutoDetect (bool skip_copilot = false)
		{
			if (CanResolve ("claude"))
				return "claude";
			if (CanResolve ("copilot")) {
				// A skipped Copilot falls through to Gemini rather than failing, so the warning is
				// shown before the next check.
				if (skip_copilot) {
					WriteWarning ("⚠️  Skipping Copilot: --add-dir is not supported as a CLI flag. Trying next agent...");
				} else {
					return "copilot";
				}
			}
			if (CanResolve ("gemini"))
				return "gemini";

			throw new InvalidOperationException ("No coding agent CLI found. Install one of: claude (Claude Code), copilot (GitHub Copilot), gemini (Gemini CLI). Or specify --agent and --cli-path explicitly.");
		}

		private static void WriteWarning (string message)
		{
			Console.ForegroundColor = ConsoleColor.Yellow;
			Console.Error.WriteLine (message);
			Console.ResetColor ();
		}

		/// <summary>
		/// Prefers the Sonnet variable; otherwise derives a name from the Opus variable by swapping
		/// "opus" for "sonnet", e.g. "claude-opus-4" becomes "claude-sonnet-4". Returns null when
		/// neither is set.
		/// </summary>
		public static string? ResolveMediumEffortModel ()
		{
			var sonnet = Environment.GetEnvironmentVariable ("ANTHROPIC_DEFAULT_SONNET_MODEL");
			if (!string.IsNullOrWhiteSpace (sonnet))
				return sonnet;

			var opus = Environment.GetEnvironmentVariable ("ANTHROPIC_DEFAULT_OPUS_MODEL");
			return !string.IsNullOrWhiteSpace (opus) ? opus.Replace ("opus", "sonnet", StringComparison.OrdinalIgnoreCase) : null;
		}

		/// <summary>
		/// Mirror of the medium resolver: Opus variable first, else the Sonnet variable with
		/// "sonnet" swapped for "opus".
		/// </summary>
		public static string? ResolveHighEffortModel ()
		{
			var opus = Environment.GetEnvironmentVariable ("ANTHROPIC_DEFAULT_OPUS_MODEL");
			if (!string.IsNullOrWhiteSpace (opus))
				return opus;

			var sonnet = Environment.GetEnvironmentVariable ("ANTHROPIC_DEFAULT_SONNET_MODEL");
			return !string.IsNullOrWhiteSpace (sonnet) ? sonnet.Replace ("sonnet", "opus", StringComparison.OrdinalIgnoreCase) : null;
		}

		/// <summary>
		/// Checks only these fixed install locations, not PATH, so a CLI installed elsewhere is not
		/// detected.
		/// </summary>
		private static bool CanResolve (string name)
		{
			var home = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
			var candidates = new[] {
				Path.Combine (home, ".local", "bin", name),
				$"/usr/local/bin/{name}",
				$"/opt/homebrew/bin/{name}",
			};

			foreach (var candidate in candidates) {
				if (File.Exists (candidate))
					return true;
			}

			return false;
		}
	}
}
