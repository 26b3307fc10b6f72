/*
 * Makes ship ladders usable again and logs what it finds. Awake binds the verbose-diagnostics
 * setting, applies every Harmony patch in the plugin's assembly and logs a load line. Instance and
 * LogSource are set only there, and the log calls use ?. so helpers reached earlier stay silent.
 * Game members are read and written by name through reflection, with fallbacks when a member is
 * missing. A trigger counts as a ship ladder when it is an InteractTrigger with isLadder set
 * somewhere below an object named HangarShip: NormalizeShipLadderTrigger resets its gates,
 * RunRepair does that for everything under a NetworkObject, and the Describe and Log methods and
 * the delayed observation build the diagnostic lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public class ShipLadderInteractionFix : BaseUnityPlugin
{
    internal const string PluginGuid = "ShipLadderInteractionFix";
    internal const string PluginName = "Ship Ladder Interaction Fix";
    internal const string PluginVersion = "1.0.0";
    /// <summary>
    /// Frames ObserveLadder waits before it reads the ladder and player state; each frame is one
    /// yield return null.
    /// </summary>
    private const int ObservationFrames = 3;

    // The gates that a ship ladder must not carry, each with the value it is set back to.
    private static readonly (string Name, bool Value)[] LadderGates = { ("interactable", true), ("triggerOnce", false), ("hasTriggered", false), ("RandomChanceTrigger", false) };
    /// <summary>
    /// Trigger fields printed by DescribeTrigger; each is read as a bool with false as fallback, so
    /// a missing field prints False.
    /// </summary>
    private static readonly string[] TriggerFields = { "isLadder", "interactable", "triggerOnce", "hasTriggered", "RandomChanceTrigger", "usingLadder", "isPlayingSpecialAnimation" };
    /// <summary>
    /// Player fields printed by DescribePlayer in this order, read the same way.
    /// </summary>
    private static readonly string[] PlayerFlags = { "isPlayerDead", "isPlayerControlled", "isTestingPlayer", "inSpecialMenu", "inTerminalMenu", "isTypingChat", "jetpackControls", "disablingJetpackControls", "isClimbingLadder", "inSpecialInteractAnimation", "isInHangarShipRoom" };
    /// <summary>
    /// Null until Awake binds it, so VerboseDiagnostics reads false before the plugin has loaded.
    /// </summary>
    private static ConfigEntry<bool> _verboseDiagnostics;

    internal static ShipLadderInteractionFix Instance { get; private set; }
    internal static ManualLogSource LogSource { get; private set; }
    internal static bool VerboseDiagnostics => _verboseDiagnostics != null && _verboseDiagnostics.Value;

    private void Awake()
    {
        Instance = this;
        LogSource = Logger;
        // Bind takes the value stored in the config file when the key is there, else the default
        // false.
        _verboseDiagnostics = Config.Bind("Diagnostics", "VerboseDiagnostics", false, "Log the ladder gates, colliders and interaction steps of every ship ladder use.");
        // Applies every Harmony patch class in this plugin's assembly, with the GUID as the
        // Harmony id.
        new Harmony(PluginGuid).PatchAll(typeof(ShipLadderInteractionFix).Assembly);
        LogSource.LogInfo("LADDER_FIX_LOADED: " + PluginName + " " + PluginVersion + "; verboseDiagnostics=" + VerboseDiagnostics);
    }

    /// <summary>
    /// Looks up a field first and then a property of the target's runtime type, public or not; a
    /// field hides a property of the same name, and a null target, a missing member or an indexer
    /// gives null.
    /// </summary>
    internal static object GetMember(object target, string name)
    {
        if (target == null) return null;
        FieldInfo field = AccessTools.Field(target.GetType(), name);
        if (field != null) return field.GetValue(target);
        PropertyInfo property = AccessTools.Property(target.GetType(), name);
        return property == null || property.GetIndexParameters().Length != 0 ? null : property.GetValue(target, null);
    }

    /// <summary>
    /// Falls back when the member is missing, null or of another type: an int field of that name
    /// gives fallback, not a conversion.
    /// </summary>
    internal static bool GetBool(object target, string name, bool fallback)
    {
        return GetMember(target, name) is bool value ? value : fallback;
    }

    internal static float GetFloat(object target, string name, float fallback)
    {
        return GetMember(target, name) is float value ? value : fallback;
    }

    /// <summary>
    /// Writes only a field whose type is exactly bool, never a property; false tells the caller
    /// nothing was written, which NormalizeShipLadderTrigger uses to log only real changes.
    /// </summary>
    internal static bool TrySetBool(object target, string name, bool value)
    {
        FieldInfo field = target == null ? null : AccessTools.Field(target.GetType(), name);
        if (field == null || field.FieldType != typeof(bool)) return false;
        field.SetValue(target, value);
        return true;
    }

    internal static int GetInstanceId(object target)
    {
        return target is UnityEngine.Object unityObject ? unityObject.GetInstanceID() : 0;
    }

    internal static string GetHierarchyPath(Transform transform)
    {
        if (transform == null) return "<null>";
        string path = transform.name;
        // Prepends each ancestor in turn: the second ladder's trigger in the ship scene gives
        // Environment/HangarShip/UpperExteriorLadder/LadderTrigger.
        for (Transform parent = transform.parent; parent != null; parent = parent.parent) path = parent.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Accepts the player itself or any component on the player's own GameObject, such as the body
    /// transform passed to InteractTrigger.Interact; parents are not searched, and the type is
    /// found by name, so null comes back when it isn't loaded.
    /// </summary>
    internal static object ResolvePlayerController(object argument)
    {
        Type playerType = AccessTools.TypeByName("GameNetcodeStuff.PlayerControllerB");
        if (playerType == null || argument == null) return null;
        if (playerType.IsInstanceOfType(argument)) return argument;
        return argument is Component component ? component.gameObject.GetComponent(playerType) : null;
    }

    internal static bool IsShipLadderTrigger(object trigger, out string path)
    {
        path = null;
        // The casts hold because IsLadderTrigger has already required a Component; path stays null
        // on any false result.
        if (!IsLadderTrigger(trigger) || FindShipRoot(((Component)trigger).transform) == null) return false;
        path = GetHierarchyPath(((Component)trigger).transform);
        return true;
    }

    internal static bool IsSecondExteriorLadderTrigger(object trigger)
    {
        return IsShipLadderTrigger(trigger, out _)
            && ClassifyLadder(((Component)trigger).transform).StartsWith("SECOND_EXTERIOR_LADDER_CANDIDATE", StringComparison.Ordinal);
    }

    // Ranks the ladder triggers under the same ship root by height: the lowest is the primary one.
    internal static string ClassifyLadder(Transform transform)
    {
        Transform root = FindShipRoot(transform);
        if (root == null) return "NOT_SHIP_LADDER";
        // Rebuilt on each call by walking the whole ship, inactive objects included; OrderBy is
        // stable, so ladders of equal height keep their hierarchy order.
        List<Component> ladders = root.GetComponentsInChildren<Component>(true).Where(IsLadderTrigger).OrderBy(LadderHeight).ToList();
        int rank = ladders.FindIndex(ladder => ladder.transform == transform);
        // A transform that is not itself a ladder trigger, such as the ladder's parent object, is
        // not in the list.
        if (rank < 0) return "NOT_SHIP_LADDER";
        // In the ship scene ExteriorLadder's bottom is at y 0 and UpperExteriorLadder's at y 3, so
        // the upper one gets rank 1 and the result SECOND_EXTERIOR_LADDER_CANDIDATE rank=1
        // height=3.000; the invariant culture keeps the dot.
        string role = rank == 0 ? "PRIMARY_EXTERIOR_LADDER_REFERENCE" : rank == 1 ? "SECOND_EXTERIOR_LADDER_CANDIDATE" : "OTHER_SHIP_LADDER";
        return role + " rank=" + rank + " height=" + LadderHeight(ladders[rank]).ToString("0.000", CultureInfo.InvariantCulture);
    }

    internal static void NormalizeShipLadderTrigger(object trigger, string source)
    {
        try
        {
            // Any component may be passed: everything that is not a ship ladder returns here
            // unchanged.
            if (!IsShipLadderTrigger(trigger, out string path)) return;
            List<string> changes = new List<string>();
            foreach ((string name, bool value) in LadderGates)
            {
                // The fallback is the wanted value, so a missing field reads as already right and
                // no write is tried.
                bool old = GetBool(trigger, name, value);
                // Example: interactable false gives the entry interactable=False->True; a gate
                // field that isn't a bool gets no entry.
                if (old != value && TrySetBool(trigger, name, value)) changes.Add(name + "=" + old + "->" + value);
            }
            // Nothing is logged when every gate already matches, so repeated calls on a sound
            // ladder stay quiet.
            if (changes.Count != 0) LogSource?.LogInfo("LADDER_TRIGGER_NORMALIZED: source=" + source + "; path=" + path + "; " + string.Join("; ", changes));
        }
        catch (Exception exception)
        {
            // Errors are logged and swallowed, so the calling game code goes on.
            LogSource?.LogWarning("LADDER_TRIGGER_NORMALIZED failed safely: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    internal static void RunRepair(NetworkObject networkObject, MethodBase method)
    {
        try
        {
            // Includes the object's own components; the source label names the patched method, for
            // example NetworkObject.Spawn prefix.
            foreach (Component component in networkObject.GetComponentsInChildren<Component>(true))
                NormalizeShipLadderTrigger(component, "NetworkObject." + method.Name + " prefix");
        }
        catch (Exception exception)
        {
            // Catches failures of the walk itself, such as a null networkObject; each
            // NormalizeShipLadderTrigger call catches its own.
            LogSource?.LogWarning("LADDER_SPAWN_REPAIR failed safely: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    internal void StartDelayedLadderObservation(object trigger, object playerArgument)
    {
        // The coroutine belongs to this plugin object, so the call needs an instance, such as
        // Instance.
        StartCoroutine(ObserveLadder(trigger, playerArgument));
    }

    internal static string DescribeTrigger(object trigger, object player)
    {
        if (!(trigger is Component component)) return "trigger=<null>";
        string text = "path=" + GetHierarchyPath(component.transform) + "; role=" + ClassifyLadder(component.transform) + "; " + DescribeFlags(trigger, TriggerFields);
        return player == null ? text : text + "; " + DescribePlayer(player);
    }

    internal static string DescribePlayer(object player)
    {
        if (player == null) return "player=<null>";
        return "player=" + (player as UnityEngine.Object)?.name + "; " + DescribeFlags(player, PlayerFlags);
    }

    internal static string DescribeArgument(object argument)
    {
        if (argument == null) return "argument=<null>";
        return "argumentType=" + argument.GetType().Name + "; argumentPath=" + (argument is Component component ? GetHierarchyPath(component.transform) : "<none>");
    }

    internal static void LogLadderSnapshot(object trigger, object argument, string stage)
    {
        // The player part comes from the argument, so an argument not on a player prints
        // player=<null>.
        LogSource?.LogInfo("LADDER_SNAPSHOT stage=" + stage + "; " + DescribeTrigger(trigger, null) + "; " + DescribeArgument(argument) + "; " + DescribePlayer(ResolvePlayerController(argument)));
    }

    private static IEnumerator ObserveLadder(object trigger, object playerArgument)
    {
        // Where each frame resumes the routine once, StartCoroutine stops at the first yield, the
        // next two frames yield again and the third ends the loop and logs, so the fields are read
        // three frames after the call.
        for (int frame = 0; frame < ObservationFrames; frame++) yield return null;
        object player = ResolvePlayerController(playerArgument);
        LogSource?.LogInfo("LADDER_FIX_DELAYED_OBSERVATION: frames=" + ObservationFrames + "; usingLadder=" + GetBool(trigger, "usingLadder", false) + "; isClimbingLadder=" + GetBool(player, "isClimbingLadder", false) + "; inSpecialInteractAnimation=" + GetBool(player, "inSpecialInteractAnimation", false) + "; player.isInHangarShipRoom=" + GetBool(player, "isInHangarShipRoom", false) + "; path=" + GetHierarchyPath((trigger as Component)?.transform));
    }

    private static bool IsLadderTrigger(object trigger)
    {
        // Matches the class by name alone, in any namespace, and reads isLadder by reflection; a
        // trigger with isLadder false is not a ladder.
        return trigger is Component && trigger.GetType().Name == "InteractTrigger" && GetBool(trigger, "isLadder", false);
    }

    /// <summary>
    /// Starts at the transform itself and climbs until a name equals HangarShip exactly; null when
    /// no ancestor has that name.
    /// </summary>
    private static Transform FindShipRoot(Transform transform)
    {
        while (transform != null && transform.name != "HangarShip") transform = transform.parent;
        return transform;
    }

    private static float LadderHeight(Component ladder)
    {
        // Ranks by the ladder's bottom point, or by the trigger's own position when that transform
        // is missing or null.
        return ((GetMember(ladder, "bottomOfLadderPosition") as Transform) ?? ladder.transform).position.y;
    }

    private static string DescribeFlags(object target, string[] names)
    {
        // Example: the names isLadder and usingLadder on a ladder at rest give isLadder=True;
        // usingLadder=False.
        return string.Join("; ", names.Select(name => name + "=" + GetBool(target, name, false)));
    }
}
