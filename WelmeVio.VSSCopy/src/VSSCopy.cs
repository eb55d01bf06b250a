/*
 * Turns the command line into a VSSCopyOptions object plus source and destination paths, then runs
 * one of three modes: print VSS writer metadata, print shadow-storage diff areas on C:\, or
 * replicate the source tree into the destination with TreeReplicator. processCommandLine reports
 * help requests and a wrong number of paths by throwing its own exceptions. The GetOpt library
 * reports bad flags the same way. Main turns each of these into a usage message and an exit code.
 * The listing modes take precedence over replication, and --list-writers wins over
 * --list-shadow-storage.
 */
using System;
using System.Collections.Generic;

using WelmeVio.GetOpt;
using WelmeVio.Replicator;
using WelmeVio.Traverser;
using WelmeVio.VSSInterop;

namespace WelmeVio.VSSCopy {
	
	/// <summary>
	/// Adds the two listing switches to the inherited Options; every other flag sets an inherited
	/// property.
	/// </summary>
	public class VSSCopyOptions : Options {

		private bool listWriters       = false;
		private bool listShadowStorage = false;
		
		public bool ListWriters {
			get { return listWriters; }
			set { listWriters = value; }
		}
		
		public bool ListShadowStorage {
			get { return listShadowStorage; }
			set { listShadowStorage = value; }
		}
		
	}
	
	public class Program {
		
		/// <summary>
		/// Signals that the count of positional arguments is not exactly two; Main prints usage and
		/// returns 1.
		/// </summary>
		[Serializable]
		public class MissingArgException : Exception {
			public MissingArgException() : base() {}
		}
		
		/// <summary>
		/// Thrown as soon as -h or --help is seen, so parsing stops there; Main prints usage and
		/// returns 0.
		/// </summary>
		[Serializable]
		public class HelpException : Exception {
			public HelpException() : base() {}
		}
		
