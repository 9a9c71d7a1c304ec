/*
 * Writes log entries to a Win32 console window, using an existing console or allocating one when
 * constructed and freeing it in Cleanup. Each entry passes the level filter in Log, is formatted
 * by ConstructLog into optional time, level and fixed-width channel columns, and is printed by
 * OutputOneLine. OutputOneLine colors error rows and recycles the screen buffer once the cursor
 * passes a row limit. When Win32.Enabled is false at construction, no console is set up and Log,
 * LogException and Cleanup return at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace Melvezo
{
	public class ConsoleLogOutput : Logger.IOutput
	{
		/// <summary>
		/// Captured once from Win32.Enabled in the constructor and never changed afterwards.
		/// </summary>
		private bool enabled;
		public bool PrintTimestamp;
		public bool PrintLevel;
		public bool PrintChannel;

		private Stream outStream;
		private StreamWriter writer;

		private int bufferWidth;
		private int windowHeight;
		/// <summary>
		/// Row at which OutputOneLine copies the lower half of the region to the top. CreateConsole
		/// sets it to 150, so rows 75 to 149 are copied to rows 0 to 74.
		/// </summary>
		private int scrollThreshold;

		private int printChannelColumnSize = 12;
		/// <summary>
		/// Changing the width clears the channel cache, so channel text cached at the old width is
		/// rebuilt and the columns stay aligned.
		/// </summary>
		public int PrintChannelColumnSize
		{
			get { return printChannelColumnSize; }
			set
			{
				printChannelColumnSize = value;
				ResetChannelString();
			}
		}
		public LogLevel Level;

		/// <summary>
		/// Maps channel objects to their padded or truncated column text. The entry keyed by
		/// Null.Value is a blank column of the current width.
		/// </summary>
		private Dictionary<object, string> channelToString = new Dictionary<object, string>();
		/// <summary>
		/// Reused by ConstructLog and emptied at the start of each call.
		/// </summary>
		private StringBuilder sb = new StringBuilder();

		public ConsoleLogOutput()
		{
			enabled = Win32.Enabled;
			ResetChannelString();
			CreateConsole();
		}

		public static ConsoleLogOutput Register()
		{
			var output = new ConsoleLogOutput();
			GameSystem.Logger.AddOutput( output );
			return output;
		}

		/// <summary>
		/// Entries below Level are dropped. Critical entries are followed by their stack trace, one
		/// indented row per non-empty line, on the error background.
		/// </summary>
		public void Log( LogSource source, LogLevel level, DateTime ts, object channel, string message, string stacktrace )
		{
			if( !enabled )
				return;

			if( level < Level )
				return;

			OutputOneLine( ConstructLog( level, channel, message ), level );

			if( level == LogLevel.Critical )
			{
				var stackTraceLines = stacktrace.Split( Separator.LINE_SEPARATORS, StringSplitOptions.RemoveEmptyEntries );
				foreach( var elem in stackTraceLines )
				{
					Console.Write( "  " );
					OutputOneLine( elem, LogLevel.Error );
				}
			}
		}

		/// <summary>
		/// Exceptions bypass the Level filter. Every non-empty line of the exception text becomes
		/// its own row on the error background.
		/// </summary>
		public void LogException( LogSource source, DateTime ts, object channel, Exception e )
		{
			if( !enabled )
				return;

			var st = e.ToString();
			var lines = st.Split( Separator.LINE_SEPARATORS, StringSplitOptions.RemoveEmptyEntries );

			foreach( var elem in lines )
			{
				OutputOneLine( elem, LogLevel.Error );
			}
		}


		/// <summary>
		/// Closes the writer before its underlying stream, then frees the console if a console
		/// window is attached.
		/// </summary>
		public void Cleanup()
		{
			if( !enabled )
				return;

			writer.Close();
			writer = null;
			outStream.Close();
			outStream = null;

			DestroyConsole();
		}

		public void Clear()
		{
			Console.Clear();
		}

		private void ResetChannelString()
		{
			channelToString.Clear();
			channelToString.Add( Null.Value, string.Empty.PadRight( printChannelColumnSize, ' ' ) );
		}

		/// <summary>
		/// Builds one row from the enabled columns in the fixed order time, level, channel,
		/// message, each column followed by a space. The time comes from DateTime.Now at
		/// formatting, not from the entry's timestamp, and is written as
		/// hours:minutes:seconds:milliseconds, e.g. 09:05:03:042.
		/// </summary>
		private string ConstructLog( LogLevel level, object channel, string log )
		{
			sb.Length = 0;

			if( PrintTimestamp )
			{
				var now = DateTime.Now.TimeOfDay;
				sb.Append( now.Hours.ToString( "00" ) );
				sb.Append( ':' );
				sb.Append( now.Minutes.ToString( "00" ) );
				sb.Append( ':' );
				sb.Append( now.Seconds.ToString( "00" ) );
				sb.Append( ':' );
				sb.Append( now.Milliseconds.ToString( "000" ) );
				sb.Append( ' ' );
			}

			if( PrintLevel )
			{
				sb.Append( Logger.LevelToChar( level ) );
				sb.Append( ' ' );
			}

			if( PrintChannel )
			{
				// A channel seen for the first time is formatted once and cached. With the default
				// width 12, "Net" becomes "Net" plus nine spaces and "Rendering.Pipeline" becomes
				// "Rendering.Pi".
				var channelStr = channelToString.GetOrDefault( channel );
				if( channelStr == null )
				{
					channelStr = channel.ToString();
					if( channelStr.Length > printChannelColumnSize )
					{
						channelStr = channelStr.Substring( 0, printChannelColumnSize );
					}
					if( channelStr.Length < printChannelColumnSize )
					{
						channelStr = channelStr.PadRight( printChannelColumnSize );
					}
					channelToString.Add( channel, channelStr );
				}

				sb.Append( channelStr );
				sb.Append( ' ' );
			}
			sb.Append( log );
			return sb.ToString();
		}

		/// <summary>
		/// Prints a line starting at the cursor, then moves the cursor to column 0 of the row after
		/// the one the text ended on, so a wrapped line advances by all the rows it used.
		/// </summary>
		private void OutputOneLine( string line, LogLevel level )
		{
			var lastScreenLine = Console.CursorTop;
			if( scrollThreshold <= lastScreenLine )
			{
				// NOTE : 화면 비움
				Console.MoveBufferArea( 0, scrollThreshold / 2, bufferWidth, scrollThreshold / 2, 0, 0 );
				// The cursor is first placed windowHeight rows above the resume row and then on
				// the resume row itself, the first row after the copied block.
				Console.SetCursorPosition( 0, scrollThreshold / 2 - windowHeight );
				Console.SetCursorPosition( 0, scrollThreshold / 2 );
			}

			// The background color stays set on the console, so it is set before every write: dark
			// red for Error and above, black otherwise.
			Console.BackgroundColor = level >= LogLevel.Error ? ConsoleColor.DarkRed : ConsoleColor.Black;
			Console.Write( line );

			lastScreenLine = Console.CursorTop;
			Console.SetCursorPosition( 0, ++lastScreenLine );
		}

		/// <summary>
		/// Reuses the process's console window if it has one. Otherwise it allocates a console and
		/// gives it a title.
		/// </summary>
		private void CreateConsole()
		{
			if( !enabled )
				return;

			var hwndConsole = Win32.GetConsoleWindow();
			if( hwndConsole == IntPtr.Zero )
			{
				Win32.AllocConsole();

				// prevent being closed on Ctrl-C.
				Console.Title = "Log";
				Console.TreatControlCAsInput = true;
			}

			// The same encoding is applied to the console and to the writer on standard output.
			var encoding = Encoding.Default;
			Console.OutputEncoding = encoding;

			outStream = Console.OpenStandardOutput();
			writer = new StreamWriter( outStream, encoding ) { AutoFlush = true };

			// Buffer width and window height are read only here. OutputOneLine keeps using these
			// cached sizes even if the console is resized later.
			bufferWidth = Console.BufferWidth;
			windowHeight = Console.WindowHeight;
			scrollThreshold = 150;
		}

		/// <summary>
		/// Frees the console only when a console window is attached.
		/// </summary>
		private void DestroyConsole()
		{
			if( !enabled )
				return;

			var hwndConsole = Win32.GetConsoleWindow();
			if( hwndConsole == IntPtr.Zero )
				return;

			Win32.FreeConsole();
		}

		/// <summary>
		/// Showing and hiding do nothing when output is disabled or when no console window exists.
		/// </summary>
		private void ShowConsoleWindow()
		{
			if( !enabled )
				return;

			var hwndConsole = Win32.GetConsoleWindow();
			if( hwndConsole == IntPtr.Zero )
				return;

			Win32.ShowWindow( hwndConsole, (int)ShowWindowEnum.Show );
		}

		private void HideConsoleWindow()
		{
			if( !enabled )
				return;

			var hwndConsole = Win32.GetConsoleWindow();
			if( hwndConsole == IntPtr.Zero )
				return;

			Win32.ShowWindow( hwndConsole, (int)ShowWindowEnum.Hide );
		}
	}
}
