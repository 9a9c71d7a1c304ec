/*
 * Runs the character picker panel: on registration it fills the list with every character row
 * whose SpriteId is above zero, and Open refreshes the list and tweens the panel in. Picking an
 * unlocked character stores it in Model.Storage.SelectedCharacter and closes the panel, while taps
 * on locked characters are ignored. The three click handlers and the selection all end in
 * CloseChore, which tweens the panel out with input blocked and then dispatches Closed.
 */
using System.Collections;
using Melvezo;
using LodeRunner;
using LodeRunner.Common;
using UnityEngine;
using Model = LodeRunner.Model;

public class CharacterSelectionPanelController : Module, IListItemUpdater
{
    [Asset("CharacterSelectionListItem")]
    private Transform listItemPrefab;
    
    [Asset("Mat_SolidColor")]
    private Material solidColorMaterial;

    [SceneObject("UIRoot/CharacterSelectionPanel")]
    private UIPanel panel;

    [SceneObject("UIRoot/CharacterSelectionPanel/ScreenCover")]
    private UIWidget screenCover;
    
    [SceneObject("UIRoot/CharacterSelectionPanel/Frame")]
    private UIWidget frame;

    [SceneObject("UIRoot/CharacterSelectionPanel/List")]
    private UIList characterList;

    public override void OnRegistered()
    {
        // The panel stays hidden until Open is called.
        panel.SetActive(false);

        characterList.Initialize();
        characterList.Clear();
        // This subscription is removed again in OnUnregistering before the list is cleared.
        characterList.OnSelected += ListOnSelected;

        for (var i = 0; i < Model.DB.CharacterTable.Count; i++)
        {
            var row = Model.DB.CharacterTable[i];
            if (row.SpriteId > 0)
            {
                characterList.Add(row, this);
            }
        }
    }

    public override void OnUnregistering()
    {
        panel.SetActive(false);
        characterList.OnSelected -= ListOnSelected;
        characterList.Clear();
    }

    public void Open(bool withScreenCover = false)
    {
        screenCover.SetActive(withScreenCover);
        // The refresh redraws lock states, so characters unlocked since the last opening appear
        // unlocked.
        characterList.Refresh();

        // The cover is passed to the tween only when requested; otherwise the panel opens without
        // it.
        UITween.OpenWindow(frame, withScreenCover ? screenCover : null, panel);
    }

    private void ListOnSelected(int i, object o)
    {
        var d = (CharacterRow) o;
        var charId = d.Id;

        // Locked characters ignore the tap: the selection is not stored and the panel stays open.
        if (!Model.Storage.UnlockCharacters.Contains(charId))
        {
            return;
        }

        Model.Storage.SelectedCharacter = charId;
        Chore.Execute(CloseChore);
    }

    [Handler("CharacterSelectionPanel/CloseButton")]
    private IEnumerator Handler_CloseButton(UIAssistant.Clicked msg)
    {
        yield return CloseChore();
    }

    [Handler("CharacterSelectionPanel/ScreenCover")]
    private IEnumerator Handler_ScreenCover(UIAssistant.Clicked msg)
    {
        yield return CloseChore();
    }

    [Handler("ScreenPanel/ScreenWidget")]
    private IEnumerator Handler_ScreenWidget(UIAssistant.Clicked msg)
    {
        yield return CloseChore();
    }

    private IEnumerator CloseChore()
    {
        // Closing is skipped when the frame is not active and enabled, so no tween runs and no
        // Closed message is sent.
        if (!frame.isActiveAndEnabled)
            yield break;
        
        // Input is blocked for the length of the close tween and allowed again once it finishes.
        InputBlockModule.BlockInput(0f);
        yield return UITween.CloseWindow(frame, screenCover, panel);
        InputBlockModule.AllowInput();

        new Closed().Dispatch();
    }
    
    
    public Transform GetListItemPrefab(object data)
    {
        return listItemPrefab;
    }

    public void UpdateListItem(UIList list, int index, UIListItem listItem)
    {
        var d = (CharacterRow) list.Get(index);
        var rt = listItem.cachedTransform;
        var characterSprite = rt.FindChildByName<UISprite>("CharacterSprite");
        var underlineSprite = rt.FindChildByName<UISprite>("Underline");
        var descSprite = rt.FindChildByName<UILabel>("DescLabel");

        // The zero-padded id (7 becomes 07) names both the side sprite and the description text
        // id.
        var charSpriteId = d.SpriteId.ToString("00"); 
        
        // Locked characters show ??? and are drawn with the solid-color material tinted grey;
        // unlocked ones use no override material and white.
        var locked = !Model.Storage.UnlockCharacters.Contains(d.Id);
        
        characterSprite.spriteName = "Character_Side_" + charSpriteId;
        descSprite.text = locked ? "???" : Model.I17N.GetText("ch_info_" + charSpriteId);
        characterSprite.material = locked ? solidColorMaterial : null;

        var lockColor = locked ? new Color32(86, 97, 107, 255) : new Color32(255, 255, 255, 255);
        
        characterSprite.color = lockColor;
        underlineSprite.color = lockColor;
        descSprite.color = lockColor;
    }

    public void RecycleListItem(UIList list, int index, UIListItem listItem)
    {
    }


    public class Closed : MessageBase
    {
    }
}
