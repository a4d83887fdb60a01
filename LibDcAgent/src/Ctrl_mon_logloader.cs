/*
 * Gathers trace lines from several applications' daily log files into one list ordered by time.
 * TraceLoader creates one TraceFileLoader per application and subscribes to its NewRecord event.
 * On each Load, every file loader reads only the bytes added since its last read and raises the
 * event for each parsed TraceRecord, which is inserted into the sorted set. The oldest records
 * beyond MaxRecords are then dropped. File loaders are rebuilt when the date changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using C5;



namespace LibDcAgent {

  public class TraceLoader {

    private SortedArray<TraceRecord>	_traceSet;
    public SortedArray<TraceRecord> TraceData {
      get { return _traceSet; }
    }

    private TraceFileLoader[]	_fileLoaders;
    private int _maxRecords = 10000;
    private DateTime _loadDate;

    public TraceLoader()
      {
	_traceSet = new SortedArray<TraceRecord>( new TraceRecordKey.ComparerType2() ); 
      }

    private void initFileLoaders()
    {
      this._fileLoaders = new TraceFileLoader[] {
	new TraceFileLoader(TraceHelp.ApplicationID.Collector),
	new TraceFileLoader(TraceHelp.ApplicationID.Logscan),
	new TraceFileLoader( TraceHelp.ApplicationID.Monitor ),
	new TraceFileLoader( TraceHelp.ApplicationID.NetScan ),
	new TraceFileLoader( TraceHelp.ApplicationID.Transmit ),
	new TraceFileLoader( TraceHelp.ApplicationID.DCTest ) };
      
      foreach(TraceFileLoader ldr in this._fileLoaders)
	ldr.NewRecord += new TraceFileLoader.NewRecordHandler(OnNewRecord);      
    }


    public int MaxRecords {
      get { return _maxRecords; }
      set { _maxRecords = value; }
    }

    internal bool Load()
    {
      // On the first call _loadDate still holds its default, so loaders are created then. On a
      // later date they are rebuilt with that day's file names and read positions of zero, while
      // records already in the set stay.
      if (this._loadDate != DateTime.Now.Date)
	this.initFileLoaders();  

      int cntNewRecords = 0;
      // Counts loaders that delivered at least one record, not the records themselves.
      foreach(TraceFileLoader ldr in this._fileLoaders)
	cntNewRecords += ldr.Load() ? 1 : 0;

      this.purgeToLimit( this._maxRecords );
      _loadDate = DateTime.Now.Date;
      return cntNewRecords > 0;
    }

    private void purgeToLimit(int maxRecords) 
    {
      // With Count 10005 and a limit of 10000, the end item is at index 5. Items from index 0 up
      // to, but not including, index 5 are removed, which leaves 10000.
      if (_traceSet.Count > maxRecords) {
	TraceRecord deleteOldestBegin = _traceSet[0];
	TraceRecord deleteOldestEnd = _traceSet[ _traceSet.Count - maxRecords ];
	_traceSet.RemoveRangeFromTo( deleteOldestBegin, deleteOldestEnd );
      }
    }

    private void OnNewRecord( TraceRecord rec, TraceFileLoader loader )
    {
      this._traceSet.Add( rec );
    }
  }

  public class TraceFileLoader {

    public TraceHelp.ApplicationID AppID;

    public delegate void NewRecordHandler(TraceRecord rec, TraceFileLoader loader);
    public event NewRecordHandler NewRecord;

    private string _filePath;
    private int _nextRecord; // 1-based
    private long _lastPosition;


    public TraceFileLoader(TraceHelp.ApplicationID appId)
    {
      this.AppID = appId;

      // _nextRecord is pre-incremented before use, so the first line read gets index 1.
      this._lastPosition = this._nextRecord = 0;

      try {
	// If this fails, _filePath stays null, File.Exists returns false, and Load reports no records.
	this._filePath = TraceHelp.GetLogfileName(AppID,DateTime.Now);
      } catch {}
    }

    public bool Load()
    {
      if (File.Exists(this._filePath) && modified() ) {
	FileStream fs = null;
	StreamReader strm = null;
	
	try {
	  fs = new FileStream( this._filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
	  // Resumes after the bytes consumed by the previous Load.
	  fs.Seek( _lastPosition, SeekOrigin.Begin);
	  strm = new StreamReader( fs, Encoding.UTF8 );
	} catch { }
	
	int count = 0;
	if (strm != null) {

	  DateTime today = DateTime.Today;
	  while (strm.Peek() > 0) {
		    
	    string str = strm.ReadLine();
	    // The index advances for every line, including lines that fail to parse, so indexes follow
	    // line order in the file.
	    TraceRecord rec = TraceRecord.Parse( str, today, ++this._nextRecord );
	    if (this.NewRecord != null && rec != null) {
	      // A handler exception is logged, and that record is not counted. Reading goes on with
	      // the next line.
	      try {
		this.NewRecord( rec, this );
		count += 1;
	      } catch ( Exception exc ) {
		Debug.WriteLine(String.Format("Exception caught in NewRecord: {0}", 
					      exc.ToString() ) );
	      }
	    }
	  }
	  // The next read starts where this one ended, so lines appended during the read are read
	  // next time.
	  this._lastPosition = fs.Position;
	  strm.Close();

	} // strm != null
	return count > 0;

      } else 
	return false;
    }

    private bool modified()
    {
      FileInfo fi = new FileInfo( this._filePath );
      // The file counts as changed only when it has grown past the last read position.
      return fi.Length > this._lastPosition;
    }
  }

  public class TraceRecordKey {

    public TraceHelp.ApplicationID AppID;
    public DateTime Timestamp;
    public int RecordIndex;
    
    public TraceRecordKey(TraceHelp.ApplicationID appId, DateTime timestamp, int recordIndex) 
    {
      AppID = appId;
      Timestamp = timestamp;
      RecordIndex = recordIndex;
    }

    public class ComparerType2 : IComparer<TraceRecord>
    {
      #region IComparer<TraceRecord> Members

      /// <summary>
      /// Orders by timestamp, then application, then line index. It never returns zero, so a full
      /// tie sorts x after y.
      /// </summary>
      public int Compare(TraceRecord x, TraceRecord y)
      {
	if (x.Timestamp < y.Timestamp)
	  return -1;

	if (x.Timestamp > y.Timestamp)
	  return +1;

	if (x.AppID < y.AppID)
	  return -1;

	if (y.AppID < x.AppID )
	  return +1;

	return x.RecordIndex < y.RecordIndex ? -1 : +1;
      }

      #endregion
    }
  }


  public class TraceRecord  {
    
    public TraceHelp.ApplicationID AppID;
    public DateTime Timestamp;
    public string Channel;
    public TraceHelp.TraceLevel Level;
    public string Message;
    public int RecordIndex;

    /// <summary>
    /// Expects tab-separated fields: application, level, time, channel and message. Any fields past
    /// the fifth are joined into the message with spaces, so "a\tb" at the end gives "a b". Fewer
    /// than five fields, or any conversion failure, returns null.
    /// </summary>
    public static TraceRecord Parse(string record, DateTime xtoday, int recordIndex)
    {
      try {
	string[] recordFields = record.Split( new char[] { '\t' } );
	if (recordFields.Length < 5)
	  return null;
      
	TraceRecord tr = new TraceRecord();

	tr.AppID = (TraceHelp.ApplicationID)Convert.ToInt32(recordFields[0]);
	tr.Level = (TraceHelp.TraceLevel)Convert.ToInt32(recordFields[1]);
	
	DateTime xwhen = DateTime.ParseExact( recordFields[2], "HH:mm:ss.fff L", null );
	// Only the time of day comes from the line. The date is the caller's, so each record is
	// stamped with the load day.
	tr.Timestamp = xtoday + xwhen.TimeOfDay;
	tr.Channel = recordFields[3];

	string msg = recordFields[4];
	for(int idx = 5; idx < recordFields.Length; idx++)
	  msg += " " + recordFields[idx];

	tr.Message = msg;
	tr.RecordIndex = recordIndex;

	return tr;
      } catch {}

      return null;
    }
  }
}
