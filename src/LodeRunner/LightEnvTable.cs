/*
 * Reads the light settings CSV through TableLoader.LoadCSV, which takes the expected header and
 * type rows, then fills Rows in file order and IdMap by Id. LoadCSV must run before Find, and each
 * call rebuilds both collections.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    /// <summary>
    /// Light settings from CSV (rows are LightEnvRow); the colour columns stay AARRGGBB strings.
    /// </summary>
    public class LightEnvTable : Melvezo.TableLoader
    {
        public List<LightEnvRow> Rows = new List<LightEnvRow>();
        public Dictionary<string, LightEnvRow> IdMap = new Dictionary<string, LightEnvRow>();

        const string FIRST_LINE = "ID,Gradation,LightTex,TextureIndex,LightX,LightY,LightEllipse,LightRadius,LightToX,LightToY,DarkColor,SpotlightInnerColor,SpotlightOuterColor,WeatherFX,Playlist";
        const string SECOND_LINE = "TYPE,string,string,int,float,float,float,float,float,float,string,string,string,string,string";

        public bool LoadCSV(string resourcesPath)
        {
            // Clearing first makes a second load replace the rows instead of appending, and a
            // failed load leaves both collections empty.
            Rows.Clear();
            IdMap.Clear();

            string[] lines = LoadCSV(resourcesPath, FIRST_LINE, SECOND_LINE);
            if (lines == null)
                return false;

            for (int i = 2; i < lines.Length; i++)
            {
                string line = lines[i];
                string[] columns = ParseLine(line);

                var data = new LightEnvRow();
                // The Id comes from column 0 of the line; every other column is looked up through
                // ColumnIndices by its place in FIRST_LINE.
                data.Id = columns[0];
                data.Gradation = columns[ColumnIndices[1]];
                data.LightTex = columns[ColumnIndices[2]];
                // A malformed number makes Parse throw, which ends the whole load.
                data.TextureIndex = int.Parse(columns[ColumnIndices[3]]);
                data.LightX = float.Parse(columns[ColumnIndices[4]]);
                data.LightY = float.Parse(columns[ColumnIndices[5]]);
                data.LightEllipse = float.Parse(columns[ColumnIndices[6]]);
                data.LightRadius = float.Parse(columns[ColumnIndices[7]]);
                data.LightToX = float.Parse(columns[ColumnIndices[8]]);
                data.LightToY = float.Parse(columns[ColumnIndices[9]]);
                data.DarkColor = columns[ColumnIndices[10]];
                data.SpotlightInnerColor = columns[ColumnIndices[11]];
                data.SpotlightOuterColor = columns[ColumnIndices[12]];
                data.WeatherFX = columns[ColumnIndices[13]];
                data.Playlist = columns[ColumnIndices[14]];

                Rows.Add(data);
                // On a duplicate Id the first row keeps the IdMap entry, and the later row is only
                // in Rows.
                if (!IdMap.TryAdd(data.Id, data))
                {
                    Debug.LogWarning("LightEnvTable.LoadCSV(): Id Conflict: " + data.Id);
                }
            }

            return true;
        }

        public LightEnvRow Find(string id)
        {
            return IdMap.GetOrDefault(id);
        }
    }
}
