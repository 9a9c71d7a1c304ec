/*
 * Builds the classic stage list for orders 3001 to 3999, with quick scroll and gold info shown.
 * InitializeList reads ClassicStageReached into ReachedIndex, builds the items and shows the
 * tutorial once. UpdateListItem then draws each item: its number, a bonus ribbon for a character
 * not yet unlocked, lock state, underline, and the selection mark on the reached stage. The help
 * button shows the same tutorial again.
 */
using Melvezo;
using LodeRunner;
using UnityEngine;

public class ClassicStageList : StageList
{
    /// <summary>
    /// Guide ids shared by the one-time tutorial and the help button.
    /// </summary>
    private string[] tutorialIds = new string[] {"id1653"};

    [Asset("StageSelectionListItem")]
    protected override Transform ListItemPreafb { get; set; }

    protected override Color BackgroundColor
    {
        get { return new Color32(17, 135, 100, 255); }
    }

    protected override void InitializeList()
    {
        RefreshGoldInfo(true);
        QuickScrollWidget.SetActive(true);
        GoldInfoWidget.SetActive(true);
        ExpInfoWidget.SetActive(false);
        ExpMaxInfoWidget.SetActive(false);
        SubtitleWidget.SetActive(false);

        // ReachedIndex decides which items are locked, which get a solid underline, and which one
        // is selected.
        ReachedIndex = LodeRunner.Model.Storage.ClassicStageReached;
        // Orders carry a 3000 offset; the label shows order % 1000, so 3025 shows 25.
        InitializeListItems(3001, 3999);

        HelpButton.SetActive(true);
        ShowGuideOnce("Classic_Tutorial", tutorialIds);
    }
    
    
	[Handler("StageSelectionPanel/HelpButton")]
	private void Handler_HelpButton(UIAssistant.Clicked msg)
	{
		ShowGuide(tutorialIds);
	}
	
	
    public override void UpdateListItem(UIList list, int index, UIListItem listItem)
    {
        var levelRow = list.Get(index) as LodeRunner.StageRow;
        // Rows that are not a StageRow leave the item untouched.
        if (levelRow == null)
            return;

        var tileMap = levelRow.TileMap;
        var order = levelRow.Order;
        var t = listItem.cachedTransform;
        var labelComp = t.FindChildByPath<UILabel>("Label");
        var lineSprite = t.FindChildByPath<UISprite>("Line");
        var dotlineSprite = t.FindChildByPath<UISprite>("DotLine");
        var thumbnailWidget = t.FindChildByPath<UIWidget>("StageThumbnail");
        var thumnailSprite = t.FindChildByPath<StageThumbnailSprite>("StageThumbnail/StageThumbnailSprite");
        var lockIconSprite = t.FindChildByPath<UISprite>("Icon");
        var characterRibbonSprite = listItem.cachedTransform.FindChildByPath<UISprite>("BonusRibbon");
        var characterFaceSprite = listItem.cachedTransform.FindChildByPath<UISprite>("Face");
        var menuSprite = listItem.cachedTransform.FindChildByPath<UISprite>("Menu");
        var menuIconSprite = listItem.cachedTransform.FindChildByPath<UISprite>("MenuIcon");
        var zoneRibbonSprite = listItem.cachedTransform.FindChildByPath<UISprite>("ZoneRibbon");
        var selectionSprite = t.FindChildByPath<UISprite>("Selection");
        var collider = listItem.GetComponent<Collider2D>();

        // Label
        labelComp.text = (order % 1000).ToString();

        // Line
        lineSprite.SetActive(false);
        dotlineSprite.SetActive(true);

        // BonusRibbon & Face
        bool showBonusRibbon = false;
        // The ribbon and face show only when the stage unlocks a character with a sprite the
        // player has not unlocked; the menu sprites are then hidden.
        if (!string.IsNullOrEmpty(levelRow.UnlockCharacter))
        {
            var characterInfo = LodeRunner.Model.DB.CharacterTable.Find(levelRow.UnlockCharacter);
            if (characterInfo != null && characterInfo.SpriteId > 0 && !LodeRunner.Model.Storage.UnlockCharacters.Contains(levelRow.UnlockCharacter))
            {
                showBonusRibbon = true;
                // The sprite id is zero-padded; for example, SpriteId 12 gives Character_Face_12
                // and 4 gives Character_Face_04.
                characterFaceSprite.spriteName = "Character_Face_" + characterInfo.SpriteId.ToString("00");
                characterFaceSprite.SetActive(true);
                menuSprite.SetActive(false);
                menuIconSprite.SetActive(false);
            }
        }

        characterRibbonSprite.SetActive(showBonusRibbon);
        
        
        // ZoneRibbon
        zoneRibbonSprite.SetActive(false);

        
        // ThumbnailSprite & IconSprite
        if (order > ReachedIndex)
        {
            // Stages past ReachedIndex show the lock icon and lose their collider, so they cannot
            // be tapped.
            thumbnailWidget.SetActive(false);
            lockIconSprite.SetActive(true);
            collider.enabled = false;
        }
        else
        {
            thumbnailWidget.SetActive(true);
            lockIconSprite.SetActive(false);
            thumnailSprite.TileMap = tileMap;
            collider.enabled = true;
        }

        // Underline
        if (index + 1 == list.Count)
        {
            // The last item gets no line, stages below the reached one get a solid line, and the
            // rest get a dotted line.
            lineSprite.SetActive(false);
            dotlineSprite.SetActive(false);
        }
        else if (order < ReachedIndex)
        {
            lineSprite.SetActive(true);
            dotlineSprite.SetActive(false);
        }
        else
        {
            lineSprite.SetActive(false);
            dotlineSprite.SetActive(true);
        }

        // Selection
        selectionSprite.color = new Color32(0, 134, 114, 255);
        // Only the reached stage shows the tinted selection sprite and is registered as the active
        // selection.
        selectionSprite.SetActive(order == ReachedIndex);
        if (order == ReachedIndex)
        {
            AddActiveSelection(listItem, selectionSprite);
        }
    }
}
