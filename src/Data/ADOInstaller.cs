/*
 * Registers a data provider assembly in two places: the DbProviderFactories list of the
 * system.data section of a machine configuration, and the DataProviders and DataSources keys under
 * a registry base in HKEY_LOCAL_MACHINE. GetProviderParams must run first, because it fills the
 * public fields that every other method reads. ChangeMachineConfig edits the section's raw XML and
 * saves only when something changed. CreateADORegistry writes one provider key and one data source
 * key under fresh GUIDs. RemoveADORegistry deletes each key whose default value matches the
 * current description or data source display name.
 */
namespace ZalnoNo.Data
{
	using System;
	using System.Configuration;
	using System.Reflection;
	using System.Resources;
	using System.Xml;

	using Microsoft.Win32;

	public class ADOInstaller
	{
		/// <summary>
		/// Registry path relative to HKEY_LOCAL_MACHINE; DataProviders or DataSources is appended
		/// to it directly, so it must end with a backslash.
		/// </summary>
		private const string VSBase         = @"SOFTWARE\Microsoft\VisualStudio\8.0\";
		/// <summary>
		/// Written unchanged as the Technology value of each provider key created here.
		/// </summary>
		private const string VSTechnology   = "{77AB9A9D-78B9-4ba7-91AC-873F5338F1D2}";

		/// <summary>
		/// Resource names that GetProviderParams looks up in the assembly's DDEXResources; a
		/// missing entry makes it throw.
		/// </summary>
		private const string OPLProvider_DisplayName          = "Provider_DisplayName";
		private const string OPLProvider_ShortDisplayName     = "Provider_ShortDisplayName";
		private const string OPLProvider_Description          = "Provider_Description";
		private const string OPLDataSource_DisplayName        = "DataSource_DisplayName";
		private const string OPLDataSource_Description       = "DataSource_Description";

		/// <summary>
		/// GetProviderParams sets this from the assembly location; InstallerMain then overwrites it
		/// with the full path of the file it was given.
		/// </summary>
		public string CodeBase;
		/// <summary>
		/// Resource base name and full assembly name joined by a comma; CreateADORegistry appends
		/// it to resource names so each registry value names both the string and the assembly that
		/// holds it.
		/// </summary>
		public string ResourceBase;
		/// <summary>
		/// Written as the name attribute of the config entry, and the value ChangeMachineConfig
		/// uses to find an existing entry.
		/// </summary>
		public string ProviderDisplayName;
		public string ProviderShortDisplayName;
		public string ProviderInvariant;
		/// <summary>
		/// Stored as the default value of the provider registry key; RemoveADORegistry finds
		/// provider keys by this same value, so a key written with another description is not
		/// matched.
		/// </summary>
		public string ProviderDescription;
		public string ProviderType;
		public string DataSourceDescription;
		/// <summary>
		/// Default value of the data source key, and the value RemoveADORegistry matches data
		/// source keys on.
		/// </summary>
		public string DataSourceDisplayName;

