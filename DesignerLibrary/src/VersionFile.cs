/*
 * Names a file by its relative Name and its containing Directory, both stored as XML attributes.
 * Fullpath joins the two, and AddVersion rewrites Directory as the file moves between folders.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using DarkPath;

namespace DesignerLibrary
{
	[Serializable]
	public class VersionFile
	{
		[XmlAttribute("Name")]
		public string Name;

		[XmlAttribute("Directory")]
		public string Directory;

		public string GetName()
		{
			return DarkPath.DarkPath.ToAdditivePath(Name);
		}

		public string GetDirectory()
		{
			return DarkPath.DarkPath.ToPath(Directory);
		}

		[XmlIgnore]
		public string Fullpath
		{
			get
			{
				return DarkPath.DarkPath.CombinePath(Directory, Name);
			}
		}
	}
}
