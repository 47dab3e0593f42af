using System;
using System.IO;
using System.Collections.Generic;

namespace Jaldaren.IO
{
	/// <summary>
	/// Traverses a file system directory structure.
	/// </summary>
	internal class DirectoryTraverser
	{
		#region delegate definitions
		/// <summary>
		/// Receives the directory path as returned by Directory.GetDirectories, so it is rooted
		/// only if the base directory passed in was rooted.
		/// </summary>
		public delegate void DirectoryVisitor( string relpath );
		/// <summary>
		/// Receives the file path as returned by Directory.GetFiles, which includes the base
		/// directory, not just the file name.
		/// </summary>
		public delegate void FileVisitor( string relpath );
		#endregion

		#region data members
		private string[] excludeFiles;
		private string[] excludeDirectories;
		private DirectoryVisitor onDirectory = null;
		private FileVisitor onFile = null;
		#endregion

		#region constructors
		/// <summary>
		/// Instance constructor
		/// </summary>
		/// <param name="onDirectory">The delegate object to handle directories.</param>
		/// <param name="onFile">The delegate object to handle files.</param>
		/// <param name="excludeFiles">List of file patterns we should not care about.</param>
		/// <param name="excludeDirectories">List of directory patterns we should not care about.</param>
		public DirectoryTraverser( DirectoryVisitor onDirectory, FileVisitor onFile,
			string[] excludeFiles, string[] excludeDirectories )
		{
			// Either exclude list may be null, meaning nothing is excluded at that level.
			this.excludeDirectories = excludeDirectories;
			this.excludeFiles = excludeFiles;
			this.onDirectory = onDirectory;
			this.onFile = onFile;
		}
		/// <summary>
		/// Instance constructor
		/// </summary>
		/// <param name="onDirectory">The delegate object to handle directories.</param>
		/// <param name="onFile">The delegate object to handle files.</param>
		public DirectoryTraverser( DirectoryVisitor onDirectory, FileVisitor onFile )
			: this( onDirectory, onFile, null, null )
		{
		}
		#endregion