		///<summary>VSSCopy entry point</summary>
		[CoverageExclude]
		public static int Main(string[] args) {
			VSSCopyOptions options;
			Path sourceRoot;
			Path destinationRoot;
			
			// Every catch block returns, so past this try the three locals are definitely
			// assigned.
			try {
				options = processCommandLine(args, out sourceRoot, out destinationRoot);
				
			} catch (HelpException) {
				usage();
				return 0;
				
			} catch (MissingArgException) {
				usage();
				return 1;
				
			} catch (InvalidOptionException ex) {
				Console.WriteLine("Invalid option: {0}", ex.Flag);
				usage();
				return 1;
				
			} catch (MissingArgumentException ex) {
				Console.WriteLine("Option {0} requires an argument.", ex.Flag);
				usage();
				return 1;
				
			}
			
			// Checked in this order, so passing both listing flags prints only the writers.
			if (options.ListWriters) {
				
				Console.WriteLine(VssFactory.VssApplicationSupport.MetadataCollection.PrettyPrint());
				
			} else if (options.ListShadowStorage) {
				
				// The using block disposes the management object after the loop; the queried
				// volume is fixed to C:\.
				using (IVssSnapshotMgmt snapshotMgmt = VssFactory.SnapshotMgmt.Create()) {
					foreach (IVssDiffAreaProperties props in snapshotMgmt.QueryDiffAreasOnVolume(@"C:\")) {
						Console.WriteLine("Diff area properties:");
						Console.WriteLine("Volume name: {0}", props.VolumeName);
						Console.WriteLine("Diff area volume name: {0}", props.DiffAreaVolumeName);
						Console.WriteLine("Used diff space: {0}", DiskUsage.FormatSize((ulong) props.UsedDiffSpace));
						Console.WriteLine("Allocated diff space: {0}", DiskUsage.FormatSize((ulong) props.AllocatedDiffSpace));
						Console.WriteLine("Maxiumum diff space: {0}", DiskUsage.FormatSize((ulong) props.MaximumDiffSpace));
						Console.WriteLine();
					}
				}
				
			} else {

				TreeReplicator replicator = new TreeReplicator(options, sourceRoot, destinationRoot);
				// Both log and error text go to stdout; handlers are attached before Replicate so
				// no early message is lost.
				replicator.LogEntryText   += Console.WriteLine;
				replicator.ErrorEntryText += Console.WriteLine;
				
				replicator.Replicate();
				
			}
			
			// Exceptions thrown by Replicate are not caught here and propagate out of Main.
			return 0;
		}
		
		///<summary>Print out a usage statement on stdout.</summary>
		[CoverageExclude]
		public static void usage() {
			Console.WriteLine("Usage: VSSCopy [options] source destination");
			
			// A verbatim string, so its line breaks print as written; keep it in step with the
			// flags handled in processCommandLine.
			string noticeText = @"
    Options:

    -a, --use-archive-bit
        Only copy files with the archive bit set.

    -b selections.bks, --backup-selections-file selections.bks
        Use a .bks file to filter the selected files in the
        source directory.

    -c, --clear-archive-bit
        Clear the archive bit from source files after copying.

    -d, --delete-files
        Delete files and directories in the destination tree
        that do not occur in the source tree.

    -f, --always-copy
        Force files to always be copied, even if the
        destination file exists and is identical to the source
        file.

    -l, --hard-link
        Create hard links for files instead of copying.  The
        source and destination must be on the same volume,
        which must support the creation of hard links.

    -n, --dry-run
        Traverse the source and destination directories, but
        do not perform any actions.  If --verbose is also
        given then prints out the actions that would occur
        without --dry-run.

    -s, --use-vss
        Create a shadow copy of the source volume and use that
        for copying.

    -v, --verbose
        Print out detailed information about what VSSCopy is
        doing.

    --list-writers
        List all available writers

    --list-shadow-storage
        List shadow storage on C:\.

    -h, --help
        Print out this help message and exit.";

			Console.WriteLine(noticeText);
		}
		
		///<summary>Convert the command line in <c>args</c> to a <c>VSSCopyOptions</c> object.</summary>
		public static VSSCopyOptions processCommandLine(string[] args, out Path sourceRoot, out Path destinationRoot) {
			
			VSSCopyOptions options = new VSSCopyOptions();
			
			// The trailing "=" marks the one long option that takes an argument, matching "b:" in
			// the short spec below.
			string[] longopts = new string[] { "--use-archive-bit", "--backup-selections-file=", "--clear-archive-bit", "--delete-files", "--always-copy", "--hard-link", "--dry-run", "--use-vss", "--verbose", "--list-writers", "--list-shadow-storage", "--help" };
			// In the short spec, the colon after b means -b consumes the following argument.
			WelmeVio.GetOpt.GetOpt getopt = new WelmeVio.GetOpt.GetOpt(args, "ab:cdflnsvh", longopts);
			
			// Flags are applied in command-line order; boolean flags only ever become true, and a
			// repeated -b keeps the last file.
			foreach (Opt opt in getopt) {
				
				// No default case: unknown flags and missing arguments are raised by GetOpt while
				// iterating, as the exceptions caught in Main.
				switch (opt.Flag) {
					
					case "-a":
					case "--use-archive-bit":
						options.UseArchiveBit = true;
						break;
					
					case "-b":
					case "--backup-selections-file":
						options.BackupSelectionFile = new Path(opt.Arg);
						break;
					
					case "-c":
					case "--clear-archive-bit":
						options.ClearArchiveBit = true;
						break;
					
					case "-d":
					case "--delete-files":
						options.DeleteFiles = true;
						break;
					
					case "-f":
					case "--always-copy":
						options.AlwaysCopy = true;
						break;
					
					case "-l":
					case "--hard-link":
						options.HardLink = true;
						break;
					
					case "-n":
					case "--dry-run":
						options.DryRun = true;
						break;
					
					case "-s":
					case "--use-vss":
						options.UseVSS = true;
						break;
					
					case "-v":
					case "--verbose":
						options.Verbose = true;
						break;
					
					case "--list-writers":
						options.ListWriters = true;
						break;
					
					case "--list-shadow-storage":
						options.ListShadowStorage = true;
						break;
					
					case "-h":
					case "--help":
						// Throwing leaves the loop, so later flags and the positional-argument
						// check are never reached.
						throw new HelpException();
						
				}
				
			}
			
			// Listing modes need no paths, so any positional arguments are ignored and Path.Empty
			// fills both out parameters.
			if (options.ListWriters || options.ListShadowStorage) {
				sourceRoot      = destinationRoot = Path.Empty;
				return options;				
			}
			
			List<string> remainder = getopt.GetRemainder();

			// Exactly two are required; for example, "VSSCopy -v a b c" leaves three, which throws
			// and exits with 1.
			if (remainder.Count != 2) {
				throw new MissingArgException();
			} else {
				sourceRoot      = new Path(remainder[0]);
				destinationRoot = new Path(remainder[1]);
				return options;
			}
		}
		
	}
	
}
