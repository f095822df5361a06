// Stand-in for Rewired (ReInput, Player, controllers, keyboard maps): the members the plug-in uses, plain. Not Rewired.
// Host knobs: ReInput.players.list (add a Player; GetPlayer finds it by id), on a Player the sets buttonsHeld and
// buttonsDown (action names held now / pressed this frame) and the axes dictionary (action name -> value),
// controllers.maps.list (the player's ControllerMaps), ReInput.controllers.Keyboard/Mouse/Joysticks, and on a
// Controller heldButtons (names of its buttons held now); a Joystick's axes array holds its raw axis values.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Rewired
{
    public enum ControllerType { Keyboard, Mouse, Joystick }
    public enum Pole { Positive, Negative }
    public enum ModifierKeyFlags { None = 0 }

    public struct ControllerPollingInfo
    {
        public string elementIdentifierName;
        public ControllerPollingInfo(string elementIdentifierName) { this.elementIdentifierName = elementIdentifierName; }
    }

    public class Controller
    {
        public int id;
        public string name, hardwareIdentifier;
        public bool enabled = true;
        public readonly List<string> heldButtons = new List<string>();
        public bool GetAnyButton() => heldButtons.Count > 0;
        public IEnumerable<ControllerPollingInfo> PollForAllButtons() { foreach (var b in heldButtons.ToArray()) yield return new ControllerPollingInfo(b); }
    }
    public class Keyboard : Controller { }
    public class Mouse : Controller { }
    public class Joystick : Controller
    {
        public float[] axes = new float[0];
        public int buttonCount;
        public int axisCount => axes.Length;
        public float GetAxisRaw(int axisIndex) => axes[axisIndex];
    }

    public class ActionElementMap
    {
        public int actionId;
        public string actionDescriptiveName;
        public Pole axisContribution;
        public KeyCode keyCode;
        public bool enabled = true;
    }

    public class ControllerMap
    {
        public ControllerType controllerType;
        public int controllerId, categoryId, layoutId;
        public readonly List<ActionElementMap> elements = new List<ActionElementMap>();
        public IEnumerable<ActionElementMap> AllMaps => elements;
        /// <summary>
        /// This stub ignores the modifier flags, always returns true and leaves the new element's
        /// actionDescriptiveName null, while Rewired applies the modifiers, reports failure with
        /// false and takes the descriptive name from the action.
        /// </summary>
        public bool CreateElementMap(int actionId, Pole axisContribution, KeyCode keyCode, ModifierKeyFlags modifierKeyFlags)
        {
            elements.Add(new ActionElementMap { actionId = actionId, axisContribution = axisContribution, keyCode = keyCode });
            return true;
        }
    }

    public class Player
    {
        public int id;
        public readonly HashSet<string> buttonsHeld = new HashSet<string>();
        public readonly HashSet<string> buttonsDown = new HashSet<string>();
        public readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        public readonly ControllerHelper controllers = new ControllerHelper();

        [MethodImpl(MethodImplOptions.NoInlining)] public bool GetButton(string actionName) => buttonsHeld.Contains(actionName);
        [MethodImpl(MethodImplOptions.NoInlining)] public bool GetButtonDown(string actionName) => buttonsDown.Contains(actionName);
        [MethodImpl(MethodImplOptions.NoInlining)] public float GetAxisRaw(string actionName) => axes.TryGetValue(actionName, out var v) ? v : 0f;

        public class ControllerHelper
        {
            public readonly List<Joystick> joysticks = new List<Joystick>();
            public bool hasKeyboard = true, hasMouse = true;
            public int joystickCount => joysticks.Count;
            public readonly MapHelper maps = new MapHelper();
        }

        public class MapHelper
        {
            public readonly List<ControllerMap> list = new List<ControllerMap>();
            public ControllerMap GetMap(ControllerType controllerType, int controllerId, int categoryId, int layoutId)
            {
                foreach (var m in list) if (m.controllerType == controllerType && m.controllerId == controllerId && m.categoryId == categoryId && m.layoutId == layoutId) return m;
                return null;
            }
        }
    }

    public static class ReInput
    {
        public static readonly PlayerHelper players = new PlayerHelper();
        public static readonly ControllerHelper controllers = new ControllerHelper();

        public class PlayerHelper
        {
            public readonly List<Player> list = new List<Player>();
            public Player GetPlayer(int playerId) { foreach (var p in list) if (p.id == playerId) return p; return null; }
        }

        public class ControllerHelper
        {
            /// <summary>
            /// Keyboard and Mouse are plain fields here that a host can replace, whereas in Rewired
            /// they are read-only properties.
            /// </summary>
            public Keyboard Keyboard = new Keyboard { name = "Keyboard" };
            public Mouse Mouse = new Mouse { name = "Mouse" };
            public readonly List<Joystick> Joysticks = new List<Joystick>();
            public int joystickCount => Joysticks.Count;
            public bool IsJoystickAssigned(Joystick joystick) { foreach (var p in players.list) if (p.controllers.joysticks.Contains(joystick)) return true; return false; }
        }
    }
}
