// Stand-in for the Windows scripting runtime's FileSystemObject (COM), on System.IO: only the
// members that the program calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Scripting
{
	public class FileSystemObject
	{
		public Folder GetFolder(string folderPath)
		{
			return new Folder(folderPath);
		}
	}

	public class Folder
	{
		private readonly string path;

		public Folder(string path)
		{
			if (!Directory.Exists(path))
			{
				throw new DirectoryNotFoundException("Path not found: " + path);
			}
			this.path = path;
		}

		public List<File> Files
		{
			get { return Directory.GetFiles(path).Select(file => new File(file)).ToList(); }
		}
	}

	public class File
	{
		private readonly string path;

		public File(string path)
		{
			this.path = path;
		}

		public string Name
		{
			get { return Path.GetFileName(path.Replace('\\', '/')); }
		}

		public void Copy(string destination, bool overWriteFiles)
		{
			// Needs a file as destination; the real Copy takes a backslash-ended one as a folder.
			System.IO.File.Copy(path, destination, overWriteFiles);
		}
	}
}
