/*
 * Abstract directory node that links to its parent and owns lists of child directories and files.
 * Each new node registers itself in its archive's flat dirs list. FullName, HPI1_Length and
 * Dispose all walk this tree.
 */
using System;
using System.Collections;
using System.IO;

namespace HPIUtil.NET
{
	/// <summary>
	/// Summary description for SubDir.
	/// </summary>
	public abstract class SubDir : IDisposable
	{
		protected string name;
		protected int num_entries;
		public ArrayList subdirs = new ArrayList();
		public ArrayList files = new ArrayList();
		protected SubDir parent;
		protected Archive archive;
		
		internal SubDir(string name, SubDir parent, Archive archive)
		{
			this.name = name;
			this.archive = archive;
			num_entries = 0;
			this.parent = parent;
			archive.dirs.Add(this);
		}

		public string Name
		{
			get
			{
				return name;
			}
		}

		public string FullName
		{
			get
			{
				// The joined path leaves out the root's name. Example: root/units/arm gives
				// "units/arm", and the root alone yields just its own name.
				SubDir temprootdir = parent;
				string result = Name;
				if (temprootdir != null)
				{
					while (temprootdir.Parent != null)
					{
						result = temprootdir.Name + "/" + result;
						temprootdir = temprootdir.Parent;
					}
				}

				return result;
			}
		}

		public SubDir Parent
		{
			get
			{
				return parent;
			}
		}

		public int Entries
		{
			get
			{
				return num_entries;
			}
		}

		public abstract SubDir AddSubDir(string name);

		public abstract SubFile AddFile(string name, Stream filestream);

		/// <summary>
		/// Size of this directory's record, with its nested records, in the HPI1 entries block: the
		/// name, a zero byte and two ints, plus 9 per entry, plus each subdirectory's own length.
		/// Example: "maps" with two files gives 9 + 4 + 18 = 31.
		/// </summary>
		internal int HPI1_Length
		{
			get
			{
				int length;
				length = 9 + this.Name.Length;
				foreach (SubDir d in this.subdirs)
				{
					length += 9 + d.HPI1_Length;
				}
				length += this.files.Count * 9;
				return length;
			}
		}

		public void Dispose()
		{
			// The code iterates over copies because disposing a child removes it from these lists.
			Array temp = this.files.ToArray();
			foreach(SubFile f in temp) {
				f.Dispose();
			}
			Array dir_temp = this.subdirs.ToArray();
			foreach(SubDir d in dir_temp) {
				d.Dispose();
			}

			if (parent != null && parent.subdirs.Contains(this))
				parent.subdirs.Remove(this);
			
			archive.dirs.Remove(this);
		}



	}
}
