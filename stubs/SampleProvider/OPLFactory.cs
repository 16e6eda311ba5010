// Stand-in provider factory: the class that ADOInstaller looks for in a provider assembly.
namespace SampleProvider
{
	using System.Data.Common;

	public sealed class OPLFactory : DbProviderFactory
		{
		}
	}
