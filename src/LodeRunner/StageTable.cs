using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    public class StageRow
    {
        public string Id;
        /// <summary>
        /// The stage number; its range tells the stage kind (DB.IsNormalStage etc.).
        /// </summary>
        public int Order;
        public int Zone;
        /// <summary>
        /// Resources path of the map JSON.
        /// </summary>
        public string TileMap;
        public string LightEnv;
        /// <summary>
        /// Prefix of the StageScript class attached to the stage; may be empty.
        /// </summary>
        public string Script;
        public PunisherType PunisherType;
        public string UnlockCharacter;
        public string UnlockMenu;
    }

    /// <summary>
    /// Stage settings from CSV, one row per stage. DB indexes the rows by Order and TileMap.
    /// </summary>
    public class StageTable : Melvezo.TableLoader
    {
        public List<StageRow> Rows = new List<StageRow>();
        public Dictionary<string, StageRow> IdMap = new Dictionary<string, StageRow>();

        const string FIRST_LINE = "ID,Order,Zone,TileMap,LightEnv,Script,PunisherType,UnlockCharacter,UnlockMenu";
        const string SECOND_LINE = "TYPE,int,int,string,string,string,Enum.PunisherType,string,string";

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

                var data = new StageRow();
                data.Id = columns[0];
                data.Order = int.Parse(columns[ColumnIndices[1]]);
                data.Zone = int.Parse(columns[ColumnIndices[2]]);
                data.TileMap = columns[ColumnIndices[3]];
                data.LightEnv = columns[ColumnIndices[4]];
                data.Script = columns[ColumnIndices[5]];
                data.PunisherType = ReadEnum<PunisherType>(columns[ColumnIndices[6]]);
                data.UnlockCharacter = columns[ColumnIndices[7]];
                data.UnlockMenu = columns[ColumnIndices[8]];

                Rows.Add(data);
                if (!IdMap.TryAdd(data.Id, data))
                {
                    Debug.LogWarning("StageTable.LoadCSV(): Id Conflict: " + data.Id);
                }
            }

            return true;
        }

        public int Count { get { return Rows.Count; } }
        public StageRow this[int i] { get { return Rows[i]; } }
    }
}
