/*
 * Manages a versioned file store on disk and saves its list of versions as XML in project.dpdproj.
 * AddVersion stages the new files in current_new and writes xdelta patches from the previous
 * current files into a folder named after the last version. It then swaps current_new into place
 * and records a CRC32, a size and the version name for each file. Path is never serialized: the
 * constructor receives it, and LoadProject sets it from the project file's folder.
 */
using DarkLogger;
using DarkNet20;
using DarkPatcher;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using DarkDiff;
using DarkPath;

namespace DesignerLibrary
{
	[Serializable]
	public class Project
	{
		[XmlAttribute("Name")]
		public string Name;

		[XmlIgnore]
		private string m_Path;

		/// <summary>
		/// Public so that XmlSerializer writes and reads it. AddVersion treats the last entry as
		/// the previous version when it creates patches.
		/// </summary>
		public List<Version> m_Versions = new List<Version>();

		/// <summary>
		/// Saves at once, which creates the project folder and the project file. Any failure is
		/// logged and rethrown as a new exception that does not carry the original as its inner
		/// exception.
		/// </summary>
		public Project(string name, string path)
		{
			try
			{
				Name = name;
				m_Path = path;
				SaveProject(this);
			}
			catch (Exception e)
			{
				DebugLogger.Exception(e);
				throw new Exception("Failed to create new project " + name + " in " + path);
			}
		}

		/// <summary>
		/// XmlSerializer needs this constructor. It leaves m_Path null until LoadProject sets it.
		/// </summary>
		public Project()
		{
		}

		/// <summary>
		/// Returns null when the name is acceptable and a message otherwise. Existing names are
		/// compared ignoring case, so "V1" is rejected if "v1" already exists.
		/// </summary>
		public string IsAllowedVersionName(string versionName)
		{
			if (versionName == null)
			{
				return "Version name cannot be null!";
			}
			if (DarkNet20.System.String.IsNullOrWhiteSpace(versionName))
			{
				return "Version name cannot be null!";
			}
			foreach (char c in System.IO.Path.GetInvalidFileNameChars())
			{
				if (versionName.Contains(c.ToString()))
				{
					return "Version name contains invaild characters '" + c.ToString() + "'";
				}
			}
			foreach (Version version in m_Versions)
			{
				if (version.Name.ToLower() == versionName.ToLower())
				{
					return "There's alredy version with that name!";
				}
			}
			return null;
		}

		/// <summary>
		/// Yields lazily from the live list, so adding a version while the result is being
		/// enumerated makes List throw.
		/// </summary>
		public IEnumerable<Version> GetVersions()
		{
			foreach (Version version in m_Versions)
			{
				yield return version;
			}
		}

		/// <summary>
		/// Returns the spelling that any earlier version already used for a file with the same name
		/// ignoring case, or the input unchanged. For example, "DATA.BIN" becomes "data.bin" if it
		/// was stored that way before, which keeps file names consistent across versions.
		/// </summary>
		private string SearchForName(string name)
		{
			foreach (Version version in m_Versions)
			{
				foreach (VersionFile versionFile in version.Files)
				{
					if (versionFile.Name.ToLower() == name.ToLower())
					{
						return versionFile.Name;
					}
				}
			}
			return name;
		}

		public void Backup()
		{
			string backupPath = DarkPath.DarkPath.CombinePath(Path, "backup");
			// The shallow copy shares m_Versions with this project, so the backup's project file
			// lists the same versions. Only m_Path differs.
			Project project = (Project)MemberwiseClone();
			project.m_Path = backupPath;
			// Clears the backup folder first, then copies the store into backup/store and writes
			// the backup's own project file there.
			DarkNet20.System.IO.Directory.Delete(project.Path);
			DarkNet20.System.IO.Directory.Copy(StorePath, project.StorePath);
			SaveProject(project);
		}

