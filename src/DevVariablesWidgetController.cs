/*
 * Builds a debug panel of editable rows, one for each Watcher dev variable that is ranged or
 * marked for screen binding, and keeps each row and its variable in step in both directions.
 * OnRegistered runs Deploy, which gathers Item records and spawns a slider, checkbox or popup
 * prefab for each variable. UI change messages are mapped back to an Item through a prefixed
 * filter and passed to the Watcher with EditVariable. Watcher change messages, filtered by bare
 * full name, refresh the widgets. The items list is the shared state that every handler searches.
 */
using Melvezo;
using UnityEngine;

public class DevVariablesWidgetController : Module
{
    /// <summary>
    /// Per-variable row state. Deploy fills only the widget fields that match the variable's type:
    /// Slider and ValueLabel for int or float, Toggle for bool, PopupList for enums; the others
    /// stay null. CalledOnce and IsEditing are flags the handlers use to filter messages.
    /// </summary>
    class Item
    {
        public DevVariable Variable;
        public UISlider Slider;
        public UIToggle Toggle;
        public UIPopupList PopupList;
        public UILabel ValueLabel;
        /// <summary>
        /// Set by the first slider or toggle message for this row; that first message is ignored
        /// and does not edit the variable.
        /// </summary>
        public bool CalledOnce;
        /// <summary>
        /// True only while a UI handler is calling EditVariable; the Watcher handlers return early
        /// while it is set, so they do not overwrite the widget being moved.
        /// </summary>
        public bool IsEditing;

        /// <summary>
        /// Deploy checks these four type tests in this order (int, float, bool, enum), so the first
        /// match decides the prefab.
        /// </summary>
        public bool IsIntSlider { get { return Variable.Reference.Type == typeof(int); } }
        public bool IsFloatSlider { get { return Variable.Reference.Type == typeof(float); } }
        public bool IsCheckBox { get { return Variable.Reference.Type == typeof(bool); } }
        public bool IsComboBox { get { return Variable.Reference.IsEnum; } }
    }

    [SceneObject("UIRoot/DevVariablesWidget")]
    UIWidget widget;
    [SceneObject("UIRoot/DevVariablesWidget/ScrollView")]
    UIScrollView scrollView;
    [SceneObject("UIRoot/DevVariablesWidget/Container")]
    Transform containerTr;
    [SceneObject("UIRoot/DevVariablesWidget/Container")]
    UIGrid grid;

    /// <summary>
    /// UI message filters are this prefix followed by the variable's FullName, and
    /// FindVariableByUIFilter strips it; Watcher messages carry the bare FullName instead.
    /// </summary>
    const string PREFIX = "DebugPanel/DevVariablesWidget/";
    System.Collections.Generic.List<Item> items = new System.Collections.Generic.List<Item>();

    public override void OnRegistered()
    {
        Deploy();
        // Turned on only after Deploy has spawned every row under the container.
        grid.enabled = true;
    }

    public override void Update()
    {
    }

    public override void OnUnregistering()
    {
    }

    [Handler]
    void Handler(UIAssistant.SliderChanged msg)
    {
        var item = FindVariableByUIFilter(msg.Filter as string);
        if (item == null)
        {
            return;
        }

        // The first SliderChanged for a row only sets CalledOnce and returns, so it never reaches
        // the Watcher.
        if (!item.CalledOnce)
        {
            item.CalledOnce = true;
            return;
        }

        item.IsEditing = true;
        // Maps the 0..1 slider position back to the variable's range. Example: IntMin 0, IntMax 10
        // and position 0.35 give 3.5, which the int branch truncates to 3.
        var slider = Value01ToFull(item.Variable, msg.Value);
        if (item.IsIntSlider)
        {
            var value = (int)slider;
            GameSystem.Watcher.EditVariable(item.Variable.FullName, value);
            item.ValueLabel.text = value.ToString();
        }
        else
        {
            GameSystem.Watcher.EditVariable(item.Variable.FullName, slider);
            // Float values are shown with the variable's own FormatString.
            item.ValueLabel.text = slider.ToString(item.Variable.SliderInfo.FormatString);
        }
        item.IsEditing = false;
    }

