/*
 * Turns camera drags, arrow keys, the Z and X keys and the HUD install and erase buttons into
 * moves and edits of the stage editor's current entity. Press handlers record the held action in
 * lastEditorAction and act once at the current cell, and release handlers reset it to None. Drags
 * and arrow keys all go through MoveTo, which clamps the target so the whole entity stays on the
 * map and then walks the cells from the old to the new position. While an action is held, every
 * cell the entity can move onto along that walk is installed on or erased, so fast drags leave no
 * gaps.
 */
using DarkTonic.MasterAudio;
using Melvezo;
using LodeRunner;
using UnityEngine;

public class EditorInputModule : Module
{
    //------------------------------------------------------------------------------
    //  Injectable members
    //------------------------------------------------------------------------------

    [Injection]
    private StageEditor stageEditor;

    [Injection]
    private EditorMap map;

    [Injection]
    private MapCamera mapCamera;

    //------------------------------------------------------------------------------
    //  Member variables
    //------------------------------------------------------------------------------

    private AssistantDir assistantDir;

    /// <summary>
    /// Held action, set on key or button press and reset to None on release; MoveTo and
    /// MoveAndAction read it to pick the sound, whether a direct jump is allowed, and which edit to
    /// apply per cell.
    /// </summary>
    private EditorAction lastEditorAction;

    //------------------------------------------------------------------------------
    //  Inner classes and enums
    //------------------------------------------------------------------------------

    private enum AssistantDir
    {
        None, Horizontal, Vertical
    }

    private enum EditorAction
    {
        None, Install, Erase
    }

    //------------------------------------------------------------------------------
    //  Handlers
    //------------------------------------------------------------------------------

    [Handler]
    private void Handler(CameraTouchControl.Pressed msg)
    {
        // Each new touch clears the axis lock, so the next drag with an action held chooses its
        // axis afresh.
        assistantDir = AssistantDir.None;
    }

    [Handler]
    private void Handler(CameraTouchControl.Dragged msg)
    {
        var entity = stageEditor.Entity;
        if (entity == null)
            return;

        // The pointer is clamped to the map, then shifted by half the entity size so the entity is
        // centred under it before rounding; e.g. a 2x2 entity with the pointer at (6.4, 3.0)
        // passes (5.4, 2.0) to Coordinates.ToTile_Round.
        var mapPos = mapCamera.MapPos;
        mapPos.x = Mathf.Clamp(mapPos.x, 0, map.Size.x);
        mapPos.y = Mathf.Clamp(mapPos.y, 0, map.Size.y);
        mapPos -= entity.Size.ToVector2() / 2;
        var pos = Coordinates.ToTile_Round(mapPos);

        // While an action is held, the drag is locked to one axis, chosen on the first differing
        // target after the press: if MathfEx.Distance on x is smaller than on y the lock is
        // Horizontal and x stays at the entity's x, otherwise (ties included) it is Vertical and y
        // stays fixed.
        if (lastEditorAction != EditorAction.None && entity.Pos != pos)
        {
            if (assistantDir == AssistantDir.None)
                assistantDir = MathfEx.Distance(entity.Pos.x, pos.x) < MathfEx.Distance(entity.Pos.y, pos.y) ? AssistantDir.Horizontal : AssistantDir.Vertical;

            if (assistantDir == AssistantDir.Horizontal)
                pos.x = entity.Pos.x;

            if (assistantDir == AssistantDir.Vertical)
                pos.y = entity.Pos.y;
        }

        MoveTo(pos);
    }

    [Handler(KeyCode.LeftArrow)]
    private void Handler_KeyCode_LeftArrow(InputModule.KeyDowned msg)
    {
        var entity = stageEditor.Entity;
        if (entity == null)
            return;

        MoveTo(entity.Pos.NextLeft);
    }

    [Handler(KeyCode.RightArrow)]
    private void Handler_KeyCode_RightArrow(InputModule.KeyDowned msg)
    {
        var entity = stageEditor.Entity;
        if (entity == null)
            return;

        MoveTo(entity.Pos.NextRight);
    }

    [Handler(KeyCode.UpArrow)]
    private void Handler_KeyCode_UpArrow(InputModule.KeyDowned msg)
    {
        var entity = stageEditor.Entity;
        if (entity == null)
            return;

        MoveTo(entity.Pos.NextTop);
    }

    [Handler(KeyCode.DownArrow)]
    private void Handler_KeyCode_DownArrow(InputModule.KeyDowned msg)
    {
        var entity = stageEditor.Entity;
        if (entity == null)
            return;

        MoveTo(entity.Pos.NextBottom);
    }

    [Handler(KeyCode.Z)]
    private void Handler_KeyCode_Z(InputModule.KeyDowned msg)
    {
        // The action is recorded before Install, so moves made while Z stays down also install on
        // each visited cell.
        lastEditorAction = EditorAction.Install;
        stageEditor.Install();
    }

    [Handler(KeyCode.Z)]
    private void Handler_KeyCode_Z(InputModule.KeyUpped msg)
    {
        // Releasing ends the held action; later moves only relocate the cursor and play the
        // empty-cursor sound.
        lastEditorAction = EditorAction.None;
    }

    [Handler(KeyCode.X)]
    private void Handler_KeyCode_X(InputModule.KeyDowned msg)
    {
        // Same pattern as Z, but every visited cell is erased while X is held.
        lastEditorAction = EditorAction.Erase;
        stageEditor.Erase();
    }

