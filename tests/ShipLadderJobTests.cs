/*
 * Checks the plugin's effects through the game's ladder and player fields and by counting tagged
 * lines in the captured console output. A static initializer loads the plugin once: it sends
 * Console to a shared StringWriter and writes a config file that turns verbose diagnostics on
 * before the plugin is created, so the load line reports True. xUnit builds a new instance for
 * each test, which makes a fresh ship scene, sets verbose back to false, runs five frames and
 * clears the log. The log, the plugin, pending coroutines and StartOfRound.Instance are shared,
 * which is why parallel runs are turned off.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the stand-in game with the plugin loaded once, as the example loads it.
public sealed class ShipLadderJobTests
{
    private static readonly StringWriter Log = new StringWriter();
    /// <summary>
    /// Static fields initialize in text order: Log comes first so Load can redirect Console to it,
    /// and LoadLog has no initializer, so the value Load writes through out is kept.
    /// </summary>
    private static readonly ShipLadderInteractionFix Plugin = Load(out LoadLog);
    private static readonly string LoadLog;
    private readonly ShipScene _scene = new ShipScene();

    public ShipLadderJobTests()
    {
        // Bind with the same section and key returns the entry the plugin bound, so this sets the
        // plugin's VerboseDiagnostics; the description is not used then.
        Plugin.Config.Bind("Diagnostics", "VerboseDiagnostics", false, "").Value = false;
        // Lets the delayed observations of an earlier test finish first.
        for (int frame = 0; frame < 5; frame++) Time.RunFrame();
        Log.GetStringBuilder().Clear();
    }

    private static ShipLadderInteractionFix Load(out string loadLog)
    {
        Console.SetOut(Log);
        new ShipScene();
        Directory.CreateDirectory("BepInEx/config");
        // Written before the plugin is created, since its constructor reads the file; Bind then
        // finds VerboseDiagnostics under [Diagnostics] and converts true to True.
        File.WriteAllText("BepInEx/config/ShipLadderInteractionFix.cfg", "[Diagnostics]\nVerboseDiagnostics = true\n");
        ShipLadderInteractionFix plugin = new GameObject("BepInEx_Manager").AddComponent<ShipLadderInteractionFix>();
        // Kept apart because each test's constructor clears Log.
        loadLog = Log.ToString();
        return plugin;
    }

    [Fact]
    public void LoadBindsTheConfigAndPatchesTheFiveGameMethods()
    {
        Assert.Contains("LADDER_FIX_LOADED: Ship Ladder Interaction Fix 1.0.0; verboseDiagnostics=True", LoadLog);
        Assert.Equal(
            new[] { "InteractTrigger.Interact", "InteractTrigger.LadderPositionObstructed", "NetworkObject.Spawn", "PlayerControllerB.InteractTriggerUseConditionsMet", "PlayerControllerB.Interact_performed" },
            Harmony.GetAllPatchedMethods().Select(method => method.DeclaringType.Name + "." + method.Name).OrderBy(name => name, StringComparer.Ordinal));
    }

    [Fact]
    public void UseConditionsGuardTurnsAFalseResultTrueUnlessThePlayerIsDead()
    {
        Hover(_scene.PrimaryLadder, false);
        _scene.Player.inSpecialInteractAnimation = true;
        // The game's own conditions are false here, in a special animation while not climbing, so
        // True is the patched method's result; a dead player keeps it false.
        Assert.True(UseConditionsMet());
        _scene.Player.isPlayerDead = true;
        Assert.False(UseConditionsMet());
    }

    [Fact]
    public void OnePressClimbsABrokenShipLadderAndALadderOutsideTheShipStaysAsItWas()
    {
        InteractTrigger ladder = _scene.PrimaryLadder;
        ladder.interactable = false;
        // All four gates are wrong for a usable ladder before the press.
        ladder.triggerOnce = ladder.hasTriggered = ladder.RandomChanceTrigger = true;
        Hover(ladder, false);
        _scene.PressInteract(true);
        Assert.True(_scene.Player.isClimbingLadder);

        // No HangarShip above this ladder, so it is not normalized and Interact stops at the
        // interactable gate.
        InteractTrigger outside = ShipScene.AddLadder(new GameObject("Facility").transform, "FireExitLadder", default, 3f);
        outside.interactable = false;
        outside.Interact(_scene.Player.thisPlayerBody);
        Assert.False(outside.interactable);
    }

    [Fact]
    public void TheOwnerInsideTheShipRoomClimbsOnlyTheSecondLadderAndKeepsHisRoomFlag()
    {
        // From inside the ship room the primary ladder stays closed, while the second ladder is
        // climbed with the room flag still set.
        Hover(_scene.PrimaryLadder, true);
        _scene.PressInteract(true);
        Assert.False(_scene.Player.isClimbingLadder);

        Hover(_scene.SecondLadder, true);
        _scene.PressInteract(true);
        Assert.True(_scene.Player.isClimbingLadder);
        Assert.True(_scene.Player.isInHangarShipRoom);
    }

    [Fact]
    public void TheRoomGateHoldsForAnotherPlayerAndComesBackWhenInteractThrows()
    {
        Hover(_scene.SecondLadder, true);
        _scene.Player.IsOwner = false;
        // Interact is called directly because a press would stop at the IsOwner check; for another
        // player the room gate still returns before climbing.
        _scene.SecondLadder.Interact(_scene.Player.thisPlayerBody);
        Assert.False(_scene.Player.isClimbingLadder);

        _scene.Player.IsOwner = true;
        // With ladderHorizontalPosition null, Interact throws while placing the position node; the
        // room flag is still true afterwards.
        _scene.SecondLadder.ladderHorizontalPosition = null;
        Assert.Throws<NullReferenceException>(() => _scene.SecondLadder.Interact(_scene.Player.thisPlayerBody));
        Assert.True(_scene.Player.isInHangarShipRoom);
    }

    [Fact]
    public void SpawningTheShipRepairsItsBrokenLadderBeforeAnyPress()
    {
        _scene.SecondLadder.interactable = false;
        // Spawn has an empty body in this scene's Netcode, so a true interactable afterwards comes
        // from the repair at Spawn.
        _scene.Ship.Spawn();
        Assert.True(_scene.SecondLadder.interactable);
    }

    [Fact]
    public void APerformedPressNormalizesTheHoveredLadderAndCallsInteractOnce()
    {
        Hover(_scene.SecondLadder, true);
        _scene.SecondLadder.interactable = false;
        _scene.Player.isTypingChat = true;
        // A press that is not performed leaves the ladder as it is.
        _scene.PressInteract(false);
        Assert.False(_scene.SecondLadder.interactable);
        // isTypingChat makes the use conditions fail, yet the performed press still normalizes the
        // hovered ladder.
        _scene.PressInteract(true);
        Assert.True(_scene.SecondLadder.interactable);

        _scene.Player.isTypingChat = false;
        _scene.PressInteract(true);
        // Of the three presses only the last reaches Interact, hence one result line.
        Assert.Equal(1, Count("LADDER_FIX_INTERACT_RESULT"));
        Assert.True(_scene.Player.isClimbingLadder);
    }

    [Fact]
    public void VerbosePressesLogTheGateStateAndTheGeometryOncePerLadder()
    {
        Plugin.Config.Bind("Diagnostics", "VerboseDiagnostics", false, "").Value = true;
        Hover(_scene.SecondLadder, true);
        _scene.PressInteract(true);
        // Clears the climb so the second press isn't stopped by usingLadder.
        LetGo(_scene.SecondLadder);
        _scene.PressInteract(true);
        Assert.Equal(2, Count("LADDER_VANILLA_GATE_STATE stage=INTERACT_ENTRY_BEFORE_NORMALIZE"));
        // Gate state on both presses, geometry only the first time for this ladder.
        Assert.Equal(1, Count("LADDER_GEOMETRY_COLLIDERS"));
    }

    [Fact]
    public void QuietObstructionChecksComeAtMostOnceASecondAndTheObservationAfterFrames()
    {
        Hover(_scene.SecondLadder, true);
        _scene.PressInteract(true);
        LetGo(_scene.SecondLadder);
        _scene.PressInteract(true);
        // Two presses in the same frame give one obstruction line while verbose is off, and no
        // observation has logged before any frame ran.
        Assert.Equal(1, Count("LADDER_FIX_OBSTRUCTION_CHECK"));
        Assert.Equal(0, Count("LADDER_FIX_DELAYED_OBSERVATION"));

        // 61 frames of 1/60 s pass just over a second, so the next check logs again; meanwhile
        // each of the first two observations logs after three frames, both seeing the ladder in
        // use because the second press climbed again after LetGo.
        for (int frame = 0; frame < 61; frame++) Time.RunFrame();
        LetGo(_scene.SecondLadder);
        _scene.PressInteract(true);
        Assert.Equal(2, Count("LADDER_FIX_OBSTRUCTION_CHECK"));
        // The third press's observation hasn't had its frames yet, so it isn't counted.
        Assert.Equal(2, Count("LADDER_FIX_DELAYED_OBSERVATION: frames=3; usingLadder=True; isClimbingLadder=True"));
    }

    private void Hover(InteractTrigger ladder, bool inShipRoom)
    {
        // Stands the player at the ladder's bottom, sets the room flag and makes this ladder the
        // one a press uses.
        _scene.Player.transform.position = ladder.bottomOfLadderPosition.position;
        _scene.Player.isInHangarShipRoom = inShipRoom;
        _scene.Player.hoveringOverTrigger = ladder;
    }

    private void LetGo(InteractTrigger ladder)
    {
        // Resets both sides of the climb, trigger and player, as if the player had got off.
        ladder.usingLadder = ladder.isPlayingSpecialAnimation = false;
        _scene.Player.isClimbingLadder = _scene.Player.inSpecialInteractAnimation = false;
    }

    private bool UseConditionsMet()
    {
        return (bool)typeof(PlayerControllerB).GetMethod("InteractTriggerUseConditionsMet", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_scene.Player, null);
    }

    private static int Count(string text)
    {
        // Regex.Escape makes the text literal; counts non-overlapping matches in everything logged
        // since the last clear.
        return Regex.Matches(Log.ToString(), Regex.Escape(text)).Count;
    }
}
