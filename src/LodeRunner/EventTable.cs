/*
 * Loads a CSV resource of events into EventRow objects whose five cells are all kept as strings,
 * so no cell is converted while loading. Each row is stored in Rows in file order and in IdMap by
 * Id, and both collections are cleared at the start of every LoadCSV call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    public class EventRow
    {
        public string Id;
        public string Type;
        public string Input;
        public string Conditions;
        public string Output;
    }

    public class EventTable : Melvezo.TableLoader
    {
        public List<EventRow> Rows = new List<EventRow>();
        public Dictionary<string, EventRow> IdMap = new Dictionary<string, EventRow>();

        const string FIRST_LINE = "ID,Type,Input,Conditions,Output";
        const string SECOND_LINE = "TYPE,string,string,string,string";

        public bool LoadCSV(string resourcesPath)
        {
            Rows.Clear();
            IdMap.Clear();

            string[] lines = LoadCSV(resourcesPath, FIRST_LINE, SECOND_LINE);
            if (lines == null)
                return false;

            for (int i = 2; i < lines.Length; i++)
            {
                string line = lines[i];
                string[] columns = ParseLine(line);

                var data = new EventRow();
                // Id is read from cell 0 itself; Type, Input, Conditions and Output are found
                // through ColumnIndices by their position in FIRST_LINE.
                data.Id = columns[0];
                data.Type = columns[ColumnIndices[1]];
                data.Input = columns[ColumnIndices[2]];
                data.Conditions = columns[ColumnIndices[3]];
                data.Output = columns[ColumnIndices[4]];
                
                Rows.Add(data);
                // A repeated Id keeps its row in Rows, while IdMap keeps the earlier row, so a
                // lookup by Id returns the first one.
                if (!IdMap.TryAdd(data.Id, data))
                {
                    Debug.LogWarning("EventTable.LoadCSV(): Id Conflict: " + data.Id);
                }
            }

            return true;
        }

        public EventRow Find(string id)
        {
            return IdMap.GetOrDefault(id);
        }

        public int Count { get { return Rows.Count; } }
        public EventRow this[int i] { get { return Rows[i]; } }
        public EventRow this[string id] { get { return IdMap.GetOrDefault(id); } }
    }
}
