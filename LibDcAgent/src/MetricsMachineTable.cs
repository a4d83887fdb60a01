using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;

namespace LibDcAgent
{
	/// <summary>
	/// A class to represent machine-level metrics data for a given interval. Each instance of this class corresponds to one line in the log file.
	/// </summary>
	public class MetricsMachineRow 
	{
		public const int FieldCount=10;
		public const int SerialVersion=1;

		DateTime _periodEnd;
		int _workstationCount;
		TimeSpan _avgProbeAge;
		long _memoryUsedOurs;
		TimeSpan _CpuUsedOurs;
		int _workstationsVerifiedCount;
		int _workstationsDeadCount;
		int _workstationsLateCount;
		int _threadCountOurs;
		string _reportSources;

		public DateTime PeriodEnd { 
			get { return _periodEnd;}
			set { _periodEnd=value;}
			}
		public int WorkstationCount {
			get { return _workstationCount;}
			set { _workstationCount=value;}
			}
		public TimeSpan AvgProbeAge {
			get { return _avgProbeAge;}
			set { _avgProbeAge=value;}
			}
		public long MemoryUsedOurs {
			get { return _memoryUsedOurs;}
			set { _memoryUsedOurs=value;}
			}
		public TimeSpan CpuUsedOurs {
			get { return _CpuUsedOurs;}
			set { _CpuUsedOurs=value;}
			}
		public int WorkstationsVerifiedCount {
			get { return _workstationsVerifiedCount;}
			set { _workstationsVerifiedCount=value;}
			}
		public int WorkstationsDeadCount {
			get { return _workstationsDeadCount;}
			set { _workstationsDeadCount=value;}
			}
		public int WorkstationsLateCount {
			get { return _workstationsLateCount;}
			set { _workstationsLateCount=value;}
			}
		public int ThreadCountOurs {
			get { return _threadCountOurs;}
			set { _threadCountOurs=value;}
			}

		public string ReportSources {
			get { return _reportSources; }
			}
		
			// Names of the data sources that reported in this reporting cycle, as a comma-separated list.
		public string GetReportSourcesText()
		{
			// Empty entries, for example from the initial empty string, are skipped. Any
			// non-numeric entry makes Convert.ToInt32 throw.
			string[] sources = _reportSources.Split(',');
			string value="";
			for(int i=0; i<sources.Length; ++i)
				if ( sources[i] != "" )
					value+= ((Metrics.SourceID)Convert.ToInt32(sources[i])).ToString()+",";
 			return value.TrimEnd(',');
		}

		/// <summary>
		/// Record header, for example "@!MR.1.10" for version 1 with 10 fields. Parse rejects any
		/// line whose first field differs, so changing either constant makes older files
		/// unreadable.
		/// </summary>
		static string _fmtString= string.Format( "@!MR.{0}.{1}", SerialVersion, FieldCount );

