/*
 * Turns touch input on an on-screen d-pad, two dig buttons and the keyboard into runner moves and
 * digs. The screen press and drag handlers store the finger position in the LB anchor's pixel
 * space, and each Update (unless paused) maps that point to a DPad direction by distance and angle
 * from the pad centre, then calls runnerController.Move and lights the arrow sprites. The same
 * Update polls the dig-button flags and the keyboard and fades the pad's alpha. Keyboard use hides
 * the touch pad, and a screen press while active shows it again. A guide coroutine reads the same
 * touch state to draw a pointer over the runner, and OnRegistered must run first because it sets
 * the scale and fills the button lists.
 */
using System.Collections;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using Dest.Math;
using Melvezo;
using LodeRunner;
using LodeRunner.Model;
using UnityEngine;

public class DPadControlModule : ControlModeModule
{
    /// <summary>
    /// The order here matters: the first four values index dpadButtons and the first eight index
    /// dpadButtonBases, and DetermineNearestButton casts a loop index straight back to DPad.
    /// </summary>
    private enum DPad
    {
        Left, 
        Up, 
        Right, 
        Down, 
        LeftUp, 
        LeftDown, 
        RightUp, 
        RightDown, 
        Center, 
        Out, 
    }

    /// <summary>
    /// Pressed state of one of the four arrow sprites, which UpdatePadSprites turns into a sprite
    /// name.
    /// </summary>
    private class DPadButton
    {
        public bool Pressed;
        public UISprite Sprite;
    }

    /// <summary>
    /// Base transform of one direction. BasePos is the base's position in the pad's parent space,
    /// and DetermineNearestButton recomputes it on each call.
    /// </summary>
    private class DPadButtonBase
    {
        public Transform BaseTr;
        public Vector2 BasePos;
    }


    [SceneObject("StagePanel/DPad02Widget")]
    private UIWidget widget;

    [SceneObject("StagePanel/DPad02Widget/LBAnchor")]
    private UIWidget lbAnchorWidget;
    [SceneObject("StagePanel/DPad02Widget/RBAnchor")]
    private UIWidget rbAnchorWidget;

    [SceneObject("StagePanel/DPad02Widget/LBAnchor/DPad")]
    private UIWidget dpadWidget;

    /// <summary>
    /// Touch positions are converted into this transform's pixel space, and the pad is its child,
    /// so lastTouchPos and dpadWidgetTr.localPosition share one coordinate space.
    /// </summary>
    [SceneObject("StagePanel/DPad02Widget/LBAnchor")]
    private Transform lbAnchorTr;
    [SceneObject("StagePanel/DPad02Widget/RBAnchor")]
    private Transform rbAnchorTr;
    [SceneObject("StagePanel/DPad02Widget/LBAnchor/DPad")]
    private Transform dpadWidgetTr;

    [SceneObject("StagePanel/DPad02Widget/ShowDpadButtonLeft")]
    private BoxCollider2D showDpadButtonColliderLeft;

    [SceneObject("StagePanel/DPad02Widget/ShowDpadButtonRight")]
    private BoxCollider2D showDpadButtonColliderRight;

    [SceneObject("StagePanel/DPad02Widget/RBAnchor/DigRightButton")]
    private BoxCollider2D digRightButtonCollider;
    [SceneObject("StagePanel/DPad02Widget/RBAnchor/DigLeftButton")]
    private BoxCollider2D digLeftButtonCollider;

    [Injection]
    private StagePanelController stagePanelController;
    [Injection]
    private RunnerController runnerController;
    /// <summary>
    /// Filled by PreparePadButtons in Left, Up, Right, Down order, so index i matches (DPad)i.
    /// </summary>
    private List<DPadButton> dpadButtons = new List<DPadButton>();

    [SceneObject("UIRoot/StagePanel/StageOverlay")]
    private UIWidget overlay;
    [Prefab("TouchGuideWidget", "StagePanel/StageOverlay")]
    private Transform touchGuideWidget;
    [Prefab("TouchGuideWidget", ChildPath = "GuideBubble")]
    private GuideBubble guideBubble;
    [Prefab("TouchGuideWidget", ChildPath = "ControlGuide")]
    private UIWidget controlGuideWidget;
    [Prefab("TouchGuideWidget", ChildPath = "ControlGuide")]
    private Transform controlGuideTr;
    [Prefab("TouchGuideWidget", ChildPath = "ControlGuide/Pointer")]
    private Transform controlGuidePointer;
    [Prefab("TouchGuideWidget", ChildPath = "ControlGuide/Arrow")]
    private Transform controlGuideArrow;
    [Prefab("TouchGuideWidget", ChildPath = "ControlGuide/Arrow/BG")]
    private UIWidget controlGuideArrowBG;

    [SceneObject("2DRoot/Camera")]
    private Camera camera2D;
    [Injection]
    private Runner runner;

    /// <summary>
    /// Index 0 is the left dig button and 1 the right. The press and release handlers set these,
    /// and ProcessDPadDigButton reads them every frame.
    /// </summary>
    private bool[] digDowneds = new bool[2];

