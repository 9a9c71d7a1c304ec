/*
 * Builds the championship stage list: it shows stages with orders 1001 to 1999, locks those past
 * the reached stage, and draws up to six ranking rows under each item that has rank data.
 * InitializeList sets up the widgets, reads the reached stage and starts RankingLoadChore, which
 * fetches ranks from the server and stores them in Model.Storage.ChampionRanks. When the fetch
 * succeeds, a RankingUpdated message is dispatched, and Handler refreshes the list so that
 * UpdateListItem redraws every item from the stored ranks. The option button flips showScore,
 * which switches the rank rows between user names and scores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Melvezo;
using LodeRunner;
using LodeRunner.Common;
using LodeRunner.Protocol;
using UnityEngine;
using Model = LodeRunner.Model;

public class ChampionshipStageList : StageList
{
    [Injection]
    private ServerModule serverModule;

    /// <summary>
    /// When true, rank rows print scores instead of user names; InitializeList resets it to false
    /// and the option button toggles it.
    /// </summary>
    private bool showScore;
    /// <summary>
    /// Guide ids passed both to the one-time tutorial and to the help button.
    /// </summary>
    private string[] tutorialIds = new string[] {"id1631"};

    [Asset("StageSelectionListItem_Champion")]
    protected override Transform ListItemPreafb { get; set; }

    protected override Color BackgroundColor
    {
        get { return new Color32(255, 55, 20, 255); }
    }

    protected override void InitializeList()
    {
        RefreshGoldInfo(true);
        QuickScrollWidget.SetActive(false);
        GoldInfoWidget.SetActive(true);
        ExpInfoWidget.SetActive(false);
        ExpMaxInfoWidget.SetActive(false);
        SubtitleWidget.SetActive(false);
        
        // Items with an order larger than ReachedIndex are locked in UpdateListItem, and the item
        // equal to it gets the selection mark.
        ReachedIndex = Model.Storage.ChampionshipStageReached;
        // Each time the list opens, rank rows start in user-name mode.
        showScore = false;
        RefreshOptionButton();
        OptionButton.SetActive(true);
        // Items are drawn from whatever ranks Storage holds at that moment; when the reply
        // succeeds, RankingUpdated makes Handler redraw them.
        Chore.Execute(RankingLoadChore);
        // Championship orders run from 1001 to 1999; UpdateListItem subtracts 1000 to get the
        // shown number and the rank key.
        InitializeListItems(1001, 1999);

        HelpButton.SetActive(true);
        ShowGuideOnce("Championship_Tutorial", tutorialIds);
    }
    
    private IEnumerator RankingLoadChore()
    {
        // Ranks are requested only after login has been assured.
        yield return ServerModule.AssureLogin();

        var ranksReq = new FetchChampionRanksReq();
        // Asks for ranks up to the reached stage number; for example, a reached order of 1012
        // requests stages up to 12.
        ranksReq.MaxStageNumber = Model.Storage.ChampionshipStageReached-1000;
        yield return WaitFor.Reply(ranksReq, "ToServer");
        // On failure nothing is stored and the list keeps the rank data it already had.
        if (ranksReq.Success)
        {
            Model.Storage.ChampionRanks = ranksReq.Ranks;
            Model.Storage.UpdateLocalChampionshipRecord();

            // Handler catches this message and refreshes the list with the new ranks.
            new RankingUpdated().Dispatch();
        }
    }
    
    
    // 점수 or 유저명
    [Handler("StageSelectionPanel/OptionButton")]
    private void Handler_StageSelectionPanel_OptionButton(UIAssistant.Clicked msg)
    {
        // Toggling changes only what the rank rows print; List.Refresh then redraws every item in
        // the new mode.
        showScore = !showScore;
        RefreshOptionButton();
        List.Refresh();
    }
    

    [Handler("StageSelectionPanel/HelpButton")]
    private void Handler_HelpButton(UIAssistant.Clicked msg)
    {
        ShowGuide(tutorialIds);
    }

    [Handler]
    private void Handler(RankingUpdated msg)
    {
        List.Refresh();
    }


    /// <summary>
    /// Carries no data and serves only as a signal that ChampionRanks was replaced.
    /// </summary>
    public class RankingUpdated : MessageBase
    {
    }
    
    
    public override void UpdateListItem(UIList list, int index, UIListItem listItem)
    {
        var stageRow = list.Get(index) as StageRow;
        // Rows that are not a StageRow leave the item untouched.
        if (stageRow == null)
            return;

        var tileMap = stageRow.TileMap;
        var order = stageRow.Order;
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
        var selectionSprite = t.FindChildByPath<UISprite>("Selection");
        var collider = listItem.GetComponent<Collider2D>();

        // Label
        labelComp.text = (order % 1000).ToString();

        // Line
        lineSprite.SetActive(false);
        dotlineSprite.SetActive(true);

        // BonusRibbon & Face
        bool showBonusRibbon = false;
        // The ribbon and face appear only for a stage that unlocks a character with a sprite the
        // player does not have yet; in that case the menu sprites are hidden.
        if (!string.IsNullOrEmpty(stageRow.UnlockCharacter))
        {
            var characterInfo = Model.DB.CharacterTable.Find(stageRow.UnlockCharacter);
            if (characterInfo != null && characterInfo.SpriteId > 0 && !Model.Storage.UnlockCharacters.Contains(stageRow.UnlockCharacter))
            {
                showBonusRibbon = true;
                // The sprite id is zero-padded; for example, SpriteId 3 gives Character_Face_03.
                characterFaceSprite.spriteName = "Character_Face_" + characterInfo.SpriteId.ToString("00");
                characterFaceSprite.SetActive(true);
                menuSprite.SetActive(false);
                menuIconSprite.SetActive(false);
            }
        }
        characterRibbonSprite.SetActive(showBonusRibbon);

        
        
        // ThumbnailSprite & IconSprite
        if (order > ReachedIndex)
        {
            // Stages past ReachedIndex show a lock icon and disable the collider, so the item
            // cannot be tapped.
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

        
        
        var rankingWidget = t.FindChildByPath<UIWidget>("Ranking");
        // Ranks are keyed by stage number without the 1000 offset; for example, order 1007 looks
        // up key 7.
        var stageId = stageRow.Order - 1000;
        // With no rank data for this stage, the rank boards are left as they are and the whole
        // Ranking widget is hidden below.
        var hasRankInfo = Model.Storage.ChampionRanks != null && Model.Storage.ChampionRanks.ContainsKey(stageId);
        if (hasRankInfo)
        {
            var champRanks = Model.Storage.ChampionRanks[stageId];

            // Six boards are filled: slots 0 to 4 always show, with placeholder text when fewer
            // ranks exist, while the sixth slot is hidden when it has no data.
            for (var rankIndex = 0; rankIndex < 6; rankIndex++)
            {
                var rankBoard = t.FindChildByPath<UIWidget>("RankBoard" + (rankIndex + 1));
                var emptyData = rankIndex >= champRanks.Count;
                // A row is highlighted when it belongs to the logged-in user, or when it is the
                // sixth row and has data.
                var isMyRank = !emptyData && (champRanks[rankIndex].UserId == serverModule.UserId || rankIndex == 5);

                if (rankIndex == 5 && emptyData)
                {
                    rankBoard.SetActive(false);
                }
                else
                {
                    var ribbon = rankBoard.cachedTransform.FindChildByPath<UISprite>("Ribbon");
                    var characterIcon = rankBoard.cachedTransform.FindChildByPath<UISprite>("Icon");
                    var rank = rankBoard.cachedTransform.FindChildByPath<UILabel>("Number");
                    var userName = rankBoard.cachedTransform.FindChildByPath<UILabel>("Label");

                    var champInfo = emptyData ? null : Model.DB.CharacterTable.Find(champRanks[rankIndex].CharacterId);

                    // Only highlighted rows whose character is found show that character's face;
                    // all other rows use sprite id 0, giving Character_Face_00.
                    characterIcon.spriteName = "Character_Face_" + ((isMyRank && champInfo != null)
                                                   ? champInfo.SpriteId
                                                   : 0).ToString("00");
                    // Empty slots show their position (slot index 2 shows 3) with a dashed name.
                    rank.text = emptyData ? (rankIndex + 1).ToString() : champRanks[rankIndex].Rank.ToString();
                    userName.text = emptyData ? "--------" : (showScore ? champRanks[rankIndex].Score.ToString() : champRanks[rankIndex].UserName);

                    var newColor = isMyRank ? new Color32(255, 175, 57, 255) : new Color32(255, 255, 255, 255);

                    ribbon.color = newColor;
                    userName.color = newColor;

                    rankBoard.SetActive(true);
                }
            }
        }


        rankingWidget.SetActive(hasRankInfo);

        // Selection
        selectionSprite.SetActive(order == ReachedIndex);
        // Only the item at ReachedIndex is registered as the active selection.
        if (order == ReachedIndex)
        {
            AddActiveSelection(listItem, selectionSprite);
        }
    }
    
    
    private void RefreshOptionButton()
    {
	    // The label text follows showScore, picking between two localized text ids.
	    OptionButtonLabel.text = showScore ? Model.I17N.GetText("bt0015") : Model.I17N.GetText("bt0014");
    }
}