		/// <summary>
		/// Convert the current values of this instance to a tab-delimited record and return it.
		/// </summary>
		/// <returns></returns>
		public string FormatMR()
		{
			// Field order here is not property order: thread count and report sources come before
			// the dead and late counts. Parse reads in this same order, so the two must change
			// together.
			return string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}",
				_fmtString,
				_periodEnd.ToString("HH:mm:ss"),
				_workstationCount,
				_avgProbeAge, 
				_memoryUsedOurs, 
				_CpuUsedOurs, 
				_workstationsVerifiedCount,
				_threadCountOurs,
				_reportSources,
				_workstationsDeadCount,
				_workstationsLateCount
				); 
		}

		public MetricsMachineRow()
		{
			_reportSources="";
		}
		public static MetricsMachineRow Parse(string s)
		{
			// Blank lines, such as the empty piece after the final newline of a file, give null
			// instead of an error.
			if ( s == null || s == "" ) return null;

			string[] fields= s.Split('\t');

			// A valid line has the header plus FieldCount fields, 11 tab-separated parts in all.
			// Lines from a different field layout are rejected here instead of being misread.
			if ( fields.Length != FieldCount+1 )
				throw new MetricsMachineRowParseException("Invalid field count in: "+s, null);
			if ( fields[0] != _fmtString )
				throw new MetricsMachineRowParseException("Invalid record header in: "+s, null);

			MetricsMachineRow row= new MetricsMachineRow();
			// iField has already moved past the failing field when the exception is caught, so the
			// reported number is one higher than the field's index.
			int iField=1;
			try
			{
				// Only the time of day is stored, so the parsed date is the day the file is read,
				// not the day it was written.
				row._periodEnd= DateTime.ParseExact(fields[iField++], "HH:mm:ss", null);
				row._workstationCount= Convert.ToInt32(fields[iField++]);
				row.AvgProbeAge= TimeSpan.Parse(fields[iField++]);
				row._memoryUsedOurs= Convert.ToInt64(fields[iField++]);
				row._CpuUsedOurs= TimeSpan.Parse(fields[iField++]);
				row._workstationsVerifiedCount= Convert.ToInt32(fields[iField++]);
				row._threadCountOurs= Convert.ToInt32(fields[iField++]);
				row._reportSources= fields[iField++];
				row._workstationsDeadCount= Convert.ToInt32(fields[iField++]);
				row._workstationsLateCount= Convert.ToInt32(fields[iField++]);
			}
			catch(Exception ex)
			{
				throw new MetricsMachineRowParseException(
					string.Format("Parse failure at field {0} in record {1}", iField, s), ex);
			}
			return row;
		}


		public void AddReportSource( Metrics.SourceID id)
		{
			// This is a substring test on the comma-separated text. An id whose digits appear
			// inside an id already present, such as 1 within "12", counts as present and is not
			// added.
			if ( _reportSources.IndexOf( ((int)id).ToString() ) >= 0 )
				return;
			if ( _reportSources != "" )
				_reportSources= _reportSources + "," + ((int)id).ToString();
			else
				_reportSources= ((int)id).ToString();
		}

	}


	public class MetricsMachineTable : List<MetricsMachineRow>, IComparer<MetricsMachineRow> {

		bool _dirty;
		string _machineName;
		TimeSpan _recordInterval;

		public bool Dirty { 
			get { return _dirty; }
			set { _dirty=value; }
		}
		public string MachineName {
			get { return _machineName; }
			set { _machineName=value; }
		}
		public TimeSpan RecordInterval {
			get { return _recordInterval; }
			set { _recordInterval=value; }
		}

		public MetricsMachineTable( string machineName, TimeSpan recordInterval ) {
			_machineName= machineName;
			_recordInterval= recordInterval;
		}

		/// <summary>
		/// Rebuild this table from the file at the given path, if that file exists.
		/// </summary>
		public void Load(string path)
		{
			// The table is emptied even when the file is missing or cannot be read.
			Clear();
			if ( ! File.Exists( path ) )
				return;

			StreamReader sr=null;
			try {
				sr= new StreamReader( new FileStream( path, FileMode.Open, FileAccess.Read, FileShare.Read ) );
				Load( sr );
			}
			catch(Exception ex) {
				MyTrace(TraceHelp.TraceLevel.Error, "MetricsMachineTable.Load\tException caught loading {0}\t{1}", path, ex.ToString() );
			}
			finally {
				if ( sr != null )
					sr.Close();
			}
		}

		/// <summary>
		/// Insure that the table contains a row for every time interval, from 12:00 AM to the current time.
		/// This is used before saving the day's metric, to make sure there are no gaps in the table, caused by
		/// a restart or other lapse in reporting. The idea is that the day's table is valid only if it is complete and 
		/// the saved one will no longer be updated. (While the current one is incomplete and will be updated until the day is over.)
		/// </summary>
		public void FillTimeRange( DateTime start, DateTime end ) {
			// Each call appends rows without checking for existing ones, so overlapping ranges
			// produce duplicate PeriodEnd values. Because start is included, a midnight start adds
			// a row for 00:00.
			DateTime t= start;
			while ( t <= end) {
				MetricsMachineRow row= new MetricsMachineRow();
				row.PeriodEnd= t;
				Add( row );
				t+= _recordInterval;
			}
		}

		public void FillTimeRange() {
			FillTimeRange( DateTime.Now.Date, DateTime.Now );
		}


		/// <summary>
		/// Rebuild this table from records in the (already open) passed-in reader.
		/// </summary>
		public void Load(StreamReader sr)
		{			
			// Lines may end in either "\n" or "\r\n", since the trailing '\r' is trimmed before
			// parsing. A bad line is logged and skipped, so one corrupt record does not drop the
			// rest.
			string[] recordList= sr.ReadToEnd().Split('\n');
			for(int i=0; i<recordList.Length; ++i) {
				try {
					MetricsMachineRow row= MetricsMachineRow.Parse( recordList[i].TrimEnd('\r') );
					if ( row != null )
						Add(row);
				} catch( MetricsMachineRowParseException ex ) {
					MyTrace(TraceHelp.TraceLevel.Error, "MetricsMachineTable.Load\tException parsing row {0}\t{1}", i, ex.ToString() );					
				}
			}
		}

		/// <summary>
		/// Write this table to disk.
		/// </summary>
		public void Save(string path, bool append) {

			StreamWriter sw=null;
			try	{
				// When append is false the file is replaced. FileShare.None holds other writers
				// and readers off until the writer is closed.
				sw= new StreamWriter( new FileStream( path, append?FileMode.Append:FileMode.Create, FileAccess.Write, FileShare.None) );
				Save( sw );
			}
			catch(Exception ex) {
				MyTrace(TraceHelp.TraceLevel.Error, "MetricsMachineTable.Save\tException saving {0}\t{1}", path, ex.ToString() );					
			}
			finally {
				if ( sw != null )
					sw.Close();
			}
		}

		public void Save(StreamWriter sw)
		{
			foreach( MetricsMachineRow row in this ) {
				sw.WriteLine( row.FormatMR() );
			}
			// Dirty is cleared only after every row has been written. If a write throws, the flag
			// keeps its earlier value.
			_dirty=false;
		}

		void MyTrace(TraceHelp.TraceLevel level, string msg, params object[] vargs)
		{
			TraceHelp.Default.Write(TraceHelp.Channel.Metrics, level, msg, vargs );
		}

		/// <summary>
		/// Return a path for a table file for the given machine and date.
		/// Normally the table is named by the current date; use the date argument to access another date's table.
		/// </summary>
		public static string GetTablePath( string machineName, DateTime date )
		{
			// For example, "<SpoolDir>\machine_status_2024-01-31.HOST.txt". The date comes before
			// the machine name.
			return string.Format("{0}\\machine_status_{1}.{2}.txt", DCAgentApp.Current.Config.SpoolDir, date.ToString("yyyy-MM-dd"), machineName );
		}

		/// <summary>
		/// Return the row corresponding to the given time, creating one if necessary.
		/// </summary>
		public MetricsMachineRow SelectRowByNominalTime( DateTime nominalTime, bool autoCreateMissingRows)
		{
			// This scans backwards and assumes rows are sorted by PeriodEnd. It stops at the first
			// row ending before nominalTime. A row matches when nominalTime is in (PeriodEnd -
			// interval, PeriodEnd].
			for( int i=Count-1;  i>=0; i-- )
			{
				if ( nominalTime <= this[i].PeriodEnd ) {
					if ( nominalTime > this[i].PeriodEnd-_recordInterval )
						return this[i];
				}
				else
					break;
			}

			if ( autoCreateMissingRows ) {

				MetricsMachineRow row= new MetricsMachineRow();
				row.PeriodEnd= CalcPeriodEnd(nominalTime);
				Add(row);
				// Sorting keeps the ascending order that the backward scan above depends on.
				Sort(this);
				return row;
			}

			return null;
		}

		/// <summary>
		/// Return the index of the metrics interval of the day that contains the given time.
		/// This works for today as well as past days.
		/// </summary>
		public int GetIntervalCount(DateTime time)
		{
			int minutes= time.Hour * 60 + time.Minute;
			// A 15-minute interval at 10:40 gives 640/15 = 42.
			return minutes / (int)_recordInterval.TotalMinutes;
		}

		/// <summary>
		/// Return the end of the metrics interval that contains the given time.
		/// If the given time is exactly on an interval boundary, then that time is returned.
		/// </summary>
		public DateTime CalcPeriodEnd(DateTime time)
		{
			// With 15-minute intervals, 10:07 gives 40 whole intervals, so the result is 10:15 on
			// the same date. A time of exactly 10:00 is returned unchanged.
			long intervalCount= time.TimeOfDay.Ticks / _recordInterval.Ticks;
			TimeSpan t= new TimeSpan( intervalCount * _recordInterval.Ticks );
			
			if ( time.TimeOfDay == t )
				return time;
			else
				return time.Date + t + _recordInterval;
		}

		public int Compare(MetricsMachineRow x, MetricsMachineRow y)
		{
			return x.PeriodEnd < y.PeriodEnd ? -1 : x.PeriodEnd > y.PeriodEnd ? 1 : 0;
		}

	}
}