		#region TraverseBreadthFirst methods
		/// <summary>
		/// Traverses a directory structure breadth-first from a base directory.  Supports specifying
		/// the directory and file patterns used to filtering.  One can call this method directly or
		/// indirectly (the most convenient methods use breadth-first, so the usefulness of having
		/// this method is marginal. I've only implemented it because having both depth-first and
		/// breadth-first is how I'm accustomed to using this functionality.
		/// </summary>
		public void TraverseBreadthFirst( string baseDirectory, string filePattern, string directoryPattern )
		{
			// The catch covers this call only, so a denied directory skips its remaining work
			// while sibling and parent directories carry on.
			try
			{
				// The directory callback runs before any of its files or subdirectories are
				// visited.
				if( null != this.onDirectory )
				{
					this.onDirectory( baseDirectory );
				}

				// With no file callback the file listing is skipped entirely, but subdirectories
				// are still walked.
				if( null != this.onFile )
				{
					// if the user specified that we shouldnt' care about certain files, exclude
					// them while we're building our raw file listing
					List<string> files = new List<string>(
						Directory.GetFiles( baseDirectory, filePattern )
						);

					// Exclusion re-runs each exclude pattern against the same directory and
					// removes the resulting paths by exact string, so both listings must build
					// paths the same way for Remove to find them.
					if( this.excludeFiles != null )
					{
						foreach( string exclude in this.excludeFiles )
						{
							string[] excludeFileNames = Directory.GetFiles( baseDirectory, exclude );

							foreach( string excludeFileName in excludeFileNames )
							{
								// List.Remove drops only the first equal entry and ignores paths
								// that are not in the list, so overlapping exclude patterns are
								// harmless.
								files.Remove( excludeFileName );
							}
						}
					}

					foreach( string file in files )
					{
						this.onFile( file );
					}
				}

				// An empty directory pattern yields no subdirectories, which is how the caller
				// turns recursion off.
				List<string> subdirs = new List<string>( String.Empty == directoryPattern ? new string[0] :
					Directory.GetDirectories( baseDirectory, directoryPattern ) );

				if( this.excludeDirectories != null )
				{
					foreach( string exclude in this.excludeDirectories )
					{
						string[] excludeDirectoryNames = Directory.GetDirectories( baseDirectory, exclude );

						foreach( string excludeDirectoryName in excludeDirectoryNames )
						{
							subdirs.Remove( excludeDirectoryName );
						}
					}
				}

				// Each directory's files are handled before any subdirectory is entered, so output
				// for a folder is never split by its children.
				foreach( string subdir in subdirs )
				{
					this.TraverseBreadthFirst( subdir, filePattern, directoryPattern );
				}
			}
			catch( UnauthorizedAccessException ex )
			{
				SafeConsoleColorSetter.SetColor( ConsoleColor.Yellow );
				Console.Error.WriteLine( ex.Message );
				SafeConsoleColorSetter.ResetColor();
			}
		}
		/// <summary>
		/// Breadth-first traversal with the default directory pattern of '*'.
		/// </summary>
		public void TraverseBreadthFirst( string baseDirectory, string filePattern )
		{
			this.TraverseBreadthFirst( baseDirectory, filePattern, "*" );
		}
		/// <summary>
		/// Breadth-first traversal with the default directory pattern of '*' and default file filter of '*'.
		/// </summary>
		public void TraverseBreadthFirst( string baseDirectory )
		{
			this.TraverseBreadthFirst( baseDirectory, "*", "*" );
		}
		#endregion
		#region TraverseDepthFirst methods
		/// <summary>
		/// Same filtering as the breadth-first walk, but subdirectories are fully processed before
		/// this directory's files.
		/// </summary>
		public void TraverseDepthFirst( string baseDirectory, string filePattern, string directoryPattern )
		{
			try
			{
				if( null != this.onDirectory )
				{
					this.onDirectory( baseDirectory );
				}

				List<string> subdirs = new List<string>( String.Empty == directoryPattern ? new string[0] :
					Directory.GetDirectories( baseDirectory, directoryPattern ) );

				if( this.excludeDirectories != null )
				{
					foreach( string exclude in this.excludeDirectories )
					{
						string[] excludeDirectoryNames = Directory.GetDirectories( baseDirectory, exclude );

						foreach( string excludeDirectoryName in excludeDirectoryNames )
						{
							subdirs.Remove( excludeDirectoryName );
						}
					}
				}

				// Recursing before the file loop means an access error in a subdirectory is caught
				// inside that call and does not stop these files.
				foreach( string subdir in subdirs )
				{
					this.TraverseDepthFirst( subdir, filePattern, directoryPattern );
				}

				// Reached only after every subdirectory has returned, so files are reported
				// deepest-first.
				if( null != this.onFile )
				{
					// if the user specified that we shouldnt' care about certain files, exclude
					// them while we're building our raw file listing
					List<string> files = new List<string>(
						Directory.GetFiles( baseDirectory, filePattern )
						);

					if( this.excludeFiles != null )
					{
						foreach( string exclude in this.excludeFiles )
						{
							string[] excludeFileNames = Directory.GetFiles( baseDirectory, exclude );

							foreach( string excludeFileName in excludeFileNames )
							{
								files.Remove( excludeFileName );
							}
						}
					}

					foreach( string file in files )
					{
						this.onFile( file );
					}
				}
			}
			catch( UnauthorizedAccessException ex )
			{
				SafeConsoleColorSetter.SetColor( ConsoleColor.Yellow );
				Console.Error.WriteLine( ex.Message );
				SafeConsoleColorSetter.ResetColor();
			}
		}
		public void TraverseDepthFirst( string baseDirectory, string filePattern )
		{
			this.TraverseDepthFirst( baseDirectory, filePattern, "*" );
		}
		public void TraverseDepthFirst( string baseDirectory )
		{
			this.TraverseDepthFirst( baseDirectory, "*", "*" );
		}
		#endregion
	}
}
