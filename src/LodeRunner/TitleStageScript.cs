/*
 * On registration, builds a stack of gold objects at the map's "GoldDeposit" custom point, one
 * object per gold counted in Model.Storage.AccGoldCollected. CalculateStackLayer picks the number
 * of rows, and MakeGoldStack fills the widest row first, centring each row on a base transform.
 * All created transforms are kept in golds, and unregistering cleans up that list and the base
 * transform. If the map has no GoldDeposit point, an error is logged and nothing is built.
 */
using Melvezo;
using System.Collections.Generic;
using UnityEngine;
using Model = LodeRunner.Model;

namespace LodeRunner
{
  public class TitleStageScript : StageScript
  {
    [Injection]
    TileMap map;

    Transform goldBaseTr;
    List<Transform> golds = new List<Transform>();

    public override void OnRegistered()
    {
      MakeGoldStack();
    }

    public override void OnUnregistering()
    {
      Smart.Cleanup(ref golds);
      Smart.Cleanup(ref goldBaseTr);
    }

    /// <summary>
    /// x is the current row, which holds x golds, and y counts down through the slots in that row.
    /// When y reaches 0 the row is full, so x drops by one and y restarts at the new x. xPos equals
    /// goldSize.x*(y-(x+1)/2), which centres each row on the base; row x sits at -(layer+2-x) gold
    /// heights. The pooled prefab only serves as a template for copies and is destroyed afterwards.
    /// </summary>
    void MakeGoldStack()
    {
      var goldDeposit = map.Data.FindCustomPoint("GoldDeposit");
      if (goldDeposit == null)
      {
        Debug.LogError("TitleStageScript.MakeGoldStack(): Can't find the point: GoldDeposit");
        return;
      }

      goldBaseTr = TransformEx.Create("GoldDeposit", "2DRoot");
      goldBaseTr.localPosition = Coordinates.MapToWorld(goldDeposit.Pos, -1f);

      var count = Model.Storage.AccGoldCollected;
      var layer = CalculateStackLayer(count);
      var goldSize = Coordinates.MapToWorld(new Vector2(0.8f, 0.6f), 0f);
      var goldPrefab = PrefabPool.Instantiate("Gold");
      var x = layer;
      var y = x;
      for (int i = 0; i < count; i++)
      {
        var xPos = -(goldSize.x * (x + 1) * 0.5f) + (goldSize.x * y);
        var yPos = -(layer + 2 - x) * goldSize.y;
        var goldObj = Object.Instantiate(goldPrefab);
        goldObj.name = string.Format("Gold {0}-{1}", x , y);
        var goldTr = goldObj.transform;
        goldTr.SetParent(goldBaseTr, false);
        goldTr.localPosition = new Vector3(xPos, yPos, 0f);
        golds.Add(goldTr);

        y--;
        if (y <= 0)
        {
          x--;
          y = x;
        }
      }
      Object.Destroy(goldPrefab);
    }

    /// <summary>
    /// Returns the smallest x whose triangular number 1+2+...+x is at least goldCount, so x rows of
    /// x, x-1, ... golds can hold them all. For 4 golds the totals run 1, 3, 6, giving 3 rows: 3
    /// golds in the first row and 1 in the next. A count of 0 returns 1, and the build loop then
    /// does nothing.
    /// </summary>
    int CalculateStackLayer(int goldCount)
    {
      var x = 1;
      var y = 1;
      while (goldCount > y)
      {
        x++;
        y += x;
      }
      return x;
    }
  }
}
