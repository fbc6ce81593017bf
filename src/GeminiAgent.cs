/*
 * Runs the gemini command-line tool once per prompt and renders its stream-json standard output on
 * the console as lines arrive. PromptAsync resets the per-run state, starts the process through
 * CliWrap and routes each stdout line to HandleOutputLine, which dispatches on the JSON "type"
 * field to the system, assistant and result handlers; stderr lines are echoed in dark yellow. The
 * assistant handler keeps the text printed so far in _current_text so it can print only new
 * characters. The result handler sets _success and adds cost to a total that persists across
 * prompts.
 */
using System.Text;
using System.Text.Json;
using CliWrap;

namespace AiCodingAgent;

public sealed class GeminiAgent : ICodingAgent
{
	private readonly string _working_directory;
	private readonly string _gemini_cli;
	private readonly string[]? _add_dirs;
	private readonly StringBuilder _current_text;

	private bool _success;
	/// <summary>
	/// Accumulates across every PromptAsync call on this instance and is never reset.
	/// </summary>
	private double _total_cost_usd;
	/// <summary>
	/// Cost already counted for the current run; reset to zero at the start of each prompt.
	/// </summary>
	private double _last_reported_cost;

	public GeminiAgent(string working_directory, string? cli_path = null, string[]? add_dirs = null)
	{
		_working_directory = working_directory;
		_add_dirs = add_dirs;
		_gemini_cli = cli_path ?? ResolveGemini();
		_current_text = new StringBuilder();
	}

	public double TotalCostUsd => _total_cost_usd;

	private static string ResolveGemini()
	{
		// Check common install locations that might not be on PATH
		var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

		// Checked in order, so the first existing path wins; if none exists the bare name is left
		// for PATH lookup.
		string[] candidates = [Path.Combine(home, ".local", "bin", "gemini"), "/usr/local/bin/gemini", "/opt/homebrew/bin/gemini"];

		foreach (var candidate in candidates)
		{
			if (File.Exists(candidate))
				return candidate;
		}

		// Fall back to assuming it's on PATH
		return "gemini";
	}

	public async Task<bool> PromptAsync(string prompt, CancellationToken cancellation_token = default)
	{
		var arguments = new List<string>
		{
			prompt,
			"--output-format",
			"stream-json",
			"--yolo"
		};

		// Matches only a non-null array with at least one entry, which is joined with commas, e.g.
		// ["a","b"] becomes "a,b".
		if (_add_dirs is { Length: > 0 })
		{
			arguments.Add("--include-directories");
			arguments.Add(string.Join(",", _add_dirs));
		}

		_current_text.Clear();
		_success = false;
		_last_reported_cost = 0;

		// Validation is disabled so a nonzero exit code does not throw; it is checked after
		// execution instead.
		var command = Cli.Wrap(_gemini_cli)
			.WithArguments(arguments)
			.WithWorkingDirectory(_working_directory)
			.WithValidation(CommandResultValidation.None)
			.WithStandardOutputPipe(PipeTarget.ToDelegate(HandleOutputLine))
			.WithStandardErrorPipe(PipeTarget.ToDelegate(HandleErrorLine));

		try
		{
			var result = await command.ExecuteAsync(cancellation_token);

			// A nonzero exit overrides a "success" result message seen earlier in the stream.
			if (result.ExitCode != 0)
			{
				_success = false;
			}
		}
		catch (OperationCanceledException)
		{
			WriteColored("\nOperation cancelled.", ConsoleColor.Yellow);
			return false;
		}
		catch (Exception ex)
		{
			WriteColored("\nError executing gemini: " + ex.Message, ConsoleColor.Red);
			return false;
		}

		Console.WriteLine();
		return _success;
	}

	private Task HandleOutputLine(string line, CancellationToken _)
	{
		if (string.IsNullOrWhiteSpace(line))
			return Task.CompletedTask;

		try
		{
			// Each stdout line must be a complete JSON document; lines that fail to parse are
			// dropped by the JsonException handler.
			using var document = JsonDocument.Parse(line);
			var root = document.RootElement;

			if (!root.TryGetProperty("type", out var type_element))
				return Task.CompletedTask;

			var type = type_element.GetString();

			// Message types other than these three are ignored.
			switch (type)
			{
				case "system":
					HandleSystemMessage(root);
					break;

				case "assistant":
					HandleAssistantMessage(root);
					break;

				case "result":
					_success = HandleResultMessage(root);
					break;
			}
		}
		catch (JsonException)
		{
			// Not valid JSON, ignore
		}

		return Task.CompletedTask;
	}

