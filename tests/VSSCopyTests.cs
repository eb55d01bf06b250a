/*
 * Runs the VSSCopy command line end to end and checks its GetOpt parser. Each VSSCopyTests case
 * builds a fresh temporary tree (src with a.txt and sub/b.txt) and calls Program.Main through
 * RunWith with Console.Out redirected. It then checks the exit code, the captured console text and
 * the files left behind. The shadow-copy and listing cases use a stub directory under the same
 * root, named by the WELMEVIO_STUBS environment variable. GetOptTests drive GetOpt directly to
 * check argument forms, the positional remainder and that errors surface only when enumeration
 * reaches them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using WelmeVio.GetOpt;
using WelmeVio.Replicator;
using WelmeVio.Traverser;
using Xunit;
using Program = WelmeVio.VSSCopy.Program;

namespace Tests
{
	/// <summary>The jobs of VSSCopy, each run through Program.Main on a tree made for it.</summary>
	[Collection("Console")]
	public class VSSCopyTests : IDisposable
	{
		/// <summary>
		/// A new name per instance. xUnit makes one instance per test, so every test gets its own
		/// tree, and Dispose deletes it recursively along with any stub files.
		/// </summary>
		private string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vsscopy-" + Guid.NewGuid().ToString("N"));
		private string src, dst;

		public VSSCopyTests()
		{
			src = System.IO.Path.Combine(root, "src");
			dst = System.IO.Path.Combine(root, "dst");
			Directory.CreateDirectory(System.IO.Path.Combine(src, "sub"));
			File.WriteAllText(System.IO.Path.Combine(src, "a.txt"), "alpha");
			File.WriteAllText(System.IO.Path.Combine(src, "sub", "b.txt"), "beta");
			// This setting is process-wide, like Console.Out. Tests in the same xUnit collection
			// do not run in parallel, so one test cannot see another's stub path or output. The
			// later tests look for files under stubs/vss here.
			Environment.SetEnvironmentVariable("WELMEVIO_STUBS", System.IO.Path.Combine(root, "stubs"));
		}

		public void Dispose()
		{
			Directory.Delete(root, true);
		}

		private string S(string relative) { return System.IO.Path.Combine(src, relative); }
		private string D(string relative) { return System.IO.Path.Combine(dst, relative); }

		private string Run(int expectedCode, params string[] args)
		{
			return RunWith(new StringWriter(), expectedCode, args);
		}

		private string RunWith(StringWriter output, int expectedCode, params string[] args)
		{
			// The writer is restored in finally even when the exit-code assertion fails, so a
			// failing test does not leave later tests writing into its buffer.
			TextWriter saved = Console.Out;
			Console.SetOut(output);
			try
			{
				Assert.Equal(expectedCode, Program.Main(args));
			}
			finally
			{
				Console.SetOut(saved);
			}
			return output.ToString();
		}

		[Fact]
		public void ReplicatesTreeKeepingTimesAndSkipsUnchangedFiles()
		{
			// A fixed past instant, so the check below shows that the copy kept the source time
			// rather than getting the current one.
			File.SetLastWriteTimeUtc(S("a.txt"), new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc));
			// With no options a successful run prints nothing.
			Assert.Equal("", Run(0, src, dst));
			Assert.Equal("alpha", File.ReadAllText(D("a.txt")));
			Assert.Equal("beta", File.ReadAllText(D("sub/b.txt")));
			Assert.Equal(new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc), File.GetLastWriteTimeUtc(D("a.txt")));

			// Same length and time count as identical, so a tampered copy stays; -f copies it again.
			File.WriteAllText(D("a.txt"), "ALPHA");
			// The write changed the time. Putting it back makes length and time match the source
			// again, so only the content differs.
			File.SetLastWriteTimeUtc(D("a.txt"), File.GetLastWriteTimeUtc(S("a.txt")));
			Run(0, src, dst);
			Assert.Equal("ALPHA", File.ReadAllText(D("a.txt")));
			string log = Run(0, "--always-copy", "-v", src, dst);
			Assert.Equal("alpha", File.ReadAllText(D("a.txt")));
			// --always-copy also copies the untouched b.txt, as the log shows.
			Assert.Contains("Copying " + S("sub/b.txt"), log);

			// alpha2 has six characters against five, so the length alone marks it changed.
			File.WriteAllText(S("a.txt"), "alpha2");
			log = Run(0, "-v", src, dst);
			Assert.Equal("alpha2", File.ReadAllText(D("a.txt")));
			Assert.Contains("Copying " + S("a.txt") + " to " + D("a.txt"), log);
			Assert.Contains("Skipping " + S("sub/b.txt") + " (unchanged)", log);
		}

		[Fact]
		public void ArchiveBitSelectsAndClearIsUndoneByAWrite()
		{
			// -c clears the archive bit on each source file it copies.
			Run(0, "-c", src, dst);
			File.WriteAllText(S("a.txt"), "alpha, changed");
			// Changing the destination copy lets the next assertion prove that b.txt was really
			// skipped.
			File.WriteAllText(D("sub/b.txt"), "stale");
			// With -f only the archive bit can skip a file: -c cleared both, the write set a.txt's again.
			string log = Run(0, "-a", "-f", "-v", src, dst);
			Assert.Equal("alpha, changed", File.ReadAllText(D("a.txt")));
			Assert.Equal("stale", File.ReadAllText(D("sub/b.txt")));
			Assert.Contains("Skipping " + S("sub/b.txt") + " (archive bit not set)", log);
			Assert.Contains("Copying " + S("a.txt"), log);
		}

		[Fact]
		public void DeleteRemovesWhatTheSourceLacks()
		{
			Directory.CreateDirectory(D("old"));
			File.WriteAllText(D("extra.txt"), "x");
			File.WriteAllText(D("old/x.txt"), "y");
			// -d removes both files and whole folders from dst, while files present in src stay.
			Run(0, "-d", src, dst);
			Assert.False(File.Exists(D("extra.txt")));
			Assert.False(Directory.Exists(D("old")));
			Assert.True(File.Exists(D("a.txt")));
		}

		[Fact]
		public void HardLinkSharesTheSourceFile()
		{
			Directory.CreateDirectory(dst);
			File.WriteAllText(D("a.txt"), "old");
			// -l replaces the existing destination file with a hard link, so an append made
			// through dst shows up in src.
			Run(0, "-l", src, dst);
			File.AppendAllText(D("a.txt"), "+");
			Assert.Equal("alpha+", File.ReadAllText(S("a.txt")));

			// Linking again onto the link (-f) must not empty the source.
			Run(0, "-lf", src, dst);
			Assert.Equal("alpha+", File.ReadAllText(S("a.txt")));
		}

		[Fact]
		public void DryRunChangesNothingAndVerboseTellsWhatItWouldDo()
		{
			Directory.CreateDirectory(dst);
			File.WriteAllText(D("extra.txt"), "x");
			// -nv is a cluster of -n and -v.
			string log = Run(0, "-nv", "-d", "-c", "-l", src, dst);
			// Only the pre-existing entry is left: nothing was linked, created or deleted.
			Assert.Equal(new[] { "extra.txt" }, Directory.GetFileSystemEntries(dst).Select(System.IO.Path.GetFileName));
			Assert.Contains("Linking " + S("a.txt") + " to " + D("a.txt"), log);
			Assert.Contains("Clearing archive bit on " + S("a.txt"), log);
			Assert.Contains("Creating directory " + D("sub"), log);
			Assert.Contains("Deleting " + D("extra.txt"), log);

			// Nothing was cleared: a run with -a still copies every file.
			Run(0, "-a", src, dst);
			Assert.Equal("beta", File.ReadAllText(D("sub/b.txt")));
		}

		/// <summary>Console output that runs a change as soon as the shadow copy is made.</summary>
		private class ChangeOnSnapshot : StringWriter
		{
			/// <summary>
			/// This field must be set before the trigger line is written; invoking a null delegate
			/// throws.
			/// </summary>
			public Action Change;

			/// <summary>
			/// Only this overload is overridden. The line is stored first, then Change runs
			/// synchronously inside Main's own write, while the snapshot exists.
			/// </summary>
			public override void WriteLine(string value)
			{
				base.WriteLine(value);
				if (value.StartsWith("Creating shadow copy of"))
					Change();
			}
		}

		[Fact]
		public void ShadowCopyIsReadAndReleased()
		{
			ChangeOnSnapshot output = new ChangeOnSnapshot();
			output.Change = delegate { File.WriteAllText(S("sub/b.txt"), "beta, written during the copy"); };
			string log = RunWith(output, 0, "--use-vss", "--verbose", src, dst);
			// The copy still holds the old text, so it was read from the snapshot and not from the
			// live source.
			Assert.Equal("beta", File.ReadAllText(D("sub/b.txt")));
			Assert.Contains("Deleting shadow copy of", log);
			// An empty snapshots folder in the stub shows that the shadow copy was released.
			Assert.Empty(Directory.GetDirectories(System.IO.Path.Combine(root, "stubs", "vss", "snapshots")));
		}

		[Fact]
		public void SelectionFileKeepsOnlySelectedFiles()
		{
			string bks = System.IO.Path.Combine(root, "sel.bks");
			// The selection file is UTF-16; a path ending in a separator selects that whole
			// folder.
			File.WriteAllText(bks, S("sub") + System.IO.Path.DirectorySeparatorChar + "\n", Encoding.Unicode);
			Run(0, "-b", bks, src, dst);
			Assert.True(File.Exists(D("sub/b.txt")));
			Assert.False(File.Exists(D("a.txt")));

			// A blank line is accepted. The trailing /Exclude removes b.txt, which leaves sub with
			// nothing to copy, so its folder is not created.
			File.WriteAllText(bks, S("a.txt") + "\n\n" + S("sub/b.txt") + " /Exclude\n", Encoding.Unicode);
			Run(0, "--backup-selections-file=" + bks, src, dst + "2");
			// ../dst2 reaches the sibling destination used by this second run.
			Assert.True(File.Exists(D("../dst2/a.txt")));
			Assert.False(Directory.Exists(D("../dst2/sub")));

			// A missing selection file is reported in the output, the exit code stays 0, and
			// nothing is copied.
			Assert.StartsWith("Error reading", Run(0, "-b", bks + ".missing", src, dst + "3"));
			Assert.False(Directory.Exists(dst + "3"));
		}

		[Fact]
		public void DestinationInsideTheSourceIsNotCopiedIntoItself()
		{
			string inside = S("bk") + System.IO.Path.DirectorySeparatorChar;
			// Both paths end in a separator and dst lies inside src; the empty output means no
			// error was reported.
			Assert.Equal("", Run(0, src + System.IO.Path.DirectorySeparatorChar, inside));
			Assert.Equal("beta", File.ReadAllText(S("bk/sub/b.txt")));
			// The destination folder itself is not copied into itself.
			Assert.False(Directory.Exists(S("bk/bk")));
		}

		[Fact]
		public void OnlyATrailingExcludeMarksAnExclusion()
		{
			Directory.CreateDirectory(S("Excluded"));
			File.WriteAllText(S("Excluded/c.txt"), "gamma");
			string bks = System.IO.Path.Combine(root, "sel.bks");
			string sep = System.IO.Path.DirectorySeparatorChar.ToString();
			// The folder named Excluded is selected despite that word in its path. The b.txt line
			// ends with a space after /Exclude and still excludes.
			File.WriteAllText(bks, S("Excluded") + sep + "\n" + "sub" + sep + "\n" + S("sub/b.txt") + " /Exclude \n", Encoding.Unicode);
			Run(0, "-b", bks, src, dst);
			Assert.Equal("gamma", File.ReadAllText(D("Excluded/c.txt")));
			Assert.False(File.Exists(D("sub/b.txt")));
			// a.txt lies under no selected folder.
			Assert.False(File.Exists(D("a.txt")));
		}

		[Fact]
		public void ErrorsAreReportedAndTheRunGoesOn()
		{
			// A missing source is reported, yet the exit code is still 0.
			Assert.StartsWith("Error reading " + S("none"), Run(0, S("none"), dst));

			Directory.CreateDirectory(dst);
			// A file named sub in dst blocks the folder. The error names the source folder, and
			// a.txt is still copied.
			File.WriteAllText(D("sub"), "a file where the source has a folder");
			Assert.StartsWith("Error replicating " + S("sub"), Run(0, src, dst));
			Assert.Equal("alpha", File.ReadAllText(D("a.txt")));
		}

		[Fact]
		public void ListsWritersAndShadowStorage()
		{
			string vss = System.IO.Path.Combine(root, "stubs", "vss");
			Directory.CreateDirectory(vss);
			// With the stub directory present but no writers file, the listing is a bare newline.
			Assert.Equal(Environment.NewLine, Run(0, "--list-writers"));
			// Tab-separated fields: writer name, writer id, instance id, state.
			File.WriteAllText(System.IO.Path.Combine(vss, "writers.txt"), "System Writer\t{e8}\t{2a}\tStable\n");
			// Tab-separated fields: volume, diff area volume, then used, allocated and maximum
			// bytes.
			File.WriteAllText(System.IO.Path.Combine(vss, "diffareas.txt"), "C:\\\tD:\\\t1048576\t5000000\t-1\nE:\\\tE:\\\t1\t1\t1\n");

			// With both list options given, only the writer listing appears, and the positional
			// argument is ignored.
			string writers = Run(0, "--list-shadow-storage", "--list-writers", "ignored");
			Assert.Equal("Writer name: System Writer\nWriter id: {e8}\nInstance id: {2a}\nState: Stable\n\n", writers.Replace("\r", ""));
			string storage = Run(0, "--list-shadow-storage");
			// Sizes use 1024-based units: 1048576 is 1.00 MB, 5000000/1048576 ≈ 4.77 MB, and -1
			// gives 16.00 EB, matching 2^64−1 bytes over 2^60. Only the C:\ row appears here.
			Assert.Equal("Diff area properties:\nVolume name: C:\\\nDiff area volume name: D:\\\nUsed diff space: 1.00 MB\n"
				+ "Allocated diff space: 4.77 MB\nMaxiumum diff space: 16.00 EB\n\n", storage.Replace("\r", ""));
		}

		[Fact]
		public void HelpAndCommandLineErrors()
		{
			string usage = Run(0, "-h");
			Assert.StartsWith("Usage: VSSCopy [options] source destination", usage);
			// -h ends the run with usage and exit code 0 before the invalid -x is reached.
			Assert.Equal(usage, Run(0, "-v", "-h", "-x"));
			// A single positional argument prints usage with exit code 1.
			Assert.Equal(usage, Run(1, "src"));
			Assert.Equal("Invalid option: -x" + Environment.NewLine + usage, Run(1, "-vx", "src", "dst"));
			// --verbose takes no argument, so an attached value makes it invalid.
			Assert.Equal("Invalid option: --verbose=1" + Environment.NewLine + usage, Run(1, "--verbose=1", "src", "dst"));
			// Options may follow the positional arguments.
			Assert.Equal("Option -b requires an argument." + Environment.NewLine + usage, Run(1, "src", "dst", "-b"));
		}
	}

	public class GetOptTests
	{
		/// <summary>
		/// A trailing = marks a long option that takes an argument, as the colon after b does in
		/// the short list.
		/// </summary>
		private static readonly string[] longopts = { "--verbose", "--file=" };

		private static string Parse(params string[] args)
		{
			GetOpt getopt = new GetOpt(args, "vnb:", longopts);
			// Options are enumerated before the remainder is read. Opt.Arg is null for an option
			// without an argument.
			string opts = string.Join(" ", getopt.Select(o => o.Flag + (o.Arg == null ? "" : "=" + o.Arg)));
			return opts + " | " + string.Join(" ", getopt.GetRemainder());
		}

		[Fact]
		public void ShortLongAndPositionalForms()
		{
			Assert.Equal("-v -n -b=x | ", Parse("-vnbx"));
			Assert.Equal("-v -b=x | ", Parse("-vb", "x"));
			// -b takes the next word even when it looks like an option.
			Assert.Equal("-b=-v | ", Parse("-b", "-v"));
			Assert.Equal("--file=x --file=y --verbose | ", Parse("--file=x", "--file", "y", "--verbose"));
			// Positionals may mix with options. A lone - is positional, and -- ends option
			// parsing.
			Assert.Equal("-v -n | a b - -v", Parse("a", "-v", "b", "-", "-n", "--", "-v"));
		}

		[Fact]
		public void RemainderIsReadOnceAndWithoutEnumerating()
		{
			GetOpt getopt = new GetOpt(new[] { "a", "-v", "b" }, "v", longopts);
			// GetRemainder works before any enumeration; calling it again after enumerating
			// returns the same list.
			Assert.Equal(new List<string> { "a", "b" }, getopt.GetRemainder());
			Assert.Single(getopt);
			Assert.Equal(new List<string> { "a", "b" }, getopt.GetRemainder());
		}

		[Fact]
		public void ParsingIsLazy()
		{
			IEnumerator<Opt> e = new GetOpt(new[] { "-v", "-x" }, "v", longopts).GetEnumerator();
			Assert.True(e.MoveNext());
			Assert.Equal("-v", e.Current.Flag);
			// The invalid -x throws only when MoveNext reaches it, after -v was already returned.
			Assert.Throws<InvalidOptionException>(() => e.MoveNext());
		}


	}
}
