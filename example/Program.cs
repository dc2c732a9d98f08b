using System;
using ATSIICore;
using ImportExportTest;

namespace AlraLio.DataTransfer.Example
{
	/// <summary>
	/// Exports a job into a .dat file, or imports such a file: the caller's part of the data transfer.
	/// </summary>
	public class Program
	{
		/// <summary>
		/// export connection-string job-id file, or import connection-string file
		/// </summary>
		public static int Main(string[] args)
		{
			if (args.Length < 3 || (args[0] == "export") != (args.Length == 4))
			{
				Console.Error.WriteLine("usage: export <connection string> <job id> <file> | import <connection string> <file>");
				return 2;
			}
			using (DataTransferModel model = new DataTransferModel(args[1]))
			{
				model.ProgressChanged += new ProgressChangedHandler(PrintProgress);
				try
				{
					if (args[0] == "export")
					{
						model.Export(int.Parse(args[2]), args[3]);
					}
					else
					{
						ImportExportFile file = new ImportExportFile();
						file.Load(args[2]);
						model.Import(file);
					}
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e.Message);
					return 1;
				}
			}
			return 0;
		}

		private static void PrintProgress(ProgressChangedArgs args)
		{
			Console.WriteLine("{0,3:0}% {1}", args.Progress, args.Message);
		}
	}
}
