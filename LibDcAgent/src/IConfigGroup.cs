using System;

namespace LibDcAgent
{
	/// <summary>
	/// One page of the settings editor (ConfigEdit): it raises Dirty on an edit, checks its values
	/// before anything is saved, writes them into the TeamConfig, or puts the saved values back.
	/// </summary>
	public interface IConfigGroup
	{
		event EventHandler Dirty;
		event ConfigEdit.EditorSig Editor;
		bool ValidateData(out string errors);
		bool SaveChanges();
		void RevertChanges();
		bool RequiresServiceRestart { get; }
	}
}
