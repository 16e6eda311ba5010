using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ZalnoNo
{
	/// <summary>
	/// This attribute is intended to be used on fields in a public class.
	/// By setting the attribute on fields you can specify command line 
	/// options that will be parsed and assigned to the proper field.
	/// <para>For field type to option type conversion the following table 
	/// is used to parse options and set the fields:</para>
	/// <para>int, short, long, string are parsed to the corresponding types.
	/// </para>
	/// <para>bool options are switches. A value starting with Y, 1, T or + 
	/// turns them on, any other value turns them off.
	/// </para>
	/// <para>string[] options allow multiple 
	/// assignments to them and will accumulate all the assigned string values.
	/// </para> 
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class OptionAttribute : Attribute
	{
		/// <summary>
		/// This is the option, for a +option, it is set to "option".
		/// </summary>
		String _long=null;

		/// <summary>This is the description of the option.</summary>
		String _help;

		/// <summary>
		/// This is the argument, for a +option arg, it is set to 
		/// "arg". For switch options (+option) it is null.
		/// </summary>
		String _arg;

		/// <summary>
		/// This is the short option, for -o, the ShortOption will be 
		/// 'o'. 
		/// </summary>
		char _short;

		/// <summary>
		/// The FieldInfo for the field this attribute is on.
		/// </summary>
		FieldInfo _field;

		/// <summary>Constructor.</summary>
		/// <param name="shortopt">Short option (-option) or '\0' if this option is long 
		/// only.</param>
		/// <param name="arg">The argument that should appear after the option 
		/// or null if the option should have no argument.</param>
		/// <param name="text">The description of the option.</param>
		public OptionAttribute(char shortopt, String arg, String text)
		{
			_long = null;
			_short = shortopt;
			_arg = arg;
			_help = text;
		}

		/// <summary>Constructor. +(option) only no short option.
		/// </summary>
		/// <param name="arg">The argument that should appear after the option 
		/// or null if the option should have no argument.</param>
		/// <param name="text">The description of the option.</param>
		public OptionAttribute(String arg, String text) : this('\0', arg, text)
		{
		}

		/// <summary>Constructor. Defaults will be
		/// (option), no short option and no help string.</summary>		
		public OptionAttribute() : this('\0', null, null)
		{

		}

		/// <summary>
		/// Help text.
		/// </summary>
		public String Help
		{
			get { return _help; }
			set { _help = value; }
		}

		/// <summary>
		/// Long version of the option.
		/// </summary>
		public String LongOption
		{
			get { return _long; }
			set { _long = value; }
		}

		/// <summary>
		/// Short version of the option.
		/// </summary>
		public char ShortOption
		{
			get { return _short; }
			set { _short = value; }
		}

		/// <summary>
		/// Argument.
		/// </summary>
		public String Arg
		{
			get { return _arg; }
			set { _arg = value; }
		}

		/// <summary>
		/// The field info for this field. This is set when the GetOptionAttributes 
		/// method is called to retrieve all the fields that have the Attribute on
		/// them.
		/// </summary>
		public FieldInfo Field
		{
			get { return _field; }
			set { _field = value; }
		}
	}

	/// <summary>
	/// Static class that helps parse Options from a command line. Use the OptionAttribute 
	/// to set up metatdata. 
	/// </summary>	
	public class OptionParser
	{
		/// <summary>
		/// Return the array of option attributes that are on the specified class, of course
		/// if an options field does not have a long option name then the lower case field name
		/// is used for the long option name.
		/// </summary>
		/// <param name="instance">The class to look for options. Only public fields will
		/// be checked.</param>
		/// <returns>Returns the array of OptionAttributes that are set on public fields of
		/// the class.</returns>
		public static OptionAttribute[] GetOptionAttributes(Object instance)
		{
			// Every public instance field becomes an option, attributed or not. An unattributed
			// field gets its field name, case kept, as long name, and no help text. An attributed
			// field without a long name gets its lower-cased field name.
			FieldInfo[] ai = instance.GetType().GetFields(BindingFlags.Public|
				BindingFlags.Instance);

			ArrayList optionAttributes = new ArrayList();
			foreach(FieldInfo fi in ai)
			{
				OptionAttribute o = null;
				object[] aoa = fi.GetCustomAttributes(false);
				foreach(Attribute a in aoa)
				{
					if(a is OptionAttribute)
					{
						o = (OptionAttribute) a;
						if(o.LongOption == null)
							o.LongOption = fi.Name.ToLower();
						break;
					}
				}

				if(o == null)
					o = new OptionAttribute() { LongOption = fi.Name };

				o.Field = fi;

				optionAttributes.Add(o);
			}
			
			return (OptionAttribute[]) 
				optionAttributes.ToArray(typeof(OptionAttribute));
		}

		/// <summary>
		/// Assign a new value to an option.
		/// </summary>
		/// <param name="instance">Class containing the option</param>
		/// <param name="option">The specific option attribute.</param>
		/// <param name="newValue">The new value.</param>
		/// <exception cref="InvalidOptionException">Invalid option exception.</exception>
		public static void Assign(object instance, OptionAttribute option, string newValue)
		{
			// A null value gives 0 for numeric fields and true for bool, so a bare switch turns
			// on. A string, or a string[] given null, throws "Missing value". Parse errors from
			// int, short and long propagate to ParseOptions.
			FieldInfo fi = option.Field;
			object val;

			if(fi.FieldType == typeof(int))
			{
				val = newValue!=null?int.Parse(newValue):0;
			}
			else if(fi.FieldType == typeof(string))
			{
				val = newValue;
			}
			else if(fi.FieldType == typeof(short))
			{
				val = newValue!=null?short.Parse(newValue):(short) 0;
			}
			else if(fi.FieldType == typeof(long))
			{
				val = newValue!=null?long.Parse(newValue):0;
			}
			else if(fi.FieldType == typeof(bool))
			{
				// Only the first character counts, case-insensitively: "yes", "t", "1" and "+"
				// give true; "F", "0" and "no" give false; an empty string gives true.
				val = newValue!=null&&newValue.Length>0?
					("Y1T+".IndexOf(newValue.ToUpper()[0])>=0):true;
			}
			else if(fi.FieldType == typeof(string[]))
			{
				if(newValue != null)
				{
					// Repeated assignments accumulate: "a" then "b" gives {"a", "b"}.
					string[] vaa = (string[]) fi.GetValue(instance);
					if(vaa == null)
						val = new string[] { newValue };
					else
					{
						string[] nvaa = new string[vaa.Length + 1];
						vaa.CopyTo(nvaa, 0);
						nvaa[vaa.Length] = newValue;
						val = nvaa;
					}
				}
				else
					val = null;
			}
			else
			{
				throw new InvalidOptionException(
					string.Format("Internal error: type {0}", 
					fi.FieldType.ToString()));
			}

			if(val == null)
				throw new InvalidOptionException(
					string.Format("Missing value for {0}",
					option.LongOption));

			fi.SetValue(instance, val);
		}

		/// <summary>Determines if the specified option needs an argument when used.</summary>
		/// <param name="option">The option to test (such as +file).</param>
		/// <returns>Returns true if an argument is needed.</returns>
		public static bool OptionNeedsArgument(OptionAttribute option)
		{
			// Only bool fields are switches. Every other type consumes a value.
			return option.Field.FieldType != typeof(bool);
		}

		/// <summary>
		/// Send usage to Console.Out.
		/// </summary>
		/// <param name="instance">Objects with Option Attributes.</param>
		/// <param name="otherUsage">Other usage, such as "file name".</param>
		public static void Usage(Object instance, String otherUsage)
		{
			Usage (instance, otherUsage, Console.Out);
		}

		/// <summary>
		/// Send usage to specified TextWriter.
		/// </summary>
		/// <param name="instance">Objects with Option Attributes.</param>
		/// <param name="otherUsage">Other usage, such as "file name".</param>
		/// <param name="outF">TextWriter to send text to</param>
		public static void Usage(Object instance, String otherUsage, TextWriter outF)
		{
			string appName = "";
			OptionAttribute[] oaa = OptionParser.GetOptionAttributes(instance);
			Assembly execAssembly = Assembly.GetEntryAssembly();
			FileVersionInfo versInfo = 
				FileVersionInfo.GetVersionInfo(execAssembly.Location);
			if(versInfo.FileMajorPart > 0)
			{
				outF.WriteLine ("{0} version {1}.{2}.{3}.{4}", 
                    versInfo.FileDescription,
					versInfo.FileMajorPart, versInfo.FileMinorPart, 
					versInfo.FileBuildPart, versInfo.FilePrivatePart);

				outF.WriteLine("{0}. All rights reserved.", 
	                versInfo.LegalCopyright.Replace("\x00a9", "(C)"));
				outF.WriteLine();
			}

			appName = execAssembly.GetName().Name;

			outF.WriteLine("Usage:");
			outF.Write("  {0}", appName);
			
			// current tracks the output column. An item that would reach column 80 starts a new
			// line indented past the application name.
			int current = appName.Length + 3;
			
			if(oaa.Length > 0 )
			{
				String shortOptions = "";
				foreach(OptionAttribute oa in oaa)
					if(oa.ShortOption != '\0')
						shortOptions += oa.ShortOption;
				
				if(shortOptions.Length > 0)
					shortOptions = string.Format(" [-{0}]", shortOptions);

				outF.Write("{0}", shortOptions);
				current += shortOptions.Length;
				
				foreach(OptionAttribute oa in oaa)
				{
					String options;
					if(OptionNeedsArgument(oa))
						options = string.Format(" [+{0} arg]", oa.LongOption);
					else
						options = string.Format(" [+{0}]", oa.LongOption);

					if(current + options.Length >= 80)
					{
						outF.WriteLine();
						outF.Write("{0,-"+(appName.Length + 2)+"}", "");
						current = appName.Length + 3;
					}

					outF.Write("{0}", options);
					current += options.Length;
				}
			}

			if(otherUsage != null)
				outF.Write(" {0}", otherUsage);
			outF.WriteLine();

			// now print out option summary..

			
			// find longest length of +option+arg)
			int maxTagLength = 0;
			foreach(OptionAttribute oa in oaa)
			{
				int i = oa.LongOption.Length;
				if(oa.Arg != null)
					i += 1 + oa.Arg.Length;

				if(i >= maxTagLength)
					maxTagLength = i + 1;

				
			}

			foreach(OptionAttribute oa in oaa)
			{
				String label = "+" + oa.LongOption;
				// Labels are padded to maxTagLength so the help texts start in one column.
				String format = "  {0,-"+maxTagLength+"}";

				if(oa.Arg != null)
					label += " " + oa.Arg;

				outF.Write(format, label);
				outF.Write(" {0}", oa.Help);
				outF.WriteLine();
			}			
		}

		/// <summary>
		/// Parse options from an instance of a class based on Option 
		/// Attributes.
		///	<para>All arguments that are not options are collected, and 
		/// an array of them is returned. Unknown options cause an
		/// error.</para>
		///	<para>Option Prefixes:</para>
		///	<para>'+option' for long options</para>
		///	<para>'-o' for short optons</para>
		///	<para>'/option' or '/option:value' for MS-DOS style long options</para>
		///	<para>In these examples option is the long option name 
		///	(lower case of the option field name unless the LongOption member
		///	is set) and 'o' is the short option 
		///	specified by setting the ShortOption  member of the OptionAttribute. 
		///	</para>
		///	<para>arg: Specifies an argument is required after the option. It can be
		///          separated by a space ' ' character as well.</para>
		///	<para>Example: '-ifilename.txt', '-i filename.txt', '+file filename.txt' 
		///        and '/file:filename.txt' are all equivelant</para>
		///	<para>or for the options on/off style:</para>
		///	<para>Example: '/file+' or '/file-', or '/file:' followed by
		///	T|t|Y|y|+|1 to turn on a boolean option or any other value to turn it off.
		///	Short switches can be bundled: -op</para>
		///	<para>Long options can be abbreviated though if an option name is 
		/// abbreviated and ambiguous an error will occur.</para>
		///	<para>Use '--' to terminate processing (all further cmd line arguments
		/// are considered non-options.</para>
		///	<para>If a cmdline letter is not found as an option, or if there are
		///	missing arguments null is returned and an error message is printed 
		///	to the console.</para>
		///	<para>Parsing is terminated prematurely by an error condition.</para>
		///	<para><b>If an argument starts with a @ symbol it will be considered the 
		///	name of a response file where each non-empty line in the file contains 
		///	a command line argument</b>.
		///	</para>
		///	</summary>
		///	<param name="instance">The instance containing the options.</param>
		///	<param name="argv">The command line arguments to parse.</param>
		///	<returns>The remaining arguments after parsing is complete which will not
		///	include any that start with a - (dash).</returns>
		public static string[] ParseOptions(Object instance, string[] argv)
		{
			// Every exception, including numeric parse errors, is printed and turned into null.
			// Callers must treat null as failure.
			try
			{
				ArrayList otherArgs = new ArrayList();
				ParseInternal(instance, argv, otherArgs);
				return (string[]) otherArgs.ToArray(typeof(string));
			}
			catch(Exception e)
			{
				Console.WriteLine(e.Message);
				Console.WriteLine();
				// if we fail to parse, return null to tell the 
				// caller that he can't go on.
				return null;
			}
		}

		/// <summary>Exception generated when there is an error parsing the options.</summary>
		protected class InvalidOptionException : Exception
		{
			///<param name="reason">The error message</param>			
			public InvalidOptionException(String reason) : base(reason)
			{
			}
		}

		/// <summary>Parses the options from the command line.</summary>
		/// <param name="instance">The instance to populate with the options.</param>
		/// <param name="argv">The command line arguments to parse.</param>
		/// <param name="otherArgs">This will contain the non option arguments
		///	    after the function is executed, may contain some arguments if error 
		///     occurs.</param>
		/// <exception cref="InvalidOptionException">Thrown if there is a parsing or instance level 
		///	error.</exception>
		public static void ParseInternal(Object instance, string[] argv, 
										 ArrayList otherArgs)
		{
			// i advances past each token, plus one more when an option takes the following token
			// as its value.
			char[] valueDelimiter = {':'};
			OptionAttribute[] oaa = GetOptionAttributes(instance);			
			
			// go through each argument..
			for(int i = 0, iMax = argv.Length; i < iMax; )
			{

				// Any token starting with '-' is treated as options, so a positional argument
				// cannot start with '-'. A lone "-" yields no options and is dropped.
				String arg = argv[i++];

				// short options start with a -
				if(arg.StartsWith("-"))
				{
					// -- by itself terminates things
					if(arg == "--")
					{
						while(i < iMax)
							otherArgs.Add(argv[i++]);

						return;
					}

					// convert arg to option.
					for(int j=1;j<arg.Length;j++)
					{
						// Letters in one token are processed in turn: "-ab" sets both. A letter
						// needing a value takes the rest of the token ("-cfile") or else the next
						// token, and that ends the bundle.
						char o = arg[j];
						// look for the option.
						OptionAttribute poa=null;

						// The first field with a matching letter wins.
						foreach(OptionAttribute oa in oaa)
						{
							if(oa.ShortOption == o)
							{
								poa = oa;
								break;
							}
						}

						if(poa==null)
							throw new InvalidOptionException(
								string.Format("Unknown option '{0}'", arg));
						
						if(!OptionNeedsArgument(poa))
							Assign(instance, poa, null);
						else
						{
							// if the letter is not at the end, our argument is a substr
							if(j+1 < arg.Length)
							{
								Assign(instance, poa, arg.Substring(j+1));
								break;
							}

							// next arg...
							if(i == iMax)
								throw new InvalidOptionException(
									string.Format(
									"Option -{0} needs an argument", o));
							
							Assign(instance, poa, argv[i++]);
						}
					}
				}
				else if(arg.StartsWith("+"))
				{
					// a long option (could be abbreviated)

					// find matching option
					String argStr = arg.Substring(1);
					OptionAttribute poa = null;
					OptionAttribute poab = null;

					// An exact name wins at once. Otherwise a single prefix match is accepted and
					// two are ambiguous: with "install" and "instance", "+insta" is ambiguous and
					// "+instal" is not.
					foreach(OptionAttribute oa in oaa)
					{
						if(oa.LongOption == argStr)
						{
							poa = oa;
							poab = null;
							break;
						}

						if(oa.LongOption.StartsWith(argStr))
						{
							if(poa == null)
								poa = oa;
							else if(poab == null)
								poab = oa;
							else
								break; // we are stopping...
						}

					}

					if(poa == null)
						throw new InvalidOptionException(
							string.Format("Unknown option {0}", arg));

					if(poab != null)
						throw new InvalidOptionException(
							string.Format("Option {0} is ambiguous", arg));
						
					// Long options always take their value from the next token, e.g. "+configfile
					// x.config".
					if(OptionNeedsArgument(poa))
					{

						if(i == iMax)
							throw new InvalidOptionException(
								string.Format("Option {0} needs an argument", 
											  arg));
						
						// untyped assignment...
						Assign(instance, poa, argv[i++]);
					}
					else
						// untyped assignment...
						Assign(instance, poa, null);
				}
				else if(arg.StartsWith("/"))
				{
					//	a long option thats MSDos style.
					// a long option (could be abbreviated)

					String[] splitArg = arg.Substring(1).Split(valueDelimiter);
					// Only the text between the first and second colon is the value: "/c:a:b"
					// gives "a".
					String optionStr = splitArg[0];
					String optionStringValue = 
						splitArg.Length == 1?null:splitArg[1];

					if(optionStringValue == null)
					{
						// "/name+" and "/name-" mean T and F, but only when no colon value was
						// given.
						if(optionStr.EndsWith("+"))
						{
							optionStr = optionStr.Substring(0, 
								optionStr.Length - 1);
							optionStringValue = "T";
						}
						else if(optionStr.EndsWith("-"))
						{
							optionStr = optionStr.Substring(0, 
								optionStr.Length - 1);
							optionStringValue = "F";
						}
					}

					// find matching option
					OptionAttribute poa = null;
					OptionAttribute poab = null;

					foreach(OptionAttribute oa in oaa)
					{
						if(oa.LongOption == optionStr)
						{
							poa = oa;
							poab = null;
							break;
						}

						if(oa.LongOption.StartsWith(optionStr))
						{
							if(poa == null)
								poa = oa;
							else if(poab == null)
								poab = oa;
							else
								break; // we are stopping...
						}

					}

					if(poa == null)
						throw new InvalidOptionException(
							string.Format("Unknown option '{0}'", arg));

					if(poab != null)
						throw new InvalidOptionException(
							string.Format("Option {0} is ambiguous", arg));
						
					if(OptionNeedsArgument(poa) 
						&& optionStringValue == null)
						throw new InvalidOptionException(
							string.Format("Option {0} needs an argument", arg));
						
					// untyped assignment...
					Assign(instance, poa, optionStringValue);
				}
				else 
				{
					//  response file support..
					if(arg.StartsWith("@"))
					{				
						// Each trimmed, non-empty line becomes one argument. Lines are not split
						// further, so a line may contain spaces.
						String fileName = arg.Substring(1);
						ArrayList responseFile = new ArrayList();
										
						try
						{
							FileStream reader = new FileStream(fileName, 
								FileMode.Open, FileAccess.Read);
							String line;
							StreamReader sr = new StreamReader(reader);
							while((line = sr.ReadLine()) != null)
							{
								line = line.Trim();
								if(line.Length > 0)
									responseFile.Add(line);
							}
							reader.Close();
						}
						catch
						{
							// Any failure while reading the file is reported as being unable to
							// open it.
							throw new InvalidOptionException(
								string.Format("Unable to open response file '{0}'", 
											  fileName));
						}

						// The nested call shares otherArgs, so "--" inside the file ends only the
						// file's own parsing, and the outer arguments continue afterwards.
						ParseInternal(instance, (string[]) 
									  responseFile.ToArray(typeof(string)), 
									  otherArgs);
					}
					else
						otherArgs.Add(arg);
				}
			}
		}
	}
}
