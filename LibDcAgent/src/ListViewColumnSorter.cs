using System;
using System.Collections;
using System.Windows.Forms;

namespace LibDcAgent
{
	/// <summary>
	/// This class is an implementation of the 'IComparer' interface.
	/// </summary>
	public class ListViewColumnSorter : IComparer 
	{
		/// <summary>
		/// Specifies the column to be sorted
		/// </summary>
		private int ColumnToSort;
		/// <summary>
		/// Specifies the order in which to sort (i.e. 'Ascending').
		/// </summary>
		private SortOrder OrderOfSort;
		/// <summary>
		/// Case insensitive comparer object
		/// </summary>
		private CaseInsensitiveComparer ObjectCompare;
		/// <summary>
		/// Constructor.  Initialize default values
		/// </summary>
		public ListViewColumnSorter()
		{
			// Initialize the column to '0'
			ColumnToSort = 0;
			// Initialize the sort order to 'none'
			OrderOfSort = SortOrder.None;
			// Initialize the CaseInsensitiveComparer object
			ObjectCompare = new CaseInsensitiveComparer();
		}
		/// <summary>
		/// Assigning a ListView hooks its ColumnClick; setting the same instance again returns
		/// early so the handler isn't attached twice.
		/// </summary>
		private ListView  _listView;
		public  ListView  ListView
		{
			get { return this._listView; }
			set
			{
				if ( this._listView == value )		// ref equiv
					return;
				this._listView = value;
				this._listView.ColumnClick += new ColumnClickEventHandler(this.OnColumnClick);
			}
		}
	
		/// <summary>
		/// This method is inherited from the IComparer interface.  It compares the two objects passed using a case insensitive comparison.
		/// </summary>
		/// <param name="x">First object to be compared</param>
		/// <param name="y">Second object to be compared</param>
		/// <returns>The result of the comparison. "0" if equal, negative if 'x' is less than 'y' and 
		/// positive if 'x' is greater than 'y'</returns>
		public int Compare(Object x, Object y) 
		{
			int compareResult = 0;
			ListViewItem listviewX, listviewY;

			// Cast the objects to be compared to ListViewItem objects
			listviewX = (ListViewItem) x;
			listviewY = (ListViewItem) y;
			ListView lv = listviewX.ListView;
			
			// Do we want to use a non-default sort mode?
			bool	bInvokeCompareObj = true;
			// A column opts into typed sorting by carrying "SortAttribute=Tag" in its header Tag;
			// subitem Tags of DateTime or uint are then compared by value instead of as text.
			string columnTag = lv.Columns[ColumnToSort].Tag as string;
			if ( columnTag != null && columnTag.Contains("SortAttribute=Tag") )
			{
				object tagX = listviewX.SubItems[ColumnToSort].Tag;
				object tagY = listviewY.SubItems[ColumnToSort].Tag;
				if ( tagX is DateTime )
				{
					// Assumes both items' Tags have the same type in this column; a mismatch
					// throws an InvalidCastException.
					compareResult = ((DateTime) tagX).CompareTo((DateTime) tagY);
					bInvokeCompareObj = false;
				}
				else if ( tagX is uint )
				{
					// An explicit three-way comparison is used, since subtracting unsigned values
					// could wrap around; for example 1 minus 2 is not negative.
					compareResult =  (((uint) tagX) < ((uint) tagY)) ? -1 :
									((((uint) tagX) > ((uint) tagY)) ?  1 : 0);
					bInvokeCompareObj = false;
				}
			}

			// Falls back to case-insensitive text comparison for untagged columns and for Tag
			// types other than DateTime or uint.
			if ( bInvokeCompareObj ) compareResult = ObjectCompare.Compare(listviewX.SubItems[ColumnToSort].Text, listviewY.SubItems[ColumnToSort].Text);

			// Calculate the correct return value based on the object 
			// comparison
			if (OrderOfSort == SortOrder.Ascending)
			{
				// Ascending sort is selected, return normal result of compare operation
				return compareResult;
			}
			else if (OrderOfSort == SortOrder.Descending)
			{
				// Descending sort is selected, return negative result of compare operation
				return (-compareResult);
			}
			else
			{
				// Return '0' to indicate they are equal
				return 0;
			}
		}
		/// <summary>
		/// Gets or sets the number of the column to which to apply the sorting operation (Defaults to '0').
		/// </summary>
		public int SortColumn 
		{
			set 
			{
				if ( ColumnToSort == value ) return;
				ColumnToSort = value;
			}
			get 
			{
				return ColumnToSort;
			}
		}
		/// <summary>
		/// Gets or sets the order of sorting to apply (for example, 'Ascending' or 'Descending').
		/// </summary>
		public SortOrder Order
		{
			set 
			{
				OrderOfSort = value;
			}
			get 
			{
				return OrderOfSort;
			}
		}

		/// <summary>
		/// Honor the ListView's sorting commands
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnColumnClick ( object sender, ColumnClickEventArgs e )
		{
			// A click on the current column toggles the order; a click on a new column always
			// starts ascending.
			if ( e.Column == SortColumn )
			{
				// User is toggling the existing sort column -- handle the order changes
				if ( Order == SortOrder.Ascending )
				{
					Order = SortOrder.Descending;
				}
				else
				{
					Order = SortOrder.Ascending;
				}
			}
			else
			{
				// Setup for a sort request for a different column
				SortColumn = e.Column;
				Order = SortOrder.Ascending;
			}

			// Sort the ListView
			IComparer sortingAlg = this._listView.ListViewItemSorter;
			// Installs this sorter only for the duration of the sort and then restores any
			// previous sorter, so the list doesn't resort itself automatically later.
			this._listView.ListViewItemSorter = this;		// this implements IComparer
			this._listView.Sort();
			if ( sortingAlg != this ) this._listView.ListViewItemSorter = sortingAlg;
		}
	}
}
