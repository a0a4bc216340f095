// Stand-in for the game's own assembly: the player, as far as Higgs Model and the
// ModelReplacementAPI stand-in read it.
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        /// <summary>The player's body; its bones are the rig (spine, thigh.L, shin.L, foot.L, arm.L_upper, ...).</summary>
        public SkinnedMeshRenderer thisPlayerModel;
        public bool isPlayerDead;
    }
}
