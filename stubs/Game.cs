// Stand-in for the game (plain): the player controller fields and the round that the plug-in reads;
// the host sets them.
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public SkinnedMeshRenderer thisPlayerModel;
        public Camera gameplayCamera;
        public bool isPlayerDead, isPlayerControlled, isTypingChat, inTerminalMenu;
    }
}

public class StartOfRound
{
    public static StartOfRound Instance;
    public GameNetcodeStuff.PlayerControllerB localPlayerController;
}
