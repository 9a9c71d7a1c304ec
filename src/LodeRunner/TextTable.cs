/*
 * Loads localized texts from a CSV resource into a list of rows and a map keyed by text id.
 * LoadCSV empties both collections, has the base loader check the header and type lines, then
 * turns each later line into a TextRow. The string indexer is the lookup path and gives null for
 * an unknown id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    /// <summary>
    /// One text in every language. English is the last fallback (I17N.SelectLanguage).
    /// </summary>
    public class TextRow
    {
        public string Id;
        public string English;
        public string KO;
        public string EN;
        public string ZH;
        public string JA;
        public string IT;
        public string FR;
        public string ES;
        public string DE;
        public string TH;
    }

    /// <summary>
    /// Localized texts from CSV, one row per text id.
    /// </summary>
    public class TextTable : Melvezo.TableLoader
    {
        public List<TextRow> Rows = new List<TextRow>();
        public Dictionary<string, TextRow> IdMap = new Dictionary<string, TextRow>();

        const string FIRST_LINE = "ID,English,KO,EN,ZH,JA,IT,FR,ES,DE,TH";
        const string SECOND_LINE = "TYPE,string,string,string,string,string,string,string,string,string,string";

        public bool LoadCSV(string resourcesPath)
        {
            Rows.Clear();
            IdMap.Clear();

            string[] lines = LoadCSV(resourcesPath, FIRST_LINE, SECOND_LINE);
            // Both collections were cleared above, so a rejected file leaves the table empty.
            if (lines == null)
                return false;

            // Starts at 2 to skip the header line and the type line.
            for (int i = 2; i < lines.Length; i++)
            {
                string line = lines[i];
                string[] columns = ParseLine(line);

                var data = new TextRow();
                // The id comes straight from the first column; every other value is looked up
                // through ColumnIndices by its position in FIRST_LINE.
                data.Id = columns[0];
                data.English = columns[ColumnIndices[1]];
                data.KO = columns[ColumnIndices[2]];
                data.EN = columns[ColumnIndices[3]];
                data.ZH = columns[ColumnIndices[4]];
                data.JA = columns[ColumnIndices[5]];
                data.IT = columns[ColumnIndices[6]];
                data.FR = columns[ColumnIndices[7]];
                data.ES = columns[ColumnIndices[8]];
                data.DE = columns[ColumnIndices[9]];
                data.TH = columns[ColumnIndices[10]];

                Rows.Add(data);
                // On a duplicate id the row still goes into Rows, but IdMap keeps the first row,
                // so the indexer returns that first one.
                if (!IdMap.TryAdd(data.Id, data))
                {
                    Debug.LogWarning("TextTable.LoadCSV(): Id Conflict: " + data.Id);
                }
            }

            return true;
        }

        /// <summary>
        /// TextRow is a class, so a missing id yields null rather than throwing.
        /// </summary>
        public TextRow this[string id] { get { return IdMap.GetOrDefault(id); } }
    }
}
