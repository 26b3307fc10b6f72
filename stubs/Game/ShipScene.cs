// Stand-in for the game's ship scene, shared by the example and the tests: "Environment/HangarShip"
// with its NetworkObject and two exterior ladders, the second one higher up, StartOfRound and the
// local player (owner, controlled), who stands on the ground.
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class ShipScene
{
    public readonly NetworkObject Ship;
    public readonly InteractTrigger PrimaryLadder, SecondLadder;
    public readonly PlayerControllerB Player;

    public ShipScene()
    {
        Transform ship = Child("HangarShip", Child("Environment", null, default), default);
        Ship = ship.gameObject.AddComponent<NetworkObject>();
        PrimaryLadder = AddLadder(ship, "ExteriorLadder", new Vector3(2f, 0f, -4f), 3f);
        SecondLadder = AddLadder(ship, "UpperExteriorLadder", new Vector3(2f, 3f, 4f), 3f);
        StartOfRound.Instance = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Player = new GameObject("Player").AddComponent<PlayerControllerB>();
        Player.IsOwner = Player.isPlayerControlled = true;
        Player.thisPlayerBody = Player.transform;
        Player.gameplayCamera = Child("MainCamera", Player.transform, new Vector3(0f, 1.6f, 0f)).gameObject.AddComponent<Camera>();
    }

    // A ladder with its bottom at the given place: its trigger, its top, bottom, horizontal and
    // node transforms, and a box collider.
    public static InteractTrigger AddLadder(Transform parent, string name, Vector3 bottom, float height)
    {
        Transform ladder = Child(name, parent, bottom);
        ladder.gameObject.AddComponent<BoxCollider>().size = new Vector3(1f, height, 0.2f);
        Transform triggerObject = Child("LadderTrigger", ladder, new Vector3(0f, 1f, -0.5f));
        triggerObject.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        InteractTrigger trigger = triggerObject.gameObject.AddComponent<InteractTrigger>();
        trigger.isLadder = true;
        trigger.bottomOfLadderPosition = Child("BottomOfLadder", ladder, new Vector3(0f, 0f, -0.6f));
        trigger.topOfLadderPosition = Child("TopOfLadder", ladder, new Vector3(0f, height, -0.6f));
        trigger.ladderHorizontalPosition = Child("HorizontalPosition", ladder, new Vector3(0f, 0f, -0.4f));
        trigger.ladderPlayerPositionNode = Child("PlayerPositionNode", ladder, new Vector3(0f, 0f, -0.4f));
        return trigger;
    }

    // What the input system does on a press of the interact key.
    public void PressInteract(bool performed)
    {
        typeof(PlayerControllerB).GetMethod("Interact_performed", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(Player, new object[] { new InputAction.CallbackContext { performed = performed } });
    }

    private static Transform Child(string name, Transform parent, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.parent = parent;
        child.localPosition = localPosition;
        return child;
    }
}
