/*
 * Builds a sorted snapshot array of a SessionTable's sessions, ordered by workstation name, by
 * last-update value, or by a comparer the caller supplies. Data copies the session references at
 * construction, so later changes to the table are not reflected. Sort can be called again after
 * Data is modified.
 */
using System;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;

namespace LibDcAgent
{
    public class SessionTableIndex
    {
        public Session[] Data;
        private Comparer<Session> _comparer;

        public enum IndexColumn
        {
            /// <summary>
            /// The IndexColumn constructor has no case for Custom and throws for it; custom orders
            /// go through the Comparer constructor instead.
            /// </summary>
            Custom = 0, Workstation = 1, LastUpdate = 2
        }
        public SessionTableIndex(SessionTable table, IndexColumn ix)
        {
            Comparer<Session> comparer = null;
            switch (ix)
            {
                case IndexColumn.Workstation: comparer = new CompareWorkstation(); break;
                case IndexColumn.LastUpdate: comparer = new CompareLastUpdate(); break;
                default: throw new Exception("Invalid sort column");
            }
            SessionTableIndex_common(table, comparer);
        }

        public SessionTableIndex(SessionTable table, Comparer<Session> comparer)
        {
            SessionTableIndex_common(table, comparer);
        }

        private void SessionTableIndex_common(SessionTable table, Comparer<Session> comparer)
        {
            _comparer = comparer;
            this.Data = new Session[table.Count];
            int ix = 0;
            // Fills Data in the table's IP-key order before sorting; Array.Sort is not stable, so
            // sessions that compare equal may lose that order.
            foreach( KeyValuePair<string,Session> kvp in table ) Data[ix++] = kvp.Value;
            Sort();
        }

        public void Sort() { Array.Sort<Session>(Data, _comparer); }

        private class CompareWorkstation : Comparer<Session>
        {
            public override int Compare(Session x, Session y)
            {
                // string.CompareTo is culture-sensitive, so this ordering follows the current
                // culture, not ordinal character values.
                return x.WorkstationName.CompareTo(y.WorkstationName);
            }
        }

        private class CompareLastUpdate : Comparer<Session>
        {
            public override int Compare(Session x, Session y)
            {
                return x.LastUpdate.CompareTo(y.LastUpdate);
                }
        }
    }
}