    [SceneObject("StagePanel/DPad02Widget/RBAnchor/DigRightButton/Icon_Dig")]
    private UISprite digRightButtonDigIcon;
    [SceneObject("StagePanel/DPad02Widget/RBAnchor/DigLeftButton/Icon_Dig")]
    private UISprite digLeftButtonDigIcon;
    [SceneObject("StagePanel/DPad02Widget/RBAnchor/DigRightButton/Icon_Attack")]
    private UISprite digRightButtonAttackIcon;
    [SceneObject("StagePanel/DPad02Widget/RBAnchor/DigLeftButton/Icon_Attack")]
    private UISprite digLeftButtonAttackIcon;
    [SceneObject("StagePanel/DPad02Widget/RBAnchor/DigRightButton/Icon_Transform")]
    private UISprite digRightButtonTransformIcon;
    [SceneObject("StagePanel/DPad02Widget/RBAnchor/DigLeftButton")]
    private UIWidget digLeftButton;

    /// <summary>
    /// Eight bases in enum order: four cardinal directions, then four diagonals.
    /// </summary>
    private List<DPadButtonBase> dpadButtonBases = new List<DPadButtonBase>();

    /// <summary>
    /// Last real direction the finger pointed at (never Center). It starts as Out, and ToOpposite
    /// leaves Out unchanged.
    /// </summary>
    private DPad lastPressedPad = DPad.Out;
    private bool dpadPressed;
    /// <summary>
    /// True when the current touch began inside the centre disc. It is cleared as soon as the
    /// finger reaches a direction.
    /// </summary>
    private bool dpadCenterPressed;
    private Vector2 lastTouchPos;

    /// <summary>
    /// Reset to zero on release and grown by unscaled time, so the pad fades back in only after two
    /// seconds without a touch.
    /// </summary>
    private float elapsedTimeSinceDPadReleased;
    private Chore alphaAdjustingChore;
    /// <summary>
    /// Half the pad widget's width before any anchor scaling. The hit and centre radii are derived
    /// from it.
    /// </summary>
    private float originalDpadRadius;
    private Vector2 originalPadPos;
    /// <summary>
    /// Stays 1 off mobile. Otherwise it scales both anchors, and pixel limits elsewhere are divided
    /// by it to stay in anchor space.
    /// </summary>
    private float uiScale;

    /// <summary>
    /// The setter only acts on a real change. Showing is skipped while keyboard keys are held, so
    /// keyboard play keeps the pad hidden.
    /// </summary>
    public override bool Active
    {
        get { return base.Active; }
        set
        {
            if (base.Active == value)
                return;

            base.Active = value;

            if (value)
            {
                if (!keyPressed)
                    ShowTouchPad();
            }
            else
            {
                HideTouchPad();
            }
        }
    }

    /// <summary>
    /// Default false. OnRegistered sets it true before ShowTouchPad so that ShowTouchPad's early
    /// return does not skip the first show.
    /// </summary>
    private bool isHide;
    /// <summary>
    /// Recomputed each frame by ProcessKeyboard. It is true while a key causes a dig or a move.
    /// </summary>
    private bool keyPressed;

    /// <summary>
    /// Order matters here. AdjustScale sets uiScale and the radius before ShowTouchPad divides by
    /// uiScale, and PreparePadButtons fills the lists that ShowTouchPad indexes. Setting
    /// base.Active directly bypasses the setter's own show logic.
    /// </summary>
    public override void OnRegistered()
    {
        widget.ActivateDepthExclusively(true);
        widget.alpha = 1f;

        AdjustScale();
        PreparePadButtons();
        base.Active = true;
        isHide = true;
        ShowTouchPad();

        // The guide stays invisible until a press fades it in.
        controlGuideWidget.alpha = 0f;

        touchGuideWidget.SetActive(Storage.UseControlGuide);
        if (Storage.UseControlGuide)
        {
            controlGuideChore = Chore.Execute(ControlGuideChore);
        }

        UpdateDigButton();
    }

    private bool paused;
    /// <summary>
    /// While paused nothing runs, keyboard included. Dig buttons and the keyboard are handled even
    /// when the module is inactive, and the keyboard can reactivate it.
    /// </summary>
    public override void Update()
    {
        if (paused)
            return;

        if (Active)
        {
            ProcessDPadDirection();
        }

        ProcessDPadDigButton();

        ProcessKeyboard();
        ProcessDPadAlpha();
    }

    public override void OnUnregistering()
    {
        alphaAdjustingChore.SafeCancel();
        Smart.Cleanup(ref controlGuideChore);
    }

    /// <summary>
    /// Holding a dig button leaves its flag set, so Dig is attempted again every frame until
    /// release.
    /// </summary>
    [Handler("StagePanel/DPad02Widget/DigLeftButton")]
    private void Handler_DigLeftButton(UIAssistant.Pressed msg)
    {
        digDowneds[0] = true;
    }
    [Handler("StagePanel/DPad02Widget/DigRightButton")]
    private void Handler_DigRightButton(UIAssistant.Pressed msg)
    {
        digDowneds[1] = true;
    }
    [Handler("StagePanel/DPad02Widget/DigLeftButton")]
    private void Handler_DigLeftButton(UIAssistant.Released msg)
    {
        digDowneds[0] = false;
    }
    [Handler("StagePanel/DPad02Widget/DigRightButton")]
    private void Handler_DigRightButton(UIAssistant.Released msg)
    {
        digDowneds[1] = false;
    }

