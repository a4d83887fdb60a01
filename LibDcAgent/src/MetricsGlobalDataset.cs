/*
 * Holds one metrics table per machine of a team, sorted by machine name, and loads or saves them
 * as per-day text files in a spool directory. Create registers the master server and then each
 * slave, keeping the spool directory and date that later Load and Save calls use to build each
 * table's path. Dirty is true when any table is marked dirty.
 */
namespace LibDcAgent {
using System;
using System.Timers;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;

//----------------------------------------------------------------------
// Exceptions
//----------------------------------------------------------------------

public class MetricsMachineRowParseException : Exception
{
	public MetricsMachineRowParseException(string msg, Exception inner)
        : base(msg, inner)
	{
	}
}

public class MetricsElementParseException : Exception
{
	public MetricsElementParseException(string msg, Exception inner)
        : base(msg, inner)
	{
	}
}

//----------------------------------------------------------------------
// MetricsGlobalDataset
//----------------------------------------------------------------------

// Has a list of MetricsMachineTable for each machine

public class MetricsGlobalDataset : SortedList<string, MetricsMachineTable>
{
	DateTime _date;
	string _spoolDir;

	public bool Dirty
	{
		get
		{
			// Stops at the first dirty table; an empty dataset is never dirty.
			foreach (MetricsMachineTable table in Values)
			{
				if (table.Dirty) return true;
			}
			return false;
		}
	}

	public DateTime Date
	{
		get { return _date; }
		set
		{
			// Changing the date reloads nothing; only later Load or Save calls use the new date.
			if (_date != value)
			{
				_date = value;
			}
		}
	}

	public static MetricsGlobalDataset Create(
        TeamConfig cfg, TimeSpan recordInterval, DateTime date)
	{
		MetricsGlobalDataset globalDataset = new MetricsGlobalDataset();

		// Add throws on a duplicate key, so a slave named like the master or another slave makes
		// Create fail.
		globalDataset.Add(cfg.MasterServer, new MetricsMachineTable(
            cfg.MasterServer, recordInterval));

		foreach (SlaveConfig slave in cfg.Slaves)
		{
            globalDataset.Add(slave.MachineName, new MetricsMachineTable(
                slave.MachineName, recordInterval));
		}

		globalDataset._spoolDir = cfg.SpoolDir;
		globalDataset._date = date;

		return globalDataset;
	}

	public void Load()
	{
		foreach (KeyValuePair<string, MetricsMachineTable> pair in this)
		{
			pair.Value.Load(GetTablePath(pair.Key, _date));
		}
	}

	public string GetTablePath(string machineName, DateTime date)
	{
		// The date is written year-month-day, so one day's files differ only in the machine-name
		// suffix.
		return string.Format("{0}\\machine_status_{1}.{2}.txt",
			 _spoolDir, date.ToString("yyyy-MM-dd"), machineName);
	}

	public void Save(bool dirtyTablesOnly)
	{
		foreach (KeyValuePair<string, MetricsMachineTable> pair in this)
		{
			// When dirtyTablesOnly is false, clean tables are written too.
			if (!dirtyTablesOnly || pair.Value.Dirty)
			{
				pair.Value.Save(GetTablePath(pair.Key, _date), false);
			}
		}
	}
}
}
