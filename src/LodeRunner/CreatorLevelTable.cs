/*
 * Reads a CSV resource of creator levels, where each line holds an Id and twenty integer columns,
 * into CreatorLevelRow objects. Every row goes to Rows in file order and to IdMap by Id. The
 * header and type strings below are handed to the base loader, which returns the lines or null.
 * After loading, Find, Count and the indexers give access by Id or position.
 */
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    public class CreatorLevelRow
    {
        public string Id;
        public int Level;
        public int Exp;
        public int Brick;
        public int Solid;
        public int Ladder;
        public int Bar;
        public int Exit;
        public int PortalIn;
        public int PortalOut;
        public int UDDoor;
        public int UDDoorSwitch;
        public int LRDoor;
        public int LRDoorSwitch;
        public int Gold;
        public int Guard1;
        public int Guard2;
        public int Guard3;
        public int Guard4;
        public int Guard5;
        public int Guard6;
    }

    public class CreatorLevelTable : Melvezo.TableLoader
    {
        public List<CreatorLevelRow> Rows = new List<CreatorLevelRow>();
        public Dictionary<string, CreatorLevelRow> IdMap = new Dictionary<string, CreatorLevelRow>();

        const string FIRST_LINE = "ID,Level,Exp,Brick,Solid,Ladder,Bar,Exit,PortalIn,PortalOut,UDDoor,UDDoorSwitch,LRDoor,LRDoorSwitch,Gold,Guard1,Guard2,Guard3,Guard4,Guard5,Guard6";
        /// <summary>
        /// Every column after ID is declared int, matching the int.Parse call used for each field
        /// below.
        /// </summary>
        const string SECOND_LINE = "TYPE,int,int,int,int,int,int,int,int,int,int,int,int,int,int,int,int,int,int,int,int";

        public bool LoadCSV(string resourcesPath)
        {
            Rows.Clear();
            // Clearing first means a second load does not mix old and new rows, and a failed load
            // leaves both collections empty.
            IdMap.Clear();

            string[] lines = LoadCSV(resourcesPath, FIRST_LINE, SECOND_LINE);
            if (lines == null)
                return false;

            for (int i = 2; i < lines.Length; i++)
            {
                string line = lines[i];
                string[] columns = ParseLine(line);

                var data = new CreatorLevelRow();
                // Id comes from cell 0 directly; the other cells are located through ColumnIndices
                // using the column's position in FIRST_LINE, so Level uses 1 and Guard6 uses 20.
                data.Id = columns[0];
                // A cell that int.Parse cannot read throws, so the method returns no value and
                // Rows keeps the rows added before the bad line.
                data.Level = int.Parse(columns[ColumnIndices[1]]);
                data.Exp = int.Parse(columns[ColumnIndices[2]]);
                data.Brick = int.Parse(columns[ColumnIndices[3]]);
                data.Solid = int.Parse(columns[ColumnIndices[4]]);
                data.Ladder = int.Parse(columns[ColumnIndices[5]]);
                data.Bar = int.Parse(columns[ColumnIndices[6]]);
                data.Exit = int.Parse(columns[ColumnIndices[7]]);
                data.PortalIn = int.Parse(columns[ColumnIndices[8]]);
                data.PortalOut = int.Parse(columns[ColumnIndices[9]]);
                data.UDDoor = int.Parse(columns[ColumnIndices[10]]);
                data.UDDoorSwitch = int.Parse(columns[ColumnIndices[11]]);
                data.LRDoor = int.Parse(columns[ColumnIndices[12]]);
                data.LRDoorSwitch = int.Parse(columns[ColumnIndices[13]]);
                data.Gold = int.Parse(columns[ColumnIndices[14]]);
                data.Guard1 = int.Parse(columns[ColumnIndices[15]]);
                data.Guard2 = int.Parse(columns[ColumnIndices[16]]);
                data.Guard3 = int.Parse(columns[ColumnIndices[17]]);
                data.Guard4 = int.Parse(columns[ColumnIndices[18]]);
                data.Guard5 = int.Parse(columns[ColumnIndices[19]]);
                data.Guard6 = int.Parse(columns[ColumnIndices[20]]);
                
                Rows.Add(data);
                // If two lines both have Id L1, both appear in Rows, a warning names L1, and IdMap
                // and Find return the first of them.
                if (!IdMap.TryAdd(data.Id, data))
                {
                    Debug.LogWarning("CreatorLevelTable.LoadCSV(): Id Conflict: " + data.Id);
                }
            }
			return true;
        }

        public CreatorLevelRow Find(string id)
        {
            return IdMap.GetOrDefault(id);
        }

        public int Count { get { return Rows.Count; } }
        public CreatorLevelRow this[int i] { get { return Rows[i]; } }
        public CreatorLevelRow this[string id] { get { return IdMap.GetOrDefault(id); } }
    }
}