    /// <summary>
    /// The first press while hidden brings the pad back. A press outside the pad relocates the
    /// whole pad under the finger, and a press on a direction shifts the pad so that direction's
    /// base sits under the finger. A press in the centre leaves the pad in place. If MoveDPad
    /// refuses the relocation, the press is ignored: no pressed state and no feedback.
    /// </summary>
    [Handler("ScreenPanel/ScreenWidget")]
    private void Handler_ScreenWidget(UIAssistant.Pressed msg)
    {
        if (Active && isHide)
        {
            ShowTouchPad();
        }

        if (!Active)
            return;

        lastTouchPos = NGUIMath.ScreenToPixels(UICamera.lastEventPosition, lbAnchorTr);
        // Four-way priority widens the cardinal sectors for the first contact, so a slightly
        // off-axis press still counts as a straight direction.
        var pad = DetermineButton(lastTouchPos, true);
        if (pad == DPad.Out)
        {
            if (!MoveDPad(lastTouchPos))
                return;
        }
        else
        {
            if (pad != DPad.Center)
                MoveDPadButtonTo(pad, lastTouchPos);
        }

        dpadPressed = true;
        dpadCenterPressed = pad == DPad.Center;

        Vibration.Play(VibrationOptions.DPadPressed);
        MasterAudio.PlaySound("DPad_Touch");
    }

    [Handler("ScreenPanel/ScreenWidget")]
    private void Handler_ScreenWidget(UIAssistant.Released msg)
    {
        // A release value of -1 also stops any ongoing vibration.
        Vibration.Play(VibrationOptions.DPadReleased);
        if (VibrationOptions.DPadReleased == -1)
            Vibration.Stop();

        // Clears pressed state and restarts the two-second wait before ProcessDPadAlpha fades the
        // pad back in.
        elapsedTimeSinceDPadReleased = 0f;
        dpadPressed = false;
        ReleaseAllPadButtons();
        UpdatePadSprites();
    }

    /// <summary>
    /// Only records the position. The next Update turns it into a direction.
    /// </summary>
    [Handler("ScreenPanel/ScreenWidget")]
    private void Handler_ScreenWidget(UIAssistant.Dragged msg)
    {
        var delta = NGUIMath.ScreenToPixels(UICamera.lastEventPosition, lbAnchorTr);
        lastTouchPos = delta;
    }

    private void PreparePadButtons()
    {
        // Path order must match the DPad enum, because both lists are indexed by enum value.
        var paths = new string[]
        {
            "StagePanel/DPad02Widget/LeftSprite",
            "StagePanel/DPad02Widget/UpSprite",
            "StagePanel/DPad02Widget/RightSprite",
            "StagePanel/DPad02Widget/DownSprite",
        };

        for (int i = 0; i < paths.Length; i++)
        {
            DPadButton button = new DPadButton();
            button.Sprite = GameObjectEx.Find<UISprite>(paths[i]);
            dpadButtons.Add(button);
        }

        paths = new string[]
        {
            "StagePanel/DPad02Widget/LeftBase",
            "StagePanel/DPad02Widget/UpBase",
            "StagePanel/DPad02Widget/RightBase",
            "StagePanel/DPad02Widget/DownBase",
            "StagePanel/DPad02Widget/LeftUpBase",
            "StagePanel/DPad02Widget/LeftDownBase",
            "StagePanel/DPad02Widget/RightUpBase",
            "StagePanel/DPad02Widget/RightDownBase",
        };

        for (int i = 0; i < paths.Length; i++)
        {
            DPadButtonBase dpadButtonBase = new DPadButtonBase();
            dpadButtonBase.BaseTr = GameObjectEx.Find<Transform>(paths[i]);
            dpadButtonBases.Add(dpadButtonBase);
        }

        UpdatePadSprites();
    }

    private void UpdatePadSprites()
    {
        for (int i = 0; i < dpadButtons.Count; i++)
        {
            var dpadButton = dpadButtons[i];
            dpadButton.Sprite.spriteName = dpadButton.Pressed ? "btn_arrow_press" : "btn_arrow";
        }
    }

    /// <summary>
    /// When the options panel closes, the fixed pad position is reapplied and the guide coroutine
    /// is started or cleaned up to match the option. The null check keeps a second guide coroutine
    /// from starting.
    /// </summary>
    [Handler]
    private void Handler(OptionPanelController.CloseMessage msg)
    {
        if (Storage.DpadFix)
            ResetPadPosition();

        touchGuideWidget.SetActive(Storage.UseControlGuide);
        if (Storage.UseControlGuide)
        {
            if (controlGuideChore == null)
                controlGuideChore = Chore.Execute(ControlGuideChore);
        }
        else
        {
            Smart.Cleanup(ref controlGuideChore);
        }
    }

