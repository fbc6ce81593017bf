/*
 * Runs one prompt at a time through the Claude Code CLI as a child process and shows its
 * stream-json output on the console. PromptAsync builds the argument list, clears per-prompt state
 * and starts the process through CliWrap. Each stdout line goes to HandleOutputLine, which sends
 * system, assistant and result objects to their handlers, and each stderr line is echoed in dark
 * yellow. The handlers share the instance fields: the session ID, the text printed so far, the
 * last tool shown, the success flag and the cost totals. A later prompt continues the captured
 * session only after an earlier prompt succeeded, and Reset drops that link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CliWrap;

namespace AiCodingAgent
{
	/// <summary>
	/// Runs arbitrary prompts via the Claude Code CLI.
	/// </summary>
	public sealed class ClaudeCodeAgent : ICodingAgent
	{
		/// <summary>
		/// Default allow list when the constructor gets no tools; each entry is passed as its own
		/// --allowedTools pair.
		/// </summary>
		public static readonly string[] AllTools = [
			"Agent", "Bash", "Edit", "Glob", "Grep", "NotebookEdit", "Read", "WebFetch", "WebSearch", "Write"
		];

		private readonly string _claude_cli;
		private readonly string _working_directory;
		private readonly string? _model;
		private readonly string[]? _add_dirs;
		private readonly string[] _allowed_tools;
		/// <summary>
		/// Counts prompts whose run ended in success; continuing a session needs at least one.
		/// </summary>
		private int _successful_executions;
		/// <summary>
		/// Taken from the latest system or result message, so each prompt may replace it.
		/// </summary>
		private string? _session_id;
		/// <summary>
		/// Grows over the agent's lifetime; Reset does not clear it.
		/// </summary>
		private double _total_cost_usd;
		/// <summary>
		/// Cost already counted for the current prompt. It is set to 0 when a prompt starts, so
		/// repeated result messages add only the increase: reports of 0.05 and then 0.08 add 0.05
		/// and then 0.03.
		/// </summary>
		private double _last_reported_cost;

		// Streaming output state
		private readonly StringBuilder _current_text;
		/// <summary>
		/// Name of the tool whose header was printed last, so a tool_use block that arrives again
		/// is not shown twice; a tool_result clears it.
		/// </summary>
		private string? _last_tool_name;
		/// <summary>
		/// Set from the result message and forced to false by a nonzero exit code.
		/// </summary>
		private bool _success;

		public double TotalCostUsd => _total_cost_usd;

		public ClaudeCodeAgent (string working_directory, string? cli_path = null, string[]? allowed_tools = null, string? model_override = null, string[]? add_dirs = null)
		{
			_working_directory = working_directory;
			_add_dirs = add_dirs;
			_claude_cli = cli_path ?? ResolveClaude ();
			// Never null after this line: an override wins, and otherwise ResolveModel picks the
			// medium-effort model or throws.
			_model = model_override ?? ResolveModel ();
			_allowed_tools = allowed_tools ?? AllTools;
			_current_text = new StringBuilder ();
		}

		/// <summary>
		/// Tries the usual install locations in order and falls back to the bare name, which leaves
		/// the lookup to the process launcher.
		/// </summary>
		private static string ResolveClaude ()
		{
			var home = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
			var candidates = new[] {
				Path.Combine (home, ".local", "bin", "claude"),
				"/usr/local/bin/claude",
				"/opt/homebrew/bin/claude",
			};

			foreach (var candidate in candidates) {
				if (File.Exists (candidate))
					return candidate;
			}

			return "claude";
		}

		private static string ResolveModel ()
		{
			var model = AgentFactory.ResolveMediumEffortModel ();
			return model ?? throw new InvalidOperationException ("No model configured. Set ANTHROPIC_DEFAULT_SONNET_MODEL or ANTHROPIC_DEFAULT_OPUS_MODEL environment variable.");
		}

		/// <summary>
		/// Drops the session link so the next prompt starts a new session; the cost total is kept.
		/// </summary>
		public void Reset ()
		{
			_successful_executions = 0;
			_session_id = null;
		}

		public async Task<bool> PromptAsync (string prompt, CancellationToken cancellation_token = default)
		{
			var arguments = new List<string> { "-p", prompt, "--model", _model! };

			foreach (var tool in _allowed_tools) {
				arguments.Add ("--allowedTools");
				arguments.Add (tool);
			}

			if (_add_dirs != null) {
				foreach (var dir in _add_dirs) {
					arguments.Add ("--add-dir");
					arguments.Add (dir);
				}
			}

			arguments.Add ("--output-format");
			arguments.Add ("stream-json");
			arguments.Add ("--verbose");
			arguments.Add ("--include-partial-messages");

			// A session is continued only when there was an earlier successful prompt and a
			// captured session ID.
			if (_successful_executions > 0 && _session_id != null) {
				arguments.Add ("--continue");
				arguments.Add (_session_id);
			}

			// Per-prompt state must be cleared before the process starts, because the output
			// handlers read and update it as lines arrive.
			_current_text.Clear ();
			_success = false;
			_last_tool_name = null;
			_last_reported_cost = 0;

			// A null value removes CLAUDECODE from the child's environment. Validation is off, so
			// a nonzero exit does not throw and is checked after the run.
			var command = Cli.Wrap (_claude_cli)
				.WithArguments (arguments)
				.WithWorkingDirectory (_working_directory)
				.WithEnvironmentVariables (env => env.Set ("CLAUDECODE", null))
				.WithValidation (CommandResultValidation.None)
				.WithStandardOutputPipe (PipeTarget.ToDelegate (HandleOutputLine))
				.WithStandardErrorPipe (PipeTarget.ToDelegate (HandleErrorLine));

			try {
				var result = await command.ExecuteAsync (cancellation_token);
				// A failing exit overrides any success that the result message reported.
				if (result.ExitCode != 0) {
					_success = false;
				}
			} catch (OperationCanceledException) {
				WriteColored ("\nOperation cancelled.", ConsoleColor.Yellow);
				return false;
			} catch (Exception e) {
				WriteColored ($"\nError executing claude: {e.Message}", ConsoleColor.Red);
				return false;
			}

			// The counter grows only on success, which is what allows --continue on the next
			// prompt.
			if (_success) {
				_successful_executions++;
			}

			Console.WriteLine ();
			return _success;
		}

		/// <summary>
		/// Each stdout line is parsed as one JSON object; blank lines, non-JSON lines, objects
		/// without a type and unknown types are ignored.
		/// </summary>
		private Task HandleOutputLine (string line, CancellationToken _)
		{
			if (string.IsNullOrWhiteSpace (line))
				return Task.CompletedTask;

			try {
				using var doc = JsonDocument.Parse (line);
				var root = doc.RootElement;

				if (!root.TryGetProperty ("type", out var type_prop))
					return Task.CompletedTask;

				var msg_type = type_prop.GetString ();

				switch (msg_type) {
				case "system":
					HandleSystemMessage (root);
					break;
				case "assistant":
					HandleAssistantMessage (root);
					break;
				case "result":
					_success = HandleResultMessage (root);
					break;
				}
			} catch (JsonException) {
				// Not JSON — ignore
			}

			return Task.CompletedTask;
		}

		private Task HandleErrorLine (string line, CancellationToken _)
		{
			if (!string.IsNullOrWhiteSpace (line)) {
				WriteColored (line, ConsoleColor.DarkYellow);
			}
			return Task.CompletedTask;
		}

		private void HandleSystemMessage (JsonElement root)
		{
			if (root.TryGetProperty ("session_id", out var session_id_prop)) {
				_session_id = session_id_prop.GetString ();
			}

			if (root.TryGetProperty ("subtype", out var subtype)) {
				var subtype_str = subtype.GetString ();
				if (subtype_str == "init") {
					var model = root.TryGetProperty ("model", out var m) ? m.GetString () : "unknown";
					WriteColored ($"  🤖 Session started (model: {model})", ConsoleColor.DarkGray);
					Console.WriteLine ();
				}
			}
		}

		/// <summary>
		/// Walks the content blocks of an assistant message, printing new text, showing tool calls
		/// and clearing state when a tool result arrives.
		/// </summary>
		private void HandleAssistantMessage (JsonElement root)
		{
			// assistant messages: { "type": "assistant", "message": { "content": [...] } }
			if (!root.TryGetProperty ("message", out var message))
				return;

			if (!message.TryGetProperty ("content", out var content) || content.ValueKind != JsonValueKind.Array)
				return;

			foreach (var block in content.EnumerateArray ()) {
				if (!block.TryGetProperty ("type", out var block_type_prop))
					continue;

				var block_type = block_type_prop.GetString ();

				if (block_type == "text" && block.TryGetProperty ("text", out var text_prop)) {
					var full_text = text_prop.GetString ();
					if (full_text == null) continue;

					// Prints only the new part of streamed text: with "Hel" already printed,
					// "Hello" writes only "lo". Text that does not extend the printed text starts
					// a new line and is printed whole, and identical text prints nothing.
					var previous_text = _current_text.ToString ();
					if (full_text.Length > previous_text.Length && full_text.StartsWith (previous_text)) {
						var new_chunk = full_text[previous_text.Length..];
						WriteStreamingText (new_chunk);
						_current_text.Clear ();
						_current_text.Append (full_text);
					} else if (full_text != previous_text) {
						_current_text.Clear ();
						_current_text.Append (full_text);
						Console.WriteLine ();
						WriteStreamingText (full_text);
					}
				} else if (block_type == "tool_use") {
					var tool_name = block.TryGetProperty ("name", out var name_prop) ? name_prop.GetString () : null;
					if (tool_name != null && tool_name != _last_tool_name) {
						_last_tool_name = tool_name;
						Console.WriteLine ();
						WriteColored ($"  🔧 [{tool_name}]", ConsoleColor.Cyan);

						if (block.TryGetProperty ("input", out var input)) {
							// Tool input JSON longer than 200 characters is cut to its first 200
							// characters plus an ellipsis.
							var input_str = input.ToString ();
							if (input_str.Length > 200) {
								input_str = input_str[..200] + "...";
							}
							WriteColored ($" {input_str}", ConsoleColor.DarkGray);
						}
						Console.WriteLine ();
					}
				} else if (block_type == "tool_result") {
					// After a tool result the next text block is new, so the printed-text baseline
					// and the last tool name are cleared.
					_current_text.Clear ();
					_last_tool_name = null;
				}
			}
		}

		/// <summary>
		/// Returns whether subtype is "success". It also records the session ID, adds this prompt's
		/// cost increase to the total and prints the cost and duration.
		/// </summary>
		private bool HandleResultMessage (JsonElement root)
		{
			var success = false;
			if (root.TryGetProperty ("subtype", out var subtype_prop)) {
				success = subtype_prop.GetString () == "success";
			}

			if (root.TryGetProperty ("session_id", out var session_id_prop)) {
				_session_id = session_id_prop.GetString ();
			}

			if (root.TryGetProperty ("total_cost_usd", out var cost_prop)) {
				var call_cost = cost_prop.GetDouble ();
				_total_cost_usd += call_cost - _last_reported_cost;
				_last_reported_cost = call_cost;
				Console.WriteLine ();
				WriteColored ($"  💲 Cost: ${call_cost:F4} (session total: ${_total_cost_usd:F4})", ConsoleColor.DarkGray);
				Console.WriteLine ();
			}

			if (root.TryGetProperty ("duration_ms", out var duration_prop)) {
				var duration_seconds = duration_prop.GetDouble () / 1000.0;
				WriteColored ($"  ⏱️ Duration: {duration_seconds:F1}s", ConsoleColor.DarkGray);
				Console.WriteLine ();
			}

			return success;
		}

		private static void WriteStreamingText (string text)
		{
			// Restores the earlier color rather than resetting it, so the surrounding colors stay
			// in place.
			var previous_color = Console.ForegroundColor;
			Console.ForegroundColor = ConsoleColor.White;
			Console.Write (text);
			Console.ForegroundColor = previous_color;
		}

		private static void WriteColored (string text, ConsoleColor color)
		{
			var previous_color = Console.ForegroundColor;
			Console.ForegroundColor = color;
			Console.Write (text);
			Console.ForegroundColor = previous_color;
		}

		public void Dispose ()
		{
		}
	}
}
