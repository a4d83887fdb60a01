using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// This class provides a reusable export capability for showing data in a ListView
	/// in a tab-delimited format that supports easy import to Excel or Word and read-by-eye.
	/// Just give it a ListView object and it will generate the export to any
	/// System.IO.TextWriter.  WriteDelimitedFile() is a primitive export method that writes
	/// a text file encoded as per the encoding you supply.
	/// </summary>
	public class ListViewReportGenerator
	{
		private int _nColumns;

		public ListViewReportGenerator() {}

		public void WriteDelimitedStream ( TextWriter tw, ListView lv )
		{
			// The column count is captured once so every row writes exactly one field per header
			// column.
			this._nColumns = lv.Columns.Count;
			this.writeHeaderRow(tw, lv);
			for ( int i = 0 ; i < lv.Items.Count ; i++ )
			{
				this.writeItem(tw, lv.Items[i], i);
				// Each row, and the header, ends with a trailing tab before the newline.
				tw.Write(tw.NewLine);
			}
		}

		private void writeHeaderRow ( TextWriter tw, ListView lv )
		{
			foreach ( ColumnHeader ch in lv.Columns )
				tw.Write("{0}\t", ch.Text);
			tw.Write(tw.NewLine);
		}

		private void writeItem ( TextWriter tw, ListViewItem item, int index )
		{
				// Assumes every item has at least as many subitems as there are columns; a shorter
				// item throws.
				for ( int i = 0 ; i < this._nColumns ; i++ )
					tw.Write("{0}\t", item.SubItems[i].Text);
		}

		/// <summary>
		/// Returns false on any failure; the exception goes only to debug output, and the writer is
		/// always closed, leaving any partial file in place.
		/// </summary>
		public bool WriteDelimitedFile(string filePath, ListView lv, Encoding encoding)
		{
			StreamWriter	sw = null;
			bool			bSuccess = false;

			try
			{
				// FileMode.Create overwrites an existing file, and FileShare.Read lets other
				// readers open it while it is written.
				FileStream fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read);
				sw = new StreamWriter(fs, encoding);
				this.WriteDelimitedStream(sw, lv);
				bSuccess = true;
			}
			catch ( Exception x )
			{
				Debug.WriteLine(x.ToString());
			}
			finally
			{
				if ( sw != null )
					sw.Close();
			}
			return bSuccess;
		}
	}
}
