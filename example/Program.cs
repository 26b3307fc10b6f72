// The start: plays the loader's and the game's part. The log lines are the plugin's own.
using System;
using UnityEngine;

ShipScene scene = new ShipScene();
new GameObject("BepInEx_Manager").AddComponent<ShipLadderInteractionFix>();
scene.Ship.Spawn();

// On the upper deck, inside the ship room, looking at the second ladder.
scene.Player.transform.position = scene.SecondLadder.bottomOfLadderPosition.position + new Vector3(0f, 0.5f, 0f);
scene.Player.isInHangarShipRoom = true;
scene.Player.hoveringOverTrigger = scene.SecondLadder;
scene.PressInteract(true);
for (int frame = 0; frame < 5; frame++) Time.RunFrame();
Console.WriteLine("Player is climbing the second ladder: " + scene.Player.isClimbingLadder);