		/// <summary>
		/// Adds, updates or removes the provider's add element in DbProviderFactories. With
		/// doRemove a matching entry is deleted; otherwise a matching entry has its invariant,
		/// description and type overwritten, or a new element is appended. With doTest the result
		/// is saved beside the original file with a .NEW suffix. Throws if system.data or
		/// DbProviderFactories is missing.
		/// </summary>
		public void ChangeMachineConfig (Configuration cfg, bool doRemove, bool doTest)
			{
			ConfigurationSection section = cfg.GetSection ("system.data");

			// Only a DefaultSection is edited here, through its raw XML text; a null section or
			// any other section type throws.
			if (!(section is DefaultSection))
				throw new Exception ("Configuration section system.data was not found.");

			ConfigXmlDocument doc = new ConfigXmlDocument ();
			// Keeps whitespace nodes so the rewritten XML keeps the file's layout, and so the
			// removal branch can find the whitespace that follows an element.
			doc.PreserveWhitespace = true;

			XmlDocumentFragment docfragment = doc.CreateDocumentFragment ();
			docfragment.InnerXml = section.SectionInformation.GetRawXml ();

			if (docfragment.FirstChild.Name != "system.data")
				throw new Exception ("Configuration section system.data was not found.");

			XmlNode providersnode = docfragment.FirstChild ["DbProviderFactories"];

			if (providersnode == null)
				throw new Exception ("Configuration section DbProviderFactories was not found.");

			bool changed = false;
			XmlElement oldprovider = null;

			// Only add elements that carry all four attributes are considered; if several share
			// the provider name, the last one is chosen.
			foreach (XmlNode providernode in providersnode.ChildNodes)
				{
				if (providernode.Name != "add")
					continue;
				XmlAttribute nameattr         = providernode.Attributes ["name"]      ;
				XmlAttribute invariantattr    = providernode.Attributes ["invariant"] ;
				XmlAttribute descriptionattr  = providernode.Attributes ["description"] ;
				XmlAttribute typeattr         = providernode.Attributes ["type"]      ;
				if (nameattr == null || invariantattr == null || descriptionattr == null || typeattr == null)
					continue;
				if (nameattr.InnerText == ProviderDisplayName)
					oldprovider = providernode as XmlElement;
				}

			if (doRemove)
				{
				if (oldprovider != null)
					{
					XmlNode nextnode = oldprovider . NextSibling ;
					// Drops the whitespace node after the element as well, so the removal does not
					// leave an empty line.
					if (nextnode != null && nextnode.Name == "#whitespace") providersnode . RemoveChild (nextnode);
					providersnode . RemoveChild (oldprovider);
					changed = true;
					Console.WriteLine ("Removed existing provider from {0}", cfg.FilePath);
					}
				}
			else
				{
				if (oldprovider != null)
					{
					// The scan only chose elements that carry all four attributes, so these
					// lookups are not null.
					XmlAttribute invariantattr    = oldprovider.Attributes ["invariant"]  ;
					XmlAttribute descriptionattr  = oldprovider.Attributes ["description"];
					XmlAttribute typeattr         = oldprovider.Attributes ["type"]       ;

					if (invariantattr.InnerText != ProviderInvariant)
						{
						invariantattr.InnerText = ProviderInvariant;
						changed = true;
						}
					if (descriptionattr.InnerText != ProviderDescription)
						{
						descriptionattr.InnerText = ProviderDescription;
						changed = true;
						}
					if (typeattr.InnerText != ProviderType)
						{
						typeattr.InnerText = ProviderType;
						changed = true;
						}
					// This message prints even when no attribute differed and nothing gets saved.
					Console.WriteLine ("Updated existing provider in {0}", cfg.FilePath);
					}
				else
					{
					// The new element is appended after the last child, with no whitespace node
					// added before it.
					oldprovider = doc.CreateElement ("add");
					providersnode.AppendChild (oldprovider);
					oldprovider.SetAttribute ("name"		 , ProviderDisplayName     );
					oldprovider.SetAttribute ("invariant"	 , ProviderInvariant );
					oldprovider.SetAttribute ("description"	 , ProviderDescription);
					oldprovider.SetAttribute ("type"          , ProviderType      );
					changed = true;
					Console.WriteLine ("Added provider to {0}", cfg.FilePath);
					}
				}

			// Nothing is written when the entry already matched or, when removing, was not
			// present.
			if (changed)
				{
				// The edited fragment must be written back into the section before saving;
				// otherwise the configuration object still holds the old XML.
				section.SectionInformation.SetRawXml (docfragment.InnerXml);
				if (doTest)
					cfg.SaveAs (cfg.FilePath + ".NEW");
				else
					cfg.Save ();
				}
			}

		/// <summary>
		/// Returns a new random GUID in upper case inside braces, the form used for the registry
		/// subkey names.
		/// </summary>
		private string MakeProductGUID ()
			{
			return "{" + Guid.NewGuid ().ToString ().ToUpper () + "}";
			}

		/// <summary>
		/// Creates SupportedObjects\key. A non-null value sets its default value to
		/// ProviderInvariant + ".DDEX." + value, e.g.
		/// "ZalnoNo.Data.Odbc.DDEX.OplDataSourceInformation". A null value leaves the key empty.
		/// </summary>
		private void WireDDEX (RegistryKey supportedObjects, string key, string value)
			{
			RegistryKey dataX = supportedObjects.CreateSubKey (key);
			if (value != null) dataX . SetValue ("", ProviderInvariant + ".DDEX." + value);
			dataX . Close ();
			}

