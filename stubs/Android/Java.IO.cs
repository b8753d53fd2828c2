// Stands in for Java.IO, Java.Nio and Java.Net: File over the host's file system, the byte streams and file channels 001 writes and reads, and content types by file name.
using System;
using System.IO;
using System.Linq;

namespace Java.IO
{
	public class File : Java.Lang.Object
	{
		public static readonly string Separator = "/";
		readonly string path;

		public File(string path) { this.path = path ?? throw new ArgumentNullException(nameof(path)); }
		public File(string parent, string child) { path = Join(parent, child); }
		public File(File parent, string child) { path = Join(parent?.path, child); }
		/// <summary>
		/// An empty parent leaves the child relative here, where Java resolves it against the root
		/// directory; a null child with no parent gives a null path, where Java throws
		/// NullPointerException.
		/// </summary>
		static string Join(string parent, string child) => string.IsNullOrEmpty(parent) ? child : parent.TrimEnd('/') + "/" + child.TrimStart('/');

		public string Path => path;
		public string AbsolutePath => System.IO.Path.GetFullPath(path);
		public string Name => System.IO.Path.GetFileName(path.TrimEnd('/'));
		public string Parent => System.IO.Path.GetDirectoryName(AbsolutePath);
		public File ParentFile => Parent == null ? null : new File(Parent);
		public bool IsDirectory => Directory.Exists(path);
		public bool IsFile => System.IO.File.Exists(path);

		public bool Exists() => IsFile || IsDirectory;
		public long Length() => IsFile ? new FileInfo(path).Length : 0;
		public long LastModified() => Exists() ? new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(path)).ToUnixTimeMilliseconds() : 0;

		public bool Mkdirs()
		{
			if (Exists()) return false;
			Directory.CreateDirectory(path);
			return true;
		}

		public bool CreateNewFile()
		{
			if (Exists()) return false;
			if (Parent != null && !Directory.Exists(Parent)) throw new IOException("No such file or directory");
			using (new FileStream(path, FileMode.CreateNew)) { }
			return true;
		}

		public bool Delete()
		{
			if (IsFile) { System.IO.File.Delete(path); return true; }
			if (IsDirectory && !Directory.EnumerateFileSystemEntries(path).Any()) { Directory.Delete(path); return true; }
			return false;
		}

		public File[] ListFiles() => IsDirectory ? Directory.GetFileSystemEntries(path).OrderBy(p => p, StringComparer.Ordinal).Select(p => new File(p)).ToArray() : null;

		public override string ToString() => path;
		/// <summary>
		/// Two files are equal here when both resolve to the same absolute path, so a relative and
		/// an absolute name of one file are equal, unlike Java, which compares the pathnames as
		/// written.
		/// </summary>
		public override bool Equals(object obj) => obj is File f && f.AbsolutePath == AbsolutePath;
		public override int GetHashCode() => AbsolutePath.GetHashCode();
	}

	public class IOException : Java.Lang.Exception
	{
		public IOException() { }
		public IOException(string message) : base(message) { }
	}

	public class FileNotFoundException : IOException
	{
		public FileNotFoundException(string message) : base(message) { }
	}

	public sealed class FileDescriptor : Java.Lang.Object
	{
		internal FileDescriptor(string path) { Path = path; }
		internal string Path { get; }
	}

	public abstract class OutputStream : Java.Lang.Object
	{
		internal Stream stream;
		public void Write(byte[] buffer) => Write(buffer, 0, buffer.Length);
		public void Write(byte[] buffer, int offset, int count) => stream.Write(buffer, offset, count);
		public void Flush() => stream.Flush();
		public void Close() => stream.Dispose();
		protected override void Dispose(bool disposing) { if (disposing) stream?.Dispose(); }
	}

	public abstract class InputStream : Java.Lang.Object
	{
		internal Stream stream;
		// Returns -1 at the end, as Java does.
		public int Read(byte[] buffer, int offset, int count) { var n = stream.Read(buffer, offset, count); return n == 0 && count > 0 ? -1 : n; }
		public int Read(byte[] buffer) => Read(buffer, 0, buffer.Length);
		public void Close() => stream.Dispose();
		protected override void Dispose(bool disposing) { if (disposing) stream?.Dispose(); }
	}

	public class FileOutputStream : OutputStream
	{
		public FileOutputStream(File file) : this(file.Path) { }
		public FileOutputStream(File file, bool append) { stream = Open(file.Path, append ? FileMode.Append : FileMode.Create, FileAccess.Write); }
		public FileOutputStream(string path) { stream = Open(path, FileMode.Create, FileAccess.Write); }
		public FileOutputStream(FileDescriptor fd) : this(fd.Path) { }
		public Java.Nio.Channels.FileChannel Channel => new Java.Nio.Channels.FileChannel((FileStream)stream);

		internal static FileStream Open(string path, FileMode mode, FileAccess access)
		{
			try { return new FileStream(path, mode, access); }
			catch (System.Exception e) when (e is System.IO.FileNotFoundException || e is DirectoryNotFoundException || e is UnauthorizedAccessException)
			{ throw new FileNotFoundException(path + ": " + e.Message); }
		}
	}

	public class FileInputStream : InputStream
	{
		public FileInputStream(File file) : this(file.Path) { }
		public FileInputStream(string path) { stream = FileOutputStream.Open(path, FileMode.Open, FileAccess.Read); }
		public Java.Nio.Channels.FileChannel Channel => new Java.Nio.Channels.FileChannel((FileStream)stream);
	}
}