    /// <summary>
    /// Scales both anchors so the pad has a set physical size on mobile. Example: radius 150 gives
    /// a 300 px pad; at an adjusted dpi of 320 that is 0.9375 in. A SizeInCenti of 3 gives 3 / 2.54
    /// ≈ 1.181 in, so uiScale ≈ 1.26.
    /// </summary>
    private void AdjustScale()
    {
        originalPadPos = stagePanelController.OriginalPadPos;
        originalDpadRadius = dpadWidget.localSize.x * 0.5f;

        uiScale = 1f;
        if (!Application.isMobilePlatform)
            return;

        // 센치미터 보정
        float dpi = ScreenEx.GetDpi(160f);
        // Scales the dpi by the ratio of the current screen height to the native height.
        dpi *= Screen.height / (float)ScreenEx.NativeHeight;
        int dpadSizeInPixel = (int)(originalDpadRadius * 2f);
        float dpadSizeInInch = dpadSizeInPixel / dpi;

        // Despite its name, this variable holds the target size converted to inches.
        float dpadSizeInCenti = InputOptions.SizeInCenti / 2.54f;
        
        uiScale = dpadSizeInCenti / dpadSizeInInch;
        lbAnchorTr.SetLocalScaleXY(uiScale, uiScale);
        rbAnchorTr.SetLocalScaleXY(uiScale, uiScale);
    }

    private void ReleaseAllPadButtons()
    {
        for (int i = 0; i < dpadButtons.Count; i++)
        {
            dpadButtons[i].Pressed = false;
        }
    }

    /// <summary>
    /// dugAnything becomes false when Dig returns true, and then movement is skipped for this
    /// frame. Z is checked before X, and the arrows are checked in the order left, up, right, down,
    /// so only one action applies. With no dig and no arrow, keyPressed ends false.
    /// </summary>
    private void ProcessKeyboard()
    {
        keyPressed = true;

        var left = Input.GetKey(KeyCode.LeftArrow);
        var up = Input.GetKey(KeyCode.UpArrow);
        var right = Input.GetKey(KeyCode.RightArrow);
        var down = Input.GetKey(KeyCode.DownArrow);
        var moving = left || up || right || down;
        var dugAnything = true;


        if (InputModule.GetKey(KeyCode.Z))
        {
            // tryIfFail is passed only when no arrow is held, so a dig while moving is not
            // retried.
            if (runnerController.Dig(isLeft: true, tryIfFail: !moving))
                dugAnything = false;
        }
        else if (InputModule.GetKey(KeyCode.X))
        {
            if (runnerController.Dig(isLeft: false, tryIfFail: !moving))
                dugAnything = false;
        }

        if (dugAnything)
        {
            if (left)
                runnerController.Move(MoveDirection.Left);
            else if (up)
                runnerController.Move(MoveDirection.Up);
            else if (right)
                runnerController.Move(MoveDirection.Right);
            else if (down)
                runnerController.Move(MoveDirection.Down);
            else
                keyPressed = false;
        }

        // Any key activity hides the touch pad and switches control to this module.
        if (keyPressed)
        {
            if (!isHide)
            {
                HideTouchPad();
            }

            if (!Active)
                ControlModeModule.Activate<DPadControlModule>();
        }
    }

    /// <summary>
    /// Example: the touch starts in the centre after Left was last pointed at; while the finger
    /// stays there the runner moves Right. If no direction was ever chosen, ToOpposite returns Out,
    /// and the nearest base decides instead. A touch outside the radius also uses the nearest base.
    /// A centre touch that did not start there moves nothing and lights no arrow.
    /// </summary>
    private void ProcessDPadDirection()
    {
        if (!dpadPressed)
            return;

        var pad = DetermineButton(lastTouchPos, fourWayPriority: false);
        if (pad != DPad.Center && pad != DPad.Out)
        {
            lastPressedPad = pad;
            dpadCenterPressed = false;
        }

        if (dpadCenterPressed && pad == DPad.Center)
            pad = ToOpposite(lastPressedPad);

        if (pad == DPad.Out)
            pad = DetermineNearestButton(lastTouchPos);

        switch (pad)
        {
            case DPad.Left:
                runnerController.Move(MoveDirection.Left);
                break;
            case DPad.Up:
                runnerController.Move(MoveDirection.Up);
                break;
            case DPad.Right:
                runnerController.Move(MoveDirection.Right);
                break;
            case DPad.Down:
                runnerController.Move(MoveDirection.Down);
                break;

            case DPad.LeftUp:
                runnerController.Move(MoveDirection.LeftUp);
                break;
            case DPad.RightUp:
                runnerController.Move(MoveDirection.RightUp);
                break;
            case DPad.LeftDown:
                runnerController.Move(MoveDirection.LeftDown);
                break;
            case DPad.RightDown:
                runnerController.Move(MoveDirection.RightDown);
                break;
        }

        // A diagonal lights two arrows; for example, LeftUp lights Left (0) and Up (1).
        dpadButtons[0].Pressed = pad == DPad.Left || pad == DPad.LeftUp || pad == DPad.LeftDown;
        dpadButtons[1].Pressed = pad == DPad.Up || pad == DPad.LeftUp || pad == DPad.RightUp;
        dpadButtons[2].Pressed = pad == DPad.Right || pad == DPad.RightUp || pad == DPad.RightDown;
        dpadButtons[3].Pressed = pad == DPad.Down || pad == DPad.LeftDown || pad == DPad.RightDown;
        UpdatePadSprites();
    }

