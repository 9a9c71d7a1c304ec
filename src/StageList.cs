/*
 * Lists stage rows whose Order falls in a given range and, when a row is picked, dispatches an
 * OpenCall to the stage entrance panel with that row's order. Subclasses set ReachedIndex before
 * calling InitializeListItems, which also picks where the list starts.
 */
using System.Collections.Generic;
using UnityEngine;
using Melvezo;
using LodeRunner;
using Model = LodeRunner.Model;

public abstract class StageList : StageListBase
{
	protected int ReachedIndex;

	//-------------------------------------------------------------------------
	//  Overrides

	protected override void ListOnSelected(int index, object data)
	{
		StageRow stageRow = data as StageRow;
		if(stageRow == null)
		{
			return;
		}

		new StageEntrancePanelController.OpenCall()
		{
			StageOrder = stageRow.Order,
		}.Dispatch();
	}

	//-------------------------------------------------------------------------
	//  Initialize functions

	protected void InitializeListItems(int orderFirst, int orderLast)
	{
		var rows = Model.DB.StageTable.Rows;
		int jumpIndex = 0;
		for(int i = 0; i < rows.Count; i += 1)
		{
			StageRow row = rows[i];
			if(orderFirst <= row.Order && row.Order <= orderLast)
			{
				List.Add(row, this);
				// The last added row with Order at most ReachedIndex wins; with orders 1 to 5
				// added in turn and ReachedIndex 3, jumpIndex ends at 2. If no row qualifies it
				// stays 0, the first item.
				if(row.Order <= this.ReachedIndex)
				{
					jumpIndex = List.Count - 1;
				}
			}
		}

		List.SetPosition(jumpIndex);
		NavigationJumpIndex = jumpIndex;
	}
}
