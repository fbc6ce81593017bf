/*
 * Runs one prompt through the GitHub Copilot CLI as a child process with JSON output and shows
 * each output line on the console. PromptAsync builds the arguments, clears per-prompt state and
 * starts the process through CliWrap. Stdout lines go to HandleOutputLine, which sends system,
 * assistant and result objects to their handlers, while stderr lines are echoed in dark yellow.
 * The handlers share the streamed-text buffer, the success flag and the cost fields. No session is
 * carried from one prompt to the next.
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
	/// Runs arbitrary prompts via the GitHub Copilot CLI.
	/// Uses --output-format json to parse JSONL streaming output.
	/// </summary>
	public sealed class CopilotAgent : ICodingAgent
	{
		private readonly string _copilot_cli;
		private readonly string _working_directory;
		/// <summary>
		/// When true, --allow-all-paths is added to every run.
		/// </summary>
		private readonly bool _allow_all_paths;
		/// <summary>
		/// Full text of the current text block printed so far, used to print only the new
		/// characters.
		/// </summary>
		private readonly StringBuilder _current_text;
		/// <summary>
		/// Set by the result message; a nonzero exit forces it to false.
		/// </summary>
		private bool _success;
		/// <summary>
		/// Grows over the lifetime of the agent.
		/// </summary>
		private double _total_cost_usd;
		/// <summary>
		/// Cost already counted for the current prompt; it is reset when each prompt starts, so
		/// repeated result messages add only their increase.
		/// </summary>
		private double _last_reported_cost;

		public double TotalCostUsd => _total_cost_usd;

		/// <param name="working_directory">Working directory for the agent.</param>
		/// <param name="cli_path">Path to the copilot CLI executable. Null to auto-detect.</param>
		/// <param name="allow_all_paths">If true, passes --allow-all-paths to allow access to all file system paths.</param>
		public CopilotAgent (string working_directory, string? cli_path = null, bool allow_all_paths = false)
		{
			_working_directory = working_directory;
			_allow_all_paths = allow_all_paths;
			_copilot_cli = cli_path ?? ResolveCopilot ();
			_current_text = new StringBuilder ();
		}

		/// <summary>
		/// Returns the first install path that exists, or the bare name for the process launcher to
		/// find.
		/// </summary>
		private static string ResolveCopilot ()
		{
			var home = Environment.GetFolderPath (Environment.SpecialFolder.UserProfile);
			var candidates = new[] {
				Path.Combine (home, ".local", "bin", "copilot"),
				"/usr/local/bin/copilot",
				"/opt/homebrew/bin/copilot",
			};

			foreach (var candidate in candidates) {
				if (File.Exists (candidate))
					return candidate;
			}

			return "copilot";
		}

		public async Task<bool> PromptAsync (string prompt, CancellationToken cancellation_token = default)
		{
			// --allow-all-tools is always passed; path access is widened only when it was
			// requested.
			var arguments = new List<string> { "-p", prompt, "--output-format", "json", "--allow-all-tools" };

			if (_allow_all_paths) {
				arguments.Add ("--allow-all-paths");
			}

			// Cleared before the process starts, because the output handlers update these fields
			// as lines arrive.
			_current_text.Clear ();
			_success = false;
			_last_reported_cost = 0;

			// Validation is off, so a nonzero exit does not throw; the exit code is checked after
			// the run instead.
			var command = Cli.Wrap (_copilot_cli)
				.WithArguments (arguments)
				.WithWorkingDirectory (_working_directory)
				.WithValidation (CommandResultValidation.None)
				.WithStandardOutputPipe (PipeTarget.ToDelegate (HandleOutputLine))
				.WithStandardErrorPipe (PipeTarget.ToDelegate (HandleErrorLine));

			try {
				var result = await command.ExecuteAsync (cancellation_token);
				// A failing exit overrides a success reported in the result message.
				if (result.ExitCode != 0) {
					_success = false;
				}
			} catch (OperationCanceledException) {
				WriteColored ("\nOperation cancelled.", ConsoleColor.Yellow);
				return false;
			} catch (Exception e) {
				WriteColored ($"\nError executing copilot: {e.Message}", ConsoleColor.Red);
				return false;
			}

			Console.WriteLine ();
			return _success;
		}

		/// <summary>
		/// Parses each stdout line as one JSON object. Blank lines, objects without a type and
		/// unknown types are skipped, and lines that are not JSON are echoed in dark gray.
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
				// Not JSON — write as-is
				WriteColored (line, ConsoleColor.DarkGray);
				Console.WriteLine ();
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

		private static void HandleSystemMessage (JsonElement root)
		{
			if (root.TryGetProperty ("subtype", out var subtype)) {
				var subtype_str = subtype.GetString ();
				if (subtype_str == "init") {
					var model = root.TryGetProperty ("model", out var m) ? m.GetString () : "unknown";
					WriteColored ($"  Session started (copilot, model: {model})", ConsoleColor.DarkGray);
					Console.WriteLine ();
				}
			}
		}

		/// <summary>
		/// Walks the content blocks of an assistant message, printing new text and tool names.
		/// </summary>
		private void HandleAssistantMessage (JsonElement root)
		{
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

					// With "Hel" already printed, "Hello" writes only "lo". Text that does not
					// extend the printed text starts a new line and is printed whole, and
					// identical text prints nothing.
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
					// Every tool_use block that has a name prints a header, even when the same
					// tool repeats.
					if (tool_name != null) {
						Console.WriteLine ();
						WriteColored ($"  [{tool_name}]", ConsoleColor.Cyan);
						Console.WriteLine ();
					}
				} else if (block_type == "tool_result") {
					// A tool result ends the current text block, so the next text is compared
					// against an empty baseline.
					_current_text.Clear ();
				}
			}
		}

		/// <summary>
		/// Returns true only when subtype is "success". It also adds this prompt's cost increase to
		/// the total and prints the cost and duration.
		/// </summary>
		private bool HandleResultMessage (JsonElement root)
		{
			var success = false;
			if (root.TryGetProperty ("subtype", out var subtype_prop)) {
				success = subtype_prop.GetString () == "success";
			}

			if (root.TryGetProperty ("total_cost_usd", out var cost_prop)) {
				var call_cost = cost_prop.GetDouble ();
				// Reports of 0.02 and then 0.05 within one prompt add 0.02 and then 0.03, so the
				// total counts 0.05.
				_total_cost_usd += call_cost - _last_reported_cost;
				_last_reported_cost = call_cost;
				Console.WriteLine ();
				WriteColored ($"  Cost: ${call_cost:F4} (session total: ${_total_cost_usd:F4})", ConsoleColor.DarkGray);
				Console.WriteLine ();
			}

			if (root.TryGetProperty ("duration_ms", out var duration_prop)) {
				var duration_seconds = duration_prop.GetDouble () / 1000.0;
				WriteColored ($"  Duration: {duration_seconds:F1}s", ConsoleColor.DarkGray);
				Console.WriteLine ();
			}

			return success;
		}

		private static void WriteStreamingText (string text)
		{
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
