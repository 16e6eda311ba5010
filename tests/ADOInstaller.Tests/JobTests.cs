/*
 * Runs the built installer as a child process in a per-test temporary folder, then checks its exit
 * code, its printed output, the registry folders it writes and the machine.config text it edits.
 * xUnit builds a new JobTests for each test, so the constructor gives every test its own copy of
 * the config and Dispose deletes the whole folder afterwards. Run points REGISTRY_ROOT at that
 * folder, and vs is where the Visual Studio keys then appear as folders. Job adds the config and
 * provider arguments, and MakeVisualStudioKeys must come first whenever a test expects keys to be
 * written.
 */
namespace ZalnoNo.Data.Tests
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;

	using Xunit;

	/// <summary>
	/// Each job runs the built program as "dotnet ADOInstaller.dll ..." in the test's output folder,
	/// with the stand-in registry and a copy of stubs/machine.config in a fresh temporary folder.
	/// </summary>
	public class JobTests : IDisposable
		{
		/// <summary>
		/// The tests search machine.config for this text to tell whether the provider's entry is
		/// present.
		/// </summary>
		private const string Entry = "invariant=\"SampleProvider\"";

		/// <summary>
		/// Created while the instance is built, before the constructor body runs; the system adds a
		/// random suffix to the prefix.
		/// </summary>
		private readonly string dir = Directory.CreateTempSubdirectory ("adoinstaller").FullName;
		private readonly string config;
		private readonly string vs;

		public JobTests ()
			{
			config = Path.Combine (dir, "machine.config");
			// HKEY_LOCAL_MACHINE is a folder under REGISTRY_ROOT, and each backslash in a subkey
			// name becomes a folder, so SOFTWARE\Microsoft\VisualStudio\8.0 lands here.
			vs = Path.Combine (dir, "registry", "HKEY_LOCAL_MACHINE", "SOFTWARE", "Microsoft", "VisualStudio", "8.0");
			// Every test works on this copy, so it can rewrite the config or compare it against
			// its earlier text freely.
			File.Copy (Path.Combine (AppContext.BaseDirectory, "Config", "machine.config"), config);
			}

		public void Dispose ()
			{
			// The recursive delete also takes out the registry folders and any .NEW file.
			Directory.Delete (dir, true);
			}

		private (int code, string output) Run (params string[] args)
			{
			// The working directory is the test output folder, so ADOInstaller.dll and
			// SampleProvider.dll are found by relative name. Only standard output is captured.
			ProcessStartInfo psi = new ProcessStartInfo ("dotnet")
				{ WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
			psi.ArgumentList.Add ("ADOInstaller.dll");
			foreach (string arg in args)
				psi.ArgumentList.Add (arg);
			// LocalMachine is static readonly in the child, so the variable has to be set before
			// the process starts.
			psi.Environment ["REGISTRY_ROOT"] = Path.Combine (dir, "registry");
			using Process p = Process.Start (psi);
			// Reading all output before WaitForExit keeps the child from blocking on a full pipe
			// while the test waits for it.
			string output = p.StandardOutput.ReadToEnd ();
			p.WaitForExit ();
			return (p.ExitCode, output);
			}

		/// <summary>Runs a job on SampleProvider.dll, given relative, against the copied config.</summary>
		private (int code, string output) Job (params string[] args)
			{
			// Options go first and the assembly last; for example, Job("-i", "-n") runs
			// ADOInstaller.dll -i -n -c <config> SampleProvider.dll.
			return Run (args.Concat (new[] { "-c", config, "SampleProvider.dll" }).ToArray ());
			}

		private void MakeVisualStudioKeys ()
			{
			// These empty parent keys make Visual Studio look installed, which the last test shows
			// by leaving them out.
			Directory.CreateDirectory (Path.Combine (vs, "DataProviders"));
			Directory.CreateDirectory (Path.Combine (vs, "DataSources"));
			}

		private string[] Keys (string name)
			{
			// Each subfolder is one subkey. This throws if MakeVisualStudioKeys was not called
			// first.
			return Directory.GetDirectories (Path.Combine (vs, name));
			}

		[Fact]
		public void HelpPrintsTheUsageAfterABadOptionsMessage ()
			{
			// With no arguments, and with an unknown option, the program prints the usage and
			// still exits with code 0.
			var (code, output) = Run ();
			Assert.Equal (0, code);
			Assert.StartsWith ("ADOInstaller version 1.0.0.0", output);
			Assert.Contains (". All rights reserved.", output);
			Assert.Contains ("Usage:", output);
			Assert.Contains ("+configfile machine.config", output);

			(code, output) = Run ("+bogus");
			Assert.Equal (0, code);
			Assert.StartsWith ("Unknown option +bogus", output);
			Assert.Contains ("Usage:", output);
			}

		[Fact]
		public void ViewPrintsTheProvidersDetails ()
			{
			var (code, output) = Job ("-v");
			Assert.Equal (0, code);
			Assert.Contains ("ConfigFile              : " + config, output);
			Assert.Contains ("ProviderInvariant       : SampleProvider", output);
			Assert.Contains ("ProviderDescription     : Sample ADO.NET Data Provider", output);
			Assert.Contains ("DataSourceDisplayName   : Sample Data Source", output);
			}

		[Fact]
		public void InstallWritesTheKeysAndTheEntryOnlyWithNoGAC ()
			{
			MakeVisualStudioKeys ();
			string before = File.ReadAllText (config);

			var (code, output) = Job ("-i");
			// Without -n, install stops at the GAC check before it writes any key or touches the
			// config.
			Assert.Equal (1, code);
			Assert.Contains ("Please install the assembly in the GAC first.", output);
			Assert.Empty (Keys ("DataProviders"));
			Assert.Equal (before, File.ReadAllText (config));

			(code, output) = Job ("-i", "-n");
			Assert.Equal (0, code);
			string provider = Assert.Single (Keys ("DataProviders"));
			// The file "@" holds a key's default value.
			Assert.Equal ("Sample ADO.NET Data Provider", File.ReadAllText (Path.Combine (provider, "@")));
			Assert.Equal ("SampleProvider.DDEX.OplDataSourceInformation",
				File.ReadAllText (Path.Combine (provider, "SupportedObjects", "DataSourceInformation", "@")));
			string source = Assert.Single (Keys ("DataSources"));
			// The DefaultProvider value of the data source key names the provider key, which links
			// the two keys.
			Assert.Equal (Path.GetFileName (provider), File.ReadAllText (Path.Combine (source, "DefaultProvider")));
			Assert.Contains (Entry, File.ReadAllText (config));
			}

		[Fact]
		public void UninstallRemovesTheKeysAndTheEntry ()
			{
			MakeVisualStudioKeys ();
			// This install only sets up something to remove, so its result is not checked.
			Job ("-i", "-n");

			var (code, output) = Job ("-u");
			Assert.Equal (0, code);
			Assert.Empty (Keys ("DataProviders"));
			Assert.Empty (Keys ("DataSources"));
			Assert.DoesNotContain (Entry, File.ReadAllText (config));
			}

		[Fact]
		public void TestModeWritesTheNewFileAndLeavesTheConfig ()
			{
			string before = File.ReadAllText (config);

			// -t is test mode on its own; -n stays the GAC check.
			var (code, output) = Job ("-t", "-i", "-n");
			Assert.Equal (0, code);
			Assert.Equal (before, File.ReadAllText (config));
			// The edited text goes beside the original, with .NEW added to its name.
			Assert.Contains (Entry, File.ReadAllText (config + ".NEW"));
			}

		[Fact]
		public void InstallingAgainReplacesTheKeysAndUpdatesTheOneEntry ()
			{
			MakeVisualStudioKeys ();
			// Seeds an entry that has the same name but old attributes, so the install has to
			// update that entry rather than add another one.
			File.WriteAllText (config, File.ReadAllText (config).Replace ("</DbProviderFactories>",
				"<add name=\"Sample Data Provider\" invariant=\"Old\" description=\"Old\" type=\"Old\" /></DbProviderFactories>"));

			Job ("-i", "-n");
			var (code, output) = Job ("-i", "-n");
			Assert.Equal (0, code);
			Assert.Contains ("Removed DataProviders\\", output);
			Assert.Contains ("Updated existing provider", output);
			Assert.Single (Keys ("DataProviders"));
			Assert.Single (Keys ("DataSources"));
			string text = File.ReadAllText (config);
			// Splitting on the name and skipping the first piece leaves one piece for each time
			// the name occurs, so Single asserts that it occurs exactly once.
			Assert.Single (text.Split ("name=\"Sample Data Provider\"").Skip (1));
			Assert.Contains (Entry, text);
			Assert.DoesNotContain ("\"Old\"", text);
			}

		[Fact]
		public void AConfigWithoutDbProviderFactoriesFailsInstallAndUninstallGoesOn ()
			{
			MakeVisualStudioKeys ();
			Job ("-i", "-n");
			// The system.data section stays, but it has no DbProviderFactories element.
			File.WriteAllText (config, "<configuration><configSections><section name=\"system.data\" " +
				"type=\"System.Configuration.IgnoreSectionHandler, System\" /></configSections>" +
				"<system.data /></configuration>");

			// Uninstall prints the config step's failure and still removes the keys.
			var (code, output) = Job ("-u");
			Assert.Equal (0, code);
			Assert.Contains ("*** Configuration section DbProviderFactories was not found.", output);
			Assert.Empty (Keys ("DataProviders"));

			// Install fails and takes out the keys it has just written.
			(code, output) = Job ("-i", "-n");
			Assert.Equal (1, code);
			Assert.Contains ("Configuration section DbProviderFactories was not found.", output);
			Assert.Empty (Keys ("DataProviders"));
			Assert.Empty (Keys ("DataSources"));
			}

		[Fact]
		public void AnAssemblyWithoutOPLFactoryFails ()
			{
			// ADOInstaller.dll contains no OPLFactory class, so the check fails before any details
			// are printed.
			var (code, output) = Run ("-v", "-c", config, "ADOInstaller.dll");
			Assert.Equal (1, code);
			Assert.StartsWith ("The class OPLFactory was not found.", output);
			}

		[Fact]
		public void InstallWithoutVisualStudioStillEditsTheConfig ()
			{
			// No Visual Studio keys exist here, so the notice comes first, but the config entry is
			// still added and the exit code is 0.
			var (code, output) = Job ("-i", "-n");
			Assert.Equal (0, code);
			Assert.StartsWith ("Microsoft Visual Studio 2005 was not found.", output);
			Assert.Contains (Entry, File.ReadAllText (config));
			}
		}
	}
