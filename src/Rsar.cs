/*
 * Runs a regex search, with optional replacement, over the files of a directory tree. Main builds
 * an Options from config, then fills in the rest either from command-line arguments through
 * CommandLine.Parse or, when there are none, from the PromptForArgs dialog. Both paths write into
 * the same shared static Options. MainImpl then expands the optional shorthand tokens, compiles
 * the regex and hands a FileVisitor object's VisitFile callback to DirectoryTraverser for a
 * breadth-first walk, printing totals at the end. Argument errors are thrown as
 * ApplicationException, which Main turns into a message followed by the usage text.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.IO.IsolatedStorage;

namespace Jaldaren
{
	/// <summary>
	/// Contains common methods and members.
	/// </summary>
	class CommandLine
	{
		private CommandLine() { }
		/// <summary>
		/// Writes to standard error and returns 1, which Main passes on as the process exit code.
		/// </summary>
		public static int ShowUsage()
		{
			Console.Error.WriteLine( "Usage: [<filespec> <regex pattern> [/s] [/i] [/l] [/v] [/w=<width>] [/r=<replacement>]]" );
			Console.Error.WriteLine( "   filespec: the pattern of files to search" );
			Console.Error.WriteLine( "   regex pattern: the regular expression to search for" );
			Console.Error.WriteLine( "   /s: recurse Subdirectories" );
			Console.Error.WriteLine( "   /i: Ignore case" );
			Console.Error.WriteLine( "   /l: single-Line semantics ('.' doesn't match newline)" );
			Console.Error.WriteLine( "   /v: emulate Visual Studio's support for :i, :n, :q" );
			Console.Error.WriteLine( "   /w: set line-Wrapping width for output" );
			Console.Error.WriteLine( "   /r: Replace matches with the specified string - USE WITH CAUTION!" );
			return 1;
		}
		public static void Parse( string[] args, Options options )
		{
			// Each argument is either a switch (a slash or dash, one of s, i, l, v, w or r, an
			// optional + or -, and an optional =value) or text that does not start with a slash or
			// dash. For example, "/i-" gives switch "i-", "/w=100" gives switch "w" with value
			// "100", and "*.cs" gives text. Because of this, a regex pattern that begins with "-"
			// or "/" is rejected as an unrecognized argument.
			Regex rx = new Regex( @"^( ([/\-](?<switch>[silvwr][\+\-]?)(=(?<value>.*))?) | (?<text>[^/\-].*) )$",
				RegexOptions.ExplicitCapture | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase );

			foreach( string arg in args )
			{
				if( !rx.IsMatch( arg ) )
				{
					throw new ApplicationException( String.Format( "Unrecognized command line argument: {0}", arg ) );
				}
				Match m = rx.Match( arg );
				// The first text argument is split into directory and file name: "src\*.cs" gives
				// "src" and "*.cs", while "*.cs" gives an empty, non-null directory. The second
				// text argument becomes the regex, and a third throws.
				if( m.Groups["text"].Value != String.Empty )
				{
					if( null == options.FilePattern || null == options.BaseDirectory )
					{
						options.FilePattern = Path.GetFileName( arg );
						options.BaseDirectory = Path.GetDirectoryName( arg );
					}
					else if( null == options.RegexPattern )
					{
						options.RegexPattern = arg;
					}
					else
					{
						throw new ApplicationException( String.Format( "Unrecognized command line argument: {0}", arg ) );
					}
				}
				else if( m.Groups["switch"].Value != String.Empty )
				{
					// The regex accepts upper-case switches too, so the letter is lowered first.
					switch( Char.ToLowerInvariant( m.Groups["switch"].Value[0] ) )
					{
					case 's':
						// A switch is on unless it ends in "-": "/s" and "/s+" set true, while
						// "/s-" sets false.
						options.DoRecursion = !m.Groups["switch"].Value.EndsWith("-");
						break;
					case 'i':
						options.RegexIgnoreCase = !m.Groups["switch"].Value.EndsWith("-");
						break;
					case 'l':
						options.RegexSingleline = !m.Groups["switch"].Value.EndsWith("-");
						break;
					case 'v':
						options.RegexMimicVS = !m.Groups["switch"].Value.EndsWith("-");
						break;
					case 'w':
						// "/w" with no "=value" passes an empty string, and UInt16.Parse then
						// throws FormatException. That exception is not an ApplicationException,
						// so Main prints the full exception instead of the usage text.
						options.OutputWidth = UInt16.Parse( m.Groups["value"].Value );
						break;
					case 'r':
						// "/r" with no value sets the empty string, not null, so MainImpl still
						// treats replacement as on.
						options.ReplacementText = m.Groups["value"].Value;
						break;
					default:
						throw new ApplicationException( String.Format( "Unrecognized command line argument: {0}", arg ) );
					}
				}
			}

			// These checks run after every argument has been read. An empty directory, as from
			// "*.cs", falls back to the current directory, and an empty file name falls back to
			// "*".
			if( String.IsNullOrEmpty( options.RegexPattern )  )
			{
				throw new ApplicationException( "Must specify regex pattern." );
			}
			if( String.IsNullOrEmpty( options.BaseDirectory ) )
			{
				options.BaseDirectory = Environment.CurrentDirectory;
			}
			if( String.IsNullOrEmpty( options.FilePattern ) )
			{
				options.FilePattern = "*";
			}
		}
	}

	/// <summary>
	/// This version prompts for command line arguments.
	/// </summary>
	class PromptForArgs : Form
	{
		#region Windows Form Designer fields
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox textboxFilespec;
		private System.Windows.Forms.CheckBox checkboxRecursion;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.TextBox textboxPattern;
		private System.Windows.Forms.CheckBox checkboxReplacement;
		private System.Windows.Forms.TextBox textboxReplacement;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.CheckBox checkboxIgnoreCase;
		private System.Windows.Forms.CheckBox checkboxSingeline;
		private System.Windows.Forms.CheckBox checkboxMimicVS;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		#endregion

		/// <summary>
		/// This is the caller's Options object, which the OK handler writes into and MainImplGui
		/// reads after the dialog closes.
		/// </summary>
		private Options m_options;

		#region Constructor
		public PromptForArgs( Options options )
		{
			this.InitializeComponent();

			this.Text += string.Format( " (v{0})", this.GetType().Assembly.GetName().Version );

			this.m_options = options;

			// The filespec box starts empty, and InitializeFromIsolatedStorage may then overwrite
			// both it and the pattern box with the saved values. Saved values therefore take
			// precedence over options.RegexPattern.
			this.textboxFilespec.Text = string.Empty;
			this.checkboxRecursion.Checked = options.DoRecursion;
			this.checkboxIgnoreCase.Checked = options.RegexIgnoreCase;
			this.checkboxSingeline.Checked = options.RegexSingleline;
			this.checkboxMimicVS.Checked = options.RegexMimicVS;
			this.textboxPattern.Text = options.RegexPattern;
			this.textboxReplacement.Text = options.ReplacementText;
			// The replacement box stays disabled unless this raises
			// checkboxReplacement_CheckedChanged.
			if( null != options.ReplacementText )
			{
				this.checkboxReplacement.Checked = true;
			}

			this.InitializeFromIsolatedStorage();
		}
		#endregion

		#region isolated storage methods
		private void InitializeFromIsolatedStorage()
		{
			// On first use OpenOrCreate gives an empty file, so Load throws and the empty catch
			// leaves the boxes as they are. A missing node makes InnerText throw on null, which is
			// swallowed the same way, after any earlier box has already been set.
			using( IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly() )
			{
				using( IsolatedStorageFileStream strm = new IsolatedStorageFileStream( "RsarUserSettings.xml", FileMode.OpenOrCreate, store ) )
				{
					XmlDocument doc = new XmlDocument();
					// With no resolver, loading does not fetch external DTDs or entities.
					doc.XmlResolver = null;
					try
					{
						doc.Load( strm );
						this.textboxFilespec.Text = doc.SelectSingleNode( "/UserSettings/LastFilePattern" ).InnerText;
						this.textboxPattern.Text = doc.SelectSingleNode( "/UserSettings/LastRegexPattern" ).InnerText;
					}
					catch( System.Exception )
					{
					}
				}
			}
		}
		private void PersistToIsolatedStorage()
		{
			using( IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForAssembly() )
			{
				// FileMode.Create replaces the whole file each time. Only the filespec and pattern
				// are saved, not the checkboxes or the replacement text.
				using( IsolatedStorageFileStream strm = new IsolatedStorageFileStream( "RsarUserSettings.xml", FileMode.Create, store ) )
				{
					XmlTextWriter wr = new XmlTextWriter( strm, System.Text.Encoding.Default );

					wr.WriteStartDocument();
					wr.WriteStartElement( "UserSettings" );
					wr.WriteStartElement( "LastFilePattern" );
					wr.WriteString( this.textboxFilespec.Text );
					wr.WriteEndElement();
					wr.WriteStartElement( "LastRegexPattern" );
					wr.WriteString( this.textboxPattern.Text );
					wr.WriteEndElement();
					wr.WriteEndElement();
					wr.WriteEndDocument();

					wr.Close();
				}
			}
		}
		#endregion

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.textboxFilespec = new System.Windows.Forms.TextBox();
			this.textboxPattern = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.checkboxRecursion = new System.Windows.Forms.CheckBox();
			this.checkboxIgnoreCase = new System.Windows.Forms.CheckBox();
			this.checkboxSingeline = new System.Windows.Forms.CheckBox();
			this.checkboxMimicVS = new System.Windows.Forms.CheckBox();
			this.textboxReplacement = new System.Windows.Forms.TextBox();
			this.checkboxReplacement = new System.Windows.Forms.CheckBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonOK
			// 
			this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(526, 347);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(71, 24);
			this.buttonOK.TabIndex = 8;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(602, 347);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(72, 24);
			this.buttonCancel.TabIndex = 9;
			this.buttonCancel.Text = "Cancel";
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(8, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(201, 17);
			this.label1.TabIndex = 0;
			this.label1.Text = "&Files to search through:";
			// 
			// textboxFilespec
			// 
			this.textboxFilespec.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.textboxFilespec.Location = new System.Drawing.Point(8, 26);
			this.textboxFilespec.Name = "textboxFilespec";
			this.textboxFilespec.Size = new System.Drawing.Size(668, 20);
			this.textboxFilespec.TabIndex = 1;
			this.textboxFilespec.Text = "textboxFilespec";
			this.textboxFilespec.TextChanged += new System.EventHandler(this.textbox_TextChanged);
			// 
			// textboxPattern
			// 
			this.textboxPattern.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.textboxPattern.Location = new System.Drawing.Point(8, 78);
			this.textboxPattern.Name = "textboxPattern";
			this.textboxPattern.Size = new System.Drawing.Size(668, 20);
			this.textboxPattern.TabIndex = 4;
			this.textboxPattern.Text = "textboxPattern";
			this.textboxPattern.TextChanged += new System.EventHandler(this.textbox_TextChanged);
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 61);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(201, 15);
			this.label2.TabIndex = 3;
			this.label2.Text = "Regex &pattern:";
			// 
			// checkboxRecursion
			// 
			this.checkboxRecursion.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.checkboxRecursion.CheckAlign = System.Drawing.ContentAlignment.TopRight;
			this.checkboxRecursion.Location = new System.Drawing.Point(514, 52);
			this.checkboxRecursion.Name = "checkboxRecursion";
			this.checkboxRecursion.Size = new System.Drawing.Size(162, 17);
			this.checkboxRecursion.TabIndex = 2;
			this.checkboxRecursion.Text = "Recurse &subfolders";
			this.checkboxRecursion.TextAlign = System.Drawing.ContentAlignment.TopRight;
			// 
			// checkboxIgnoreCase
			// 
			this.checkboxIgnoreCase.Location = new System.Drawing.Point(8, 26);
			this.checkboxIgnoreCase.Name = "checkboxIgnoreCase";
			this.checkboxIgnoreCase.Size = new System.Drawing.Size(440, 20);
			this.checkboxIgnoreCase.TabIndex = 0;
			this.checkboxIgnoreCase.Text = "&Ignore case";
			// 
			// checkboxSingeline
			// 
			this.checkboxSingeline.Location = new System.Drawing.Point(8, 43);
			this.checkboxSingeline.Name = "checkboxSingeline";
			this.checkboxSingeline.Size = new System.Drawing.Size(440, 20);
			this.checkboxSingeline.TabIndex = 1;
			this.checkboxSingeline.Text = "Single-&line semantics (ie: \".\" includes the newline char)";
			// 
			// checkboxMimicVS
			// 
			this.checkboxMimicVS.Location = new System.Drawing.Point(8, 61);
			this.checkboxMimicVS.Name = "checkboxMimicVS";
			this.checkboxMimicVS.Size = new System.Drawing.Size(440, 20);
			this.checkboxMimicVS.TabIndex = 2;
			this.checkboxMimicVS.Text = "Mimic &VS (\":i\" for identifier, \":n\" for numeric literal, \":q\" for string literal)";
			// 
			// textboxReplacement
			// 
			this.textboxReplacement.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.textboxReplacement.Enabled = false;
			this.textboxReplacement.Location = new System.Drawing.Point(8, 130);
			this.textboxReplacement.Name = "textboxReplacement";
			this.textboxReplacement.Size = new System.Drawing.Size(668, 20);
			this.textboxReplacement.TabIndex = 6;
			this.textboxReplacement.Text = "textboxReplacement";
			// 
			// checkboxReplacement
			// 
			this.checkboxReplacement.CheckAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkboxReplacement.Location = new System.Drawing.Point(8, 113);
			this.checkboxReplacement.Name = "checkboxReplacement";
			this.checkboxReplacement.Size = new System.Drawing.Size(201, 17);
			this.checkboxReplacement.TabIndex = 5;
			this.checkboxReplacement.Text = "&Replacement string:";
			this.checkboxReplacement.TextAlign = System.Drawing.ContentAlignment.TopLeft;
			this.checkboxReplacement.CheckedChanged += new System.EventHandler(this.checkboxReplacement_CheckedChanged);
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.groupBox1.Controls.Add(this.checkboxIgnoreCase);
			this.groupBox1.Controls.Add(this.checkboxMimicVS);
			this.groupBox1.Controls.Add(this.checkboxSingeline);
			this.groupBox1.Location = new System.Drawing.Point(8, 165);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(668, 94);
			this.groupBox1.TabIndex = 7;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Regex options";
			// 
			// PromptForArgs
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(684, 383);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.checkboxReplacement);
			this.Controls.Add(this.textboxReplacement);
			this.Controls.Add(this.textboxPattern);
			this.Controls.Add(this.textboxFilespec);
			this.Controls.Add(this.checkboxRecursion);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Name = "PromptForArgs";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Regex Search and Rescue";
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		#region event handlers
		/// <summary>
		/// Setting Text in the constructor and during storage loading raises this handler, so OK
		/// starts disabled unless both boxes end up holding text.
		/// </summary>
		private void textbox_TextChanged( object sender, EventArgs e )
		{
			if( this.textboxFilespec.Text.Length == 0 || 0 == this.textboxPattern.Text.Length )
			{
				this.buttonOK.Enabled = false;
				return;
			}
			this.buttonOK.Enabled = true;
		}
		private void checkboxReplacement_CheckedChanged( object sender, EventArgs e )
		{
			this.textboxReplacement.Enabled = this.checkboxReplacement.Checked;
		}
		private void buttonOK_Click( object sender, EventArgs e )
		{
			string filePattern = this.textboxFilespec.Text;
			// "C:\src\*.cs" gives directory "C:\src" and filter "*.cs". A bare "*.cs" gives an
			// empty directory, which falls back to the current directory, and "C:\src\" gives an
			// empty filter, which becomes "*".
			string directory = Path.GetDirectoryName( filePattern );
			string filter = Path.GetFileName( filePattern );

			if( directory.Length > 0 )
			{
				this.m_options.BaseDirectory = directory;
			}
			else
			{
				this.m_options.BaseDirectory = Environment.CurrentDirectory;
			}
			if( filter.Length > 0 )
			{
				this.m_options.FilePattern = filter;
			}
			else
			{
				this.m_options.FilePattern = "*";
			}
			this.m_options.DoRecursion = this.checkboxRecursion.Checked;
			this.m_options.RegexIgnoreCase = this.checkboxIgnoreCase.Checked;
			this.m_options.RegexSingleline = this.checkboxSingeline.Checked;
			this.m_options.RegexMimicVS = this.checkboxMimicVS.Checked;
			this.m_options.RegexPattern = this.textboxPattern.Text;
			// When unchecked, ReplacementText keeps whatever value the Options already held.
			if( this.checkboxReplacement.Checked )
			{
				this.m_options.ReplacementText = this.textboxReplacement.Text;
			}

			this.PersistToIsolatedStorage();
			// Setting DialogResult closes the modal dialog, so ShowDialog in MainImplGui returns
			// OK.
			this.DialogResult = DialogResult.OK;
		}
		#endregion
	}

	/// <summary>
	/// Entry point for the application.
	/// </summary>
	public static class Global
	{
		/// <summary>
		/// Shared by Main and the three MainImpl methods, and filled either by the parser or by the
		/// dialog.
		/// </summary>
		static Options s_options;

		[STAThread]
		public static int Main( string[] args )
		{
			Application.EnableVisualStyles();

			try
			{
				// A bad config value throws FormatException here, which goes to the general
				// handler below.
				s_options = new Options();

				// if user specified cmd line args, respect them
				if( args.Length > 0 )
				{
					return MainImplCmd( args );
				}
				
				// if user did not specify cmd line args, prompt for them
				return MainImplGui();
			}
			catch( ApplicationException ex )
			{
				SafeConsoleColorSetter.SetColor( ConsoleColor.Red );
				Console.Error.WriteLine( ex.Message );
				SafeConsoleColorSetter.ResetColor();
				// Argument errors print the message and then the usage text, and exit with code 1.
				return Jaldaren.CommandLine.ShowUsage();
			}
			catch( Exception ex )
			{
				SafeConsoleColorSetter.SetColor( ConsoleColor.Red );
				Console.Error.WriteLine( ex.ToString() );
				SafeConsoleColorSetter.ResetColor();
				return 1;
			}
			finally
			{
				// Runs on every exit path, so the console is always left in its default colours.
				SafeConsoleColorSetter.ResetColor();
			}
		}

		#region MainImpl
		/// <summary>
		/// Because this is kept as a separate method, the types it uses are resolved when it is
		/// JIT-compiled, inside Main's try block, so a failure there reaches Main's handlers.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int MainImplCmd( string[] args )
		{
			Jaldaren.CommandLine.Parse( args, s_options );
			return MainImpl();
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int MainImplGui()
		{
			PromptForArgs dlgPromptForArgs = new PromptForArgs( s_options );

			// Cancel or closing the window ends the run with exit code 1 and no search.
			if( DialogResult.OK != dlgPromptForArgs.ShowDialog() )
			{
				return 1;
			}

			return MainImpl();
		}
		// Do not inline this method!
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int MainImpl()
		{
			if( null == s_options.FilePattern || null == s_options.RegexPattern )
			{
				throw new ApplicationException( "Please specify at least a pathspec and regex pattern." );
			}

			Console.Write( "Searching directory \"{0}\", files \"{1}\", for pattern \"{2}\" (options: ",
				s_options.BaseDirectory, s_options.FilePattern, s_options.RegexPattern );
			ArrayList options = new ArrayList();
			if( s_options.RegexIgnoreCase )
			{
				options.Add( "IgnoreCase" );
			}
			if( s_options.RegexSingleline )
			{
				options.Add( "Singleline" );
			}
			if( s_options.RegexMimicVS )
			{
				options.Add( "RegexMimicVS" );
			}
			if( null != s_options.ReplacementText )
			{
				options.Add( String.Format( "Replacement pattern: {0}", s_options.ReplacementText ) );
			}
			if( options.Count == 0 )
			{
				options.Add( "none" );
			}
			Console.Write( String.Join( ", ", (string[]) options.ToArray( typeof( string ) ) ) );
			Console.WriteLine( ")" );

			// Expands the shorthand tokens into plain regex before compiling, so they are never
			// seen by the regex engine itself. "::" stands for a literal colon, so it is set aside
			// until the tokens are expanded and "::i" stays a plain ":i".
			if( s_options.RegexMimicVS )
			{
				// For example, "a::ib:i" becomes "a\0ib:i". Only the second ":i" then expands, and
				// "\0" turns back into ":", giving "a:ib" followed by the identifier group. Any
				// NUL character already in the user's pattern also comes out as ":".
				s_options.RegexPattern = s_options.RegexPattern.Replace( "::", "\0" );
				s_options.RegexPattern = s_options.RegexPattern.Replace( ":i", @"(\b[_a-zA-Z][_a-zA-Z0-9]*\b)" );
				s_options.RegexPattern = s_options.RegexPattern.Replace( ":n", @"(\b[0-9]+(\.[0-9]+)?([Ee](\+|-)?[0-9]+)?\b)" );
				s_options.RegexPattern = s_options.RegexPattern.Replace( ":q", @"((@""(""""|[^""])*"")|(""(\\.|[^""\\])*""))" );
				s_options.RegexPattern = s_options.RegexPattern.Replace( "\0", ":" );
			}

			// Multiline is always on, so "^" and "$" match at each line break within a file.
			RegexOptions regexOptions = RegexOptions.Multiline | RegexOptions.Compiled;
			if( s_options.RegexIgnoreCase )
				regexOptions |= RegexOptions.IgnoreCase;
			if( s_options.RegexSingleline )
				regexOptions |= RegexOptions.Singleline;

			// This FileVisitor is the search object, not the traverser's delegate type. Its
			// VisitFile method is wrapped in that delegate on the next line, and its counters are
			// read for the totals.
			FileVisitor crawler = new FileVisitor();
			crawler.UserRegex = new Regex( s_options.RegexPattern, regexOptions );
			crawler.ReplacementText = s_options.ReplacementText;
			crawler.OutputWidth = s_options.OutputWidth;
			Jaldaren.IO.DirectoryTraverser.FileVisitor fileVisitor = new Jaldaren.IO.DirectoryTraverser.FileVisitor( crawler.VisitFile );

			// No directory callback is passed and no exclusion lists are given, so only files are
			// reported.
			Jaldaren.IO.DirectoryTraverser dt = new Jaldaren.IO.DirectoryTraverser( null, fileVisitor );

			// An empty pattern makes the traverser list no subdirectories, which limits the walk
			// to the base directory.
			string subdirPattern = s_options.DoRecursion ? "*" : String.Empty;
			// The traverser catches UnauthorizedAccessException in each directory, prints it in
			// yellow and skips the rest of that directory, while sibling directories are still
			// walked.
			dt.TraverseBreadthFirst( s_options.BaseDirectory, s_options.FilePattern, subdirPattern );

			// Resets the colours so the totals line prints in the console's default colours.
			SafeConsoleColorSetter.ResetColor();
			Console.WriteLine();
			Console.WriteLine( "Total found: {0}    Matching files: {1}    Total files searched: {2}",
				crawler.MatchesFound, crawler.FilesFound, crawler.FilesSearched );

			return 0;
		}
		#endregion
	}
}
