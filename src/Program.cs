/*
 * Parses the command-line options, gets the prompt, builds an agent through AgentFactory and sends
 * it that single prompt. The action reads every option and falls back to the current directory
 * when none is given. It reports failure through Environment.ExitCode, which Main returns unless
 * invoking the command produced its own nonzero code.
 */
using System;
using System.CommandLine;
using System.IO;
using System.Threading.Tasks;

namespace AiCodingAgent
{
	class Program
	{
		static async Task<int> Main (string[] args)
		{
			var prompt_option = new Option<string?> ("--prompt", "-p") {
				Description = "The prompt to send to the coding agent.",
			};

			var stdin_option = new Option<bool> ("--stdin") {
				Description = "Read the prompt from stdin.",
			};

			var agent_option = new Option<string?> ("--agent") {
				Description = "Coding agent to use: claude, copilot, or gemini. Auto-detected if not specified (prefers claude > copilot > gemini).",
			};

			var cli_path_option = new Option<string?> ("--cli-path") {
				Description = "Path to the coding agent CLI executable. Auto-detected if not specified.",
			};

			var model_option = new Option<string?> ("--model") {
				Description = "Model effort level or model ID. Use 'medium' (Sonnet) or 'high' (Opus) for Claude. Ignored for other agents.",
			};

			var working_dir_option = new Option<string?> ("--working-dir") {
				Description = "The target project directory. Defaults to current directory.",
			};

			// ZeroOrMore lets --add-dir repeat, and each value becomes one extra directory.
			var add_dir_option = new Option<string []> ("--add-dir") {
				Description = "Additional directories to make accessible to the agent. Can be specified multiple times.",
				Arity = ArgumentArity.ZeroOrMore,
			};

			var allow_all_paths_option = new Option<bool> ("--allow-all-paths") {
				Description = "Allow the agent to access all file system paths without restriction.",
			};

			var root_command = new RootCommand ("Execute arbitrary prompts via coding agent CLIs (Claude Code, GitHub Copilot, Gemini).") {
				prompt_option,
				stdin_option,
				agent_option,
				cli_path_option,
				model_option,
				working_dir_option,
				add_dir_option,
				allow_all_paths_option,
			};

			// The action receives the parse result and a cancellation token, which is passed on to
			// the stdin read and to the agent.
			root_command.SetAction (async (result, cancellation_token) => {
				var prompt_value = result.GetValue (prompt_option);
				var use_stdin = result.GetValue (stdin_option);
				var agent_type = result.GetValue (agent_option);
				var cli_path = result.GetValue (cli_path_option);
				var model = result.GetValue (model_option);
				var working_dir = result.GetValue (working_dir_option) ?? Directory.GetCurrentDirectory ();
				var add_dirs = result.GetValue (add_dir_option);
				var allow_all_paths = result.GetValue (allow_all_paths_option);

				// Resolve prompt
				string? prompt = null;
				// --stdin takes precedence over --prompt when both are given.
				if (use_stdin) {
					prompt = await Console.In.ReadToEndAsync (cancellation_token);
				} else if (prompt_value != null) {
					prompt = prompt_value;
				}

				// An empty or whitespace-only prompt from either source ends the run with exit
				// code 1 before any agent is created.
				if (string.IsNullOrWhiteSpace (prompt)) {
					Console.ForegroundColor = ConsoleColor.Red;
					await Console.Error.WriteLineAsync ("No prompt provided. Use --prompt / -p or --stdin.");
					Console.ResetColor ();
					Environment.ExitCode = 1;
					return;
				}

				// Create throws InvalidOperationException for an unknown agent type, when no CLI
				// is found, or for Copilot with --add-dir but without --allow-all-paths. The
				// Claude agent also throws when no model is configured.
				var agent = AgentFactory.Create (working_dir, agent_type, cli_path, model, add_dirs, allow_all_paths);
				// The using block disposes the agent even when the prompt throws.
				using (agent) {
					var success = await agent.PromptAsync (prompt, cancellation_token);
					// A false result, which includes cancellation and process errors, sets exit
					// code 1.
					if (!success) {
						Environment.ExitCode = 1;
					}
				}
			});

			// A value returned from Main replaces Environment.ExitCode, so the action's status is kept
			// unless System.CommandLine reports a parse error or an unhandled exception itself.
			var exit_code = await root_command.Parse (args).InvokeAsync ();
			return exit_code != 0 ? exit_code : Environment.ExitCode;
		}
	}
}