    /// <summary>
    /// If both dig buttons are held, the left one wins. Sound and vibration play only when Dig
    /// reports success, which can happen every frame while a button is held.
    /// </summary>
    private void ProcessDPadDigButton()
    {
        var anyPressed = digDowneds[0] || digDowneds[1];
        if (anyPressed)
        {
            var isLeft = digDowneds[0];
            // Moving is read from the arrow highlights set by ProcessDPadDirection earlier in the
            // same Update.
            var moving = dpadButtons[0].Pressed || dpadButtons[1].Pressed || dpadButtons[2].Pressed || dpadButtons[3].Pressed;
            if (runnerController.Dig(isLeft, tryIfFail: !moving))
            {
                MasterAudio.PlaySound("DPad_Touch");
                Vibration.Play(VibrationOptions.ButtonPressed);
            }
        }
    }

    /// <summary>
    /// Measures the touch against the pad centre. It returns Out beyond the hit radius and Center
    /// within 20% of the unscaled radius; otherwise it uses the Atan2 angle in degrees (-180 to
    /// 180). Example: radius 150 and v = (0, 60) give 90°, which is Up.
    /// </summary>
    private DPad DetermineButton(Vector2 uiPos, bool fourWayPriority)
    {
        var padPos = dpadWidgetTr.localPosition;
        var v = uiPos - (Vector2)padPos;
        var length = v.magnitude;

        if (length > GetPadRadius())
            return DPad.Out;
        if (length < GetPadCenterRadius())
            return DPad.Center;

        var rad = Mathf.Atan2(v.y, v.x);
        var deg = rad * Mathf.Rad2Deg;

        if (InputOptions.UseOnly4)
            return AngTo4Pad(deg);
        
        if (fourWayPriority)
            return AngTo8Pad4Prioritized(deg);

        return AngTo8Pad(deg);
    }

    /// <summary>
    /// Four 90° sectors centred on the axes; a boundary angle goes to the sector above it. Example:
    /// exactly 45° gives Up, -135° gives Down, and -150° wraps to Left.
    /// </summary>
    private DPad AngTo4Pad(float ang)
    {
        if (ang >= 135f) return DPad.Left;
        if (ang >= 45) return DPad.Up;
        if (ang >= -45) return DPad.Right;
        if (ang >= -135) return DPad.Down;
        return DPad.Left;
    }

    /// <summary>
    /// Eight equal 45° sectors centred on each direction.
    /// </summary>
    private DPad AngTo8Pad(float ang)
    {
        if (ang >= 157.5f) return DPad.Left;
        if (ang >= 112.5f) return DPad.LeftUp;
        if (ang >= 67.5f) return DPad.Up;
        if (ang >= 22.5f) return DPad.RightUp;
        if (ang >= -22.5f) return DPad.Right;
        if (ang >= -67.5f) return DPad.RightDown;
        if (ang >= -112.5f) return DPad.Down;
        if (ang >= -157.5f) return DPad.LeftDown;
        return DPad.Left;
    }

    /// <summary>
    /// Cardinal sectors are 65° wide and diagonal sectors only 25°. Example: 35° is Right here but
    /// RightUp in AngTo8Pad.
    /// </summary>
    private DPad AngTo8Pad4Prioritized(float ang)
    {
        if (ang >= 147.5f) return DPad.Left;
        if (ang >= 122.5f) return DPad.LeftUp;
        if (ang >= 57.5f) return DPad.Up;
        if (ang >= 32.5f) return DPad.RightUp;
        if (ang >= -32.5f) return DPad.Right;
        if (ang >= -57.5f) return DPad.RightDown;
        if (ang >= -122.5f) return DPad.Down;
        if (ang >= -147.5f) return DPad.LeftDown;
        return DPad.Left;
    }

    /// <summary>
    /// Returns the base with the smallest squared distance; a tie keeps the earlier index. The
    /// number of bases checked is four when fourWay or UseOnly4 is set, and the number of pad
    /// buttons otherwise.
    /// </summary>
    private DPad DetermineNearestButton(Vector2 uiPos, bool fourWay = false)
    {
        int pad = -1;
        float minDist = float.MaxValue;
        var count = fourWay || InputOptions.UseOnly4 ? 4 : dpadButtons.Count;
        for (int i = 0; i < count; i++)
        {
            var dpadButtonBase = dpadButtonBases[i];
            dpadButtonBase.BasePos = dpadWidgetTr.localPosition + dpadButtonBase.BaseTr.localPosition;
            var dist = (uiPos - dpadButtonBase.BasePos).sqrMagnitude;
            if (dist < minDist)
            {
                pad = i;
                minDist = dist;
            }
        }

        return (DPad)pad;
    }