		/// <summary>
		/// Writes a provider key and a data source key, each under a new GUID, beneath vsBase; if
		/// either parent key is missing, it only prints name and writes nothing.
		/// </summary>
		private void CreateADORegistry (string name, string vsBase)
			{
			RegistryKey dataProviders = Registry . LocalMachine . OpenSubKey (vsBase + "DataProviders", true);
			RegistryKey dataSources   = Registry . LocalMachine . OpenSubKey (vsBase + "DataSources"  , true);

			if (dataProviders == null || dataSources == null)
				{
				Console.WriteLine ("{0} was not found.", name);
				}
			else
				{

				string guid = MakeProductGUID ();

				RegistryKey prodkey = dataProviders.CreateSubKey (guid);

				// The default value holds ProviderDescription, which is what RemoveADORegistry
				// later matches on to find this key.
				prodkey . SetValue (""          , ProviderDescription);
				// These three values are resource references of the form "resource name,
				// ResourceBase", not the display text itself.
				prodkey . SetValue ("Description"   , "Provider_Description, " + ResourceBase  );
				prodkey . SetValue ("DisplayName"   , "Provider_DisplayName, "  + ResourceBase  );
				prodkey . SetValue ("ShortDisplayName", "Provider_ShortDisplayName, " + ResourceBase);
				prodkey . SetValue ("Technology"     , VSTechnology );
				prodkey . SetValue ("InvariantName"  , ProviderInvariant);
				prodkey . SetValue ("CodeBase", CodeBase);

				RegistryKey supportedObjects = prodkey.CreateSubKey ("SupportedObjects");

				WireDDEX (supportedObjects, "DataConnectionProperties"  , "OplDataConnectionProperties"  );
				WireDDEX (supportedObjects, "DataConnectionSupport"     , null );
				WireDDEX (supportedObjects, "DataConnectionUIControl"   , "OplDataConnectionUIControl"   );
				WireDDEX (supportedObjects, "DataObjectIdentifierResolver", "OplDataObjectIdentifierResolver"   );
				WireDDEX (supportedObjects, "DataSourceInformation"     , "OplDataSourceInformation"  );

				// The invariant name is the assembly name, so the support classes depend on which
				// assembly is installed; for example, ZalnoNo.Data.Odbc gets
				// ZalnoNo.Data.Odbc.DDEX.OplOdbcDataObjectSupport.
				if (ProviderInvariant == "ZalnoNo.Data.GenericClient")
					{
					WireDDEX (supportedObjects, "DataObjectSupport"         , "OplGenericDataObjectSupport" );
					WireDDEX (supportedObjects, "DataViewSupport"           , "OplGenericDataViewSupport"   );
					}
				else
					{
					if (ProviderInvariant == "ZalnoNo.Data.Odbc")
						{
						WireDDEX (supportedObjects, "DataObjectSupport"         , "OplOdbcDataObjectSupport" );
						WireDDEX (supportedObjects, "DataViewSupport"           , "OplOdbcDataViewSupport"   );
						}
					else
						{
						WireDDEX (supportedObjects, "DataObjectSupport"         , "OplDataObjectSupport"        );
						WireDDEX (supportedObjects, "DataViewSupport"           , "OplDataViewSupport"          );
						}
					}

				supportedObjects . Close ();

				prodkey . Close ();
				Console.WriteLine ("Added DataProviders\\{0}", guid);

				// The data source key refers back to the provider through DefaultProvider and
				// through a SupportingProviders subkey named with the same provider GUID.
				string dsguid = MakeProductGUID ();
				RegistryKey dskey = dataSources.CreateSubKey (dsguid);
				dskey . SetValue (""                 , DataSourceDisplayName   );
				dskey . SetValue ("DefaultProvider"  , guid                    );

				RegistryKey supkey = dskey.CreateSubKey ("SupportingProviders");
				RegistryKey spvkey = supkey.CreateSubKey (guid);
				spvkey . SetValue ("Description", "DataSource_Description, " + ResourceBase);
				spvkey . SetValue ("DisplayName", "DataSource_DisplayName, " + ResourceBase );
				spvkey . Close ();

				supkey  . Close ();
				dskey   . Close ();
				Console.WriteLine ("Added DataSources\\{0}", dsguid);

				dataProviders . Close ();
				dataSources   . Close ();
				}
			}

	
		/// <summary>
		/// Deletes, with their subtrees, each provider key whose default value equals
		/// ProviderDescription and each data source key whose default value equals
		/// DataSourceDisplayName. Keys are matched by value because their GUID names differ on
		/// every install.
		/// </summary>
		private void RemoveADORegistry (string name, string vsBase)
			{
			RegistryKey dataProviders = Registry . LocalMachine . OpenSubKey (vsBase + "DataProviders", true);
			RegistryKey dataSources   = Registry . LocalMachine . OpenSubKey (vsBase + "DataSources"  , true);

			if (dataProviders == null || dataSources == null)
				{
				Console.WriteLine ("{0} was not found.", name);
				}
			else
				{
				string[] subkeys;
				string guid;
				RegistryKey sk;
				RegistryKey prodkey;
				string displayname;

				// The subkey names are read before the loop starts, so deleting keys inside it
				// does not affect the iteration.
				subkeys = dataProviders.GetSubKeyNames ();
				for (int c = 0; c < subkeys.Length; c++)
					{
					guid = subkeys [c];
					prodkey = dataProviders.OpenSubKey (guid);
					// GetValue(null) reads the default value; a key with no string default gives
					// null and is kept.
					displayname = prodkey.GetValue (null) as string;
					prodkey.Close ();

					if (displayname == ProviderDescription)
						{
						dataProviders.DeleteSubKeyTree (guid);
						Console.WriteLine ("Removed DataProviders\\{0}", guid);
						}
					}

				subkeys = dataSources.GetSubKeyNames ();
				for (int c = 0; c < subkeys.Length; c++)
					{
					guid = subkeys [c];
					sk = dataSources.OpenSubKey (guid);
					displayname = sk.GetValue (null) as string;
					sk.Close ();

					if (displayname == DataSourceDisplayName)
						{
						dataSources.DeleteSubKeyTree (guid);
						Console.WriteLine ("Removed DataSources\\{0}", guid);
						}
					}

				dataProviders . Close ();
				dataSources   . Close ();
				}
			}

