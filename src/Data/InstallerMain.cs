/*
 * Command-line front end for ADOInstaller. It parses switches into Options, loads the provider
 * assembly named by the one remaining argument, reads its parameters, and then views, installs or
 * uninstalls. Install writes the registry entries before editing the machine configuration and
 * removes them again if that edit fails. Uninstall attempts both steps and only prints their
 * errors. Main turns any exception that escapes into a message and exit code 1.
 */
namespace ZalnoNo.Data
{
	using System;
	using System.Configuration;
	using System.IO;
	using System.Reflection;

	using ZalnoNo;

	public class InstallerMain
		{
		/// <summary>
		/// OptionParser binds these public fields; each attribute gives the short letter, the
		/// argument name shown in help and the help text.
		/// </summary>
		private class Options
			{
			[Option ('i', "",		"Registers the ZalnoNo ADO.Net Provider"			)]		public bool						Install					= false;
			[Option ('u', "", 	"Unregisters the ZalnoNo ADO.Net Provider"		)]		public bool						Uninstall				= false;
			[Option ('v', "",		"View metadata of the Provider and exit"			)]		public bool						View					= false;
			[Option ('n', "",		"Don't check the GAC"								)]		public bool						NoGAC					= false;
         /// <summary>
         /// The only option that takes a value: a configuration file opened in place of the default
         /// machine configuration.
         /// </summary>
         [Option ('c', "machine.config", "Specify an alternate machine.config file")] public	string					ConfigFile					= null;
			[Option ('t', "",		"Write proposed changes to <configfile>.NEW"		)]		public bool						TestMode					= false;
			}

		static private void Usage (Options options)
			{
			OptionParser.Usage (options, "provider.dll");
			}

		static private void Run (string[] argv)
			{
			ADOInstaller	adoInstaller	= new ADOInstaller	();
			Options			options 		= new Options		();
			argv = OptionParser.ParseOptions (options, argv);

			Configuration cfg;

			// Usage is shown when parsing failed and returned null, when not exactly one path
			// remains, or when none of -i, -u or -v was given.
			if (argv == null || 
				 argv.Length != 1 ||
				(! options.Install && 
				 ! options.Uninstall && ! options.View))
				Usage (options);
			else
				{
				string			asmloc			= argv[0];
				Assembly		asm				= Assembly.LoadFrom (asmloc);

				adoInstaller.GetProviderParams (asm);
				// Replaces the location set by GetProviderParams with the full path of the
				// argument as given.
				adoInstaller.CodeBase = Path.GetFullPath (asmloc);

				// Installing requires the assembly to be in the GAC unless -n is given; view and
				// uninstall skip this check.
				if (options.Install && !asm.GlobalAssemblyCache && !options.NoGAC)
					throw new Exception ("Please install the assembly in the GAC first.\n" +
										 "Run 'gacutil /i " + asmloc + "',\n" +
										 "or drag the file in Explorer to the \\windows\\assembly folder.");

				if (options.ConfigFile == null)
					cfg = ConfigurationManager.OpenMachineConfiguration ();
				else
					cfg = ConfigurationManager.OpenMappedMachineConfiguration (new ConfigurationFileMap (options.ConfigFile));

				if (options.View)
					{
					Console.WriteLine("ConfigFile              : {0}", cfg.FilePath );
					Console.WriteLine("ResourceBase            : {0}", adoInstaller.ResourceBase );
					Console.WriteLine("CodeBase                : {0}", adoInstaller.CodeBase );
					Console.WriteLine("ProviderInvariant       : {0}", adoInstaller.ProviderInvariant );
					Console.WriteLine("ProviderDisplayName     : {0}", adoInstaller.ProviderDisplayName );
					Console.WriteLine("ProviderShortDisplayName: {0}", adoInstaller.ProviderShortDisplayName );
					Console.WriteLine("ProviderDescription     : {0}", adoInstaller.ProviderDescription );
					Console.WriteLine("ProviderType            : {0}", adoInstaller.ProviderType);
					Console.WriteLine("DataSourceDisplayName   : {0}", adoInstaller.DataSourceDisplayName );
					Console.WriteLine("DataSourceDescription   : {0}", adoInstaller.DataSourceDescription );
					// View exits here without touching the registry or the configuration, even if
					// -i or -u was also given.
					Environment.Exit (0);
					}

				if (options.Install)
					{
					//	Because of the cansellation asymetry of DDEX registry settings, we MUST
					//	remove it when updating so that it is not doubled.

					adoInstaller.RemoveADORegistry ();
					adoInstaller.CreateADORegistry ();
					try
						{
						adoInstaller.ChangeMachineConfig (cfg, false, options.TestMode);
						}
					catch (Exception)
						{
						// Removes the registry entries just created, then rethrows so Main reports
						// the failure.
						adoInstaller.RemoveADORegistry ();
						throw;
						}
					}
				else if (options.Uninstall)
					{
					// Each step has its own handler, so a failure in one does not stop the other,
					// and the run still ends with exit code 0.
					try
						{
						adoInstaller.RemoveADORegistry ();
						}
					catch (Exception e)
						{
						Console.WriteLine("*** {0}", e.Message);
						}
					try
						{
						adoInstaller.ChangeMachineConfig (cfg, true, options.TestMode);
						}
					catch (Exception e)
						{
						Console.WriteLine("*** {0}", e.Message);
						}
					}
				else
					{
					Usage (options);
					}
				}
			}

		static public void Main (string[] argv)
			{
			try
				{
				Run (argv);
				Environment.Exit (0);
				}
			catch (Exception e)
				{
				Console.WriteLine ("{0}", e.Message);
				Console.WriteLine ();
				Console.WriteLine ("*** OPERATON FAILED ***");
				Environment.Exit (1);
				}
			}
		}
	}