    /// <summary>
    /// Refuses when the pad is fixed or the touch lies beyond 460 px right or 500 px up in anchor
    /// space. Example: with uiScale 1.25, the x limit becomes 368. The pad is then moved so that
    /// the nearest base lands under the touch.
    /// </summary>
    private bool MoveDPad(Vector2 uiPos)
    {
        if (IsPadFixed())
            return false;

        if (uiPos.x > 460f / uiScale)
            return false;

        if (uiPos.y > 500f / uiScale)
            return false;

        var pad = DetermineNearestButton(uiPos);
        MoveDPadButtonTo(pad, uiPos);

        return true;
    }

    private void AdjustDPad(Vector2 uiPos)
    {
        var pad = DetermineNearestButton(uiPos, fourWay:true);
        MoveDPadButtonTo(pad, uiPos);
    }

    /// <summary>
    /// Computes the pad centre that puts the given direction's base at uiPos. Example: a Down base
    /// at (0, -80) and a touch at (200, 100) give a centre of (200, 180). The pad rectangle is then
    /// bounded by a rectangle from zero to the widget's size divided by uiScale, which keeps it
    /// inside the widget in anchor space. A fixed pad is never moved.
    /// </summary>
    private void MoveDPadButtonTo(DPad dpad, Vector2 uiPos)
    {
        if (IsPadFixed())
            return;
        
        var dpadButtonBase = dpadButtonBases[(int)dpad];

        var offset = uiPos - ((Vector2)dpadButtonBase.BaseTr.localPosition);
        var c0 = widget.CalculateBounds().size;
        var c1 = dpadWidget.CalculateBounds().size;

        c0 /= uiScale; 
        var screenRect = new RectF { right = c0.x, bottom = c0.y };
        var pointerRect = new RectF { right = c1.x, bottom = c1.y };
        pointerRect.SetCenter(offset.x, offset.y);
        pointerRect.Bound(screenRect);

        dpadWidgetTr.SetLocalPositionXY(pointerRect.Center);
    }

    private bool IsHorizontal(DPad dpad)
    {
        return dpad == DPad.Left || dpad == DPad.Right;
    }

    private bool IsVertical(DPad dpad)
    {
        return dpad == DPad.Up || dpad == DPad.Down;
    }

    private bool IsDiagonal(DPad dpad)
    {
        return dpad == DPad.LeftUp || dpad == DPad.LeftDown || dpad == DPad.RightUp || dpad == DPad.RightDown;
    }

    /// <summary>
    /// Center and Out are returned unchanged.
    /// </summary>
    private DPad ToOpposite(DPad dpad)
    {
        switch (dpad)
        {
            case DPad.Left: return DPad.Right;
            case DPad.Up: return DPad.Down;
            case DPad.Right: return DPad.Left;
            case DPad.Down: return DPad.Up;
            case DPad.LeftUp: return DPad.RightDown;
            case DPad.LeftDown: return DPad.RightUp;
            case DPad.RightUp: return DPad.LeftDown;
            case DPad.RightDown: return DPad.LeftUp;
        }

        return dpad;
    }

    private bool IsPadFixed()
    {
        return InputOptions.FixToLB || InputOptions.FixToLT || Storage.DpadFix;
    }

    /// <summary>
    /// A fixed pad uses a multiplied hit radius, because the finger cannot recentre it.
    /// </summary>
    private float GetPadRadius()
    {
        if (IsPadFixed())
            return originalDpadRadius * InputOptions.RadiusMultiplierWhenFixed;
        return originalDpadRadius;
    }

    /// <summary>
    /// Example: a 150 px radius gives a 30 px centre disc.
    /// </summary>
    private float GetPadCenterRadius()
    {
        return originalDpadRadius * 0.2f;
    }
    
    /// <summary>
    /// Both fix options trigger repositioning the moment they change.
    /// </summary>
    [Handler("InputOptions.FixToLB")]
    private void Handler_FixToLB(Watcher.BoolChanged msg)
    {
        ResetPadPosition();
    }

    [Handler("InputOptions.FixToLT")]
    private void Handler_FixToLT(Watcher.BoolChanged msg)
    {
        ResetPadPosition();
    }

    /// <summary>
    /// FixToLT mirrors the stored y from the top of a 720-unit height. Example: originalPadPos
    /// (200, 180) with uiScale 1 gives y = 540. With no fix option set, the pad stays where it is.
    /// </summary>
    private void ResetPadPosition()
    {
        if (InputOptions.FixToLT)
            dpadWidgetTr.SetLocalPositionXY(originalPadPos.x, 720f / uiScale - originalPadPos.y);
        else if (InputOptions.FixToLB || Storage.DpadFix)
            dpadWidgetTr.SetLocalPositionXY(originalPadPos);
    }

