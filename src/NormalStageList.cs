/*
 * Fills the normal-stage selection list, one row per StageRow, on top of the StageList base.
 * InitializeList builds zoneBeginOrder, the lowest stage order in each zone, and sets ReachedIndex
 * from storage. UpdateListItem then uses both to show each row's lock state, connector line,
 * unlock reward, zone ribbon and current-stage selection.
 */
using Melvezo;
using LodeRunner;
using LodeRunner.Model;
using System.Collections.Generic;
using UnityEngine;

public class NormalStageList : StageList
{
    /// <summary>
    /// Maps a zone number to the smallest Order found for that zone; rows with Zone 0 or less are
    /// left out.
    /// </summary>
    Dictionary<int, int> zoneBeginOrder = new Dictionary<int, int>();

    [Asset("StageSelectionListItem")]
    protected override Transform ListItemPreafb { get; set; }

    protected override Color BackgroundColor { get { return new Color32(8, 130, 179, 255); } }

    protected override void InitializeList()
    {
        UpdateZonBeginOrder();
        RefreshGoldInfo(true);
        QuickScrollWidget.SetActive(true);
        GoldInfoWidget.SetActive(true);
        ExpInfoWidget.SetActive(false);
        ExpMaxInfoWidget.SetActive(false);
        SubtitleWidget.SetActive(false);

        ReachedIndex = Storage.NormalStageReached;
        InitializeListItems(1, 999);
        HelpButton.SetActive(false);
    }

    void UpdateZonBeginOrder()
    {
        zoneBeginOrder.Clear();
        // Example: zone 2 rows with orders 12, 10 and 11 leave zoneBeginOrder[2] at 10.
        foreach (StageRow row in DB.StageTable.Rows)
        {
            if (0 < row.Zone)
            {
                if (!zoneBeginOrder.ContainsKey(row.Zone))
                {
                    zoneBeginOrder.Add(row.Zone, row.Order);
                }
                else
                {
                    if (row.Order < zoneBeginOrder[row.Zone])
                    {
                        zoneBeginOrder[row.Zone] = row.Order;
                    }
                }
            }
        }
    }

    public override void UpdateListItem(UIList list, int index, UIListItem listItem)
    {
        StageRow data = list.Get(index) as StageRow;
        if (data == null)
        {
            return;
        }

        string map = data.TileMap;
        int order = data.Order;
        var label = listItem.cachedTransform.FindChildByPath<UILabel>("Label");
        var line = listItem.cachedTransform.FindChildByPath<UISprite>("Line");
        var dotLine = listItem.cachedTransform.FindChildByPath<UISprite>("DotLine");
        var stageThumbnail = listItem.cachedTransform.FindChildByPath<UIWidget>("StageThumbnail");
        var stageThumbnailSprite = listItem.cachedTransform.FindChildByPath<StageThumbnailSprite>("StageThumbnail/StageThumbnailSprite");
        var icon = listItem.cachedTransform.FindChildByPath<UISprite>("Icon");
        var ribbon = listItem.cachedTransform.FindChildByPath<UISprite>("BonusRibbon");
        var face = listItem.cachedTransform.FindChildByPath<UISprite>("Face");
        var menu = listItem.cachedTransform.FindChildByPath<UISprite>("Menu");
        var menuIcon = listItem.cachedTransform.FindChildByPath<UISprite>("MenuIcon");
        var zone = listItem.cachedTransform.FindChildByPath<UISprite>("ZoneRibbon");
        var zoneNameLabel = listItem.cachedTransform.FindChildByPath<UILabel>("ZoneNameLabel");
        var selection = listItem.cachedTransform.FindChildByPath<UISprite>("Selection");
        var collider = listItem.GetComponent<Collider2D>();

        // Only the last three digits of the order are shown: 2015 shows as 15.
        label.text = (order % 1000).ToString();
        line.SetActive(false);
        dotLine.SetActive(true);

        // Stages beyond the reached order show the icon instead of a thumbnail and cannot be
        // tapped, because their collider is off.
        if (ReachedIndex < order)
        {
            stageThumbnail.SetActive(false);
            icon.SetActive(true);
            collider.enabled = false;
        }
        else
        {
            stageThumbnail.SetActive(true);
            icon.SetActive(false);
            stageThumbnailSprite.TileMap = map;
            collider.enabled = true;
        }

        // The last row has no connector; rows before the reached stage get a solid line and the
        // rest get a dotted one.
        if (index + 1 == list.Count)
        {
            line.SetActive(false);
            dotLine.SetActive(false);
        }
        else if (order < ReachedIndex)
        {
            line.SetActive(true);
            dotLine.SetActive(false);
        }
        else
        {
            line.SetActive(false);
            dotLine.SetActive(true);
        }

        bool showUnlock = false;
        // A character unlock takes precedence, and UnlockMenu is only checked when UnlockCharacter
        // is empty. The face and menu sprites change only when an unlock applies, while the ribbon
        // is always set from showUnlock.
        if (!string.IsNullOrEmpty(data.UnlockCharacter))
        {
            var characterRow = DB.CharacterTable.Find(data.UnlockCharacter);
            if (characterRow != null && 0 < characterRow.SpriteId && !Storage.UnlockCharacters.Contains(data.UnlockCharacter))
            {
                showUnlock = true;
                // SpriteId is padded to two digits: 7 gives Character_Face_07.
                face.spriteName = "Character_Face_" + characterRow.SpriteId.ToString("00");
                face.SetActive(true);
                menu.SetActive(false);
                menuIcon.SetActive(false);
            }
        }
        else if (!string.IsNullOrEmpty(data.UnlockMenu) && !Storage.UnlockMenus.Contains(data.UnlockMenu))
        {
            showUnlock = true;
            menuIcon.spriteName = "Mainmenu_" + data.UnlockMenu;
            face.SetActive(false);
            menu.SetActive(true);
            menuIcon.SetActive(true);
        }
        ribbon.SetActive(showUnlock);

        // The zone ribbon marks the first stage of a zone, and the zone number is appended to the
        // label, as in Zone3. If several zones start at the same order, the first one found in the
        // dictionary is used.
        if (zoneBeginOrder.ContainsValue(order))
        {
            zone.SetActive(true);
            zoneNameLabel.text = "Zone";
            foreach(var kv in zoneBeginOrder)
            {
                if(kv.Value == order)
                {
                    zoneNameLabel.text += kv.Key;
                    break;
                }
            }
        }
        else
        {
            zone.SetActive(false);
        }

        // Only the row at the reached order shows the selection and is passed to
        // AddActiveSelection.
        selection.color = new Color32(0, 132, 184, 255);
        selection.SetActive(order == ReachedIndex);
        if (order == ReachedIndex)
        {
            AddActiveSelection(listItem, selection);
        }
    }
}
