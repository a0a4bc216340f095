// The start: loads Higgs Model as BepInEx would and plays the game's part around it.
using System;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.SceneManagement;

Host.StartPlugin();
SceneManager.LoadScene("InitSceneLaunchOptions"); // the render pipeline is not up yet
Host.StartRenderPipeline();
SceneManager.LoadScene("MainMenu");

PlayerControllerB player = Host.MakePlayer("Player1", new Vector3(10f, 0f, 5f));
PlayerControllerB other = Host.MakePlayer("Player2", new Vector3(-4f, 0f, 2f));
ModelReplacementAPI.SetPlayerSuit(player, "Higgs");
// A suit name that nothing registered adds no replacement, so Describe reports the game's own body
// for this player.
ModelReplacementAPI.SetPlayerSuit(other, "Orange suit");
Host.RunFrame(player, other);
// From the next frame on, LateUpdate stops placing the model and spawns the dead body, and it does
// so only once because the field is then set.
player.isPlayerDead = true;
Host.RunFrame(player, other);

Console.WriteLine("Player1 in the suit Higgs: " + Describe(player));
Console.WriteLine("Player2 in the suit Orange suit: " + Describe(other));

static string Describe(PlayerControllerB player)
{
    var replacement = player.GetComponent<BodyReplacementBase>();
    if (replacement == null) return "no model, the game's own body.";
    Transform model = replacement.replacementModel.transform;
    // Each vector prints as (x, y, z) with three decimals in the invariant culture, so 1 prints as
    // 1.000.
    string text = replacement.GetType().Name + ", model scale " + model.localScale.ToString("0.000")
        + " at " + model.position.ToString("0.000");
    // This stays null until a frame has run with the player dead.
    if (replacement.replacementDeadBody != null)
    {
        Transform dead = replacement.replacementDeadBody.transform;
        text += "; dead body scale " + dead.localScale.ToString("0.000") + " at " + dead.position.ToString("0.000");
    }
    return text + ".";
}
