/*
 * Resolves animation event names to sound or effect outputs by context. On registration each event
 * table row is parsed into a condition list and filed under its input in the sound or fx
 * dictionary, keeping table order. A query handler looks up its input and takes the first entry
 * whose conditions all match the query's conditions. It then sets Output and Success; when nothing
 * matches it leaves the query unchanged.
 */
using System.Collections.Generic;
using UnityEngine;
using Melvezo;
using LodeRunner;
using Model = LodeRunner.Model;


public class SpineEventResolver : Module
{
	// config
	public bool Log = false;

	// fields
	Dictionary<string, List<ResolveData>> soundToData = new Dictionary<string, List<ResolveData>>();
	Dictionary<string, List<ResolveData>> fxToData = new Dictionary<string, List<ResolveData>>();

	
	public override void OnRegistered()
	{
		for(int i=0; i<Model.DB.EventTable.Count; ++i)
		{
			EventRow row = Model.DB.EventTable[i];

			// dictionary
			Dictionary<string, List<ResolveData>> dic = (row.Type == "Sound" ? soundToData : fxToData);
			string input = row.Input;

			// data list
			List<ResolveData> dataList = dic.GetOrDefault(input);
			if(dataList == null)
			{
				dataList = new List<ResolveData>();
				dic.Add(input, dataList);
			}

			// data
			ResolveData data = new ResolveData();
			data.Conditions = ParseConditions(row.Conditions);
			data.Row = row;
			// Rows are appended in table order, so when several rows match a query the earliest
			// row wins.
			dataList.Add(data);
		}
	}


	[Handler]
	void Handler(SpineAssistant.SoundQuery qry)
	{
		// find data list
		List<ResolveData> dataList =  soundToData.GetOrDefault(qry.Input);
		if(dataList == null)
			return;

		for(int i=0; i<dataList.Count; ++i)
		{
			ResolveData data = dataList[i];
			// Entries are tried in order and the first match ends the search. Success is never set
			// to false here.
			if(Check(qry.Conditions, data.Conditions))
			{
				qry.Output = data.Output;
				qry.Success = true;

				if(Log)
					Debug.Log(string.Format("{0} / {1} / {2} / {3}", qry.Input, qry.Output, qry.Conditions.DumpString(", "), data.Conditions.DumpString(", ")));
				return;
			}
		}

		if(Log)
			Debug.Log(string.Format("{0} / {1}", qry.Input, qry.Conditions.DumpString(", ")));
	}

	
	[Handler]
	void Handler(SpineAssistant.FXQuery qry)
	{
		// find data list
		List<ResolveData> dataList =  fxToData.GetOrDefault(qry.Input);
		if(dataList == null)
			return;
		
		for(int i=0; i<dataList.Count; ++i)
		{
			ResolveData data = dataList[i];
			if(Check(qry.Conditions, data.Conditions))
			{
				qry.Output = data.Output;
				qry.Success = true;
				
				if(Log)
					Debug.Log(string.Format("{0} / {1} / {2} / {3}", qry.Input, qry.Output, qry.Conditions.DumpString(", "), data.Conditions.DumpString(", ")));
				return;
			}
		}
		
		if(Log)
			Debug.Log(string.Format("{0} / {1}", qry.Input, qry.Conditions.DumpString(", ")));
	}

	
	List<KeyValuePair<string, string>> ParseConditions(string str)
	{
		List<KeyValuePair<string, string>> conditions = new List<KeyValuePair<string, string>>();
		// Pieces that do not split into exactly one key and one value are warned about and
		// skipped. An empty condition string yields an empty list, which matches every query.
		string[] condStrs = str.Split(Separator.BAR_SEPARATORS, System.StringSplitOptions.RemoveEmptyEntries);
		foreach(string condStr in condStrs)
		{
			string[] keyvalue = condStr.Split(Separator.EQUAL_SEPARATORS, System.StringSplitOptions.RemoveEmptyEntries);
			if(keyvalue.Length != 2)
			{
				Debug.LogWarning("SpineEventResolver.ParseConditions(): Invalid format: " + condStr);
				continue;
			}

			string key = keyvalue[0].Trim();
			string value = keyvalue[1].Trim();
			KeyValuePair<string, string> cond = new KeyValuePair<string, string>(key, value);
			conditions.Add(cond);
		}

		return conditions;
	}

	bool Check(Dictionary<string, string> realCondition, List<KeyValuePair<string, string>> checkConditions)
	{
		// All required pairs must equal the query's values; extra keys in the query are ignored.
		// For example, a row requiring State=Run matches a query holding State=Run and Dir=L.
		for(int i=0; i<checkConditions.Count; ++i)
		{
			KeyValuePair<string, string> cond = checkConditions[i];
			if(realCondition.GetOrDefault(cond.Key) != cond.Value)
				return false;
		}

		return true;
	}


	// nested types
	class ResolveData
	{
		/// <summary>
		/// Output is read through the row each time, not stored.
		/// </summary>
		public string Output { get { return Row.Output; } }
		
		public EventRow Row;
		public List<KeyValuePair<string, string>> Conditions = new List<KeyValuePair<string, string>>();
	}
}