		/// <summary>
		/// These public entry points fix the registry base to VSBase and supply the label printed
		/// when the keys are absent.
		/// </summary>
		public void CreateADORegistry ()
			{
			CreateADORegistry ("Microsoft Visual Studio 2005", VSBase);
			}

		public void RemoveADORegistry ()
			{
			RemoveADORegistry ("Microsoft Visual Studio 2005", VSBase);
			}

		/// <summary>
		/// Fills the public fields from a provider assembly. The invariant name is the assembly's
		/// simple name, the factory type must be named that name plus ".OPLFactory", and the
		/// display strings come from that name plus ".DDEXResources". For example, an assembly
		/// named ZalnoNo.Data.Odbc needs the type ZalnoNo.Data.Odbc.OPLFactory. Throws if any
		/// required resource string is missing.
		/// </summary>
		public void GetProviderParams (Assembly asm)
			{
			AssemblyName asmName = asm.GetName ();
			CodeBase = asm.Location;
			ProviderInvariant = asmName.Name;
			Type factoryType = asm.GetType (asmName.Name + ".OPLFactory");
			if (factoryType == null)
				throw new Exception ("The class OPLFactory was not found.");
			// The assembly-qualified name becomes the type attribute of the config entry.
			ProviderType = factoryType.AssemblyQualifiedName;
			ResourceManager resman =  new ResourceManager(ProviderInvariant + ".DDEXResources", asm);
			if (resman == null)
				{
				throw new Exception ("The DDEXResources resource was not found.");
				}
			// For example, "ZalnoNo.Data.Odbc.DDEXResources, " followed by the assembly's full
			// display name with version, culture and public key token.
			ResourceBase = resman.BaseName + ", " + asmName.ToString ();
			// A null result means the named string is absent; GetString instead throws if the
			// resources cannot be found in the assembly at all.
			ProviderDisplayName        = resman.GetString (OPLProvider_DisplayName);
			ProviderShortDisplayName   = resman.GetString (OPLProvider_ShortDisplayName);
			ProviderDescription        = resman.GetString (OPLProvider_Description);

			DataSourceDescription   = resman.GetString (OPLDataSource_Description);
			DataSourceDisplayName   = resman.GetString (OPLDataSource_DisplayName);

			if (ProviderDisplayName == null)
				throw new Exception ("Missing Provider_DisplayName.");
			if (ProviderShortDisplayName == null)
				throw new Exception ("Missing Provider_ShortDisplayName.");
			if (ProviderDescription == null)
				throw new Exception ("Missing Provider_Description.");
			if (DataSourceDescription == null)
				throw new Exception ("Missing DataSource_Description.");
			if (DataSourceDisplayName == null)
				throw new Exception ("Missing DataSource_DisplayName.");
			}
		}
	}
