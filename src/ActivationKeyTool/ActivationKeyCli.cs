/*
 * Reads or writes the activation key stored in the Server table of a SQL Server CE database file
 * named by -c. With -e, or with no file option, it reads the key through ReadActivationKey and
 * writes it in 60-character lines to the given file or to the console. With -i it reads a file,
 * joins its trimmed lines and stores the result as the key. Errors inside the database work are
 * reported and give exit code 1.
 */
using System;
using System.Text;
using System.IO;
using System.Data;
using System.Data.SqlServerCe;

using EnterpriseDT.Util;

namespace ActivationKeyTool
{
	internal class ActivationKeyCli
	{
		/// <summary>
		/// Returns ActivationKey from the first row only, or null when the table is empty or that
		/// value is NULL.
		/// </summary>
		public static string ReadActivationKey(IDbConnection connection) {
			string val = null;
			using(IDbCommand cmd = connection.CreateCommand()) {
				cmd.CommandText = "SELECT ActivationKey FROM Server";
				IDataReader r = cmd.ExecuteReader();
				if(r.Read() && !r.IsDBNull(0))
					val = (string) r[0];
				r.Close();
			}
			return val;
		}

		[STAThread]
		public static void Main(string[] args)
		{
			// In "c:e:i:h" the colon marks c, e and i as options that take an argument.
			GetOpt getopt = new GetOpt("LicenseUtil", args, 0, "c:e:i:h");
			int c;
			string config = null;
			string licFile = null;
			bool export = false;
			bool badArgs = false;
			bool help = false;

			// process args
			while ((c = getopt.Getopt()) != -1)
				switch(c) {
					case 'c': config = getopt.OptArg; break;
					// -e and -i share licFile, so the last one given supplies the file name, but
					// export stays true once -e has been seen.
					case 'e': licFile = getopt.OptArg; export=true; break;
					case 'h': help = true; break;
					case 'i': licFile = getopt.OptArg; break;
					default:  badArgs = true; break;
				}

			// check and process args
			if(help || badArgs) {
				printUsage();
				Environment.Exit(0);
			}

			if(config == null) {
				Console.Out.WriteLine("Config file not specified!");
				printUsage();
				Environment.Exit(1);
			}

			// With neither -e nor -i, the key is exported to the console.
			if(licFile == null)
				export = true;

			int exit = 0;

			// try and open database file
			if (File.Exists(config))
			{
				using(IDbConnection connection = new SqlCeConnection("Data Source='" + config + "';")) {
					try {
						connection.Open();

						// export license key
						if(export) {
							// A missing row or NULL key leaves actKey null, so actKey.Length throws; the
							// catch below reports it and exits with 1.
							string actKey = ReadActivationKey(connection);

							if (licFile != null) {
								StreamWriter writer = new StreamWriter(licFile);
								// Wraps the key at 60 characters; a 130-character key gives
								// i=0,1,2 and lines of 60, 60 and 10 characters.
								for(int i=0; i*60 <= actKey.Length; i++)
									writer.WriteLine(actKey.Substring(i*60,Math.Min(60,actKey.Length-i*60)));
								writer.Close();
								Console.Out.WriteLine("Activation key successfully exported");
							}
							else {
								for(int i=0; i*60 <= actKey.Length; i++)
									Console.WriteLine(actKey.Substring(i*60,Math.Min(60,actKey.Length-i*60)));
							}
						}
						// import license key
						else {
							StreamReader fileReader = new StreamReader(licFile);
							StringBuilder sb = new StringBuilder();
							string line = null;
							// Trimming and joining every line undoes the export's wrapping, so an
							// exported file can be imported unchanged.
							while((line = fileReader.ReadLine()) != null)
								sb.Append(line.Trim());
							string actKey = sb.ToString();
							using(IDbCommand cmd = connection.CreateCommand()) {
								// There is no WHERE clause, so every row of Server receives the
								// key.
								cmd.CommandText = "Update [Server] SET [ActivationKey]=@key";
								IDbDataParameter param = cmd.CreateParameter();
								param.ParameterName = "@key";
								param.Value = actKey;
								cmd.Parameters.Add(param);
								cmd.ExecuteNonQuery();
							}
							Console.Out.WriteLine("Activation key successfully imported");
						}
					}
					catch(Exception ex)
					{
						// Any failure in opening, reading, writing or updating lands here.
						exit = 1;
						Console.Error.WriteLine("Error: {0}", ex.Message);
					}
				}
			}
			else
				Console.Error.WriteLine("Config file {0} does not exist", config);

			Environment.Exit(exit);
		}

		private static void printUsage() {
			Console.Out.WriteLine("-c config.sdf [-i infile|-e outfile] [-h]");
			Console.Out.WriteLine("-c config.sdf   :  CompleteFTP configuration file");
			Console.Out.WriteLine("-i infile       :  file to import activation key from");
			Console.Out.WriteLine("-e outfile      :  file to dump activation key to");
			Console.Out.WriteLine("-h              :  show this help");
		}
	}
}