namespace Java.Nio
{
	public abstract class Buffer : Java.Lang.Object
	{
		public int Position() => position;
		/// <summary>
		/// There is no range check here, where Java throws IllegalArgumentException for a position
		/// below zero or past the limit.
		/// </summary>
		public Buffer Position(int newPosition) { position = newPosition; return this; }
		public int Remaining() => limit - position;
		internal int position, limit;
	}

	public sealed class ByteBuffer : Buffer
	{
		internal readonly byte[] data;
		internal ByteBuffer(byte[] data) { this.data = data; limit = data.Length; }
		public static ByteBuffer Wrap(byte[] array) => new ByteBuffer(array);
		public ByteBuffer Get(byte[] dst) => Get(dst, 0, dst.Length);
		/// <summary>
		/// Reading past the limit throws ArgumentException from Array.Copy, not Java's
		/// BufferUnderflowException.
		/// </summary>
		public ByteBuffer Get(byte[] dst, int offset, int length) { Array.Copy(data, position, dst, offset, length); position += length; return this; }
	}
}

namespace Java.Nio.Channels.Spi
{
	public abstract class AbstractInterruptibleChannel : Java.Lang.Object
	{
		public void Close() => Dispose();
	}
}

namespace Java.Nio.Channels
{
	public sealed class FileChannel : Spi.AbstractInterruptibleChannel
	{
		readonly FileStream stream;
		internal FileChannel(FileStream stream) { this.stream = stream; }
		public long Size() => stream.Length;

		public long TransferTo(long position, long count, FileChannel target)
		{
			// This moves the source stream's position, where Java's transferTo leaves the source
			// channel's position unchanged.
			stream.Position = position;
			var buffer = new byte[81920];
			long done = 0;
			while (done < count)
			{
				var n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count - done));
				if (n <= 0) break;
				target.stream.Write(buffer, 0, n);
				done += n;
			}
			target.stream.Flush();
			return done;
		}

		protected override void Dispose(bool disposing) { if (disposing) stream.Dispose(); }
	}
}

namespace Java.Net
{
	public static class URLConnection
	{
		public static string GuessContentTypeFromName(string fname)
		{
			switch (System.IO.Path.GetExtension(fname ?? "").ToLowerInvariant())
			{
				case ".jpg": case ".jpeg": return "image/jpeg";
				case ".png": return "image/png";
				case ".gif": return "image/gif";
				case ".mp4": return "video/mp4";
				case ".3gp": return "video/3gpp";
				case ".pdf": return "application/pdf";
				case ".htm": case ".html": return "text/html";
				case ".txt": return "text/plain";
				case ".json": return "application/json";
				case ".csv": return "text/csv";
				default: return null;
			}
		}
	}
}
