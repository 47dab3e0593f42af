using System;

namespace Jaldaren
{
	static class SafeConsoleColorSetter
	{
		/// <summary>
		/// Captured once, when the class is first used, so later changes by other code are not seen
		/// as the default.
		/// </summary>
		private static ConsoleColor s_defaultForeground = Console.ForegroundColor;
		private static ConsoleColor s_defaultBackground = Console.BackgroundColor;

		/// <summary>
		/// Ensures that the foreground and background colors are not the same, and that
		/// the desired background is not the same as the default console background.  Makes
		/// adustments to preserve contrast ratio in the case they are the same.
		/// </summary>
		public static void SetColor( ConsoleColor foreground, ConsoleColor background )
		{
			// XOR with 0x8 toggles the bright bit of the 16-colour palette, e.g. Black (0) becomes
			// DarkGray (8) and Blue (9) becomes DarkBlue (1).
			if( background == s_defaultBackground )
			{
				int b = (int) background;
				b ^= 0x8;
				background = (ConsoleColor) b;
			}
			// Checked after the background may have been flipped, so it compares against the
			// background actually applied.
			if( foreground == background )
			{
				int f = (int) foreground;
				f ^= 0x8;
				foreground = (ConsoleColor) f;
			}

			Console.ForegroundColor = foreground;
			Console.BackgroundColor = background;
		}
		/// <summary>
		/// Ensures that the desired foreground is not the same as the default console
		/// background.  Makes adustments to preserve contrast ratio in the case they are the same.
		/// </summary>
		public static void SetColor( ConsoleColor foreground )
		{
			// Only the default background is compared, not the current one, since this overload
			// leaves the background alone.
			if( foreground == s_defaultBackground )
			{
				int f = (int) foreground;
				f ^= 0x8;
				foreground = (ConsoleColor) f;
			}

			Console.ForegroundColor = foreground;
		}
		/// <summary>
		/// Merely resets the console color.
		/// </summary>
		public static void ResetColor()
		{
			Console.ResetColor();
		}
	}
}