    [Handler]
    void Handler(UIAssistant.StateChanged msg)
    {
        var item = FindVariableByUIFilter(msg.Filter as string);
        if (item == null)
        {
            return;
        }

        if (!item.CalledOnce)
        {
            item.CalledOnce = true;
            return;
        }

        item.IsEditing = true;
        GameSystem.Watcher.EditVariable(item.Variable.FullName, msg.State);
        item.IsEditing = false;
    }

    [Handler]
    void Handler(UIAssistant.PopupListChanged msg)
    {
        // Unlike the slider and toggle handlers this one has no CalledOnce check, so every popup
        // message, the first included, is sent to the Watcher.
        var item = FindVariableByUIFilter(msg.Filter as string);
        if (item == null)
        {
            return;
        }

        item.IsEditing = true;
        GameSystem.Watcher.EditVariable(item.Variable.FullName, msg.Value);
        item.IsEditing = false;
    }

    [Handler]
    void Handler(Watcher.IntChanged msg)
    {
        Item item = FindVariable(msg.Filter as string);
        if (item == null)
        {
            return;
        }

        if (item.IsEditing)
        {
            return;
        }

        // The slider position is recomputed from the variable's current value rather than from
        // msg.Value, while the label shows msg.Value.
        item.Slider.value = ValueFullTo01(item.Variable);
        item.ValueLabel.text = msg.Value.ToString();
    }

    [Handler]
    void Handler(Watcher.FloatChanged msg)
    {
        Item item = FindVariable(msg.Filter as string);
        if (item == null)
        {
            return;
        }

        if (item.IsEditing)
        {
            return;
        }

        item.Slider.value = ValueFullTo01(item.Variable);
        item.ValueLabel.text = msg.Value.ToString();
    }

    [Handler]
    void Handler(Watcher.BoolChanged msg)
    {
        Item item = FindVariable(msg.Filter as string);
        if (item == null)
        {
            return;
        }

        if (item.IsEditing)
        {
            return;
        }

        item.Toggle.value = item.Variable.Reference.BoolValue;
    }

    [Handler]
    void Handler(Watcher.EnumChanged msg)
    {
        Item item = FindVariable(msg.Filter as string);
        if (item == null)
        {
            return;
        }

        if (item.IsEditing)
        {
            return;
        }

        item.PopupList.value = item.Variable.Reference.StringValue;
    }

    /// <summary>
    /// Rebuilds items in the Watcher's list order. A variable is kept when its SliderInfo is ranged
    /// or when ShouldScreenBinded is set; both branches add the same kind of Item.
    /// </summary>
    void GatherVariables()
    {
        items.Clear();

        for (int i = 0; i < GameSystem.Watcher.DevVariables.Count; ++i)
        {
            var devVariable = GameSystem.Watcher.DevVariables[i];
            if (devVariable.SliderInfo.IsRanged)
            {
                Item item = new Item();
                item.Variable = devVariable;
                items.Add(item);
            }
            else if (devVariable.ShouldScreenBinded)
            {
                Item item = new Item();
                item.Variable = devVariable;
                items.Add(item);
            }
        }
    }

