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
	/// <summary>
	/// Saved to XML as project.dpdproj; the folder path is not serialized and is restored from the
	/// file location on load.
	/// </summary>
	[Serializable]
	public class Project
	{
		[XmlAttribute("Name")]
		public string Name;

		[XmlIgnore]
		private string m_Path;

		public List<Version> m_Versions = new List<Version>();

		public Project(string name, string path)
		{
			try
			{
				Name = name;
				m_Path = path;
				// Writes the project file immediately, so a new project exists on disk even before
				// any version is added.
				SaveProject(this);
			}
			catch (Exception e)
			{
				DebugLogger.Exception(e);
				// The original exception is logged here and not kept as the inner exception.
				throw new Exception("Failed to create new project " + name + " in " + path);
			}
		}

		public Project()
		{
		}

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
			char[] invalidFileNameChars = global::System.IO.Path.GetInvalidFileNameChars();
			for (int i = 0; i < invalidFileNameChars.Length; i++)
			{
				char c = invalidFileNameChars[i];
				if (versionName.Contains(c.ToString()))
				{
					return "Version name contains invaild characters '" + c.ToString() + "'";
				}
			}
			// Names are compared case-insensitively, so "V1" and "v1" collide.
			foreach (Version m_Version in m_Versions)
			{
				if (m_Version.Name.ToLower() == versionName.ToLower())
				{
					return "There's alredy version with that name!";
				}
			}
			return null;
		}

		public IEnumerable<Version> GetVersions()
		{
			foreach (Version m_Version in m_Versions)
			{
				yield return m_Version;
			}
		}

		private string SearchForName(string name)
		{
			foreach (Version m_Version in m_Versions)
			{
				VersionFile[] files = m_Version.Files;
				foreach (VersionFile versionFile in files)
				{
					// Reuses the casing of a file name already stored in an earlier version, so a
					// case-only rename maps onto the same stored file and its patches.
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
			string path = Path;
			string path2 = DarkPath.DarkPath.CombinePath(path, "backup");
			// A shallow copy shares the same version list, so the backup records the versions as
			// they are before the new one is appended.
			Project project = (Project)MemberwiseClone();
			project.m_Path = path2;
			// Clears any earlier backup first, so only one backup is kept.
			DarkNet20.System.IO.Directory.Delete(project.Path);
			DarkNet20.System.IO.Directory.Copy(StorePath, project.StorePath);
			SaveProject(project);
		}

		/// <summary>
		/// Returns false without touching disk when the name is rejected; every later failure
		/// throws instead. Progress runs from 0 to 1, with the first half for copying and the
		/// second for patching.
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
			string text = DarkPath.DarkPath.CombinePath(sourcePath.Source, "current_new");
			string text2 = DarkPath.DarkPath.CombinePath(sourcePath.Source, "current_old");
			try
			{
				DarkNet20.System.IO.Directory.Create(sourcePath.Source);
				if (safe)
				{
					Backup();
				}
				DarkNet20.System.IO.Directory.Create(text);
				string text3 = sourcePath.RequiredFiles();
				DarkNet20.System.IO.Directory.Create(DarkPath.DarkPath.GetDirectoryPath(text3));
				using (StreamWriter streamWriter = File.CreateText(text3))
				{
					// Each file's Directory is repointed at the staging folder after copying, so
					// Fullpath now reads the staged copy.
					for (int i = 0; i < files.Length; i++)
					{
						files[i].Name = SearchForName(files[i].GetName());
						DarkNet20.System.IO.File.Copy(files[i].Fullpath, DarkPath.DarkPath.CombinePath(text, files[i].GetName()));
						files[i].Directory = text;
						streamWriter.WriteLine(files[i].GetName());
						if (progress != null)
						{
							// With 4 files, the second file reports 2/4 * 0.5 = 0.25.
							progress((float)(i + 1) / (float)files.Length * 0.5f);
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
				// The first version has nothing to diff against, so no patches are made.
				if (m_Versions.Count > 0)
				{
					Version version = m_Versions[m_Versions.Count - 1];
					string path = sourcePath.PatchFolder(version.Name);
					DarkNet20.System.IO.Directory.Create(path);
					int num = 0;
					VersionFile[] array = files;
					foreach (VersionFile versionFile in array)
					{
						// Files that are new in this version get no patch; only files already in
						// current are diffed.
						if (File.Exists(sourcePath.CurrentFile(versionFile.GetName())))
						{
							XDeltaCreator xDeltaCreator = new XDeltaCreator();
							string text4 = sourcePath.PatchFile(version.Name, versionFile.GetName());
							global::System.IO.Directory.CreateDirectory(DarkPath.DarkPath.GetDirectoryPath(text4));
							// The patch turns the previous current file into the staged new file
							// and is stored under the previous version's name; the sidecar file
							// records the version it leads to.
							if (!DiffCreator.Create(xDeltaCreator, sourcePath.CurrentFile(versionFile.GetName()), versionFile.Fullpath, text4))
							{
								throw new Exception("Failed to create patch for " + versionFile.GetName());
							}
							File.WriteAllText(sourcePath.PatchFileVersion(version.Name, versionFile.GetName()), name);
						}
						num++;
						if (progress != null)
						{
							progress((float)num / (float)files.Length * 0.5f + 0.5f);
						}
					}
				}
			}
			catch (Exception ex2)
			{
				throw new Exception("Failed to create patch. Project not corrupted.", ex2);
			}
			try
			{
				// Current is moved aside rather than deleted, so the old files survive until the
				// new folder is in place.
				if (m_Versions.Count > 0)
				{
					global::System.IO.Directory.Move(sourcePath.CurrentFolder(), text2);
				}
				global::System.IO.Directory.Move(text, sourcePath.CurrentFolder());
				for (int j = 0; j < files.Length; j++)
				{
					// Checksums and sizes are taken from the files after they are in the current
					// folder.
					files[j].Directory = sourcePath.CurrentFolder();
					DarkNet20.System.IO.Directory.Create(global::System.IO.Path.GetDirectoryName(sourcePath.CurrentFileCrc32(files[j].GetName())));
					File.WriteAllText(sourcePath.CurrentFileCrc32(files[j].GetName()), Crc32.Calculate(files[j].Fullpath));
					DarkNet20.System.IO.Directory.Create(global::System.IO.Path.GetDirectoryName(sourcePath.CurrentFileSize(files[j].GetName())));
					File.WriteAllText(sourcePath.CurrentFileSize(files[j].GetName()), new FileInfo(files[j].Fullpath).Length.ToString());
					File.WriteAllText(sourcePath.CurrentFileVersion(files[j].GetName()), name);
				}
			}
			catch (Exception ex3)
			{
				throw new Exception("Failed to copy new current and perform finishing operations. Project not corrupted.", ex3);
			}
			try
			{
				if (m_Versions.Count > 0)
				{
					DarkNet20.System.IO.Directory.Delete(text2);
				}
			}
			catch (Exception ex4)
			{
				throw new Exception("Failed to delete old current. Project not corrupted.", ex4);
			}
			// The version is recorded in memory only after every disk step succeeds; the project
			// file is not saved here.
			m_Versions.Add(new Version(name, files));
			return true;
		}

		public static void SaveProject(Project project)
		{
			try
			{
				if (project != null)
				{
					XmlSerializer xmlSerializer = new XmlSerializer(typeof(Project));
					DarkNet20.System.IO.Directory.Create(project.Path);
					// Overwrites any existing project file.
					using (StreamWriter streamWriter = new StreamWriter(project.ProjectFilePath, false, Encoding.UTF8))
					{
						xmlSerializer.Serialize(streamWriter, project);
					}
				}
			}
			catch (Exception e)
			{
				DebugLogger.Exception(e);
				// If project is null this line itself throws, but the null check above means the
				// try block cannot fail for null.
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
					// Directory is taken from the file location, because the path is not stored in
					// the XML.
					project.m_Path = global::System.IO.Path.GetDirectoryName(path);
					return project;
				}
				// A missing file gives null, not an exception.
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
