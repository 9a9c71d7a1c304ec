/*
 * Loads a CSV resource of block rows into Rows, in file order, and into IdMap, keyed by Id; only
 * the Id cell of each line is read. LoadCSV empties both collections before reading, so each call
 * replaces earlier contents, and Find and the indexers only see what the last load stored.
 */
using System.Collections.Generic;
using UnityEngine;
using Melvezo;

namespace LodeRunner
{
	public class BlockRow
	{
		public string Id;
	}

	public class BlockTable : Melvezo.TableLoader
	{
		public List<BlockRow> Rows = new List<BlockRow>();
		public Dictionary<string, BlockRow> IdMap = new Dictionary<string, BlockRow>();

		const string FIRST_LINE = "ID";
		const string SECOND_LINE = "TYPE";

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

				var data = new BlockRow();
				data.Id = columns[0];
				
				Rows.Add(data);
				// A duplicate Id still adds its row to Rows, but IdMap keeps the first row with
				// that Id and only a warning is logged.
				if (!IdMap.TryAdd(data.Id, data))
				{
					Debug.LogWarning("BlockTable.LoadCSV(): Id Conflict: " + data.Id);
				}
			}

			return true;
		}

		public BlockRow Find(string id)
		{
			return IdMap.GetOrDefault(id);
		}

		public int Count { get { return Rows.Count; } }
		public BlockRow this[int i] { get { return Rows[i]; } }
		public BlockRow this[string id] { get { return IdMap.GetOrDefault(id); } }
	}
}
