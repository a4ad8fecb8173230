// Stand-in for the wizard framework's resource helper, which cannot be had: it unpacks the setup
// archive into a folder under the temp path and copies folder trees.
namespace EPiServer.Install.Wizard
{
	using System.IO;
	using System.IO.Compression;

	public static class ResourceHandler
	{
		/// <summary>Decides, before a file is copied into destDir, whether it is copied.</summary>
		public delegate bool OverwriteDestinationFileDelegate(DirectoryInfo sourceDir, DirectoryInfo destDir, string fileName);

		public static string GetSetupResourcePath(string name)
		{
			return Path.Combine(Path.GetTempPath(), name);
		}

		/// <summary>Extracts the zip into GetSetupResourcePath(name), replacing an earlier copy.</summary>
		public static void DeflateSetupResource(Stream zip, string name, IProgressForm progressForm)
		{
			string path = GetSetupResourcePath(name);
			if (Directory.Exists(path))
				Directory.Delete(path, true);

			using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Read))
				archive.ExtractToDirectory(path);
			progressForm.SetProgress(100, null);
		}

		public static void CopyDirectoryContents(DirectoryInfo from, DirectoryInfo to)
		{
			CopyDirectoryContents(from, to, null);
		}

		/// <summary>Copies the tree, creating folders and overwriting files that the delegate allows.</summary>
		public static void CopyDirectoryContents(DirectoryInfo from, DirectoryInfo to, OverwriteDestinationFileDelegate overwrite)
		{
			to.Create();
			foreach (FileInfo file in from.GetFiles())
			{
				if (overwrite == null || overwrite(from, to, file.Name))
					file.CopyTo(Path.Combine(to.FullName, file.Name), true);
			}
			foreach (DirectoryInfo directory in from.GetDirectories())
				CopyDirectoryContents(directory, new DirectoryInfo(Path.Combine(to.FullName, directory.Name)), overwrite);
		}
	}
}