		/// <summary>
		/// Returns false only for a rejected name; every other failure throws with the cause as its
		/// inner exception. The new entry reaches m_Versions in memory only, so it is written to
		/// disk by a later SaveProject call.
		/// </summary>
		public bool AddVersion(string name, VersionFile[] files, bool safe = true, Action<float> progress = null)
		{
			if (IsAllowedVersionName(name) != null)
			{
				return false;
			}
			if (progress != null)
			{
				progress(0f);
			}
			SourcePath sourcePath = new SourcePath(StorePath);
			string newCurrentFolder = DarkPath.DarkPath.CombinePath(sourcePath.Source, "current_new");
			string oldCurrentFolder = DarkPath.DarkPath.CombinePath(sourcePath.Source, "current_old");
			try
			{
				DarkNet20.System.IO.Directory.Create(sourcePath.Source);
				if (safe)
				{
					Backup();
				}
				DarkNet20.System.IO.Directory.Create(newCurrentFolder);
				string requiredFiles = sourcePath.RequiredFiles();
				DarkNet20.System.IO.Directory.Create(DarkPath.DarkPath.GetDirectoryPath(requiredFiles));
				using (StreamWriter streamWriter = File.CreateText(requiredFiles))
				{
					for (int i = 0; i < files.Length; i++)
					{
						// Fullpath still points at the source file at this point. After the copy,
						// Directory is redirected to the staging folder, so later steps read the
						// staged copy.
						files[i].Name = SearchForName(files[i].GetName());
						DarkNet20.System.IO.File.Copy(files[i].Fullpath, DarkPath.DarkPath.CombinePath(newCurrentFolder, files[i].GetName()));
						files[i].Directory = newCurrentFolder;
						streamWriter.WriteLine(files[i].GetName());
						if (progress != null)
						{
							// The copy phase reports progress from 0 to 0.5. With 4 files, the
							// second copy reports 2/4*0.5 = 0.25.
							progress((float)(i + 1) / files.Length * 0.5f);
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to copy new current files. Project not corrupted.", ex);
			}
			try
			{
				// With no earlier version there is nothing to diff against, so the first version
				// gets only current files and no patches.
				if (m_Versions.Count > 0)
				{
					Version version = m_Versions[m_Versions.Count - 1];
					DarkNet20.System.IO.Directory.Create(sourcePath.PatchFolder(version.Name));
					int processed = 0;
					foreach (VersionFile versionFile in files)
					{
						// A file that is new in this version has no current file, so it gets no
						// patch.
						if (File.Exists(sourcePath.CurrentFile(versionFile.GetName())))
						{
							XDeltaCreator xDeltaCreator = new XDeltaCreator();
							string patchFile = sourcePath.PatchFile(version.Name, versionFile.GetName());
							Directory.CreateDirectory(DarkPath.DarkPath.GetDirectoryPath(patchFile));
							// Diffs the previous current file against the staged new file. The
							// patch is stored under the previous version's name, and the file
							// written beside it records the new version's name.
							if (!DiffCreator.Create(xDeltaCreator, sourcePath.CurrentFile(versionFile.GetName()), versionFile.Fullpath, patchFile))
							{
								throw new Exception("Failed to create patch for " + versionFile.GetName());
							}
							File.WriteAllText(sourcePath.PatchFileVersion(version.Name, versionFile.GetName()), name);
						}
						processed++;
						if (progress != null)
						{
							// The patch phase reports progress from 0.5 to 1. The second of 4
							// files reports 2/4*0.5+0.5 = 0.75.
							progress((float)processed / files.Length * 0.5f + 0.5f);
						}
					}
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to create patch. Project not corrupted.", ex);
			}
			try
			{
				if (m_Versions.Count > 0)
				{
					// Swaps the folders by moving them: the old current folder goes aside and the
					// staged folder takes its place. current_old is deleted only after the
					// metadata writes succeed.
					Directory.Move(sourcePath.CurrentFolder(), oldCurrentFolder);
				}
				Directory.Move(newCurrentFolder, sourcePath.CurrentFolder());
				for (int j = 0; j < files.Length; j++)
				{
					// Points each file at its moved location, so the CRC32 and the size are read
					// from the files now in current.
					files[j].Directory = sourcePath.CurrentFolder();
					DarkNet20.System.IO.Directory.Create(System.IO.Path.GetDirectoryName(sourcePath.CurrentFileCrc32(files[j].GetName())));
					File.WriteAllText(sourcePath.CurrentFileCrc32(files[j].GetName()), Crc32.Calculate(files[j].Fullpath));
					DarkNet20.System.IO.Directory.Create(System.IO.Path.GetDirectoryName(sourcePath.CurrentFileSize(files[j].GetName())));
					File.WriteAllText(sourcePath.CurrentFileSize(files[j].GetName()), new FileInfo(files[j].Fullpath).Length.ToString());
					File.WriteAllText(sourcePath.CurrentFileVersion(files[j].GetName()), name);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to copy new current and perform finishing operations. Project not corrupted.", ex);
			}
			try
			{
				if (m_Versions.Count > 0)
				{
					DarkNet20.System.IO.Directory.Delete(oldCurrentFolder);
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to delete old current. Project not corrupted.", ex);
			}
			// The version is added to the in-memory list only after every disk step has succeeded.
			m_Versions.Add(new Version(name, files));
			return true;
		}

		public static void SaveProject(Project project)
		{
			try
			{
				// A null project is skipped without error.
				if (project != null)
				{
					XmlSerializer xmlSerializer = new XmlSerializer(typeof(Project));
					DarkNet20.System.IO.Directory.Create(project.Path);
					// Passing false for append overwrites any existing project file.
					using (StreamWriter streamWriter = new StreamWriter(project.ProjectFilePath, false, Encoding.UTF8))
					{
						xmlSerializer.Serialize(streamWriter, project);
					}
				}
			}
			catch (Exception e)
			{
				DebugLogger.Exception(e);
				throw new Exception("Failed to save project to path " + project.ProjectFilePath);
			}
		}

		public static Project LoadProject(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					XmlSerializer xmlSerializer = new XmlSerializer(typeof(Project));
					Project project;
					using (FileStream fileStream = new FileStream(path, FileMode.Open))
					{
						project = xmlSerializer.Deserialize(fileStream) as Project;
					}
					// m_Path is XmlIgnore, so the location comes from the folder that holds the
					// loaded file.
					project.m_Path = System.IO.Path.GetDirectoryName(path);
					return project;
				}
				// Returns null rather than throwing when the file is missing.
				return null;
			}
			catch (Exception e)
			{
				DebugLogger.Exception(e);
				throw new Exception("Failed to load project from " + path);
			}
		}

		[XmlIgnore]
		public string Path
		{
			get
			{
				return m_Path;
			}
		}

		[XmlIgnore]
		private string ProjectFilePath
		{
			get
			{
				return DarkPath.DarkPath.CombinePath(Path, "project.dpdproj");
			}
		}

		[XmlIgnore]
		public string StorePath
		{
			get
			{
				return DarkPath.DarkPath.CombinePath(Path, "store");
			}
		}
	}
}