    void Deploy()
    {
        GatherVariables();

        // Old rows are removed before spawning, so repeated Deploy calls do not stack rows.
        containerTr.ClearChildren();
        for (int i = 0; i < items.Count; ++i)
        {
            var item = items[i];
            DevVariable var = item.Variable;

            GameObject instance;
            if (item.IsIntSlider)
            {
                instance = PrefabPool.Spawn("SliderVariablePrefab", containerTr, var.FullName);
                item.ValueLabel = instance.FindChild<UILabel>("ValueLabel");
                item.ValueLabel.text = var.Reference.StringValue;
                item.Slider = instance.FindChild<UISlider>("Slider");
                item.Slider.value = ValueFullTo01(item.Variable);
                var sliderInfo = item.Variable.SliderInfo;
                // One step per integer in the range, so the slider snaps to whole values: IntMin 0
                // and IntMax 10 give 11 steps at 0, 0.1, up to 1.
                item.Slider.numberOfSteps = sliderInfo.IntMax - sliderInfo.IntMin + 1;
            }
            else if (item.IsFloatSlider)
            {
                instance = PrefabPool.Spawn("SliderVariablePrefab", containerTr, var.FullName);
                item.ValueLabel = instance.FindChild<UILabel>("ValueLabel");
                item.ValueLabel.text = var.Reference.StringValue;
                item.Slider = instance.FindChild<UISlider>("Slider");
                item.Slider.value = ValueFullTo01(item.Variable);
            }
            else if (item.IsCheckBox)
            {
                instance = PrefabPool.Spawn("CheckBoxVariablePrefab", containerTr, var.FullName);
                item.Toggle = instance.FindChild<UIToggle>("CheckBox");
                item.Toggle.value = var.Reference.BoolValue;
            }
            else if (item.IsComboBox)
            {
                instance = PrefabPool.Spawn("ComboBoxVariablePrefab", containerTr, var.FullName);
                item.PopupList = instance.FindChild<UIPopupList>("PopupList");
                // The options are the enum's names, and the one matching the variable's current
                // string value is preselected.
                item.PopupList.items.Clear();
                foreach (var name in System.Enum.GetNames(var.Reference.Type))
                {
                    item.PopupList.items.Add(name);
                    if (name == var.Reference.StringValue)
                    {
                        item.PopupList.value = name;
                    }
                }
            }
            else
            {
                // Unsupported types get no widget and skip the rest of the loop, but their Item
                // remains in items.
                Debug.LogWarning("DevVariablesWidgetController.Deploy(): UnknownType: " + var.FullName);
                continue;
            }
            var label = instance.FindChild<UILabel>("NameLabel");
            label.text = var.Name;

            // Exactly one of the three widgets was assigned above for a row that reaches this
            // point, so this picks the one carrying the UIAssistant.
            var uiAssistant = (Component)item.Slider ?? (Component)item.Toggle ?? item.PopupList;
            var assistant = uiAssistant.GetComponent<UIAssistant>();
            assistant.EventName = item.Variable.FullName;
        }
    }

    /// <summary>
    /// Returns null for filters without PREFIX; otherwise it looks up the remainder as a full name.
    /// </summary>
    Item FindVariableByUIFilter(string filter)
    {
        if (!filter.StartsWith(PREFIX))
        {
            return null;
        }
        return FindVariable(filter.Substring(PREFIX.Length));
    }

    /// <summary>
    /// Linear search in list order: with duplicate full names the first Item wins, and null is
    /// returned when none matches.
    /// </summary>
    Item FindVariable(string fullName)
    {
        for (int i = 0; i < items.Count; ++i)
        {
            var item = items[i];
            if (item.Variable.FullName == fullName)
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>
    /// Converts the variable's current value to a 0..1 slider position, using float bounds when
    /// IsFloatRanged and int bounds otherwise. Example: FloatMin 0, FloatMax 2 and value 0.5 give
    /// 0.25.
    /// </summary>
    float ValueFullTo01(DevVariable v)
    {
        float min, max, value;
        if (v.SliderInfo.IsFloatRanged)
        {
            min = v.SliderInfo.FloatMin;
            max = v.SliderInfo.FloatMax;
            value = v.Reference.FloatValue;
        }
        else
        {
            min = (float)v.SliderInfo.IntMin;
            max = (float)v.SliderInfo.IntMax;
            value = (float)v.Reference.IntValue;
        }
        return (value - min) / (max - min);
    }

    /// <summary>
    /// Inverse of ValueFullTo01. Mathf.Lerp clamps value01 to 0..1, so the result stays within
    /// min..max.
    /// </summary>
    float Value01ToFull(DevVariable v, float value01)
    {
        float min, max;
        if (v.SliderInfo.IsFloatRanged)
        {
            min = v.SliderInfo.FloatMin;
            max = v.SliderInfo.FloatMax;
        }
        else
        {
            min = (float)v.SliderInfo.IntMin;
            max = (float)v.SliderInfo.IntMax;
        }
        return Mathf.Lerp(min, max, value01);
    }
}
