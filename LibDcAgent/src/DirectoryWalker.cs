/*
 * Walks a directory tree depth first, raising ItemFound for each file and then each subdirectory
 * of a folder, and recursing into a subdirectory right after its event. One DirectoryItemFoundArgs
 * object is reused for every event, so handlers steer the walk through its flags: CancelLocal
 * skips the rest of the current folder, and CancelGlobal stops everything.
 */
using System;
using System.IO;

namespace LibDcAgent
{

	public class DirectoryWalker
	{
		public string RootDir { get { return _rootDir; } set { _rootDir = value; } }
		private string _rootDir;
		public delegate void DirectoryWalkerItemHandler(object sender, DirectoryItemFoundArgs args);
		private bool _cancelGlobal;
		
		public bool WalkTree()
		{
			_cancelGlobal = false;
			_curItem.CancelGlobal = false;
			// Installs a no-op handler so walkInner can raise ItemFound without a null check.
			if (ItemFound == null)
				ItemFound = new DirectoryWalkerItemHandler(EmptyItemFound);
			_cancelGlobal = !walkInner(_rootDir);
			return !_cancelGlobal;
		}

		public event DirectoryWalkerItemHandler ItemFound;

		private DirectoryItemFoundArgs _curItem = new DirectoryItemFoundArgs();

		private bool walkInner(string parentDir)
		{
			string[] files = Directory.GetFiles(parentDir);
			for (int i=0;i<files.Length;i++)
			{
				_curItem.SetItemFound(new FileInfo(files[i]) );
				_curItem.CancelLocal = false;
				ItemFound(this, _curItem);
				// CancelLocal is cleared before every event, but CancelGlobal is cleared only in
				// WalkTree.
				if (_curItem.CancelGlobal) return false;
				if (_curItem.CancelLocal) return true;
			}
			string[] dirs = System.IO.Directory.GetDirectories(parentDir);
			for (int i=0;i<dirs.Length;i++)
			{
				_curItem.SetItemFound(new DirectoryInfo(dirs[i]) );
				_curItem.CancelLocal = false;
				ItemFound(this, _curItem);
				if (_curItem.CancelGlobal) return false;
				if (_curItem.CancelLocal) return true;
				// A false result from a nested folder means a global cancel and passes straight
				// up.
				if (!walkInner(dirs[i])) return false;
			}
			return true;
		}

		static void EmptyItemFound(object sender, DirectoryItemFoundArgs args)
		{
		}	
	}

	public class DirectoryItemFoundArgs : System.EventArgs
	{
		private object ItemFound;

		public bool CancelLocal;
		public bool CancelGlobal;

		internal void SetItemFound(object item)
		{
			ItemFound = item;		
		}
		public bool IsFile
		{ 
			get { return ItemFound is FileInfo; }
		}
		public FileInfo File
		{ 
			get { return ItemFound as FileInfo; }
		}
		public DirectoryInfo Directory
		{
			get { return ItemFound as DirectoryInfo; }
		}
	}
}
