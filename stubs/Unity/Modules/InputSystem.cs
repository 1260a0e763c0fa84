// Stand-in for Unity's Input System (UnityEngine.InputSystem, .Controls, .Layouts): devices, actions and
// bindings that nobody touches. Nothing is pressed and values read as default unless the host (a test or the
// example) presses a key, types text or performs an action through the StandIn* calls. Like Unity, which reads
// input at the start of a frame, a press made by the host counts as "this frame" in the next frame it steps.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        public string name { get; protected set; }
        public InputDevice device { get; protected set; }
        public string path => device == null || device == this ? "/" + name : device.path + "/" + name;

        internal void Attach(InputDevice owner, string controlName)
        {
            device = owner;
            name = controlName;
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        protected InputDevice(string deviceName)
        {
            name = deviceName;
            device = this;
        }

        protected T Control<T>(string controlName) where T : InputControl, new()
        {
            T control = new T();
            control.Attach(this, controlName);
            return control;
        }
    }

    public class Keyboard : InputDevice
    {
        // One keyboard is attached and nobody presses it, so code that polls keys runs and reads "not pressed".
        public static Keyboard current { get; set; } = new Keyboard();

        public event Action<char> onTextInput;

        public Keyboard() : base("Keyboard")
        {
            aKey = Key("a"); cKey = Key("c"); dKey = Key("d"); eKey = Key("e"); fKey = Key("f"); gKey = Key("g");
            qKey = Key("q"); rKey = Key("r"); sKey = Key("s"); tKey = Key("t"); vKey = Key("v"); wKey = Key("w");
            xKey = Key("x"); zKey = Key("z");
            backspaceKey = Key("backspace"); deleteKey = Key("delete"); enterKey = Key("enter");
            numpadEnterKey = Key("numpadEnter"); escapeKey = Key("escape"); tabKey = Key("tab");
            upArrowKey = Key("upArrow"); downArrowKey = Key("downArrow"); leftArrowKey = Key("leftArrow");
            rightArrowKey = Key("rightArrow"); leftShiftKey = Key("leftShift"); rightShiftKey = Key("rightShift");
            pageUpKey = Key("pageUp"); pageDownKey = Key("pageDown");
        }

        private KeyControl Key(string keyName) => Control<KeyControl>(keyName);

        public KeyControl aKey { get; }
        public KeyControl cKey { get; }
        public KeyControl dKey { get; }
        public KeyControl eKey { get; }
        public KeyControl fKey { get; }
        public KeyControl gKey { get; }
        public KeyControl qKey { get; }
        public KeyControl rKey { get; }
        public KeyControl sKey { get; }
        public KeyControl tKey { get; }
        public KeyControl vKey { get; }
        public KeyControl wKey { get; }
        public KeyControl xKey { get; }
        public KeyControl zKey { get; }
        public KeyControl backspaceKey { get; }
        public KeyControl deleteKey { get; }
        public KeyControl enterKey { get; }
        public KeyControl numpadEnterKey { get; }
        public KeyControl escapeKey { get; }
        public KeyControl tabKey { get; }
        public KeyControl upArrowKey { get; }
        public KeyControl downArrowKey { get; }
        public KeyControl leftArrowKey { get; }
        public KeyControl rightArrowKey { get; }
        public KeyControl leftShiftKey { get; }
        public KeyControl rightShiftKey { get; }
        public KeyControl pageUpKey { get; }
        public KeyControl pageDownKey { get; }

        // Host side: delivers typed characters the way the OS text input would.
        public void StandInType(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (char c in text) onTextInput?.Invoke(c);
        }
    }

    public class Mouse : InputDevice
    {
        /// <summary>
        /// Always a mouse here, unlike Unity, where current is null when no mouse is connected.
        /// </summary>
        public static Mouse current { get; set; } = new Mouse();

        public Mouse() : base("Mouse")
        {
            leftButton = Control<ButtonControl>("leftButton");
            rightButton = Control<ButtonControl>("rightButton");
            middleButton = Control<ButtonControl>("middleButton");
            delta = Control<Vector2Control>("delta");
        }

        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public Vector2Control delta { get; }
    }

    public enum InputActionPhase
    {
        Disabled,
        Waiting,
        Started,
        Performed,
        Canceled
    }

    public struct InputBinding
    {
        public InputBinding(string path)
        {
            this.path = path;
            overridePath = null;
            isComposite = false;
            isPartOfComposite = false;
        }

        public string path { get; set; }
        public string overridePath { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] _array;

        public ReadOnlyArray(TValue[] array)
        {
            _array = array;
        }

        public int Count => _array?.Length ?? 0;
        public TValue this[int index] => _array != null ? _array[index] : throw new IndexOutOfRangeException();

        public IEnumerator<TValue> GetEnumerator()
        {
            for (int i = 0; i < Count; i++) yield return _array[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();
        private object _value;
        private int _pressedFrame = -1;

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(new InputBinding(binding));
        }

        public string name { get; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings.ToArray());

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable()
        {
            enabled = true;
            if (phase == InputActionPhase.Disabled) phase = InputActionPhase.Waiting;
        }

        public void Disable()
        {
            enabled = false;
            phase = InputActionPhase.Disabled;
        }

        public void AddBinding(string path) => _bindings.Add(new InputBinding(path));

        /// <summary>
        /// A value of another type reads as default here, where Unity throws an
        /// InvalidOperationException for a type that does not match the control.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct => _value is TValue value ? value : default;

        public bool WasPressedThisFrame() => _pressedFrame == Time.frameCount;

        // Host side: the action fires as if its control were actuated this frame (started, then performed).
        public void StandInPerform(object value = null, InputControl control = null)
        {
            _value = value;
            _pressedFrame = Time.frameCount + 1;
            phase = InputActionPhase.Started;
            started?.Invoke(new CallbackContext(this, control, InputActionPhase.Started));
            phase = InputActionPhase.Performed;
            performed?.Invoke(new CallbackContext(this, control, InputActionPhase.Performed));
        }

        // Host side: the control is released; the value goes back to default.
        public void StandInCancel(InputControl control = null)
        {
            _value = null;
            phase = enabled ? InputActionPhase.Waiting : InputActionPhase.Disabled;
            canceled?.Invoke(new CallbackContext(this, control, InputActionPhase.Canceled));
        }

        public struct CallbackContext
        {
            public CallbackContext(InputAction action, InputControl control, InputActionPhase phase)
            {
                this.action = action;
                this.control = control;
                this.phase = phase;
            }

            public InputAction action { get; }
            public InputControl control { get; }
            public InputActionPhase phase { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;

            public TValue ReadValue<TValue>() where TValue : struct => action != null ? action.ReadValue<TValue>() : default;
        }
    }

    public class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(_actions.ToArray());

        public InputAction AddAction(string name, string binding = null)
        {
            InputAction action = new InputAction(name, binding);
            _actions.Add(action);
            return action;
        }

        /// <summary>
        /// Matches by name only, ignoring case; Unity also accepts an action id here, which this
        /// stub never finds.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = _actions.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound)
                throw new ArgumentException($"No action named '{actionNameOrId}' in '{name}'", nameof(actionNameOrId));
            return found;
        }

        public void Enable() => _actions.ForEach(a => a.Enable());
        public void Disable() => _actions.ForEach(a => a.Disable());
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> _maps = new List<InputActionMap>();

        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(_maps.ToArray());

        public InputActionMap AddActionMap(string name)
        {
            InputActionMap map = new InputActionMap(name);
            _maps.Add(map);
            return map;
        }

        // Accepts "Action" or "Map/Action", like the real asset.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (string.IsNullOrEmpty(actionNameOrId)) throw new ArgumentNullException(nameof(actionNameOrId));
            string mapName = null;
            string actionName = actionNameOrId;
            int slash = actionNameOrId.IndexOf('/');
            if (slash >= 0)
            {
                mapName = actionNameOrId.Substring(0, slash);
                actionName = actionNameOrId.Substring(slash + 1);
            }

            foreach (InputActionMap map in _maps)
            {
                if (mapName != null && !string.Equals(map.name, mapName, StringComparison.OrdinalIgnoreCase)) continue;
                InputAction action = map.FindAction(actionName);
                if (action != null) return action;
            }

            if (throwIfNotFound)
                throw new ArgumentException($"No action '{actionNameOrId}' in asset '{name}'", nameof(actionNameOrId));
            return null;
        }

        public void Enable() => _maps.ForEach(m => m.Enable());
        public void Disable() => _maps.ForEach(m => m.Disable());
    }

    public static class InputSystem
    {
        // Project-wide actions: none unless the host sets them.
        public static InputActionAsset actions { get; set; }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions
        {
            None = 0,
            OmitDevice = 1 << 1,
            UseShortNames = 1 << 2
        }

        // "<Keyboard>/e" -> "E", or "E [Keyboard]" when the device is kept.
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None,
            InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;

            string devicePart = null;
            string controlPart = path;
            if (path.StartsWith("<", StringComparison.Ordinal))
            {
                int close = path.IndexOf('>');
                if (close > 0)
                {
                    devicePart = path.Substring(1, close - 1);
                    controlPart = path.Substring(close + 1);
                }
            }

            // Labels come from the path text alone: each segment is capitalized and split before
            // upper-case letters, so "<Keyboard>/leftShift" gives "Left Shift [Keyboard]". Unity
            // takes display names from the control layouts, so its labels can differ, and
            // UseShortNames and control are ignored here.
            List<string> words = new List<string>();
            foreach (string segment in controlPart.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                words.Add(Readable(segment));
            string label = string.Join("/", words);

            if (devicePart != null && (options & HumanReadableStringOptions.OmitDevice) == 0)
                label += " [" + devicePart + "]";
            return label;
        }

        private static string Readable(string segment)
        {
            if (segment.Length == 1) return segment.ToUpperInvariant();
            var builder = new System.Text.StringBuilder(segment.Length + 4);
            for (int i = 0; i < segment.Length; i++)
            {
                char c = segment[i];
                if (i == 0) c = char.ToUpperInvariant(c);
                else if (char.IsUpper(c)) builder.Append(' ');
                builder.Append(c);
            }
            return builder.ToString();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        private int _pressedFrame = -1;
        private int _releasedFrame = -1;

        public bool isPressed
        {
            get
            {
                int now = Time.frameCount;
                // Presses come only from StandInPress and StandInRelease. For example, a press
                // made while frameCount is 10 sets _pressedFrame to 11, so the button reads down
                // from frame 11. A release made at 12 sets _releasedFrame to 13, so the button
                // reads up again from frame 13.
                return _pressedFrame >= 0 && _pressedFrame <= now && (_releasedFrame < _pressedFrame || _releasedFrame > now);
            }
        }

        public bool wasPressedThisFrame => _pressedFrame == Time.frameCount;
        public bool wasReleasedThisFrame => _releasedFrame == Time.frameCount;

        public override float ReadValue() => isPressed ? 1f : 0f;

        // Host side: the button goes down in the next frame (pressed "this frame" there) and stays down until released.
        public void StandInPress()
        {
            _pressedFrame = Time.frameCount + 1;
        }

        public void StandInRelease()
        {
            _releasedFrame = Time.frameCount + 1;
        }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        /// <summary>
        /// Always zero here: Unity reports mouse motion, but this stub has no host call that moves
        /// the mouse.
        /// </summary>
        public override Vector2 ReadValue() => default;
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    // Imported by the project without use; the namespace needs one type.
    public class InputControlLayout
    {
    }
}
