using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.Util.Text;

namespace JetBrains.Extension
{
	public static class StreamEx
	{
		/// <summary>
		/// Buffers up to this size are taken from the shared pool; larger reads get a fresh array
		/// that is never pooled.
		/// </summary>
		private const int BufferSize = 100*1024;
		
		/// <summary>
		/// Eight pooled buffers; a ninth concurrent reader gets a fresh array instead of waiting.
		/// </summary>
		private static readonly BufferSlot[] ourBuffers = new BufferSlot[]{
			new BufferSlot(new byte[BufferSize]),
			new BufferSlot(new byte[BufferSize]),
			new BufferSlot(new byte[BufferSize]),
			new BufferSlot(new byte[BufferSize]),
			new BufferSlot(new byte[BufferSize]),
			new BufferSlot(new byte[BufferSize]),
			new BufferSlot(new byte[BufferSize]),
			new BufferSlot(new byte[BufferSize]),
		};
		
		private const uint BOM_UTF8 = 0xefbbbf;
		private const uint BOM_UTF32 = 0x0000feff;
		private const uint BOM_UTF16_BIG = 0x0000feff;
		private const uint BOM_UTF16_LITTLE = 0x0000fffe;
		/// <summary>
		/// Defines BOM marks. Order corresponds to x_BOMS
		/// </summary>
		private static readonly uint[] BOM_MARKS =
			new[] {
				      BOM_UTF16_BIG, BOM_UTF16_LITTLE, BOM_UTF8, BOM_UTF32
			      };
		/// <summary>
		/// Defines encodings which corresponds to BOM marks. Order corresponds to BOMs
		/// </summary>
		private static readonly Encoding[] BOM_ENCODINGS =
			new[]
				{
					Encoding.BigEndianUnicode,
					Encoding.Unicode,
					Encoding.UTF8,
					Encoding.UTF32
				};
		/// <summary>
		/// Defines BOMs lengths. Order corresponds to BOMs
		/// </summary>
		private static readonly int[] BOM_LENGTH = new[] { 2, 2, 3, 4 };
		
		/// <summary>
		/// Defines does BOM appears inside text. Order corresponds to BOMs
		/// </summary>
		private static readonly bool[] APPEARS_IN_TEXT = new[] { false, false, true, false };
		
		private static readonly Regex XML_HEADER = new Regex(
			@"<\?xml[^\?]*\?>",
			RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
		private static readonly Regex ENCODING = new Regex(
			@"encoding\s*=\s*(?<EncodingValue>("""+@"[^""]*"")|('[^']*'))",
			RegexOptions.Compiled);
		/// <summary>
		/// A slot is free when InUse is 0 and taken when it is 1; only Interlocked calls change it,
		/// so two threads never hold the same buffer.
		/// </summary>
		private struct BufferSlot
		{
			public int InUse;
			public byte[] Buffer;


			public BufferSlot(byte[] buffer)
			{
				InUse = 0;
				Buffer = buffer;
			}
		}


		/// <summary>
		/// Read.
		/// </summary>
		/// <param name="stream">The stream (cannot be null).</param>
		/// <param name="buffer">The chunk to fill out.</param>
		/// <returns>Bytes read.</returns>
		public static int Read([NotNull] this Stream stream, [NotNull] byte[] buffer)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			
			if (buffer == null)
				throw new ArgumentNullException("buffer");

			return stream.Read(buffer, 0, buffer.Length);
		}
		
		
		/// <summary>
		/// Stream reader disposing helper.
		/// </summary>
		/// <param name="stream">The stream (cannot be null).</param>
		/// <param name="FRead">The func to use reader.</param>
		public static void StreamReader([NotNull] this Stream stream,
			[NotNull] Action<System.IO.StreamReader> FRead)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			if (FRead == null)
				throw new ArgumentNullException("FRead");

			new System.IO.StreamReader(stream).WithDispose(FRead);
		}


		/// <summary>
		/// Stream writer disposing helper.
		/// </summary>
		/// <param name="stream">The stream (cannot be null).</param>
		/// <param name="FWrite">The func to use writer.</param>
		public static void StreamWriter([NotNull] this Stream stream,
			[NotNull] Action<System.IO.StreamWriter> FWrite)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");
			if (FWrite == null)
				throw new ArgumentNullException("FWrite");

