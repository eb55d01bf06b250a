using System;
using System.Collections;
using System.Collections.Generic;

namespace WelmeVio.GetOpt
{
	/// <summary>
	/// GNU style command-line parser. Short options come from a string such as "ab:c", where a
	/// letter followed by ':' takes an argument; long options are given with their leading "--",
	/// and a trailing '=' marks one that takes an argument. Clusters ("-vn"), "-bfile", "-b file",
	/// "--name=value" and "--name value" are accepted, "--" ends the options, and positionals may
	/// stand between options. Parsing is lazy: each option is read as the enumeration reaches it.
	/// </summary>
	public class GetOpt : IEnumerable<Opt>
	{
		#region Fields

		private string[] args;
		private string shortopts;
		private string[] longopts;
		private List<string> remainder = new List<string>();
		private bool parsed = false;

		#endregion

		#region Instance

		public GetOpt(string[] args, string shortopts, string[] longopts)
		{
			this.args = args;
			this.shortopts = shortopts;
			this.longopts = longopts;
		}

		#endregion

		#region Instance Methods

		public IEnumerator<Opt> GetEnumerator()
		{
			remainder.Clear();
			parsed = false;
			for (int i = 0; i < args.Length; i++)
			{
				string token = args[i];
				if (token == "--")
				{
					for (i++; i < args.Length; i++)
						remainder.Add(args[i]);
				}
				else if (token.StartsWith("--"))
				{
					int eq = token.IndexOf('=');
					string name = eq < 0 ? token : token.Substring(0, eq);
					if (Array.IndexOf(longopts, name + "=") >= 0)
					{
						if (eq >= 0)
							yield return new Opt(name, token.Substring(eq + 1));
						else if (++i < args.Length)
							yield return new Opt(name, args[i]);
						else
							throw new MissingArgumentException(name);
					}
					else if (eq < 0 && Array.IndexOf(longopts, name) >= 0)
						yield return new Opt(name, null);
					else
						throw new InvalidOptionException(token);
				}
				else if (token.StartsWith("-") && token.Length > 1)
				{
					for (int j = 1; j < token.Length; j++)
					{
						string flag = "-" + token[j];
						int at = token[j] == ':' ? -1 : shortopts.IndexOf(token[j]);
						if (at < 0)
							throw new InvalidOptionException(flag);
						if (at + 1 < shortopts.Length && shortopts[at + 1] == ':')
						{
							if (j + 1 < token.Length)
								yield return new Opt(flag, token.Substring(j + 1));
							else if (++i < args.Length)
								yield return new Opt(flag, args[i]);
							else
								throw new MissingArgumentException(flag);
							break;
						}
						yield return new Opt(flag, null);
					}
				}
				else
					remainder.Add(token);
			}
			parsed = true;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		/// <summary>The positional arguments in order; finishes the parse if it has not run.</summary>
		public List<string> GetRemainder()
		{
			if (!parsed)
			{
				IEnumerator<Opt> e = GetEnumerator();
				while (e.MoveNext()) { }
			}
			return new List<string>(remainder);
		}

		#endregion
	}

	public class Opt
	{
		private string flag;
		private string arg;

		public Opt(string flag, string arg)
		{
			this.flag = flag;
			this.arg = arg;
		}

		public string Flag
		{
			get { return flag; }
		}

		public string Arg
		{
			get { return arg; }
		}
	}

	[Serializable]
	public class InvalidOptionException : Exception
	{
		private string flag;

		public InvalidOptionException(string flag) : base("Invalid option: " + flag)
		{
			this.flag = flag;
		}

		public string Flag
		{
			get { return flag; }
		}
	}

	[Serializable]
	public class MissingArgumentException : Exception
	{
		private string flag;

		public MissingArgumentException(string flag) : base("Option " + flag + " requires an argument.")
		{
			this.flag = flag;
		}

		public string Flag
		{
			get { return flag; }
		}
	}
}
