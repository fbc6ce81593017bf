using System.Diagnostics;

// Tests set environment variables and redirect the console, so none runs beside another.
[assembly: CollectionBehavior (DisableTestParallelization = true)]

namespace AiCodingAgent.Tests;

static class Support
{
	static readonly string _repository = FindRepository ();

	static string FindRepository ()
	{
		var directory = new DirectoryInfo (AppContext.BaseDirectory);
		while (!Directory.Exists (Path.Combine (directory.FullName, "stubs")))
			directory = directory.Parent!;
		return directory.FullName;
	}

	/// <summary>
	/// The path of the stand-in for the named agent CLI.
	/// </summary>
	public static string Stub (string name) => Path.Combine (_repository, "stubs", name);

	/// <summary>
	/// A new temporary folder holding empty files with the given names.
	/// </summary>
	public static string Folder (params string[] files)
	{
		var folder = Directory.CreateTempSubdirectory ("agent-test-").FullName;
		foreach (var file in files)
			File.WriteAllText (Path.Combine (folder, file), "");
		return folder;
	}

	/// <summary>
	/// Runs the program with the given standard input and environment; returns its exit status and
	/// what it wrote to standard output and standard error.
	/// </summary>
	public static (int exit_code, string output) Run (string stdin, Dictionary<string, string?> environment, params string[] args)
	{
		var start_info = new ProcessStartInfo ("dotnet") {
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};
		start_info.ArgumentList.Add (Path.Combine (AppContext.BaseDirectory, "AiCodingAgent.dll"));
		foreach (var arg in args)
			start_info.ArgumentList.Add (arg);
		foreach (var (name, value) in environment)
			start_info.Environment[name] = value;

		using var process = Process.Start (start_info)!;
		var output = process.StandardOutput.ReadToEndAsync ();
		var error = process.StandardError.ReadToEndAsync ();
		process.StandardInput.Write (stdin);
		process.StandardInput.Close ();
		process.WaitForExit ();
		return (process.ExitCode, output.Result + error.Result);
	}

	/// <summary>
	/// Sends one prompt to the agent; returns its result and what it wrote to the console.
	/// </summary>
	public static async Task<(bool success, string output)> Prompt (ICodingAgent agent, string prompt)
	{
		var previous_out = Console.Out;
		var writer = new StringWriter ();
		Console.SetOut (writer);
		try {
			return (await agent.PromptAsync (prompt), writer.ToString ());
		} finally {
			Console.SetOut (previous_out);
		}
	}
}
