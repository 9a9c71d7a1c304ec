/*
 * Writes formatted log entries to a text file, one line per entry. Construction ensures the path
 * exists through PathEx.AssurePath and then opens the file. Register can add a timestamp to the
 * file name before it builds the output and adds it to the game logger. Entries get optional time,
 * level and fixed-width channel columns, with the time taken from the entry itself. Each write is
 * flushed only when Immediate is set; otherwise text stays buffered until Flush or Cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Melvezo
{
	public class FileLogOutput : Logger.IOutput
	{
		private StreamWriter writer;
		public readonly bool Immediate;
		public readonly string Path;

		public bool PrintTimestamp;
		public bool PrintLevel;
		public bool PrintChannel;

		private int printChannelColumnSize = 12;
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

		private Dictionary<object, string> channelToString = new Dictionary<object, string>();
		private StringBuilder sb = new StringBuilder();

		public FileLogOutput( string path, bool immediate = false )
		{
			Immediate = immediate;
			Path = path;
			ResetChannelString();

			PathEx.AssurePath( path );
			// StreamWriter with a path creates the file or overwrites an existing one.
			writer = new StreamWriter( path );
			writer.AutoFlush = Immediate;
		}

		public static FileLogOutput Register( string path, bool immediate = false, bool addTimestampToFilename = false )
		{
			// The stamp is a two-digit year, month and day, an underscore, then hour, minute and
			// second, each two digits. It goes between the name and the extension with no
			// separator, so logs/game.log becomes logs/game, the stamp, and .log.
			if( addTimestampToFilename )
			{
				var now = DateTime.Now;
				var timestamp = string.Format(
					"{0:00}{1:00}{2:00}_{3:00}{4:00}{5:00}",
					now.Year % 100, now.Month, now.Day,
					now.Hour, now.Minute, now.Second );

				var dir = System.IO.Path.GetDirectoryName( path );
				var name = System.IO.Path.GetFileNameWithoutExtension( path );
				var ext = System.IO.Path.GetExtension( path );
				path = System.IO.Path.Combine( dir, name + timestamp + ext );
			}

			var output = new FileLogOutput( path, immediate );
			GameSystem.Logger.AddOutput( output );
			return output;
		}

		/// <summary>
		/// Entries below Level are skipped. Critical and above also write the raw stack trace
		/// directly after the line.
		/// </summary>
		public void Log( LogSource source, LogLevel level, DateTime ts, object channel, string message, string stacktrace )
		{
			if( level < Level )
				return;

			message = ConstructLog( level, ts, channel, message );

			writer.Write( message );


			if( level >= LogLevel.Critical )
			{
				writer.Write( stacktrace );
			}
		}

		/// <summary>
		/// Writes the exception text with no level filter and none of the prefix columns.
		/// </summary>
		public void LogException( LogSource source, DateTime ts, object channel, Exception e )
		{
			writer.Write( e.ToString() );
		}

		public void Cleanup()
		{
			writer.Close();
		}

		/// <summary>
		/// Pushes buffered text to the file, which matters when Immediate is false.
		/// </summary>
		public void Flush()
		{
			writer.Flush();
		}

		private void ResetChannelString()
		{
			channelToString.Clear();
			channelToString.Add( Null.Value, string.Empty.PadRight( printChannelColumnSize, ' ' ) );
		}

		/// <summary>
		/// Channel text is cached per channel object, truncated or padded to the column width. For
		/// example, width 12 turns Audio into Audio plus seven spaces. The finished line ends with
		/// the platform newline.
		/// </summary>
		private string ConstructLog( LogLevel level, DateTime ts, object channel, string log )
		{
			sb.Length = 0;

			if( PrintTimestamp )
			{
				// Uses the entry's timestamp ts, formatted as hours:minutes:seconds:milliseconds.
				var now = ts.TimeOfDay;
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
			sb.AppendLine();
			var str = sb.ToString();

			return str;
		}
	}
}
