/*
 * Records one version's name and its files. The parameterless constructor lets XmlSerializer
 * rebuild it when a project is loaded.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using DarkPath;

namespace DesignerLibrary
{
	[Serializable]
	public class Version
	{
		[XmlAttribute("Name")]
		public string Name = "";

		public VersionFile[] Files = null;

		public Version(string name, VersionFile[] files)
		{
			Name = name;
			Files = files;
		}

		public Version()
		{
		}
	}
}
