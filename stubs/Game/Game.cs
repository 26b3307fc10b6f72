// Stand-in for the game's own types, which can't be had here: the fields that src/ reads and the
// gates its LADDER_VANILLA_GATE_STATE line names. It rolls no random chance and has no animations.
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public bool firingPlayersCutsceneRunning;
    public int collidersAndRoomMaskAndDefault;
}

public class InteractTrigger : NetworkBehaviour
{
    public bool isLadder, interactable = true, triggerOnce, hasTriggered, RandomChanceTrigger, isPlayingSpecialAnimation, usingLadder;
    public bool allowUseWhileInAnimation, interactCooldown, specialCharacterAnimation;
    public float randomChancePercentage, currentCooldownValue, cooldownTime;
    public Transform topOfLadderPosition, bottomOfLadderPosition, ladderHorizontalPosition, ladderPlayerPositionNode;

    public void Interact(Transform playerTransform)
    {
        PlayerControllerB player = playerTransform.gameObject.GetComponent<PlayerControllerB>();
        if ((triggerOnce && hasTriggered) || StartOfRound.Instance.firingPlayersCutsceneRunning || RandomChanceTrigger
            || !interactable || usingLadder || isPlayingSpecialAnimation
            || (player.inSpecialInteractAnimation && !allowUseWhileInAnimation))
            return;
        if (isLadder)
        {
            // The room gate: a player inside the ship room can't take an exterior ladder.
            if (player.isInHangarShipRoom) return;
            float height = Math.Clamp(player.thisPlayerBody.position.y, bottomOfLadderPosition.position.y, topOfLadderPosition.position.y);
            ladderPlayerPositionNode.position = new Vector3(ladderHorizontalPosition.position.x, height, ladderHorizontalPosition.position.z);
            if (LadderPositionObstructed(player)) return;
            usingLadder = isPlayingSpecialAnimation = player.isClimbingLadder = player.inSpecialInteractAnimation = true;
        }
        if (triggerOnce) hasTriggered = true;
    }

    private bool LadderPositionObstructed(PlayerControllerB player)
    {
        return Physics.Linecast(player.gameplayCamera.transform.position, ladderPlayerPositionNode.position, out _, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public Transform thisPlayerBody;
        public Camera gameplayCamera;
        public InteractTrigger hoveringOverTrigger;
        public bool isClimbingLadder, inSpecialInteractAnimation, isInHangarShipRoom, isInElevator, isTestingPlayer, isPlayerDead, isPlayerControlled;
        public bool inSpecialMenu, inTerminalMenu, isTypingChat, jetpackControls, disablingJetpackControls;
        public Component inAnimationWithEnemy;
        public float timeSinceSwitchingSlots = 1f;

        // Bound to the interact input action, which calls it on each press.
        private void Interact_performed(InputAction.CallbackContext context)
        {
            if (context.performed && IsOwner && isPlayerControlled && hoveringOverTrigger != null && InteractTriggerUseConditionsMet())
                hoveringOverTrigger.Interact(thisPlayerBody);
        }

        private bool InteractTriggerUseConditionsMet()
        {
            return hoveringOverTrigger.interactable && !hoveringOverTrigger.usingLadder && !(inSpecialInteractAnimation && !isClimbingLadder)
                && !isPlayerDead && !inTerminalMenu && !inSpecialMenu && !isTypingChat && !jetpackControls && !disablingJetpackControls;
        }
    }
}
