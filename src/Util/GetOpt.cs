using System;

namespace EnterpriseDT.Util
{
	/// <summary>
	/// Parses command-line options as POSIX getopt does.
	/// </summary>
	public class GetOpt
	{
		private string progName;
		private string[] args;
		private string optString;
		private int optInd;
		private int charInd = 1;

		public GetOpt(string progName, string[] args, int start, string optString) {
			this.progName = progName;
			this.args = args;
			this.optInd = start;
			this.optString = optString;
		}

		/// <summary>
		/// The argument of the option just returned.
		/// </summary>
		public string OptArg { get; private set; }

		/// <summary>
		/// Returns the next option letter, '?' for an unknown option or a missing argument,
		/// or -1 when the options end.
		/// </summary>
		public int Getopt() {
			OptArg = null;
			if(charInd == 1) {
				if(optInd >= args.Length || args[optInd].Length < 2 || args[optInd][0] != '-')
					return -1;
				if(args[optInd] == "--") {
					optInd++;
					return -1;
				}
			}
			string arg = args[optInd];
			char c = arg[charInd++];
			int pos = c == ':' ? -1 : optString.IndexOf(c);
			bool takesArg = pos >= 0 && pos + 1 < optString.Length && optString[pos + 1] == ':';
			if(takesArg && charInd < arg.Length)
				OptArg = arg.Substring(charInd);
			else if(takesArg && ++optInd < args.Length)
				OptArg = args[optInd];
			if(takesArg || charInd >= arg.Length) {
				optInd++;
				charInd = 1;
			}
			if(pos < 0) {
				Console.Error.WriteLine("{0}: illegal option -- {1}", progName, c);
				return '?';
			}
			if(takesArg && OptArg == null) {
				Console.Error.WriteLine("{0}: option requires an argument -- {1}", progName, c);
				return '?';
			}
			return c;
		}
	}
}
