using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace Teltalor
{
	// One folder of the drive, with its file count, size and access level.
	class DriveFolder
	{
		public string Path;
		public bool Shared;
		public string Name;
		public string Meta
		{
			get
			{
				// -1 means not counted; only the access level is then shown.
				if (Files < 0) // not counted
					return Level == "view" ? "view only" : "";
				if (Files == 0)
					return Level == "view" ? "empty · view only" : "empty";
				// Counts use en-GB grouping whatever the PC's culture: 1234 gives "1,234 files".
				var culture = CultureInfo.GetCultureInfo("en-GB");
				string stats = Files.ToString("N0", culture) + (Files == 1 ? " file" : " files")
					+ " · " + DriveFolders.Size(Bytes);
				return Level == "view" ? stats + " · view only" : stats;
			}
		}
		public string Drive = "";
		public string Level = ""; // "view" for a view-only folder
		/// <summary>
		/// Files and Bytes stay -1 until counted.
		/// </summary>
		public long Files = -1;
		public long Bytes = -1;
	}

	// The folders of the drive as last asked.
	class DriveFolderList
	{
		public bool Counted;
		public bool FromServer;
		public string Error;
		public List<string> Drives() // the drives of the shared folders, each once
		{
			// In the order first met; a shared folder with no drive adds "".
			var names = new List<string>();
			foreach (DriveFolder r in Folders)
				if (r.Shared && !names.Contains(r.Drive))
					names.Add(r.Drive);
			return names;
		}
		public List<DriveFolder> Folders = new List<DriveFolder>();
		public string SharedRoot = "Shared with me";
		public long RootFiles = -1;
		public long RootBytes = -1;
		/// <summary>
		/// Set when this list is made, not when it is filled.
		/// </summary>
		public DateTime TakenUtc = DateTime.UtcNow; // when the drive was asked
	}
}
