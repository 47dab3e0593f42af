/*
 * Tests a command-line regex search-and-replace tool, mostly by calling Global.Main in-process
 * with the console captured, plus direct checks of CommandLine.Parse, FileVisitor and the
 * PromptForArgs dialog. Each test gets its own temporary tree holding a.txt and sub/b.txt, which
 * becomes the current directory until Dispose restores it and deletes the tree. Run stores Main's
 * return value in m_exitCode, which tests read after the call. The config test starts a separate
 * mono process, and the dialog test answers the form from Application.Idle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

// The tests share the console, the current directory and Global's options.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace Jaldaren.Tests
{
	/// <summary>
	/// xUnit builds a new instance for every test, so the constructor and Dispose wrap each test
	/// with a fresh tree.
	/// </summary>
	public class RsarTests : IDisposable
	{
		private string m_root;
		private string m_oldDirectory;
		/// <summary>
		/// Holds a meaningful value only after Run has returned.
		/// </summary>
		private int m_exitCode;

		public RsarTests()
		{
			// The GUID's "N" form is 32 hex digits without hyphens, which gives each test a
			// directory no other test shares.
			this.m_root = Path.Combine( Path.GetTempPath(), "rsar-" + Guid.NewGuid().ToString( "N" ) );
			Directory.CreateDirectory( Path.Combine( this.m_root, "sub" ) );
			// The second line's digits and quoted word give the option tests something to match
			// beyond the first line.
			File.WriteAllText( Path.Combine( this.m_root, "a.txt" ), "Hello world\nfoo bar 42 \"str\"\n" );
			File.WriteAllText( Path.Combine( this.m_root, "sub", "b.txt" ), "Hello sub\n" );
			// Saved here so Dispose can return the process to where it started.
			this.m_oldDirectory = Environment.CurrentDirectory;
			// A filespec starting with '/' reads as a switch, so the tests pass relative ones.
			Environment.CurrentDirectory = this.m_root;
		}

		public void Dispose()
		{
			// Restored before the delete, so the process no longer sits inside the tree being
			// removed.
			Environment.CurrentDirectory = this.m_oldDirectory;
			Directory.Delete( this.m_root, true );
		}

		/// <summary>
		/// Out and Error share one writer, so messages and results land in one string in the order
		/// they were written; the finally restores both even if the action throws.
		/// </summary>
		private static string Capture( Action action )
		{
			TextWriter oldOut = Console.Out, oldError = Console.Error;
			StringWriter output = new StringWriter();
			Console.SetOut( output );
			Console.SetError( output );
			try
			{
				action();
			}
			finally
			{
				Console.SetOut( oldOut );
				Console.SetError( oldError );
			}
			return output.ToString();
		}

		private string Run( params string[] args )
		{
			return Capture( delegate { this.m_exitCode = Global.Main( args ); } );
		}

		/// <summary>
		/// The spacing must match the tool's summary line exactly, since tests look for it as a
		/// substring.
		/// </summary>
		private static string Totals( int found, int files, int searched )
		{
			return String.Format( "Total found: {0}    Matching files: {1}    Total files searched: {2}", found, files, searched );
		}

		#region runs through Global.Main
		[Fact]
		public void SearchPrintsMatchesAndTotalsWithoutEnteringSubfolders()
		{
			// Without /s only a.txt is searched, giving 1 found, 1 matching file and 1 searched;
			// "world" starts at column 7 of "Hello world", counting from 1.
			string output = this.Run( "*.txt", "world" );

			Assert.Equal( 0, this.m_exitCode );
			Assert.Contains( Path.Combine( this.m_root, "a.txt" ) + "(1,7): " + Environment.NewLine + "Hello world" + Environment.NewLine, output );
			Assert.Contains( Totals( 1, 1, 1 ), output );
		}

		[Fact]
		public void RecursionReachesSubfolders()
		{
			// Both files start with "Hello", so each reports (1,1) and the totals become 2, 2, 2.
			string output = this.Run( "*.txt", "Hello", "/s" );

			Assert.Contains( Path.Combine( this.m_root, "sub", "b.txt" ) + "(1,1): ", output );
			Assert.Contains( Totals( 2, 2, 2 ), output );
		}

		[Theory]
		[InlineData( "hello", "/i", "Hello world" )]
		[InlineData( "world.foo", "/l", "Hello world¶foo bar 42 \"str\"" )]
		[InlineData( ":i :n :q", "/v", "foo bar 42 \"str\"" )]
		public void RegexOptionsChangeWhatMatches( string pattern, string option, string excerpt )
		{
			// Without the option each pattern finds nothing, yet a.txt is still counted as
			// searched.
			Assert.Contains( Totals( 0, 0, 1 ), this.Run( "*.txt", pattern ) );

			string output = this.Run( "*.txt", pattern, option );

			// For /l the dot has to cross the line break, and the excerpt shows that break as ¶.
			Assert.Contains( Environment.NewLine + excerpt + Environment.NewLine, output );
			Assert.Contains( Totals( 1, 1, 1 ), output );
		}

		[Fact]
		public void OutputWidthCutsLongLineAroundMatch()
		{
			// 50 'a's, then "hit", then 50 'b's: 103 characters on one line.
			File.WriteAllText( "long.txt", new string( 'a', 50 ) + "hit" + new string( 'b', 50 ) );

			string output = this.Run( "long.txt", "hit", "/w=20" );

			// With width 20 the excerpt is 9 + 3 + 8 = 20 characters around the match.
			Assert.Contains( Environment.NewLine + new string( 'a', 9 ) + "hit" + new string( 'b', 8 ) + Environment.NewLine, output );
		}

		[Fact]
		public void ReplacementRewritesOnlyMatchingFiles()
		{
			File.WriteAllText( "r.txt", "key=Foo1;" );
			File.WriteAllText( Path.Combine( "sub", "r.txt" ), "Foo2" );
			// A file that even root can't open for writing must not stop the rest of the walk.
			File.WriteAllText( "locked.txt", "Foo3" );
			// chattr +i sets the immutable attribute on Linux, so writes fail even for root; it is
			// cleared right after the run so Dispose can delete the file.
			Process.Start( "chattr", "+i locked.txt" ).WaitForExit();
			// a.txt contains no "Foo", so its bytes must come through unchanged.
			byte[] untouched = File.ReadAllBytes( "a.txt" );

			// $1$1 repeats the captured digit: "Foo1" becomes "Bar11"; /s is needed to reach
			// sub/r.txt.
			this.Run( "*.txt", @"Foo(\d)", "/r=Bar$1$1", "/s" );
			Process.Start( "chattr", "-i locked.txt" ).WaitForExit();

			Assert.Equal( 0, this.m_exitCode );
			Assert.Equal( "key=Bar11;", File.ReadAllText( "r.txt" ) );
			Assert.Equal( "Bar22", File.ReadAllText( Path.Combine( "sub", "r.txt" ) ) );
			Assert.Equal( "Foo3", File.ReadAllText( "locked.txt" ) );
			Assert.Equal( untouched, File.ReadAllBytes( "a.txt" ) );
		}

		[Theory]
		[InlineData( "Must specify regex pattern.", "*.txt" )]
		[InlineData( "Unrecognized command line argument: /x", "*.txt", "world", "/x" )]
		public void BadArgumentsShowMessageAndUsage( string message, params string[] args )
		{
			// The message must be followed directly by the usage text, and the exit code is 1.
			string output = this.Run( args );

			Assert.Equal( 1, this.m_exitCode );
			Assert.Contains( message + Environment.NewLine + "Usage: ", output );
		}

		[Fact]
		public void ConfigFileSetsDefaults()
		{
			string app = Path.Combine( this.m_root, "app" );
			Directory.CreateDirectory( app );
			// The config is read from the file beside the executable, so the copy runs as its own
			// process instead of the test host; DoRecursion there yields 2, 2, 2 without /s.
			File.Copy( typeof( Global ).Assembly.Location, Path.Combine( app, "Rsar.exe" ) );
			File.WriteAllText( Path.Combine( app, "Rsar.exe.config" ),
				"<configuration><appSettings><add key=\"DoRecursion\" value=\"true\" /></appSettings></configuration>" );

			ProcessStartInfo start = new ProcessStartInfo( "mono", "app/Rsar.exe *.txt Hello" );
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			using( Process rsar = Process.Start( start ) )
			{
				// Output is read to the end before waiting, so the child cannot block on a full
				// pipe.
				string output = rsar.StandardOutput.ReadToEnd();
				rsar.WaitForExit();

				Assert.Equal( 0, rsar.ExitCode );
				Assert.Contains( Totals( 2, 2, 2 ), output );
			}
		}

		[Fact]
		public void DialogRunsSearchAndRemembersEntries()
		{
			// Mono keeps isolated storage under XDG_CONFIG_HOME, so the user's own entries stay.
			Environment.SetEnvironmentVariable( "XDG_CONFIG_HOME", this.m_root );
			// Declared null first so the delegate can unhook itself and fire only once, after Run
			// with no arguments has shown the dialog.
			EventHandler answer = null;
			answer = delegate
			{
				Application.Idle -= answer;
				Form dialog = Application.OpenForms[0];
				dialog.Controls["textboxFilespec"].Text = "*.txt";
				dialog.Controls["textboxPattern"].Text = "HELLO";
				((CheckBox) dialog.Controls["groupBox1"].Controls["checkboxIgnoreCase"]).Checked = true;
				((CheckBox) dialog.Controls["checkboxReplacement"]).Checked = true;
				dialog.Controls["textboxReplacement"].Text = "Bye";
				((Button) dialog.Controls["buttonOK"]).PerformClick();
			};
			Application.Idle += answer;

			string output = this.Run();

			Assert.Equal( 0, this.m_exitCode );
			Assert.Contains( String.Format( "Searching directory \"{0}\", files \"*.txt\", for pattern \"HELLO\" (options: IgnoreCase, Replacement pattern: Bye)", this.m_root ), output );
			Assert.Contains( Totals( 1, 1, 1 ), output );
			// Ignore case lets "HELLO" match "Hello", which is replaced by "Bye".
			Assert.StartsWith( "Bye world", File.ReadAllText( "a.txt" ) );
			// A fresh dialog showing the last filespec and pattern proves the entries were stored
			// when OK was clicked.
			using( PromptForArgs next = new PromptForArgs( new Options() ) )
			{
				Assert.Equal( "*.txt", next.Controls["textboxFilespec"].Text );
				Assert.Equal( "HELLO", next.Controls["textboxPattern"].Text );
			}
		}
		#endregion

		#region parsing and excerpts
		[Fact]
		public void ParseSplitsFilespecReadsSignsAndFillsDefaults()
		{
			Options options = new Options();
			// The path is split into directory and pattern; "/i-" comes after "/i", and the later
			// switch wins.
			CommandLine.Parse( new string[] { "src/*.cs", "x", "/s+", "/i", "/i-" }, options );
			Assert.Equal( "src", options.BaseDirectory );
			Assert.Equal( "*.cs", options.FilePattern );
			Assert.True( options.DoRecursion );
			Assert.False( options.RegexIgnoreCase );

			options = new Options();
			// With no directory part the base is the current directory and the whole argument is
			// the pattern.
			CommandLine.Parse( new string[] { "x", "y" }, options );
			Assert.Equal( this.m_root, options.BaseDirectory );
			Assert.Equal( "x", options.FilePattern );

			options = new Options();
			CommandLine.Parse( new string[] { "src" + Path.DirectorySeparatorChar, "y" }, options );
			// A trailing separator leaves no pattern, which defaults to "*".
			Assert.Equal( "*", options.FilePattern );
		}

		/// <summary>
		/// Drives FileVisitor directly, skipping argument parsing and the totals.
		/// </summary>
		private string Visit( string contents, string pattern, ushort width )
		{
			File.WriteAllText( "v.txt", contents );
			FileVisitor visitor = new FileVisitor();
			visitor.UserRegex = new Regex( pattern, RegexOptions.Multiline );
			visitor.OutputWidth = width;
			return Capture( delegate { visitor.VisitFile( "v.txt" ); } );
		}

		[Fact]
		public void LineAndColumnCountFromOneAcrossCrLf()
		{
			// The lines are "x first", "ab x", "" and "  x"; each CRLF counts as one break and the
			// empty third line still counts.
			string output = this.Visit( "x first\r\nab x\r\n\r\n  x", "x", 78 );

			Assert.Contains( "v.txt(1,1): ", output );
			Assert.Contains( "v.txt(2,4): ", output );
			Assert.Contains( "v.txt(4,3): ", output );
		}

		[Fact]
		public void WindowNearEitherEndKeepsFullWidth()
		{
			// The text is 200 characters long; near either end the window slides inward, so it
			// stays 20 wide: "M" plus 19 'a's, and 19 'a's plus "N".
			string output = this.Visit( "M" + new string( 'a', 198 ) + "N", "M|N", 20 );

			Assert.Contains( Environment.NewLine + "M" + new string( 'a', 19 ) + Environment.NewLine, output );
			Assert.Contains( Environment.NewLine + new string( 'a', 19 ) + "N" + Environment.NewLine, output );
		}
		#endregion
	}
}