	private Task HandleErrorLine(string line, CancellationToken _)
	{
		if (!string.IsNullOrWhiteSpace(line))
		{
			WriteColored(line, ConsoleColor.DarkYellow);
		}

		return Task.CompletedTask;
	}

	private static void HandleSystemMessage(JsonElement root)
	{
		if (!root.TryGetProperty("subtype", out var subtype_element))
			return;

		var subtype = subtype_element.GetString();

		if (subtype == "init")
		{
			var model = root.TryGetProperty("model", out var model_element) ? model_element.GetString() : "unknown";

			WriteColored($"  Session started (gemini, model: {model})", ConsoleColor.DarkGray);
			Console.WriteLine();
		}
	}

	private void HandleAssistantMessage(JsonElement root)
	{
		if (!root.TryGetProperty("message", out var message))
			return;

		if (!message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
			return;

		foreach (var block in content.EnumerateArray())
		{
			if (!block.TryGetProperty("type", out var block_type_element))
				continue;

			var block_type = block_type_element.GetString();

			if (block_type == "text" && block.TryGetProperty("text", out var text_element))
			{
				var text = text_element.GetString();

				if (text is null)
					continue;

				var previous = _current_text.ToString();

				// If the new text extends what was printed, only the suffix is written: previous
				// "Hel" and text "Hello" prints "lo". Text that does not extend it starts a new
				// line and is printed whole; identical text prints nothing.
				if (text.Length > previous.Length && text.StartsWith(previous))
				{
					var delta = text[previous.Length..];
					WriteStreamingText(delta);
					_current_text.Clear();
					_current_text.Append(text);
				}
				else if (text != previous)
				{
					_current_text.Clear();
					_current_text.Append(text);
					Console.WriteLine();
					WriteStreamingText(text);
				}
			}
			else if (block_type == "tool_use")
			{
				var tool_name = block.TryGetProperty("name", out var name_element) ? name_element.GetString() : null;

				if (tool_name is not null)
				{
					Console.WriteLine();
					WriteColored($"  [{tool_name}]", ConsoleColor.Cyan);
					Console.WriteLine();
				}
			}
			else if (block_type == "tool_result")
			{
				// With the buffer empty, the next text block counts as an extension of "" and is
				// printed in full without a leading newline.
				_current_text.Clear();
			}
		}
	}

	private bool HandleResultMessage(JsonElement root)
	{
		bool success = false;

		if (root.TryGetProperty("subtype", out var subtype_element))
		{
			// Only the subtype "success" counts; a missing subtype leaves the result false.
			success = subtype_element.GetString() == "success";
		}

		if (root.TryGetProperty("total_cost_usd", out var cost_element))
		{
			var cost = cost_element.GetDouble();
			// Adds only the increase since the last report: reports of 0.02 then 0.05 in one run
			// add 0.02 and then 0.03.
			_total_cost_usd += cost - _last_reported_cost;
			_last_reported_cost = cost;

			Console.WriteLine();
			WriteColored($"  Cost: ${cost:F4} (session total: ${_total_cost_usd:F4})", ConsoleColor.DarkGray);
			Console.WriteLine();
		}

		if (root.TryGetProperty("duration_ms", out var duration_element))
		{
			// Milliseconds become seconds, so 12345 prints as "12.3s".
			var duration = duration_element.GetDouble() / 1000.0;
			WriteColored($"  Duration: {duration:F1}s", ConsoleColor.DarkGray);
			Console.WriteLine();
		}

		return success;
	}
	private static void WriteStreamingText(string text)
	{
		// The previous color is saved and restored so later output keeps the console's prior
		// color.
		var previous_color = Console.ForegroundColor;
		Console.ForegroundColor = ConsoleColor.White;
		Console.Write(text);
		Console.ForegroundColor = previous_color;
	}

	private static void WriteColored(string text, ConsoleColor color)
	{
		var previous = Console.ForegroundColor;
		Console.ForegroundColor = color;
		Console.Write(text);
		Console.ForegroundColor = previous;
	}


	/// <summary>
	/// Nothing is held between calls, so disposal does nothing.
	/// </summary>
	public void Dispose() { }
}
