// Stand-in for the Windows registry, compiled into ADOInstaller when it is not built on Windows
// (on .NET off Windows, Registry.LocalMachine is null). It holds only the members that
// ADOInstaller calls. A key is a folder under $REGISTRY_ROOT (default ~/.registry), HKLM is
// HKEY_LOCAL_MACHINE/ there, and each value is a file in its key's folder named after the value,
// the default value (named "") in the file "@". Everything is written at once, so it persists.
namespace Microsoft.Win32
{
	using System;
	using System.IO;

	public static class Registry
		{
		static public readonly RegistryKey LocalMachine = new RegistryKey (Path.Combine (
			Environment.GetEnvironmentVariable ("REGISTRY_ROOT") ??
				Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".registry"),
			"HKEY_LOCAL_MACHINE"));
		}

	public class RegistryKey
		{
		private readonly string path;

		internal RegistryKey (string path)
			{
			this.path = path;
			}

		private string SubKeyPath (string name)
			{
			return Path.Combine (path, name.Replace ('\\', Path.DirectorySeparatorChar));
			}

		private string ValuePath (string name)
			{
			return Path.Combine (path, String.IsNullOrEmpty (name) ? "@" : name);
			}

		/// <summary>
		/// Returns null when the key does not exist. Every key here can be written.
		/// </summary>
		public RegistryKey OpenSubKey (string name, bool writable)
			{
			return Directory.Exists (SubKeyPath (name)) ? new RegistryKey (SubKeyPath (name)) : null;
			}

		public RegistryKey OpenSubKey (string name)
			{
			return OpenSubKey (name, false);
			}

		public RegistryKey CreateSubKey (string name)
			{
			return new RegistryKey (Directory.CreateDirectory (SubKeyPath (name)).FullName);
			}

		public void SetValue (string name, object value)
			{
			File.WriteAllText (ValuePath (name), value.ToString ());
			}

		public object GetValue (string name)
			{
			return File.Exists (ValuePath (name)) ? File.ReadAllText (ValuePath (name)) : null;
			}

		public string[] GetSubKeyNames ()
			{
			return Array.ConvertAll (Directory.GetDirectories (path), Path.GetFileName);
			}

		public void DeleteSubKeyTree (string name)
			{
			Directory.Delete (SubKeyPath (name), true);
			}

		public void Close ()
			{
			}
		}
	}