    /// <summary>
    /// Swaps colliders so that touches hit the show buttons instead of the dig buttons, then fades
    /// out. One chore object is created once and reused, and it reads isHide to pick the fade
    /// direction.
    /// </summary>
    private void HideTouchPad()
    {
        if (isHide)
            return;
        isHide = true;

        digRightButtonCollider.enabled = false;
        digLeftButtonCollider.enabled = false;

        showDpadButtonColliderLeft.enabled = true;
        showDpadButtonColliderRight.enabled = true;

        alphaAdjustingChore = alphaAdjustingChore ?? Chore.Create(AlphaAdjustingChore);
        alphaAdjustingChore.Execute();
    }

    /// <summary>
    /// Fades both anchors over 0.2 s of real time. Widgets are activated before a fade-in and
    /// deactivated only after a fade-out ends. Alpha is forced to exactly 0 or 1 at the end.
    /// </summary>
    private IEnumerator AlphaAdjustingChore()
    {
        if (!isHide)
        {
            lbAnchorWidget.SetActive(true);
            rbAnchorWidget.SetActive(true);
        }

        var tracker = TimeTracker.Create(0.2f, ClockType.UnityRealtime);
        while (!tracker.IsIntervalOver)
        {
            lbAnchorWidget.alpha = isHide ? tracker.InverseIntervalRate01 : tracker.IntervalRate01;
            rbAnchorWidget.alpha = isHide ? tracker.InverseIntervalRate01 : tracker.IntervalRate01;
            yield return null;
        }

        lbAnchorWidget.alpha = isHide ? 0 : 1;
        rbAnchorWidget.alpha = isHide ? 0 : 1;

        if (isHide)
        {
            lbAnchorWidget.SetActive(false);
            rbAnchorWidget.SetActive(false);
        }
    }

    /// <summary>
    /// MoveDPadButtonTo with Down and zero places the pad so its Down base sits at the anchor
    /// origin, bounded inside the widget. It has no effect when the pad is fixed.
    /// </summary>
    private void ShowTouchPad()
    {
        if (!isHide)
            return;

        isHide = false;

        digRightButtonCollider.enabled = true;
        digLeftButtonCollider.enabled = true;

        showDpadButtonColliderLeft.enabled = false;
        showDpadButtonColliderRight.enabled = false;

        MoveDPadButtonTo(DPad.Down, Vector2.zero);

        alphaAdjustingChore = alphaAdjustingChore ?? Chore.Create(AlphaAdjustingChore);
        alphaAdjustingChore.Execute();
    }

    /// <summary>
    /// While pressed, the pad dims at 1.6 per second down to 0.2, so it goes from 1 to 0.2 in 0.5
    /// s. After release it waits two seconds, then brightens at the same rate up to 1.
    /// </summary>
    private void ProcessDPadAlpha()
    {
        var unscaledDeltaTime = Time.unscaledDeltaTime;

        if (dpadPressed)
        {
            if (dpadWidget.alpha > 0.2f)
            {
                var alpha = dpadWidget.alpha - unscaledDeltaTime * 1.6f;
                dpadWidget.alpha = Mathf.Max(0.2f, alpha);
            }
        }
        else
        {
            if (elapsedTimeSinceDPadReleased > 2f && dpadWidget.alpha < 1f)
            {
                var alpha = dpadWidget.alpha + unscaledDeltaTime * 1.6f;
                dpadWidget.alpha = Mathf.Min(1f, alpha);
            }

            elapsedTimeSinceDPadReleased += unscaledDeltaTime;
        }
    }

    private Chore controlGuideChore;

