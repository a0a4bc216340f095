using GameNetcodeStuff;
using HiggsModel;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>What BepInEx and the game do around the plug-in.</summary>
public static class Host
{
    /// <summary>The game's player rig: its left leg and arm; hips and shoulders stand 1.1868 and 1.8379 legs high.</summary>
    public const float Leg = 1.16f, Arm = 0.8f;

    /// <summary>BepInEx adds the plug-in to its manager object, which runs Awake.</summary>
    public static Plugin StartPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

    public static void StartRenderPipeline() => GraphicsSettings.renderPipelineAsset = new HDRenderPipelineAsset();

    /// <summary>A player standing at the given point, with the game's rig about 2.6 units tall.</summary>
    public static PlayerControllerB MakePlayer(string name, Vector3 at)
    {
        var root = new GameObject(name);
        root.transform.position = at;
        var player = root.AddComponent<PlayerControllerB>();
        var body = new GameObject("ScavengerModel");
        body.transform.SetParent(root.transform, false);
        player.thisPlayerModel = body.AddComponent<SkinnedMeshRenderer>();
        float hips = 1.1868f * Leg, shoulder = 1.8379f * Leg;
        Transform spine = Bone("spine", body.transform, at + new Vector3(0f, hips, 0f));
        Transform thigh = Bone("thigh.L", spine, at + new Vector3(-0.12f, hips, 0f));
        Transform shin = Bone("shin.L", thigh, at + new Vector3(-0.12f, hips - Leg / 2f, 0f));
        Transform foot = Bone("foot.L", shin, at + new Vector3(-0.12f, hips - Leg, 0f));
        Transform upperArm = Bone("arm.L_upper", spine, at + new Vector3(-0.25f, shoulder, 0f));
        Transform lowerArm = Bone("arm.L_lower", upperArm, at + new Vector3(-0.25f - Arm / 2f, shoulder, 0f));
        Transform hand = Bone("hand.L", lowerArm, at + new Vector3(-0.25f - Arm, shoulder, 0f));
        player.thisPlayerModel.bones = new[] { spine, thigh, shin, foot, upperArm, lowerArm, hand };
        return player;
    }

    private static Transform Bone(string name, Transform parent, Vector3 position)
    {
        var bone = new GameObject(name).transform;
        bone.SetParent(parent, false);
        bone.position = position;
        return bone;
    }

    /// <summary>One frame of the game: the replacements' LateUpdate.</summary>
    public static void RunFrame(params PlayerControllerB[] players)
    {
        foreach (PlayerControllerB player in players) player.GetComponent<BodyReplacementBase>()?.LateUpdate();
    }
}
