/*
 * Tests OptionParser.ParseOptions, which fills an object's fields from short, long, MS-DOS style
 * and response-file arguments. It returns the arguments that are not options and returns null when
 * parsing fails. Each test builds a small Options class whose field initializers act as the
 * defaults.
 */
namespace ZalnoNo.Tests
{
	using System.IO;

	using Xunit;

	public class OptionParserTests
		{
		public class Options
			{
			/// <summary>
			/// The attribute gives a field its letter, but spelled-out options still match the
			/// field's own name, as +instan reaches Instance and /configfile reaches ConfigFile.
			/// </summary>
			[Option ('i', null, "")]		public bool		Install		= false;
			[Option ('n', null, "")]		public bool		NoGAC		= false;
			[Option ('v', null, "")]		public bool		Verbose		= true;
			[Option ('c', "file", "")]		public string	ConfigFile	= null;
			[Option ("name", "")]			public string	Instance	= null;
			public string									Extra		= null;
			}

		[Fact]
		public void ShortOptionsBundleAndTakeTheirValueFromTheSameOrNextToken ()
			{
			Options o = new Options ();
			// -in sets two flags at once, -cA takes the rest of its token, A, as the value, and
			// p.dll comes back as the only argument left.
			Assert.Equal (new[] { "p.dll" }, OptionParser.ParseOptions (o, new[] { "-in", "-cA", "p.dll" }));
			Assert.True (o.Install && o.NoGAC);
			Assert.Equal ("A", o.ConfigFile);

			// With c last in its bundle, its value comes from the next token. The same object is
			// reused, so earlier values carry over.
			OptionParser.ParseOptions (o, new[] { "-ic", "B" });
			Assert.Equal ("B", o.ConfigFile);
			}

		[Fact]
		public void LongOptionsMayBeAbbreviatedWhileUnambiguous ()
			{
			Options o = new Options ();
			Assert.NotNull (OptionParser.ParseOptions (o, new[] { "+instal", "+instan", "x", "+Ex", "y" }));
			Assert.True (o.Install);
			Assert.Equal ("x", o.Instance);
			// A field without the attribute is an option under its own name.
			Assert.Equal ("y", o.Extra);
			// +insta is a prefix of both Install and Instance, so it is ambiguous and the parse
			// fails.
			Assert.Null (OptionParser.ParseOptions (new Options (), new[] { "+insta" }));
			}

		[Fact]
		public void MsDosOptionsTakeAColonValueOrPlusAndMinus ()
			{
			Options o = new Options ();
			// Verbose starts out true, so only the minus form shows a change. /nogac matching
			// NoGAC shows that case is ignored.
			Assert.NotNull (OptionParser.ParseOptions (o, new[] { "/configfile:x.config", "/nogac+", "/verbose-" }));
			Assert.Equal ("x.config", o.ConfigFile);
			Assert.True (o.NoGAC);
			Assert.False (o.Verbose);
			}

		[Fact]
		public void AResponseFileGivesOneArgumentALineAndDoubleDashEndsTheOptions ()
			{
			string file = Path.GetTempFileName ();
			// The blank line yields no argument and "  -c  " is trimmed, while "my file.config"
			// stays one argument with its inner space.
			File.WriteAllText (file, "-i\n\n  -c  \nmy file.config\n");
			Options o = new Options ();
			// -- ends the options, so -n comes back as an argument and NoGAC stays false.
			Assert.Equal (new[] { "-n" }, OptionParser.ParseOptions (o, new[] { "@" + file, "--", "-n" }));
			File.Delete (file);
			Assert.True (o.Install);
			Assert.False (o.NoGAC);
			Assert.Equal ("my file.config", o.ConfigFile);
			}

		[Fact]
		public void AMissingValueFails ()
			{
			// -c is the last token, so nothing is left to be its value.
			Assert.Null (OptionParser.ParseOptions (new Options (), new[] { "-i", "-c" }));
			}
		}
	}