			new System.IO.StreamWriter(stream).WithDispose(FWrite);
		}


		/// <summary>
		/// Write.
		/// </summary>
		/// <param name="stream">The stream (cannot be null).</param>
		/// <param name="buffer">The chunk to write.</param>
		public static void Write([NotNull] this Stream stream, [NotNull] byte[] buffer)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");

			if (buffer == null)
				throw new ArgumentNullException("buffer");

			stream.Write(buffer, 0, buffer.Length);
		}
		
		#region Deflate storage helper
		/// <summary>
		/// Deflates stream and hands decorated stream into writer.
		/// </summary>
		/// <param name="stream">The stream to work with.</param>
		/// <param name="FWriter">The writer to hand stream to.</param>
		public static void DeflateCompress([NotNull] this Stream stream, [NotNull] Action<DeflateStream> FWriter)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");

			if (FWriter == null)
				throw new ArgumentNullException("FWriter");

			using (DeflateStream zip = new DeflateStream(stream, CompressionMode.Compress))
				FWriter(zip);
		}
		
		
		/// <summary>
		/// Inflates stream and hands decorated stream into reader.
		/// </summary>
		/// <param name="stream">The stream to work with.</param>
		/// <param name="FReader">The reader to hand stream to.</param>
		public static void DeflateDecompress([NotNull] this Stream stream, [NotNull] Action<DeflateStream> FReader)
		{
			if (stream == null)
				throw new ArgumentNullException("stream");

			if (FReader == null)
				throw new ArgumentNullException("FReader");

			using (DeflateStream zip = new DeflateStream(stream, CompressionMode.Decompress))
				FReader(zip);
		}
		#endregion
		
		
		/// <summary>
		/// Copies content of one stream to another and flushes output.
		/// </summary>
		/// <param name="input">Input stream.</param>
		/// <param name="output">Output stream.</param>
		/// <param name="chunksize">Chunk size to use for copy. (64kB by default)</param>
		public static void CopyStream([NotNull] this Stream input, [NotNull] Stream output, int chunksize = 64*1024)
		{
			if (input == null)
				throw new ArgumentNullException("input");
			
			if (output == null)
				throw new ArgumentNullException("output");
			
			byte[] buffer = new byte[chunksize];
			int bytesRead;
			while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
				output.Write(buffer, 0, bytesRead);
			
			output.Flush();
		}
		
		
		/// <summary>
		/// Moves the stream position to its beginning.
		/// </summary>
		/// <param name="thіs">Source stream.</param>
		/// <returns>The same stream.</returns>
		[NotNull]
		public static Stream Rewind([NotNull] this Stream thіs)
		{
			if (thіs == null)
				throw new ArgumentNullException("thіs");
			
			thіs.Seek(0, SeekOrigin.Begin);
			return thіs;
		}
		
		
		/// <summary>
		/// Moves the stream position to its beginning and truncates the stream.
		/// </summary>
		/// <param name="thіs">Source stream.</param>
		/// <returns>The same stream.</returns>
		[NotNull]
		public static Stream EraseAndRewind([NotNull] this Stream thіs)
		{
			if (thіs == null)
				throw new ArgumentNullException("thіs");
			
			thіs.Seek(0, SeekOrigin.Begin);
			thіs.SetLength(0);
			return thіs;
		}
		
		
		/// <summary>
		/// Returns the slot index and the buffer, or -1 with a new array sized to the length when
		/// no slot is free or the length exceeds BufferSize. A pooled buffer is longer than the
		/// data, so callers must use the length, not Buffer.Length.
		/// </summary>
		private static Pair<int, byte[]> GetBuffer(long length)
		{
			if (length <= BufferSize)
				for (int i = 0; i < ourBuffers.Length; i++)
					if (Interlocked.CompareExchange(ref ourBuffers[i].InUse, 1, 0) == 0)
						return new Pair<int, byte[]>(i, ourBuffers[i].Buffer);
			
			return new Pair<int, byte[]>(-1, new byte[length]);
		}
		
		
		
		/* Reads a text from a stream, auto-detecting its encoding. */
		public static string ReadTextFromFile(this Stream stream, out Encoding detectedEncoding)
		{
			// The cast limits input to int range, and the single Read call assumes the stream
			// fills the buffer in one pass and is positioned at its start.
			int length = (int)stream.Length;
			Pair<int, byte[]> bufferReservation = GetBuffer(length);
			try
			{
				byte[] bytes = bufferReservation.Second;
				
				stream.Read(bytes, 0, length);
				
				int utf8RelevantPoints = 0;
				int utf8IrrelevantPoints = 0;
				
				// The loop stops one byte short of the end, so a one-byte stream is never checked
				// for a BOM or UTF-8 pairs and falls through to the default encoding.
				for (int i = 0; i < length - 1; i++)
				{
					for (int bomid = 0; bomid < BOM_MARKS.Length; bomid++)
					{
						// Every mark is tried at offset 0; mid-text only marks flagged in
						// APPEARS_IN_TEXT are tried, so a stray UTF-8 BOM inside the data still
						// selects UTF-8.
						if (i == 0 || APPEARS_IN_TEXT[bomid])
						{
							int bomLength = BOM_LENGTH[bomid];
							// This break also skips later, longer marks, so a 4-byte mark is not
							// tried when fewer than 4 bytes remain.
							if (length - i < bomLength)
								break;
							
							uint candidate = 0;
							for (int j = 0; j < bomLength; j++)
								candidate |= (uint)bytes[i + j] << (8 * (bomLength - j - 1));
							
							if (candidate == BOM_MARKS[bomid])
							{
								detectedEncoding = BOM_ENCODINGS[bomid];
								
								return GetText(bytes, length, i, BOM_LENGTH[bomid], detectedEncoding);
							}
						}
					}
					
					// UTF8 detection extension
					if (i > 0)
					{
						if ((bytes[i] & 0xC0) == 0x80)
						{
							// 10xxxxxx is either a first byte of a dual byte character
							// or second byte of any kind of pair or trio - so its really
							// relevant to utf8
							if ((bytes[i - 1] & 0xC0) == 0xC0)
								// set of first bytes of pairs has length over 0x20
								utf8RelevantPoints++;
							else if ((bytes[i - 1] & 0x80) == 0x00)
								// 0xxxxxxx seems to appear in ASCII mostly which is hardly UTF-8
								utf8IrrelevantPoints++;
						}
						else if ((bytes[i - 1] & 0xC0) == 0xC0)
							// on the other hand these bytes in certain type obviously 
							// should be followed by secondsand so might be lead byte to 
							// distinct other than UTF8 encoding(s) - so consider as irrelevant
							utf8IrrelevantPoints++;
					}
				}
				
				// UTF-8 is chosen only with at least one continuation byte after a lead byte and
				// no more irrelevant points than relevant ones; with 3 relevant and 3 irrelevant,
				// UTF-8 still wins.
				if (utf8RelevantPoints > 0 && utf8RelevantPoints >= utf8IrrelevantPoints)
				{
					detectedEncoding = Encoding.UTF8;
					return GetText(bytes, length, 0, 0, detectedEncoding);
				}
				
				// Below this point the text is first decoded with the default encoding so that an
				// XML declaration can be found in it.
				detectedEncoding = EncodingUtil.DefaultEncoding;
				string text = GetText(bytes, length, 0, 0, EncodingUtil.DefaultEncoding);
				#region Analyzed detection for XML files
				// If file is checked to be in basic encoding and it turns to be an XML
				// file - parse it to figure out <?xml encoding=""?> re-reading file 
				// with proper encoding.
				
				Match xmlHeader = XML_HEADER.Match(text);
				if (xmlHeader.Success)
				{
					// PR. xml header parsing
					string encodingAttrs = ENCODING.Match(xmlHeader.Groups[0].Value).Groups["EncodingValue"].Value;
					// The value still includes its quotes, so an empty value of length 2 is
					// skipped and the default encoding kept.
					if (encodingAttrs.Length > 2) // removing quotes or apostrophes to get the name of encoding
					{
						string encodingValue = encodingAttrs.Substring(1, encodingAttrs.Length - 2);
						try
						{
							// PR. ...and detecting encoding by its name
							detectedEncoding = Encoding.GetEncoding(encodingValue);
						}
						catch (ArgumentException)
						{
							// PR. OK, do nothing - unrecognized encoding is quite unlikely
							//     and detectedEncoding is already set to default one.
						}
					}
				}

				// PR. re-read file if encoding is detected to be not a primary one (e.g., from XML)
				if (detectedEncoding != EncodingUtil.DefaultEncoding)
					text = GetText(bytes, length, 0, 0, detectedEncoding);
				#endregion
				
				return text;
			}
			finally
			{
				// Runs on every return path, including the early BOM returns, so a pooled slot is
				// always freed.
				ReleaseBuffer(bufferReservation.First);
			}
		}
		
		/// <summary>
		/// When the mark is at offset 0 it is simply skipped. A mark found later is replaced by one
		/// space, joining the text before and after it.
		/// </summary>
		private static string GetText(byte[] bytes, int length, int bomStart, int bomLength, Encoding encoding)
		{
			if (bomStart == 0)
				return encoding.GetString(bytes, bomLength, length - bomLength);
			
			string text = encoding.GetString(bytes, 0, bomStart);
			text += " ";
			text += encoding.GetString(bytes, bomStart + bomLength, length - bomLength - bomStart);
			return text;
		}
		
		static void ReleaseBuffer(int index)
		{
			// -1 marks a buffer that came from no slot, so there is nothing to release.
			if (index == -1)
				return;
			
			Interlocked.Exchange(ref ourBuffers[index].InUse, 0);
		}
	}
}
