using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SELVEREN.Printing
{
	/// <summary>
	/// Keeps a map from file name without extension to full path for every file in one folder, and
	/// rebuilds it whenever a file is created or deleted.
	/// </summary>
	public class LabelFileProvider : IDisposable
	{
		private const string _filter = "*.*";

		private readonly FileSystemWatcher _fileSystemWatcher;

		private readonly Dictionary<string, string> _labelFiles;

		/// <summary>
		/// The path must exist, because both the watcher and the first enumeration read it straight
		/// away.
		/// </summary>
		public LabelFileProvider(string path)
		{
			_labelFiles = new Dictionary<string, string>();

			//Watches label folder for changes and updates pick list on the fly.
			_fileSystemWatcher = new FileSystemWatcher(path, _filter);
			// Renames and content changes are not subscribed, so a renamed file keeps its old key
			// until the next create or delete.
			_fileSystemWatcher.Created += FileCreated;
            _fileSystemWatcher.Deleted += FileDeleted;
            _fileSystemWatcher.EnableRaisingEvents = true;

			EnumerateLabelFolder();
		}

		/// <summary>
		/// Returns a snapshot, so a caller's list does not change when the folder does.
		/// </summary>
		public IList<string> ExistingLabels
		{
			get
			{
				lock (_labelFiles)
				{
					return _labelFiles.Keys.ToList();
				}
			}
		}

		public string LabelsFolder => _fileSystemWatcher == null ? 
			string.Empty : 
			_fileSystemWatcher.Path;

		public	string GetLabelFilePath(string name)
		{
			lock (_labelFiles)
			{
				if (_labelFiles.ContainsKey(name))
				{
					return _labelFiles[name];
				}
			}

			return null;
		}

		/// <summary>
		/// Two files that differ only in extension, such as "a.zpl" and "a.txt", produce the same
		/// key, and the one enumerated last is kept.
		/// </summary>
		private void EnumerateLabelFolder()
		{
			lock (_labelFiles)
			{
				_labelFiles.Clear();

				var labels = Directory.EnumerateFiles(_fileSystemWatcher.Path, _filter).ToList();

				foreach (var label in labels)
				{
					var filename = Path.GetFileNameWithoutExtension(label);

					if (filename != null)
					{
						_labelFiles[filename] = label;
					}
				}
			}
		}

		/// <summary>
		/// Watcher events arrive on a thread-pool thread and rebuild the same dictionary the pick
		/// list reads, under the same lock as its readers.
		/// </summary>
		private void FileCreated(object sender, FileSystemEventArgs e)
		{
			EnumerateLabelFolder();
		}

        private void FileDeleted(object sender, FileSystemEventArgs e)
        {
            EnumerateLabelFolder();
        }

		/// <summary>
		/// Stops watching the folder.
		/// </summary>
		public void Dispose()
		{
			_fileSystemWatcher.Dispose();
		}
    }
}
