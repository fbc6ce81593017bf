/*
 * End-to-end tests that start the built program as a separate dotnet process through Run, passing
 * command-line options, standard input and environment overrides, then check its exit status and
 * combined output. Successful runs are checked by AssertAnswered for the banner, tool and cost
 * lines plus run-specific text such as file names from the working and added folders. An empty
 * dictionary leaves the child's inherited environment unchanged.
 */
using static AiCodingAgent.Tests.Support;

namespace AiCodingAgent.Tests;

public class ProgramTests
{
	/// <summary>
	/// Environment for Claude runs: sets the sonnet model name and maps the opus variable to null,
	/// so the program is expected to report "claude-sonnet-test".
	/// </summary>
	static readonly Dictionary<string, string?> _sonnet = new () {
		["ANTHROPIC_DEFAULT_SONNET_MODEL"] = "claude-sonnet-test",
		["ANTHROPIC_DEFAULT_OPUS_MODEL"] = null,
	};

	/// <summary>
	/// Requires exit status 0 and output containing the session banner, a "[Glob]" tool line, a
	/// cost line and every expected string.
	/// </summary>
	static void AssertAnswered (int exit_code, string output, params string[] expected)
	{
		Assert.Equal (0, exit_code);
		foreach (var text in new[] { "Session started", "[Glob]", "Cost: $" }.Concat (expected))
			Assert.Contains (text, output);
	}

	[Fact]
	public void ClaudeAnswersFromWorkingAndAddedFolders ()
	{
		var (exit_code, output) = Run ("", _sonnet, "--agent", "claude", "--cli-path", Stub ("claude"), "-p", "list the files",
			"--working-dir", Folder ("a.txt", "b.txt"), "--add-dir", Folder ("c.txt"));
		AssertAnswered (exit_code, output, "model: claude-sonnet-test", "You asked: \"list the files\"", "a.txt, b.txt", "c.txt");
	}

	[Fact]
	public void GeminiGetsEveryAddedFolder ()
	{
		// Both added folders must show up, so each --add-dir reaches the gemini CLI.
		var (exit_code, output) = Run ("", [], "--agent", "gemini", "--cli-path", Stub ("gemini"), "-p", "list",
			"--working-dir", Folder ("a.txt", "b.txt"), "--add-dir", Folder ("c.txt"), "--add-dir", Folder ("d.txt"));
		AssertAnswered (exit_code, output, "(gemini", "a.txt, b.txt", "c.txt", "d.txt");
	}

	[Fact]
	public void CopilotRunsWithAllowAllPaths ()
	{
		// Copilot is given --allow-all-paths rather than --add-dir, which the factory refuses for
		// it.
		var (exit_code, output) = Run ("", [], "--agent", "copilot", "--cli-path", Stub ("copilot"), "-p", "list",
			"--working-dir", Folder ("a.txt", "b.txt"), "--allow-all-paths");
		AssertAnswered (exit_code, output, "(copilot", "a.txt, b.txt");
	}

	[Fact]
	public void PromptFromStandardInputReachesTheAgent ()
	{
		// The standard input text becomes the prompt when --stdin is given.
		var (exit_code, output) = Run ("read from stdin", [], "--agent", "copilot", "--cli-path", Stub ("copilot"), "--stdin",
			"--working-dir", Folder ("a.txt"));
		AssertAnswered (exit_code, output, "You asked: \"read from stdin\"");
	}

	[Fact]
	public void AutoDetectionPrefersClaudeAndSkipsCopilotForAddedFolders ()
	{
		// A fake HOME with .local/bin holding copies of all three CLIs is where auto-detection is
		// expected to look.
		var home = Folder ();
		var bin = Directory.CreateDirectory (Path.Combine (home, ".local", "bin")).FullName;
		foreach (var name in new[] { "claude", "copilot", "gemini" })
			File.Copy (Stub (name), Path.Combine (bin, name));
		var environment = new Dictionary<string, string?> (_sonnet) { ["HOME"] = home };

		var (exit_code, output) = Run ("", environment, "-p", "hello", "--working-dir", Folder ("a.txt"));
		AssertAnswered (exit_code, output, "Session started (model: claude-sonnet-test)");

		// With claude gone and an added folder requested, detection reports skipping Copilot and
		// falls through to gemini.
		File.Delete (Path.Combine (bin, "claude"));
		(exit_code, output) = Run ("", environment, "-p", "hello", "--working-dir", Folder ("a.txt"), "--add-dir", Folder ("c.txt"));
		AssertAnswered (exit_code, output, "Skipping Copilot", "(gemini", "c.txt");
	}

	[Fact]
	public void EmptyOrFailedPromptsExitWithStatusOne ()
	{
		// A prompt of only spaces counts as missing.
		var (exit_code, output) = Run ("", [], "-p", "   ");
		Assert.Equal (1, exit_code);
		Assert.Contains ("No prompt provided", output);

		(exit_code, output) = Run ("", [], "--stdin");
		// --stdin with empty input is also treated as no prompt.
		Assert.Equal (1, exit_code);
		Assert.Contains ("No prompt provided", output);

		var work = Folder ("a.txt");
		(exit_code, _) = Run ("", [], "--agent", "gemini", "--cli-path", Stub ("gemini"), "-p", "list",
			"--working-dir", work, "--add-dir", Path.Combine (work, "missing"));
		// A nonexistent added folder makes the run exit with 1.
		Assert.Equal (1, exit_code);

		// System.CommandLine's own status for an unhandled exception stays.
		(exit_code, output) = Run ("", [], "--agent", "nobody", "-p", "hello");
		// Only a nonzero status is required here, not exactly 1.
		Assert.NotEqual (0, exit_code);
		Assert.Contains ("Unknown agent type", output);
	}
}
