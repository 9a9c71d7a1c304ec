/*
 * Loads a CSV resource of character definitions into CharacterRow objects, kept in file order in
 * Rows and by Id in IdMap. LoadCSV passes the expected name and type lines to the base loader,
 * which returns the text lines or null; each later line is split by ParseLine and its cells are
 * parsed into typed fields. Find and the two indexers read these collections, so they return
 * nothing useful until LoadCSV has run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    public class CharacterRow
    {
        public string Id;
        public int SpriteId;
        public string Kind;
        public string Skeleton;
        public string Skin;
        public float Scale;
        public float RunSpeed;
        public float FallSpeed;
        public float LadderSpeed;
        public float BarSpeed;
        public float AngryMultiplier;
        public float ReviveTime;
        public int GoldScore1;
        public int GoldScore2;
        public int GoldScore3;
        public int ComboCount;
        public float ComboTime;
        public string AI;
        public CharacterSpecialty Specialty;
    }

    public class CharacterTable : Melvezo.TableLoader
    {
        public List<CharacterRow> Rows = new List<CharacterRow>();
        public Dictionary<string, CharacterRow> IdMap = new Dictionary<string, CharacterRow>();

        /// <summary>
        /// Column names in order; the position of each name is the number passed to ColumnIndices
        /// when its field is read, so a new column needs this line, SECOND_LINE and the parse code
        /// changed together.
        /// </summary>
        const string FIRST_LINE = "ID,SpriteId,Kind,Skeleton,Skin,Scale,RunSpeed,FallSpeed,LadderSpeed,BarSpeed,AngryMultiplier,ReviveTime,GoldScore1,GoldScore2,GoldScore3,ComboCount,ComboTime,AI,Specialty";
        /// <summary>
        /// Declared type of each column in the same order; the last one, Specialty, is read as an
        /// enum through ReadEnum.
        /// </summary>
        const string SECOND_LINE = "TYPE,int,string,string,string,float,float,float,float,float,float,float,int,int,int,int,float,string,Enum.CharacterSpecialty";

        public bool LoadCSV(string resourcesPath)
        {
            // Both collections are emptied first, so a reload replaces rather than appends, and a
            // load that returns false leaves them empty.
            Rows.Clear();
            IdMap.Clear();

            string[] lines = LoadCSV(resourcesPath, FIRST_LINE, SECOND_LINE);
            if (lines == null)
                return false;

            // Starts at 2 to skip the name line and the type line.
            for (int i = 2; i < lines.Length; i++)
            {
                string line = lines[i];
                string[] columns = ParseLine(line);

                var data = new CharacterRow();
                // Id is taken straight from cell 0, while every other field goes through
                // ColumnIndices.
                data.Id = columns[0];
                // int.Parse and float.Parse throw on a malformed cell, which ends the load early
                // and leaves the rows read so far in Rows.
                data.SpriteId = int.Parse(columns[ColumnIndices[1]]);
                data.Kind = columns[ColumnIndices[2]];
                data.Skeleton = columns[ColumnIndices[3]];
                data.Skin = columns[ColumnIndices[4]];
                data.Scale = float.Parse(columns[ColumnIndices[5]]);
                data.RunSpeed = float.Parse(columns[ColumnIndices[6]]);
                data.FallSpeed = float.Parse(columns[ColumnIndices[7]]);
                data.LadderSpeed = float.Parse(columns[ColumnIndices[8]]);
                data.BarSpeed = float.Parse(columns[ColumnIndices[9]]);
                data.AngryMultiplier = float.Parse(columns[ColumnIndices[10]]);
                data.ReviveTime = float.Parse(columns[ColumnIndices[11]]);
                data.GoldScore1 = int.Parse(columns[ColumnIndices[12]]);
                data.GoldScore2 = int.Parse(columns[ColumnIndices[13]]);
                data.GoldScore3 = int.Parse(columns[ColumnIndices[14]]);
                data.ComboCount = int.Parse(columns[ColumnIndices[15]]);
                data.ComboTime = float.Parse(columns[ColumnIndices[16]]);
                data.AI = columns[ColumnIndices[17]];
                data.Specialty = ReadEnum<CharacterSpecialty>(columns[ColumnIndices[18]]);
                
                Rows.Add(data);
                // For a repeated Id the row stays in Rows and a warning is logged, but IdMap, Find
                // and the string indexer keep returning the first row with that Id.
                if (!IdMap.TryAdd(data.Id, data))
                {
                    Debug.LogWarning("CharacterTable.LoadCSV(): Id Conflict: " + data.Id);
                }
            }

            return true;
        }

        public CharacterRow Find(string id)
        {
            return IdMap.GetOrDefault(id);
        }

        public int Count { get { return Rows.Count; } }
        public CharacterRow this[int i] { get { return Rows[i]; } }
        public CharacterRow this[string id] { get { return IdMap.GetOrDefault(id); } }
    }
}