    [Handler(KeyCode.X)]
    private void Handler_KeyCode_X(InputModule.KeyUpped msg)
    {
        lastEditorAction = EditorAction.None;
    }

    [Handler("EditorPanel/Hud/InstallButton")]
    private void Handler_EditorPanel_InstallButton(UIAssistant.Pressed msg)
    {
        // The HUD buttons mirror the Z and X keys, with press and release driving the same state.
        lastEditorAction = EditorAction.Install;
        stageEditor.Install();
    }

    [Handler("EditorPanel/Hud/InstallButton")]
    private void Handler_EditorPanel_InstallButton(UIAssistant.Released msg)
    {
        lastEditorAction = EditorAction.None;
    }

    [Handler("EditorPanel/Hud/EraseButton")]
    private void Handler_EditorPanel_EraseButton(UIAssistant.Pressed msg)
    {
        lastEditorAction = EditorAction.Erase;
        stageEditor.Erase();
    }

    [Handler("EditorPanel/Hud/EraseButton")]
    private void Handler_EditorPanel_EraseButton(UIAssistant.Released msg)
    {
        lastEditorAction = EditorAction.None;
    }

    //------------------------------------------------------------------------------
    //  Methods
    //------------------------------------------------------------------------------

    private void MoveTo(PointI pos)
    {
        var entity = stageEditor.Entity;
        if (entity == null)
            return;

        // Compared before clamping, so an off-map target that clamps back to the current cell
        // still plays the sound and reaches the interpolation, which then returns.
        if (entity.Pos == pos)
            return;

        // Play the effect sound
        if (lastEditorAction == EditorAction.None)
            MasterAudio.PlaySound("Editor_MapscrollEmptycursor");
        else if (lastEditorAction == EditorAction.Erase)
            MasterAudio.PlaySound("Editor_MapscrollEraser");

        // Move the entity
        pos.x = Mathf.Clamp(pos.x, 0, map.Size.x - entity.Size.x);
        // Clamping to Size minus the entity size keeps the whole entity on the map; e.g. map width
        // 20 and entity width 2 allow x from 0 to 18.
        pos.y = Mathf.Clamp(pos.y, 0, map.Size.y - entity.Size.y);

        // With no action held, a free target is reached in one jump; entity.Pos then equals pos
        // and the interpolation returns at once. With an action held, or when the jump is blocked,
        // the entity steps cell by cell instead.
        if (lastEditorAction == EditorAction.None && entity.IsAbleToMove(pos))
            entity.Move(pos);

        // Process interpolated moving and execute action
        InterpolateMoveAndAction(entity.Pos, pos);
    }

    /// <summary>
    /// Walks the span between prevPos and pos along the axis with the larger span (x on ties), one
    /// call per index of that span, taking the other coordinate from Number.Proportion rounded to
    /// an int; e.g. from (2,3) to (2,7) it makes five calls, one for each y index 3 to 7.
    /// </summary>
    private void InterpolateMoveAndAction(PointI prevPos, PointI pos)
    {
        if (prevPos == pos)
            return;

        var entity = stageEditor.Entity;
        if (entity == null)
            return;

        var minX = Mathf.Min(prevPos.x, pos.x);
        // The +1 makes the upper bounds exclusive, so the loops cover both end indices.
        var maxX = Mathf.Max(prevPos.x, pos.x) + 1;
        var minY = Mathf.Min(prevPos.y, pos.y);
        var maxY = Mathf.Max(prevPos.y, pos.y) + 1;

        if (prevPos.x == pos.x)
        {
            for (var y = minY; y < maxY; ++y)
            {
                float t = Number.Proportion(minY, y, maxY - 1, prevPos.y, pos.y);
                var midY = Mathf.RoundToInt(t);
                MoveAndAction(pos.x, midY);
            }
        }
        else if (prevPos.y == pos.y)
        {
            for (var x = minX; x < maxX; ++x)
            {
                float t = Number.Proportion(minX, x, maxX - 1, prevPos.x, pos.x);
                var midX = Mathf.RoundToInt(t);
                MoveAndAction(midX, pos.y);
            }
        }
        else if ((maxY - minY) > (maxX - minX))
        {
            for (var y = minY; y < maxY; ++y)
            {
                float t;
                t = Number.Proportion(minY, y, maxY - 1, prevPos.x, pos.x);
                var midX = Mathf.RoundToInt(t);
                t = Number.Proportion(minY, y, maxY - 1, prevPos.y, pos.y);
                var midY = Mathf.RoundToInt(t);
                MoveAndAction(midX, midY);
            }
        }
        else
        {
            for (var x = minX; x < maxX; ++x)
            {
                float t;
                t = Number.Proportion(minX, x, maxX - 1, prevPos.x, pos.x);
                var midX = Mathf.RoundToInt(t);
                t = Number.Proportion(minX, x, maxX - 1, prevPos.y, pos.y);
                var midY = Mathf.RoundToInt(t);
                MoveAndAction(midX, midY);
            }
        }
    }

    /// <summary>
    /// A step happens only where the entity can stand, and the held edit is applied only after that
    /// move succeeds, so blocked cells are skipped rather than edited.
    /// </summary>
    private void MoveAndAction(int x, int y)
    {
        var entity = stageEditor.Entity;
        if (entity == null)
            return;

        var pos = new PointI(x, y);
        if (entity.IsAbleToMove(pos))
        {
            entity.Move(pos);

            if (lastEditorAction == EditorAction.Install)
                stageEditor.Install();
            else if (lastEditorAction == EditorAction.Erase)
                stageEditor.Erase();
        }
    }
}
