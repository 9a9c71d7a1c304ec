using System;
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
    public class TileParticleRow
    {
        public string Id;
        /// <summary>
        /// Particle preset name, spawned from "Presets/" + Particle.
        /// </summary>
        public string Particle;
        /// <summary>
        /// Pixels within a 48x64 tile, written "x|y".
        /// </summary>
        public Vector2 Offset;
        /// <summary>
        /// Alarm effects stay hidden until the alarm goes off.
        /// </summary>
        public bool Alarm;
    }

    /// <summary>
    /// Particle effects attached to tiles (TileRow.Particle names a row).
    /// </summary>
    public class TileParticleTable : Melvezo.TableLoader
    {
        public List<TileParticleRow> Rows = new List<TileParticleRow>();
        public Dictionary<string, TileParticleRow> IdMap = new Dictionary<string, TileParticleRow>();

        const string FIRST_LINE = "ID,Particle,Offset,Alarm";
        const string SECOND_LINE = "TYPE,string,Vector2,bool";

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

                var data = new TileParticleRow();
                data.Id = columns[0];
                data.Particle = columns[ColumnIndices[1]];
                data.Offset = ReadVector2(columns[ColumnIndices[2]]);
                data.Alarm = bool.Parse(columns[ColumnIndices[3]]);

                Rows.Add(data);
                if (!IdMap.TryAdd(data.Id, data))
                {
                    Debug.LogWarning("TileParticleTable.LoadCSV(): Id Conflict: " + data.Id);
                }
            }

            return true;
        }

        public TileParticleRow this[string id] { get { return IdMap.GetOrDefault(id); } }
    }
}
