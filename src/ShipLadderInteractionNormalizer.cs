/*
 * Patches the game's ladder interaction and logs how it behaves. When the player presses interact,
 * the PlayerControllerB.Interact_performed postfix normalizes the focused ship ladder trigger and
 * logs what happened. The InteractTrigger.Interact prefix records the call, normalizes the trigger
 * and, for the second exterior ladder only, sets the local owner's isInHangarShipRoom to false for
 * the duration of the vanilla call. The matching postfix and finalizer restore that flag. Static
 * frame bookkeeping on the Interact patch is the shared state the input guard reads. Separate
 * patches log LadderPositionObstructed results and run a repair before every NetworkObject spawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Read-only diagnostics: every value is read by member name through ShipLadderInteractionFix
/// helpers and only written to the log, so missing fields show up as defaults rather than errors.
/// </summary>
internal static class ShipLadderGateDiagnostics
{
    /// <summary>
    /// Instance IDs of triggers whose collider geometry has been dumped; the shown code never
    /// removes entries, so each trigger's geometry is logged at most once.
    /// </summary>
    private static readonly HashSet<int> GeometryLogged = new HashSet<int>();
    private static readonly object GeometryLock = new object();
    /// <summary>
    /// Per-ladder instance ID, the unscaled time of the last compact obstruction log line, used to
    /// throttle that line to one per second per ladder.
    /// </summary>
    private static readonly Dictionary<int, float> ObstructionLogLastAt = new Dictionary<int, float>();
    private static readonly object ObstructionLogLock = new object();
    /// <summary>
    /// True only for ship ladder triggers whose role string starts with one of the two
    /// exterior-ladder prefixes; ordinal StartsWith lets the role carry a suffix after the prefix.
    /// </summary>
    internal static bool IsTarget(object trigger)
    {
        Component component = trigger as Component;
        if (component == null || !ShipLadderInteractionFix.IsShipLadderTrigger(trigger, out _)) return false;
        string role = ShipLadderInteractionFix.ClassifyLadder(component.transform);
        return role.StartsWith("PRIMARY_EXTERIOR_LADDER_REFERENCE", StringComparison.Ordinal) || role.StartsWith("SECOND_EXTERIOR_LADDER_CANDIDATE", StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds one semicolon-separated line of trigger, player and ladder transform state.
    /// Exceptions are caught and downgraded to a warning so that a diagnostic can't break the
    /// patched call it runs inside.
    /// </summary>
    internal static void LogGateState(object trigger, object playerArgument, string stage, bool includeGeometry)
    {
        try
        {
            if (!(trigger is Component component) || !IsTarget(trigger)) return;
            object player = playerArgument;
            // The argument may not be the controller itself; if it has no thisPlayerBody member,
            // the controller is resolved from it instead.
            if (ShipLadderInteractionFix.GetMember(player, "thisPlayerBody") == null) player = ShipLadderInteractionFix.ResolvePlayerController(playerArgument);
            Transform body = ShipLadderInteractionFix.GetMember(player, "thisPlayerBody") as Transform;
            Component camera = ShipLadderInteractionFix.GetMember(player, "gameplayCamera") as Component;
            Transform top = ShipLadderInteractionFix.GetMember(trigger, "topOfLadderPosition") as Transform;
            Transform bottom = ShipLadderInteractionFix.GetMember(trigger, "bottomOfLadderPosition") as Transform;
            Transform horizontal = ShipLadderInteractionFix.GetMember(trigger, "ladderHorizontalPosition") as Transform;
            Transform node = ShipLadderInteractionFix.GetMember(trigger, "ladderPlayerPositionNode") as Transform;
            // StartOfRound.Instance is fetched by reflection, so a missing type yields null here
            // instead of a compile-time dependency.
            object start = GetStaticMember("StartOfRound", "Instance");
            // IsOwner is read raw so that an absent member prints "<unavailable>" rather than
            // being mistaken for false.
            object isOwner = ShipLadderInteractionFix.GetMember(player, "IsOwner");
            string summary = "LADDER_VANILLA_GATE_STATE stage=" + stage + "; role=" + ShipLadderInteractionFix.ClassifyLadder(component.transform) + "; triggerPath=" + ShipLadderInteractionFix.GetHierarchyPath(component.transform)
                + "; triggerOnce=" + ShipLadderInteractionFix.GetBool(trigger, "triggerOnce", false)
                + "; hasTriggered=" + ShipLadderInteractionFix.GetBool(trigger, "hasTriggered", false)
                + "; firingPlayersCutsceneRunning=" + ShipLadderInteractionFix.GetBool(start, "firingPlayersCutsceneRunning", false)
                + "; RandomChanceTrigger=" + ShipLadderInteractionFix.GetBool(trigger, "RandomChanceTrigger", false)
                + "; randomChancePercentage=" + F(ShipLadderInteractionFix.GetFloat(trigger, "randomChancePercentage", float.NaN))
                + "; interactable=" + ShipLadderInteractionFix.GetBool(trigger, "interactable", false)
                + "; isPlayingSpecialAnimation=" + ShipLadderInteractionFix.GetBool(trigger, "isPlayingSpecialAnimation", false)
                + "; usingLadder=" + ShipLadderInteractionFix.GetBool(trigger, "usingLadder", false)
                + "; player.inSpecialInteractAnimation=" + ShipLadderInteractionFix.GetBool(player, "inSpecialInteractAnimation", false)
                + "; player.isClimbingLadder=" + ShipLadderInteractionFix.GetBool(player, "isClimbingLadder", false)
                + "; allowUseWhileInAnimation=" + ShipLadderInteractionFix.GetBool(trigger, "allowUseWhileInAnimation", false)
                + "; interactCooldown=" + ShipLadderInteractionFix.GetBool(trigger, "interactCooldown", false)
                + "; currentCooldownValue=" + F(ShipLadderInteractionFix.GetFloat(trigger, "currentCooldownValue", float.NaN))
                + "; cooldownTime=" + F(ShipLadderInteractionFix.GetFloat(trigger, "cooldownTime", float.NaN))
                + "; specialCharacterAnimation=" + ShipLadderInteractionFix.GetBool(trigger, "specialCharacterAnimation", false)
                + "; isLadder=" + ShipLadderInteractionFix.GetBool(trigger, "isLadder", false)
                + "; player.isInHangarShipRoom=" + ShipLadderInteractionFix.GetBool(player, "isInHangarShipRoom", false)
                + "; player.isInElevator=" + ShipLadderInteractionFix.GetBool(player, "isInElevator", false)
                + "; player.isTestingPlayer=" + ShipLadderInteractionFix.GetBool(player, "isTestingPlayer", false)
                + "; player.isOwner=" + (isOwner == null ? "<unavailable>" : Convert.ToString(isOwner))
                + "; playerBody=" + Pose(body)
                + "; gameplayCamera=" + Pose(camera == null ? null : camera.transform)
                + "; TopPos=" + Pose(top)
                + "; BottomPos=" + Pose(bottom)
                + "; HorizontalPosition=" + Pose(horizontal)
                + "; PlayerPositionNode=" + Pose(node)
                + "; triggerTransform=" + Pose(component.transform)
                + "; triggerParent=" + Pose(component.transform.parent)
                + "; ladderParent=" + Pose(component.transform.parent == null ? null : component.transform.parent.parent);
            ShipLadderInteractionFix.LogSource?.LogInfo(summary);
            // The geometry dump is deduplicated per trigger inside LogColliderGeometry, so passing
            // true repeatedly costs only a set lookup.
            if (includeGeometry) LogColliderGeometry(component);
        }
        catch (Exception exception)
        {
            ShipLadderInteractionFix.LogSource?.LogWarning("LADDER_VANILLA_GATE_STATE diagnostic failed safely: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Two modes. Without verbose diagnostics, it writes one throttled summary line for the second
    /// exterior ladder only. With verbose diagnostics, it reconstructs which ray branch vanilla
    /// took, repeats the linecast read-only to name the hit collider, then logs full gate state.
    /// </summary>
    internal static void LogObstructionResult(object trigger, object[] args, bool result)
    {
        try
        {
            if (!IsTarget(trigger)) return;
            if (!ShipLadderInteractionFix.VerboseDiagnostics)
            {
                if (!ShipLadderInteractionFix.IsSecondExteriorLadderTrigger(trigger)) return;
                if (!(trigger is Component ladderComponent)) return;
                // Unscaled time keeps the throttle working when Time.timeScale is changed or zero.
                float now = Time.unscaledTime;
                lock (ObstructionLogLock)
                {
                    int ladderId = ladderComponent.GetInstanceID();
                    // Example: a line logged at 10.2 s suppresses a call at 10.9 s (0.7 < 1); a
                    // call at 11.3 s logs and becomes the new reference time.
                    if (ObstructionLogLastAt.TryGetValue(ladderId, out float last) && now - last < 1f) return;
                    ObstructionLogLastAt[ladderId] = now;
                }
                ShipLadderInteractionFix.LogSource?.LogInfo("LADDER_FIX_OBSTRUCTION_CHECK: result=" + result + "; triggerPath=" + ShipLadderInteractionFix.GetHierarchyPath(ladderComponent.transform) + "; player room flag was temporarily bypassed only during vanilla Interact; no physics result was modified.");
                return;
            }
            // The first argument is taken as the player; no arguments means null, and the member
            // reads below then yield no transforms.
            object playerArgument = args != null && args.Length != 0 ? args[0] : null;
            Transform top = ShipLadderInteractionFix.GetMember(trigger, "topOfLadderPosition") as Transform;
            Transform proposedNode = ShipLadderInteractionFix.GetMember(trigger, "ladderPlayerPositionNode") as Transform;
            Transform body = ShipLadderInteractionFix.GetMember(playerArgument, "thisPlayerBody") as Transform;
            Component camera = ShipLadderInteractionFix.GetMember(playerArgument, "gameplayCamera") as Component;
            // The branch is chosen from the body height, not the camera. Example: top y=10 and
            // body y=9.6 gives 9.6 >= 9.5, so the above-top branch is taken and the end point is
            // raised 2.8 units.
            bool cameraAboveTop = body != null && top != null && body.position.y >= top.position.y - 0.5f;
            string branch = cameraAboveTop ? "CAMERA_TO_NODE_PLUS_UP_2_8" : "CAMERA_TO_NODE";
            string rayResult = "not-run";
            // The linecast is repeated only when vanilla reported an obstruction and both the
            // camera and the proposed node exist; otherwise rayResult stays "not-run".
            if (result && camera != null && proposedNode != null)
            {
                Vector3 origin = camera.transform.position;
                Vector3 end = cameraAboveTop ? proposedNode.position + Vector3.up * 2.8f : proposedNode.position;
                // Without the StartOfRound layer mask, no cast is made, because a guessed mask
                // could report different hits than vanilla's.
                object mask = ShipLadderInteractionFix.GetMember(GetStaticMember("StartOfRound", "Instance"), "collidersAndRoomMaskAndDefault");
                if (mask != null)
                {
                    int castMask = Convert.ToInt32(mask);
                    bool hit = Physics.Linecast(origin, end, out RaycastHit hitInfo, castMask, QueryTriggerInteraction.Ignore);
                    string colliderName = hitInfo.collider == null ? "<none>" : hitInfo.collider.name;
                    string colliderPath = hitInfo.collider == null ? "<none>" : ShipLadderInteractionFix.GetHierarchyPath(hitInfo.collider.transform);
                    rayResult = "hit=" + hit + "; collider=" + colliderName + "; colliderPath=" + colliderPath + "; from=" + V3(origin) + "; to=" + V3(end);
                }
            }
            // The cast to Component can't fail here because IsTarget already returned false for
            // anything that isn't a Component.
            ShipLadderInteractionFix.LogSource?.LogWarning("LADDER_POSITION_OBSTRUCTION_RESULT role=" + ShipLadderInteractionFix.ClassifyLadder(((Component)trigger).transform) + "; result=" + result + "; vanillaRayBranch=" + branch + "; repeatedReadOnlyLinecast=" + rayResult + "; state is recorded after vanilla moved PlayerPositionNode to its proposed climb position.");
            // Geometry is excluded because the entry-stage gate log already requests it.
            LogGateState(trigger, playerArgument, "AFTER_LadderPositionObstructed_result=" + result, false);
        }
        catch (Exception exception)
        {
            ShipLadderInteractionFix.LogSource?.LogWarning("LADDER_POSITION_OBSTRUCTION_RESULT diagnostic failed safely: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Dumps every collider under the trigger's parent, so sibling ladder colliders are included;
    /// true also includes inactive objects. Output is capped at 50 colliders: for example, 63
    /// colliders gives 50 detail lines plus "omitted=13".
    /// </summary>
    private static void LogColliderGeometry(Component trigger)
    {
        int id = trigger.GetInstanceID();
        lock (GeometryLock)
        {
            // HashSet.Add returns false for an ID already present, which makes the dump once-only
            // per trigger even when called from several threads.
            if (!GeometryLogged.Add(id)) return;
        }
        // A trigger with no parent falls back to scanning its own subtree.
        Transform root = trigger.transform.parent != null ? trigger.transform.parent : trigger.transform;
        Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
        ShipLadderInteractionFix.LogSource?.LogInfo("LADDER_GEOMETRY_COLLIDERS role=" + ShipLadderInteractionFix.ClassifyLadder(trigger.transform) + "; root=" + ShipLadderInteractionFix.GetHierarchyPath(root) + "; count=" + (colliders == null ? 0 : colliders.Length));
        if (colliders == null) return;
        int maximum = Math.Min(colliders.Length, 50);
        for (int i = 0; i < maximum; i++)
        {
            Collider collider = colliders[i];
            if (collider == null) continue;
            string shape = "shape=" + collider.GetType().Name;
            if (collider is BoxCollider box) shape += "; center=" + V3(box.center) + "; size=" + V3(box.size);
            else if (collider is SphereCollider sphere) shape += "; center=" + V3(sphere.center) + "; radius=" + F(sphere.radius);
            else if (collider is CapsuleCollider capsule) shape += "; center=" + V3(capsule.center) + "; radius=" + F(capsule.radius) + "; height=" + F(capsule.height) + "; direction=" + capsule.direction;
            string bounds;
            // Reading bounds is wrapped separately so that one failing collider marks its own line
            // instead of aborting the loop for the rest.
            try { bounds = "; boundsCenter=" + V3(collider.bounds.center) + "; boundsSize=" + V3(collider.bounds.size); }
            catch (Exception exception) { bounds = "; bounds=<error:" + exception.GetType().Name + ">"; }
            ShipLadderInteractionFix.LogSource?.LogInfo("LADDER_GEOMETRY_COLLIDER role=" + ShipLadderInteractionFix.ClassifyLadder(trigger.transform) + "; path=" + ShipLadderInteractionFix.GetHierarchyPath(collider.transform) + "; enabled=" + collider.enabled + "; active=" + collider.gameObject.activeInHierarchy + "; isTrigger=" + collider.isTrigger + "; layer=" + collider.gameObject.layer + "; layerName=" + LayerMask.LayerToName(collider.gameObject.layer) + "; " + shape + bounds);
        }
        if (colliders.Length > maximum) ShipLadderInteractionFix.LogSource?.LogInfo("LADDER_GEOMETRY_COLLIDER_LIMIT: omitted=" + (colliders.Length - maximum));
    }

    /// <summary>
    /// Resolves a static field or parameterless property by type name, walking base types.
    /// DeclaredOnly makes each level checked explicitly, and fields win over properties at the same
    /// level. Returns null when the type or member is not found.
    /// </summary>
    private static object GetStaticMember(string typeName, string memberName)
    {
        Type type = AccessTools.TypeByName(typeName);
        while (type != null)
        {
            FieldInfo field = type.GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            if (field != null) return field.GetValue(null);
            PropertyInfo property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
            // Indexed properties are skipped because they can't be read without arguments.
            if (property != null && property.GetIndexParameters().Length == 0) return property.GetValue(null, null);
            type = type.BaseType;
        }
        return null;
    }

    private static string Pose(Transform t)
    {
        if (t == null) return "<null>";
        // The GameObject instance ID follows the path so that same-named objects at the same path
        // can be told apart in logs.
        return "path=" + ShipLadderInteractionFix.GetHierarchyPath(t) + "#" + t.gameObject.GetInstanceID() + "{world=" + V3(t.position) + ";local=" + V3(t.localPosition) + ";worldEuler=" + V3(t.eulerAngles) + ";localEuler=" + V3(t.localEulerAngles) + ";localScale=" + V3(t.localScale) + ";lossyScale=" + V3(t.lossyScale) + "}";
    }

    private static string V3(Vector3 v) { return "(" + F(v.x) + "," + F(v.y) + "," + F(v.z) + ")"; }
    /// <summary>
    /// Three decimals with the invariant culture, so logs always use '.' whatever the OS locale;
    /// for example, 1.23456 becomes "1.235".
    /// </summary>
    private static string F(float v) { return v.ToString("0.000", CultureInfo.InvariantCulture); }
}

/// <summary>
/// Postfix-only patch on InteractTrigger.LadderPositionObstructed, found by name so the game type
/// needs no compile-time reference.
/// </summary>
[HarmonyPatch]
internal static class ShipLadderPositionObstructionDiagnosticPatch
{
    private static MethodBase TargetMethod()
    {
        Type type = AccessTools.TypeByName("InteractTrigger");
        return type == null ? null : AccessTools.Method(type, "LadderPositionObstructed");
    }

    /// <summary>
    /// Receives the value vanilla returned and only logs it; __result is not reassigned, so the
    /// obstruction outcome is unchanged.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(object __instance, object[] __args, bool __result)
    {
        ShipLadderGateDiagnostics.LogObstructionResult(__instance, __args, __result);
    }
}

/// <summary>
/// Runs the ladder repair before a NetworkObject is spawned through any of the four spawn entry
/// points.
/// </summary>
[HarmonyPatch]
internal static class ShipLadderNetworkSpawnPatch
{
    /// <summary>
    /// Includes non-public overloads but filters on DeclaringType, so only methods declared on
    /// NetworkObject itself are patched, every overload with a matching name included.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        return typeof(NetworkObject)
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(method => method.DeclaringType == typeof(NetworkObject)
                && (method.Name == "Spawn" || method.Name == "SpawnWithObservers" || method.Name == "SpawnAsPlayerObject" || method.Name == "SpawnWithOwnership"));
    }

    [HarmonyPrefix]
    private static void Prefix(NetworkObject __instance, MethodBase __originalMethod)
    {
        // The original method is passed along so the repair can tell which spawn route triggered
        // it.
        ShipLadderInteractionFix.RunRepair(__instance, __originalMethod);
    }
}

/// <summary>
/// Frame-scoped bookkeeping for the most recent ship-ladder Interact call. It is a single slot: a
/// second ladder call in the same frame overwrites the first trigger's record.
/// </summary>
[HarmonyPatch]
internal static class ShipLadderTriggerInteractPatch
{
    private static int _lastFrame = -1;
    private static int _lastTriggerId;
    private static bool _lastOriginalRan;
    private static bool _lastCallObserved;

    /// <summary>
    /// True only when the recorded frame equals the current frame and the recorded instance ID
    /// matches this trigger.
    /// </summary>
    internal static bool WasCalledThisFrame(object trigger)
    {
        return _lastFrame == Time.frameCount
            && _lastTriggerId == ShipLadderInteractionFix.GetInstanceId(trigger)
            && _lastCallObserved;
    }

    /// <summary>
    /// Between prefix and postfix, _lastOriginalRan is false; only the postfix sets it from
    /// __runOriginal, so this reads true only after the original actually ran.
    /// </summary>
    internal static bool OriginalRanThisFrame(object trigger)
    {
        return WasCalledThisFrame(trigger) && _lastOriginalRan;
    }

    /// <summary>
    /// Carries the player and the pre-bypass flag value from the prefix to the postfix and
    /// finalizer through Harmony's __state; Restored stops both from writing.
    /// </summary>
    private sealed class RoomFlagBypassState
    {
        internal object Player;
        internal bool OriginalValue;
        internal bool Restored;
    }

    /// <summary>
    /// Selects the first single-parameter Interact overload. If none matches, null is returned.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        Type type = AccessTools.TypeByName("InteractTrigger");
        if (type == null) return null;

        // Match the game's tiny non-generic Unity event wrapper instead of hard-coding its type.
        return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(method => method.Name == "Interact" && method.GetParameters().Length == 1);
    }

    /// <summary>
    /// Highest priority, so the normalization and room-flag bypass are in place before other mods'
    /// prefixes observe the trigger.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static void Prefix(object __instance, object __0, out RoomFlagBypassState __state)
    {
        // The out state has to be assigned on every return path; null tells the postfix and
        // finalizer there is nothing to restore.
        __state = null;
        if (!ShipLadderInteractionFix.IsShipLadderTrigger(__instance, out _)) return;

        // The call is recorded before any early return below, and the original is marked not-run
        // until the postfix confirms it.
        _lastFrame = Time.frameCount;
        _lastTriggerId = ShipLadderInteractionFix.GetInstanceId(__instance);
        _lastCallObserved = true;
        _lastOriginalRan = false;

        if (ShipLadderInteractionFix.VerboseDiagnostics)
            ShipLadderInteractionFix.LogLadderSnapshot(__instance, __0, "INTERACT-PREFIX-RAW-BEFORE-NORMALIZE");

        if (ShipLadderInteractionFix.VerboseDiagnostics)
            ShipLadderGateDiagnostics.LogGateState(__instance, __0, "INTERACT_ENTRY_BEFORE_NORMALIZE", true);
        // Normalization sits between the two verbose gate logs so that the before and after
        // snapshots show exactly what it changed.
        ShipLadderInteractionFix.NormalizeShipLadderTrigger(__instance, "InteractTrigger.Interact prefix");
        if (ShipLadderInteractionFix.VerboseDiagnostics)
            ShipLadderGateDiagnostics.LogGateState(__instance, __0, "INTERACT_ENTRY_AFTER_NORMALIZE", false);

        // Everything after this point applies only to the second exterior ladder.
        if (!ShipLadderInteractionFix.IsSecondExteriorLadderTrigger(__instance)) return;

        object player = ShipLadderInteractionFix.ResolvePlayerController(__0);
        if (player == null)
        {
            ShipLadderInteractionFix.LogSource?.LogWarning("LADDER_ROOM_GATE_BYPASS_SKIPPED: upper ladder matched but PlayerControllerB could not be resolved; vanilla behavior left unchanged.");
            return;
        }

        object ownerValue = ShipLadderInteractionFix.GetMember(player, "IsOwner");
        // The flag is changed only when IsOwner is a bool true, so remote players' controllers are
        // never touched; a missing or non-bool value also skips it.
        if (!(ownerValue is bool) || !(bool)ownerValue) return;

        bool original = ShipLadderInteractionFix.GetBool(player, "isInHangarShipRoom", false);
        // A player who already reads false needs no bypass, and state stays null, so nothing is
        // written back later.
        if (!original) return;

        // If the write fails, state stays null so that the postfix and finalizer won't write a
        // value that was never changed.
        if (!ShipLadderInteractionFix.TrySetBool(player, "isInHangarShipRoom", false))
        {
            ShipLadderInteractionFix.LogSource?.LogWarning("LADDER_ROOM_GATE_BYPASS_FAILED: could not temporarily change the upper-ladder room gate; vanilla behavior left unchanged.");
            return;
        }

        __state = new RoomFlagBypassState { Player = player, OriginalValue = original, Restored = false };
        ShipLadderInteractionFix.LogSource?.LogInfo("LADDER_ROOM_GATE_BYPASS applied: exact upper exterior ladder only; player.isInHangarShipRoom=True->False for this vanilla Interact call; restoration scheduled immediately after.");
    }

    /// <summary>
    /// Returns true when there is nothing to restore or it already happened. A failed write leaves
    /// Restored false, so the finalizer tries again after the postfix.
    /// </summary>
    private static bool RestoreRoomFlag(RoomFlagBypassState state)
    {
        if (state == null) return true;
        if (state.Restored) return true;
        bool restored = ShipLadderInteractionFix.TrySetBool(state.Player, "isInHangarShipRoom", state.OriginalValue);
        if (restored) state.Restored = true;
        return restored;
    }

    /// <summary>
    /// Lowest priority, so the flag is put back only after other postfixes have seen the vanilla
    /// result.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(object __instance, object __0, bool __runOriginal, RoomFlagBypassState __state)
    {
        // Restoration happens before the ladder check so the flag is reset even if the trigger no
        // longer classifies as a ship ladder.
        bool restored = RestoreRoomFlag(__state);
        if (!ShipLadderInteractionFix.IsShipLadderTrigger(__instance, out string path)) return;
        _lastFrame = Time.frameCount;
        _lastTriggerId = ShipLadderInteractionFix.GetInstanceId(__instance);
        _lastCallObserved = true;
        // __runOriginal is false when some prefix skipped the vanilla body; the input guard uses
        // this to word its diagnostic.
        _lastOriginalRan = __runOriginal;

        if (ShipLadderInteractionFix.IsSecondExteriorLadderTrigger(__instance))
        {
            // Reuses the player captured by the prefix when a bypass happened, so the logged flag
            // belongs to the same object that was modified.
            object postPlayer = __state != null ? __state.Player : ShipLadderInteractionFix.ResolvePlayerController(__0);
            ShipLadderInteractionFix.LogSource?.LogInfo("LADDER_FIX_INTERACT_RESULT: originalRan=" + __runOriginal + "; roomGateBypassApplied=" + (__state != null) + "; roomFlagRestored=" + (__state == null ? "not-needed" : restored.ToString()) + "; player.isInHangarShipRoom=" + ShipLadderInteractionFix.GetBool(postPlayer, "isInHangarShipRoom", false) + "; usingLadder=" + ShipLadderInteractionFix.GetBool(__instance, "usingLadder", false) + "; isClimbingLadder=" + ShipLadderInteractionFix.GetBool(postPlayer, "isClimbingLadder", false) + "; inSpecialInteractAnimation=" + ShipLadderInteractionFix.GetBool(postPlayer, "inSpecialInteractAnimation", false) + "; path=" + path);
            // The delayed observation runs only when the plugin Instance exists; a null Instance
            // skips it silently.
            ShipLadderInteractionFix.Instance?.StartDelayedLadderObservation(__instance, __0);
            return;
        }

        if (ShipLadderInteractionFix.VerboseDiagnostics)
        {
            object player = ShipLadderInteractionFix.ResolvePlayerController(__0);
            ShipLadderInteractionFix.LogSource?.LogInfo("LADDER_INTERACT_METHOD_RETURNED: originalRan=" + __runOriginal + ": " + ShipLadderInteractionFix.DescribeTrigger(__instance, null) + "; " + ShipLadderInteractionFix.DescribeArgument(__0) + "; " + ShipLadderInteractionFix.DescribePlayer(player));
        }
    }

    /// <summary>
    /// Runs whether or not Interact threw. After a normal postfix, Restored is already true and
    /// nothing is written; after an exception, this is where the flag is put back. Returning
    /// __exception rethrows it unchanged.
    /// </summary>
    [HarmonyFinalizer]
    private static Exception Finalizer(RoomFlagBypassState __state, Exception __exception)
    {
        // If vanilla throws, never leave the per-player gate changed.
        if (__state != null && !RestoreRoomFlag(__state))
            ShipLadderInteractionFix.LogSource?.LogWarning("LADDER_ROOM_GATE_RESTORE_FAILED: couldn't restore the original isInHangarShipRoom value after Interact; inspect the next log before further testing.");
        return __exception;
    }
}

/// <summary>
/// Postfix on the player's interact input. It normalizes the hovered ship ladder trigger and
/// mirrors vanilla's input gates, then reports whether the Interact patch saw a call this frame. It
/// never invokes Interact itself.
/// </summary>
[HarmonyPatch]
internal static class ShipLadderPlayerInputGuard
{
    private static MethodBase TargetMethod()
    {
        Type type = AccessTools.TypeByName("GameNetcodeStuff.PlayerControllerB");
        return type == null ? null : AccessTools.Method(type, "Interact_performed");
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(object __instance, object __0)
    {
        try
        {
            // Only the performed phase counts; started or canceled callbacks return here.
            if (!WasPerformed(__0)) return;
            object trigger = ShipLadderInteractionFix.GetMember(__instance, "hoveringOverTrigger");
            if (!ShipLadderInteractionFix.IsShipLadderTrigger(trigger, out string path)) return;

            ShipLadderInteractionFix.NormalizeShipLadderTrigger(trigger, "PlayerControllerB.Interact_performed postfix");
            if (ShipLadderInteractionFix.VerboseDiagnostics)
                ShipLadderInteractionFix.LogSource?.LogInfo("PLAYER PRESSED INTERACT ON " + ShipLadderInteractionFix.ClassifyLadder(((Component)trigger).transform) + ": " + ShipLadderInteractionFix.DescribeTrigger(trigger, __instance));
            // A player already climbing needs no report.
            if (ShipLadderInteractionFix.GetBool(__instance, "isClimbingLadder", false)) return;

            // Mirrors vanilla input gates. timeSinceSwitchingSlots defaults to 1, so a missing
            // field doesn't block; a real value of 0.1 (< 0.2) does.
            if (ShipLadderInteractionFix.GetBool(__instance, "isPlayerDead", false)
                || (!ShipLadderInteractionFix.GetBool(__instance, "isPlayerControlled", false) && !ShipLadderInteractionFix.GetBool(__instance, "isTestingPlayer", false))
                || ShipLadderInteractionFix.GetBool(__instance, "inSpecialMenu", false)
                || ShipLadderInteractionFix.GetBool(__instance, "inTerminalMenu", false)
                || ShipLadderInteractionFix.GetBool(__instance, "isTypingChat", false)
                || ShipLadderInteractionFix.GetBool(__instance, "jetpackControls", false)
                || ShipLadderInteractionFix.GetBool(__instance, "disablingJetpackControls", false)
                || ShipLadderInteractionFix.GetMember(__instance, "inAnimationWithEnemy") != null
                || ShipLadderInteractionFix.GetFloat(__instance, "timeSinceSwitchingSlots", 1f) < .2f)
            {
                if (ShipLadderInteractionFix.VerboseDiagnostics)
                    ShipLadderInteractionFix.LogSource?.LogInfo("Ladder fallback not attempted because a vanilla safety gate is active.");
                return;
            }

            object isOwnerValue = ShipLadderInteractionFix.GetMember(__instance, "IsOwner");
            // Only an explicit false blocks; if IsOwner can't be read, the check continues.
            if (isOwnerValue is bool && !(bool)isOwnerValue) return;

            // A ladder requires the normal InteractTrigger call. Do not issue a second one from
            // here: that can double-toggle patched triggers or repeat one-use behavior.
            if (ShipLadderTriggerInteractPatch.WasCalledThisFrame(trigger))
            {
                if (ShipLadderInteractionFix.IsSecondExteriorLadderTrigger(trigger)
                    && !ShipLadderInteractionFix.GetBool(trigger, "usingLadder", false)
                    && !ShipLadderInteractionFix.GetBool(__instance, "isClimbingLadder", false)
                    && !ShipLadderInteractionFix.GetBool(__instance, "inSpecialInteractAnimation", false)
                    && ShipLadderInteractionFix.VerboseDiagnostics)
                    ShipLadderInteractionFix.LogSource?.LogInfo("No extra upper-ladder interaction was issued; the room-gate repair relies on this original vanilla call only.");
                if (ShipLadderInteractionFix.VerboseDiagnostics)
                {
                    if (!ShipLadderTriggerInteractPatch.OriginalRanThisFrame(trigger))
                        ShipLadderInteractionFix.LogSource?.LogWarning("The ladder Interact method was called, but its original body was skipped by a patch. No second call was made to avoid duplicate activation. Path=" + path);
                    else ShipLadderInteractionFix.LogSource?.LogInfo("The normal input path did call the ladder Interact method, but climbing was not confirmed in this frame. No duplicate call was made. Path=" + path);
                }
            }
            else if (ShipLadderInteractionFix.VerboseDiagnostics)
            {
                ShipLadderInteractionFix.LogSource?.LogWarning("Normal input did not call the focused ladder's Interact method; this build does not issue a second call. Path=" + path);
            }
        }
        catch (Exception exception)
        {
            ShipLadderInteractionFix.LogSource?.LogWarning("Input guard failed safely: " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    /// <summary>
    /// Prefers a bool "performed" member on the input context. Otherwise it compares the phase's
    /// string form to "Performed", ignoring case. When neither member exists, it returns false.
    /// </summary>
    private static bool WasPerformed(object context)
    {
        object performed = ShipLadderInteractionFix.GetMember(context, "performed");
        if (performed is bool) return (bool)performed;
        object phase = ShipLadderInteractionFix.GetMember(context, "phase");
        return phase != null && string.Equals(Convert.ToString(phase), "Performed", StringComparison.OrdinalIgnoreCase);
    }
}