    /// <summary>
    /// Runs every frame for as long as the guide is enabled. It places the guide over the runner's
    /// screen position and fades it with the press state. It repeats ProcessDPadDirection's
    /// direction choice without moving, rotates the guide to a cardinal direction (0° for
    /// diagonals), and on release shakes the bubble along the last drag direction.
    /// </summary>
    private IEnumerator ControlGuideChore()
    {
        var alphaVelocity = 0f;
        var bgAlphaVelocity = 0f;

        var prevDpad = DPad.Out;

        var lastDir = Vector3.zero;
        var lastDistance = 0f;

        var shakePower = 0f;
        var shakeVelocity = 0f;
        var shakeStartTime = Time.time;

        var bubbleAlphaVelocity = 0f;

        while (true)
        {
            var dpadCenter = dpadWidgetTr.transform.localPosition.ToVector2XY();
            // The runner's tile centre goes from world to viewport (0 to 1) and is then scaled by
            // the overlay size to get overlay pixels.
            var viewPos = camera2D.WorldToViewportPoint(Coordinates.MapToWorld(runner.Pos + Coordinates.TILE_CENTER_OFFSET));
            controlGuideTr.localPosition = new Vector3(overlay.width * viewPos.x, overlay.height * viewPos.y);

            controlGuideWidget.alpha = Mathf.SmoothDamp(controlGuideWidget.alpha, dpadPressed ? 1.0f : 0f, ref alphaVelocity, 0.07f);
            controlGuideArrowBG.alpha = Mathf.SmoothDamp(controlGuideArrowBG.alpha, 0f, ref bgAlphaVelocity, 0.3f);

            guideBubble.ReturnToOrigin = !dpadPressed;

            if (dpadPressed)
            {
                guideBubble.Alpha = Mathf.SmoothDamp(guideBubble.Alpha, 1f, ref bubbleAlphaVelocity, 0.07f);
            }
            else
            {
                guideBubble.Alpha = Mathf.SmoothDamp(guideBubble.Alpha, 0f, ref bubbleAlphaVelocity, 0.2f);
                // prevDpad differs from Out only if a press was tracked since the last release, so
                // the shake triggers once per release.
                if (prevDpad != DPad.Out)
                {
                    // Example: a last pointer distance of 80 gives a shake power of 0.04.
                    shakePower = lastDistance * 0.0005f;
                    shakeStartTime = Time.time + 0.01f; // 이걸 쓰는 이유는, 이 코루틴이 10ms 정도 늦게 화면에 표시되므로, 거기에 맞춰 흔들림을 시작하기 위해서이다.
                    prevDpad = DPad.Out;
                }
            }

            if (Time.time > shakeStartTime)
            {
                shakePower = Mathf.SmoothDamp(shakePower, 0f, ref shakeVelocity, 0.1f);
                // With x = 2πt, sin(10x) completes ten oscillations per second while shakePower
                // decays towards zero.
                var x = (Time.time - shakeStartTime) * Mathf.PI * 2;
                guideBubble.OffsetForTrackTarget = lastDir * -Mathf.Sin(x * 10f) * shakePower;
            }

            var dpad = DetermineButton(lastTouchPos, false);
            if (dpadCenterPressed && dpad == DPad.Center)
                dpad = ToOpposite(lastPressedPad);
            if (dpad == DPad.Out)
                dpad = DetermineNearestButton(lastTouchPos);

            var pointerPos = lastTouchPos - dpadCenter;
            if (dpadPressed)
                lastDir = pointerPos.normalized;

            float pointerOffset = 0f;
            float pointerMovableRange = 40f;
            float pointerMoveRatio = 2f; // 포인터 최대치에 도달하려면, 역치값의 이 배수만큼 필요하다.
            var zRot = 0;
            switch (dpad)
            {
                case DPad.Left: zRot = 180; break;
                case DPad.Up: zRot = 90; break;
                case DPad.Right: zRot = 0; break;
                case DPad.Down: zRot = -90; break;
            }

            // The arrow background flashes to full alpha each time the pressed direction changes,
            // then SmoothDamp fades it back.
            if (dpadPressed && prevDpad != dpad)
            {
                prevDpad = dpad;
                if (dpad != DPad.Center && dpad != DPad.Out)
                    controlGuideArrowBG.alpha = 1f;
            }

            controlGuideArrow.SetActive(dpad != DPad.Center);

            var rotation = Quaternion.Euler(0, 0, zRot);
            // The guide itself is rotated, so the pointer offset is rotated back into the guide's
            // local frame.
            pointerPos = Quaternion.Inverse(rotation) * pointerPos;

            var distance = Number.Proportion(0, pointerPos.magnitude, originalDpadRadius, pointerOffset, pointerOffset + pointerMovableRange) * pointerMoveRatio;
            pointerPos = pointerPos.normalized * distance;
            controlGuidePointer.localPosition = pointerPos;

            controlGuideTr.transform.localRotation = rotation;

            guideBubble.UpdateNow();

            // Keeps the last pressed distance so the release shake can scale with it.
            if (dpadPressed)
                lastDistance = distance;

            yield return WaitFor.Update();
        }
    }

    [Handler]
    private void Handler(Runner.Transformed msg)
    {
        UpdateDigButton();
    }

    /// <summary>
    /// Guard-kind runners lose the left button and show the transform icon on the right. The
    /// character id "Hulk_transformed" shows attack icons on both buttons. Every other runner shows
    /// dig icons.
    /// </summary>
    private void UpdateDigButton()
    {
        if (runner.IsKindGuard)
        {
            digLeftButton.SetActive(false);

            digRightButtonDigIcon.SetActive(false);
            digRightButtonAttackIcon.SetActive(false);
            digRightButtonTransformIcon.SetActive(true);
        }
        else
        {
            var character = runner.Character;
            if (character.Id == "Hulk_transformed")
            {
                digLeftButton.SetActive(true);

                digLeftButtonDigIcon.SetActive(false);
                digLeftButtonAttackIcon.SetActive(true);

                digRightButtonDigIcon.SetActive(false);
                digRightButtonAttackIcon.SetActive(true);
                digRightButtonTransformIcon.SetActive(false);
            }
            else
            {
                digLeftButton.SetActive(true);

                digLeftButtonDigIcon.SetActive(true);
                digLeftButtonAttackIcon.SetActive(false);

                digRightButtonDigIcon.SetActive(true);
                digRightButtonAttackIcon.SetActive(false);
                digRightButtonTransformIcon.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Stops Update processing and fades the whole widget out over 0.1 s. Resume reverses both.
    /// </summary>
    public override void Pause()
    {
        paused = true;
        UITween.Fade(widget, false, 0.1f, 0);
    }
    public override void Resume()
    {
        paused = false;
        UITween.Fade(widget, true, 0.1f, 0);
    }
}
