// Stand-in for the PCLStorage package: the app's files folder and its files, on the local disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PCLStorage
{
	public static class FileSystem
	{
		static string appDataFolder;

		/// <summary>
		/// The app's data folder, as /data/data/&lt;package&gt; is on a device. LocalStorage is its
		/// "files" subfolder (the folder Android gives as Context.FilesDir); the settings file sits
		/// beside it. Set it before the app starts; it defaults to $TALRAREL_DATA, else ~/.talraRel.
		/// </summary>
		public static string AppDataFolder
		{
			get
			{
				if (appDataFolder == null)
				{
					var env = Environment.GetEnvironmentVariable("TALRAREL_DATA");
					appDataFolder = !string.IsNullOrEmpty(env)
						? env
						: System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".talraRel");
				}
				return appDataFolder;
			}
			set { appDataFolder = value; }
		}

		public static IFileSystem Current { get; } = new DiskFileSystem();
	}

	public interface IFileSystem
	{
		IFolder LocalStorage { get; }
		Task<IFile> GetFileFromPathAsync(string path);
		Task<IFolder> GetFolderFromPathAsync(string path);
	}

	public interface IFolder
	{
		string Name { get; }
		string Path { get; }
		Task<ExistenceCheckResult> CheckExistsAsync(string name, CancellationToken cancellationToken = default);
		Task<IFile> GetFileAsync(string name, CancellationToken cancellationToken = default);
		Task<IList<IFile>> GetFilesAsync();
		Task<IFolder> GetFolderAsync(string name);
		Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option);
		Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option);
		Task DeleteAsync();
	}

	public interface IFile
	{
		string Name { get; }
		string Path { get; }
		Task DeleteAsync(CancellationToken cancellationToken = default);
		Task<Stream> OpenAsync(FileAccess fileAccess);
		Task MoveAsync(string newPath, NameCollisionOption collisionOption);
	}

	public enum ExistenceCheckResult
	{
		NotFound,
		FileExists,
		FolderExists
	}

	/// <summary>
	/// Only three options here; PCLStorage's enum also has GenerateUniqueName as its first member,
	/// so the numeric values of these options differ from the package's.
	/// </summary>
	public enum CreationCollisionOption
	{
		ReplaceExisting,
		FailIfExists,
		OpenIfExists
	}

	/// <summary>
	/// PCLStorage also offers GenerateUniqueName and FailIfExists here; this stub can only replace
	/// the target.
	/// </summary>
	public enum NameCollisionOption
	{
		ReplaceExisting
	}

	/// <summary>
	/// PCLStorage also offers Read; this stub has only ReadAndWrite, so every file is opened for
	/// reading and writing.
	/// </summary>
	public enum FileAccess
	{
		ReadAndWrite
	}

	public static class FileExtensions
	{
		public static Task<string> ReadAllTextAsync(this IFile file)
		{
			return File.ReadAllTextAsync(file.Path);
		}
	}

	class DiskFileSystem : IFileSystem
	{
		public IFolder LocalStorage
		{
			get
			{
				var path = System.IO.Path.Combine(FileSystem.AppDataFolder, "files");
				Directory.CreateDirectory(path);
				return new DiskFolder(path);
			}
		}

		public Task<IFile> GetFileFromPathAsync(string path)
		{
			return Task.FromResult<IFile>(File.Exists(path) ? new DiskFile(path) : null);
		}

		public Task<IFolder> GetFolderFromPathAsync(string path)
		{
			return Task.FromResult<IFolder>(Directory.Exists(path) ? new DiskFolder(path) : null);
		}
	}

	class DiskFolder : IFolder
	{
		public DiskFolder(string path)
		{
			Path = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar);
		}

		public string Name => System.IO.Path.GetFileName(Path);

		public string Path { get; }

		string Child(string name) => System.IO.Path.Combine(Path, name);

		public Task<ExistenceCheckResult> CheckExistsAsync(string name, CancellationToken cancellationToken = default)
		{
			var path = Child(name);
			if (File.Exists(path))
				return Task.FromResult(ExistenceCheckResult.FileExists);
			if (Directory.Exists(path))
				return Task.FromResult(ExistenceCheckResult.FolderExists);
			return Task.FromResult(ExistenceCheckResult.NotFound);
		}

		public Task<IFile> GetFileAsync(string name, CancellationToken cancellationToken = default)
		{
			var path = Child(name);
			if (!File.Exists(path))
				throw new FileNotFoundException("File not found: " + path, path);
			return Task.FromResult<IFile>(new DiskFile(path));
		}

		public Task<IList<IFile>> GetFilesAsync()
		{
			// This stub sorts the files by ordinal path; PCLStorage lists them in the order
			// Directory.GetFiles returns them, unsorted.
			IList<IFile> files = Directory.GetFiles(Path).OrderBy(f => f, StringComparer.Ordinal).Select(f => (IFile)new DiskFile(f)).ToList();
			return Task.FromResult(files);
		}

		public Task<IFolder> GetFolderAsync(string name)
		{
			var path = Child(name);
			if (!Directory.Exists(path))
				throw new DirectoryNotFoundException("Folder not found: " + path);
			return Task.FromResult<IFolder>(new DiskFolder(path));
		}

		public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option)
		{
			var path = Child(desiredName);
			if (Directory.Exists(path))
			{
				if (option == CreationCollisionOption.FailIfExists)
					throw new IOException("Folder already exists: " + path);
				if (option == CreationCollisionOption.ReplaceExisting)
					Directory.Delete(path, true);
			}
			Directory.CreateDirectory(path);
			return Task.FromResult<IFolder>(new DiskFolder(path));
		}

		public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option)
		{
			var path = Child(desiredName);
			var exists = File.Exists(path);
			if (exists && option == CreationCollisionOption.FailIfExists)
				throw new IOException("File already exists: " + path);
			if (!exists || option == CreationCollisionOption.ReplaceExisting)
				File.Create(path).Dispose();
			return Task.FromResult<IFile>(new DiskFile(path));
		}

		public Task DeleteAsync()
		{
			if (!Directory.Exists(Path))
				throw new DirectoryNotFoundException("Folder not found: " + Path);
			Directory.Delete(Path, true);
			return Task.CompletedTask;
		}
	}

	class DiskFile : IFile
	{
		public DiskFile(string path)
		{
			Path = System.IO.Path.GetFullPath(path);
		}

		public string Name => System.IO.Path.GetFileName(Path);

		public string Path { get; private set; }

		public Task DeleteAsync(CancellationToken cancellationToken = default)
		{
			if (!File.Exists(Path))
				throw new FileNotFoundException("File not found: " + Path, Path);
			File.Delete(Path);
			return Task.CompletedTask;
		}

		public Task<Stream> OpenAsync(FileAccess fileAccess)
		{
			if (!File.Exists(Path))
				throw new FileNotFoundException("File not found: " + Path, Path);
			return Task.FromResult<Stream>(new FileStream(Path, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete));
		}

		public Task MoveAsync(string newPath, NameCollisionOption collisionOption)
		{
			var target = System.IO.Path.GetFullPath(newPath);
			File.Move(Path, target, collisionOption == NameCollisionOption.ReplaceExisting);
			Path = target;
			return Task.CompletedTask;
		}
	}
}
