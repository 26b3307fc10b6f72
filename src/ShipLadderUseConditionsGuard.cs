/*
 * Hooks the player controller's InteractTriggerUseConditionsMet through Harmony, finding the type
 * and method by name at runtime. A prefix logs entry only when verbose diagnostics are on and the
 * hovered trigger is a ship ladder. A postfix forces the result to true for a hovered ship ladder
 * unless the player is dead, in a menu, typing chat or using jetpack controls. Both catch any
 * exception, log only its type name and leave the result as it was.
 */
using System;
using System.Reflection;
using HarmonyLib;

[HarmonyPatch]
internal static class ShipLadderUseConditionsGuard
{
    private static MethodBase TargetMethod()
    {
        // If the type name does not resolve, null is returned instead of a method.
        Type playerType = AccessTools.TypeByName("GameNetcodeStuff.PlayerControllerB");
        return playerType == null
            ? null
            : AccessTools.Method(playerType, "InteractTriggerUseConditionsMet");
    }

    [HarmonyPrefix]
    private static void Prefix(object __instance)
    {
        try
        {
            // The diagnostics flag is checked first, so the ladder check only runs when verbose
            // logging is on.
            object trigger = ShipLadderInteractionFix.GetMember(__instance, "hoveringOverTrigger");
            if (!ShipLadderInteractionFix.VerboseDiagnostics
                || !ShipLadderInteractionFix.IsShipLadderTrigger(trigger, out _))
            {
                return;
            }

            ShipLadderInteractionFix.LogSource?.LogInfo(
                "USE_CONDITIONS_METHOD_ENTERED: trigger=" +
                ShipLadderInteractionFix.DescribeTrigger(trigger, null) +
                "; " +
                ShipLadderInteractionFix.DescribePlayer(__instance));
        }
        catch (Exception exception)
        {
            ShipLadderInteractionFix.LogSource?.LogDebug(
                $"Use-condition prefix diagnostic failed safely: {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Priority.Last places this postfix after other postfixes, so the value it writes is the one
    /// that stands.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(object __instance, ref bool __result)
    {
        try
        {
            object trigger = ShipLadderInteractionFix.GetMember(__instance, "hoveringOverTrigger");
            if (!ShipLadderInteractionFix.IsShipLadderTrigger(trigger, out string path))
            {
                return;
            }

            if (ShipLadderInteractionFix.VerboseDiagnostics)
            {
                ShipLadderInteractionFix.LogSource?.LogInfo(
                    "USE_CONDITIONS_RESULT_BEFORE_GUARD: result=" +
                    __result +
                    "; trigger=" +
                    ShipLadderInteractionFix.DescribeTrigger(trigger, null) +
                    "; " +
                    ShipLadderInteractionFix.DescribePlayer(__instance));
            }

            // Each flag is read with false as its fallback, and any one being true keeps the
            // original result.
            if (ShipLadderInteractionFix.GetBool(__instance, "isPlayerDead", false)
                || ShipLadderInteractionFix.GetBool(__instance, "inTerminalMenu", false)
                || ShipLadderInteractionFix.GetBool(__instance, "inSpecialMenu", false)
                || ShipLadderInteractionFix.GetBool(__instance, "isTypingChat", false)
                || ShipLadderInteractionFix.GetBool(__instance, "jetpackControls", false)
                || ShipLadderInteractionFix.GetBool(__instance, "disablingJetpackControls", false))
            {
                return;
            }

            if (!__result && ShipLadderInteractionFix.VerboseDiagnostics)
            {
                ShipLadderInteractionFix.LogSource?.LogWarning(
                    "Overriding false interaction-use result for focused ship ladder. Path=" + path);
            }

            // Reached only for a ship ladder with no blocking flag set, so a true result is simply
            // rewritten as true.
            __result = true;
        }
        catch (Exception exception)
        {
            ShipLadderInteractionFix.LogSource?.LogDebug(
                $"Use-condition guard failed safely: {exception.GetType().Name}");
        }
    }
}
