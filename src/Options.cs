/*
 * Holds the settings for one search run. The constructor reads four on/off switches and an output
 * width from the application's config settings, and leaves the base directory, file pattern, regex
 * pattern and replacement text null for the command-line parser or the prompt dialog to fill in
 * later.
 */
using System;
using System.Configuration;

namespace Jaldaren
{
	class Options
	{
		#region data members
		public bool DoRecursion;
		public bool RegexIgnoreCase;
		public bool RegexSingleline;
		public bool RegexMimicVS;
		public UInt16 OutputWidth;

		public string BaseDirectory;
		public string FilePattern;
		public string RegexPattern;
		public string ReplacementText;
		#endregion

		public Options()
		{
			String setting;

			// A missing or empty setting falls back to false, and any other text must parse as a
			// Boolean or the constructor throws FormatException.
			setting = ConfigurationSettings.AppSettings["DoRecursion"];
			if( setting == null || setting == String.Empty )
			{
				this.DoRecursion = false;
			}
			else
			{
				this.DoRecursion = Boolean.Parse( setting );
			}

			setting = ConfigurationSettings.AppSettings["RegexIgnoreCase"];
			if( setting == null || setting == String.Empty )
			{
				this.RegexIgnoreCase = false;
			}
			else
			{
				this.RegexIgnoreCase = Boolean.Parse( setting );
			}

			setting = ConfigurationSettings.AppSettings["RegexSingleline"];
			if( setting == null || setting == String.Empty )
			{
				this.RegexSingleline = false;
			}
			else
			{
				this.RegexSingleline = Boolean.Parse( setting );
			}

			setting = ConfigurationSettings.AppSettings["RegexMimicVS"];
			if( setting == null || setting == String.Empty )
			{
				this.RegexMimicVS = false;
			}
			else
			{
				this.RegexMimicVS = Boolean.Parse( setting );
			}

			// The width defaults to 78, and a value outside 0 to 65535 makes UInt16.Parse throw.
			setting = ConfigurationSettings.AppSettings["OutputWidth"];
			if( setting == null || setting == String.Empty )
			{
				this.OutputWidth = 78;
			}
			else
			{
				this.OutputWidth = UInt16.Parse( setting );
			}

			// Null here means "not given yet", and the parser and MainImpl test these fields
			// against null.
			this.BaseDirectory = null;
			this.FilePattern = null;
			this.RegexPattern = null;
			this.ReplacementText = null;
		}
	}
}
