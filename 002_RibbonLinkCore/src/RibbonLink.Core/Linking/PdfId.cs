using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RibbonLink.Core.Linking
{
	/// <summary>
	/// A PDF identifies itself in its trailer's `/ID`: the first half of it is chosen
	/// by whatever wrote the file and is kept through the copies and exports a drawing
	/// passes through, which a file name does not survive.
	/// </summary>
	public static class PdfId
	{
		/// <summary>
		/// How much of the end of the file is read first when looking for `startxref`.
		/// </summary>
		public const int TailBytes = 64 * 1024;

		private const int MaxTailBytes = 1024 * 1024;
		private const int MaxWindowBytes = 16 * 1024 * 1024;
		private const int MaxHops = 16;
		private const int MaxDepth = 256;

		/// <summary>
		/// Follows the sections from the one the file points at through their `/Prev`
		/// links and takes the first half of whatever `/ID` the newest trailer with one
		/// names, which is what a reader reports for a file that has been updated.
		/// `null` when the file is unreadable or names no identifier.
		/// </summary>
		public static string Read(string path)
		{
			try
			{
				using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
					FileShare.ReadWrite | FileShare.Delete))
					return Read(stream);
			}
			catch (Exception)
			{
				return null;
			}
		}

		public static string Read(byte[] bytes)
		{
			using (var stream = new MemoryStream(bytes, false))
				return Read(stream);
		}

		public static string Read(Stream stream)
		{
			var length = stream.Length;
			var window = TailBytes;
			while (true)
			{
				var start = Math.Max(0L, length - window);
				var startxref = LastStartXref(ReadAt(stream, start, (int)(length - start)));
				if (startxref != null)
					return Follow(stream, length, startxref.Value);

				// Some writers leave trailing bytes after the final trailer, so a
				// larger tail is tried before giving up.
				if (start == 0 || window >= MaxTailBytes)
					return null;

				window = MaxTailBytes;
			}
		}

		public static string Hex(byte[] bytes)
		{
			var result = new StringBuilder(bytes.Length * 2);
			foreach (var b in bytes)
				result.Append("0123456789abcdef"[b >> 4]).Append("0123456789abcdef"[b & 0xf]);

			return result.ToString();
		}

		private sealed class Trailer
		{
			public byte[] First { get; set; }
			public long? Prev { get; set; }
		}

		private enum Step
		{
			Done,
			More,
			Bad
		}

		private static string Follow(Stream stream, long length, long startXref)
		{
			var seen = new HashSet<long>();
			long? position = startXref;
			for (var hop = 0; hop < MaxHops; hop++)
			{
				if (position == null || position.Value < 0 || position.Value >= length || !seen.Add(position.Value))
					break;

				var section = SectionAt(stream, length, position.Value);
				if (section == null)
					return null;

				if (section.First != null)
					return section.First.Length == 0 ? null : Hex(section.First);

				position = section.Prev;
			}

			return null;
		}

		/// <summary>
		/// Parses the section at an offset: a classic table followed by its trailer, or
		/// a cross-reference stream object whose dictionary holds the trailer entries.
		/// The window grows while the parse still asks for more bytes, up to a limit.
		/// </summary>
		private static Trailer SectionAt(Stream stream, long length, long pos)
		{
			var head = ReadAt(stream, pos, (int)Math.Min(64, length - pos));
			var index = 0;
			SkipWhite(head, ref index);
			var plain = StartsWith(head, index, "xref");
			if (!plain && ObjectHeaderEnd(head) < 0)
				return null;

			var window = TailBytes;
			while (true)
			{
				var bytes = ReadAt(stream, pos, (int)Math.Min(window, length - pos));
				int start;
				if (plain)
				{
					var trailer = IndexOf(bytes, "trailer");
					if (trailer < 0)
					{
						if (pos + bytes.Length >= length || window >= MaxWindowBytes) return null;
						window *= 4;
						continue;
					}

					start = trailer + "trailer".Length;
				}
				else
					start = ObjectHeaderEnd(bytes);

				Step step;
				var answer = ParseAt(bytes, start, out step);
				if (step != Step.More)
					return answer;

				if (pos + bytes.Length >= length || window >= MaxWindowBytes)
					return null;

				window *= 4;
			}
		}

		private static Trailer ParseAt(byte[] b, int from, out Step step)
		{
			var index = from;
			var trailer = new Trailer();
			if (!SkipWhite(b, ref index))
			{
				step = Step.More;
				return null;
			}

			if (index + 1 >= b.Length)
			{
				step = Step.More;
				return null;
			}

			if (b[index] != '<' || b[index + 1] != '<')
			{
				step = Step.Bad;
				return null;
			}

			step = Dictionary(b, ref index, trailer, true);
			return step == Step.Done ? trailer : null;
		}

		/// <summary>
		/// Reading `/ID` from a token stream rather than by searching for the string
		/// means an occurrence inside a nested dictionary or a string is never mistaken
		/// for the file's own.
		/// </summary>
		private static Step Dictionary(byte[] b, ref int i, Trailer trailer, bool top)
		{
			return Dictionary(b, ref i, trailer, top, 0);
		}

		private static Step Dictionary(byte[] b, ref int i, Trailer trailer, bool top, int depth)
		{
			if (depth > MaxDepth)
				return Step.Bad;

			i += 2;
			while (true)
			{
				if (!SkipWhite(b, ref i) || i + 1 >= b.Length)
					return Step.More;

				if (b[i] == '>')
				{
					if (b[i + 1] != '>')
						return Step.Bad;

					i += 2;
					return Step.Done;
				}

				if (b[i] != '/')
					return Step.Bad;

				var key = Name(b, ref i);
				if (i >= b.Length || !SkipWhite(b, ref i))
					return Step.More;

				Step step;
				if (top && key == "ID" && b[i] == '[')
					step = IdArray(b, ref i, trailer);
				else if (top && key == "Prev")
				{
					long? value;
					step = Integer(b, ref i, out value);
					if (step == Step.Done && value != null)
						trailer.Prev = value;
				}
				else
					step = Value(b, ref i, depth);

				if (step != Step.Done)
					return step;

				// An indirect reference spans several tokens: whatever follows a value
				// up to the next key belongs to it.
				while (true)
				{
					if (!SkipWhite(b, ref i))
						return Step.More;

					if (b[i] == '/' || b[i] == '>')
						break;

					step = Value(b, ref i, depth);
					if (step != Step.Done)
						return step;
				}
			}
		}

		private static Step IdArray(byte[] b, ref int i, Trailer trailer)
		{
			i += 1;
			var items = new List<byte[]>();
			while (true)
			{
				if (!SkipWhite(b, ref i))
					return Step.More;

				if (b[i] == ']')
				{
					i += 1;
					trailer.First = items.Count > 0 ? items[0] : new byte[0];
					return Step.Done;
				}

				if (b[i] == '(' || (b[i] == '<' && i + 1 < b.Length && b[i + 1] != '<'))
				{
					byte[] item;
					var step = b[i] == '(' ? Literal(b, ref i, out item) : HexString(b, ref i, out item);
					if (step != Step.Done)
						return step;

					items.Add(item);
					continue;
				}

				var value = Value(b, ref i, 1);
				if (value != Step.Done)
					return value;
			}
		}

		/// <summary>
		/// Only a value's extent matters here, so containers are not built up. A run of
		/// non-delimiter bytes is a number, a null or a boolean alike.
		/// </summary>
		private static Step Value(byte[] b, ref int i)
		{
			return Value(b, ref i, 0);
		}

		private static Step Value(byte[] b, ref int i, int depth)
		{
			if (depth > MaxDepth)
				return Step.Bad;

			if (!SkipWhite(b, ref i))
				return Step.More;

			switch ((char)b[i])
			{
				case '<':
					if (i + 1 >= b.Length)
						return Step.More;

					if (b[i + 1] != '<')
					{
						byte[] ignored;
						return HexString(b, ref i, out ignored);
					}

					return Dictionary(b, ref i, new Trailer(), false, depth + 1);
				case '[':
					{
						i += 1;
						Step step;
						do
						{
							if (!SkipWhite(b, ref i))
								return Step.More;

							if (b[i] == ']')
							{
								i += 1;
								return Step.Done;
							}

							step = Value(b, ref i, depth + 1);
						} while (step == Step.Done);

						return step;
					}
				case '(':
					{
						byte[] ignored;
						return Literal(b, ref i, out ignored);
					}
				case '/':
					Name(b, ref i);
					return i < b.Length ? Step.Done : Step.More;
				case ')':
				case '>':
				case ']':
				case '{':
				case '}':
					return Step.Bad;
			}

			var start = i;
			while (i < b.Length && !IsWhite(b[i]) && !IsDelimiter(b[i]))
				i += 1;

			if (i == start)
				return Step.Bad;

			return i < b.Length ? Step.Done : Step.More;
		}

		private static Step Integer(byte[] b, ref int i, out long? value)
		{
			value = null;
			var start = i;
			var step = Value(b, ref i);
			long number;
			if (step == Step.Done && b[start] >= '0' && b[start] <= '9'
				&& long.TryParse(Encoding.ASCII.GetString(b, start, i - start), out number))
				value = number;

			return step;
		}

		private static string Name(byte[] b, ref int i)
		{
			var begin = ++i;
			while (i < b.Length && !IsWhite(b[i]) && !IsDelimiter(b[i]))
				i += 1;

			return Encoding.ASCII.GetString(b, begin, i - begin);
		}

		private static Step Literal(byte[] b, ref int i, out byte[] bytes)
		{
			var result = new List<byte>();
			bytes = result.ToArray();
			var depth = 0;
			while (i < b.Length)
			{
				var c = b[i++];
				if (c == '(')
				{
					depth += 1;
					if (depth > 1) result.Add(c);
					continue;
				}

				if (c == ')')
				{
					depth -= 1;
					if (depth == 0)
					{
						bytes = result.ToArray();
						return Step.Done;
					}

					result.Add(c);
					continue;
				}

				if (c != '\\')
				{
					result.Add(c);
					continue;
				}

				if (i >= b.Length)
					return Step.More;

				var escaped = b[i++];
				switch ((char)escaped)
				{
					case '\n':
						break;
					case 'n': result.Add((byte)'\n'); break;
					case 'r': result.Add((byte)'\r'); break;
					case 't': result.Add((byte)'\t'); break;
					case 'b': result.Add((byte)'\b'); break;
					case 'f': result.Add((byte)'\f'); break;
					case '\r':
						if (i < b.Length && b[i] == '\n') i += 1;
						break;
					default:
						if (escaped >= '0' && escaped <= '7')
						{
							var code = escaped - '0';
							for (var digits = 0; digits < 2 && i < b.Length && b[i] >= '0' && b[i] <= '7'; digits++)
								code = code * 8 + (b[i++] - '0');
							result.Add((byte)(code & 0xff));
						}
						else
							result.Add(escaped);

						break;
				}
			}

			return Step.More;
		}

		private static Step HexString(byte[] b, ref int i, out byte[] bytes)
		{
			var result = new List<byte>();
			bytes = result.ToArray();
			i += 1;
			var pending = -1;
			while (i < b.Length)
			{
				var c = b[i++];
				if (c == '>')
				{
					if (pending >= 0)
						result.Add((byte)(pending << 4));

					bytes = result.ToArray();
					return Step.Done;
				}

				if (IsWhite(c))
					continue;

				int digit;
				if (c >= '0' && c <= '9') digit = c - '0';
				else if (c >= 'a' && c <= 'f') digit = c - 'a' + 10;
				else if (c >= 'A' && c <= 'F') digit = c - 'A' + 10;
				else return Step.Bad;

				if (pending < 0)
					pending = digit;
				else
				{
					result.Add((byte)((pending << 4) | digit));
					pending = -1;
				}
			}

			return Step.More;
		}

		/// <summary>
		/// The offset written after the last `startxref` in the tail, which is where the
		/// most recent section starts.
		/// </summary>
		private static long? LastStartXref(byte[] tail)
		{
			var at = LastIndexOf(tail, "startxref");
			if (at < 0)
				return null;

			var index = at + "startxref".Length;
			if (!SkipWhite(tail, ref index))
				return null;

			var begin = index;
			while (index < tail.Length && tail[index] >= '0' && tail[index] <= '9')
				index++;

			long value;
			if (index <= begin || !long.TryParse(Encoding.ASCII.GetString(tail, begin, index - begin), out value))
				return null;

			return value;
		}

		/// <summary>
		/// `N M obj`: where the dictionary of an indirect object starts, or `-1`.
		/// </summary>
		private static int ObjectHeaderEnd(byte[] b)
		{
			var index = 0;
			SkipWhite(b, ref index);
			for (int number = 0; number < 2; number++)
			{
				var begin = index;
				while (index < b.Length && b[index] >= '0' && b[index] <= '9')
					index++;

				if (index == begin || !SkipWhite(b, ref index))
					return -1;
			}

			if (!StartsWith(b, index, "obj"))
				return -1;

			return index + 3;
		}

		/// <summary>
		/// Returns `false` when bytes run out, with `i` left where they ended.
		/// </summary>
		private static bool SkipWhite(byte[] b, ref int i)
		{
			while (i < b.Length)
			{
				if (IsWhite(b[i]))
					i += 1;
				else if (b[i] == '%')
				{
					while (i < b.Length && b[i] != '\n' && b[i] != '\r')
						i += 1;
				}
				else
					return true;
			}

			return false;
		}

		private static bool IsWhite(byte c)
		{
			return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32;
		}

		private static bool IsDelimiter(byte c)
		{
			return "()<>[]{}/%".IndexOf((char)c) >= 0;
		}

		private static bool StartsWith(byte[] b, int at, string text)
		{
			if (at < 0 || at + text.Length > b.Length)
				return false;

			for (int k = 0; k < text.Length; k++)
				if (b[at + k] != text[k])
					return false;

			return true;
		}

		private static int IndexOf(byte[] b, string text)
		{
			for (int i = 0; i + text.Length <= b.Length; i++)
				if (StartsWith(b, i, text))
					return i;

			return -1;
		}

		private static int LastIndexOf(byte[] b, string text)
		{
			for (int i = b.Length - text.Length; i >= 0; i--)
				if (StartsWith(b, i, text))
					return i;

			return -1;
		}

		private static byte[] ReadAt(Stream stream, long pos, int count)
		{
			var buffer = new byte[Math.Max(0, count)];
			stream.Seek(pos, SeekOrigin.Begin);
			var read = 0;
			while (read < buffer.Length)
			{
				var n = stream.Read(buffer, read, buffer.Length - read);
				if (n <= 0)
					break;

				read += n;
			}

			if (read < buffer.Length)
				Array.Resize(ref buffer, read);

			return buffer;
		}
	}
}
