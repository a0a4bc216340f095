/*
 * Sets up the plugin: it binds the settings and moves the suit texture into a moresuits folder if
 * needed. It then waits for a scene in which HDRP/Lit can be found before building the model once
 * and registering it for each configured suit name. HiggsReplacement is the per-player class the
 * replacement API creates for those suits. It supplies the shared template and forces the
 * replacement model to the scale HiggsAssets computes, and after an unusable API scale it does the
 * same for dead bodies.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ModelReplacement;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HiggsModel
{
    /// <summary>
    /// The replacement API is a hard dependency; the suit mod is soft, and nothing in this code
    /// calls it directly.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "syrelor.higgsmodel";
        public const string Name = "Higgs Model";
        public const string Version = "1.0.2";

        internal static ManualLogSource Log;

        internal static ConfigEntry<string> SuitNames;
        internal static ConfigEntry<string> FitTo;
        internal static ConfigEntry<float> ScaleMultiplier;
        internal static ConfigEntry<float> HipsOffset;
        internal static ConfigEntry<float> MaxSmoothness;
        internal static ConfigEntry<bool> CompressTextures;
        internal static ConfigEntry<bool> GenerateViewModel;

        /// <summary>
        /// Set once the build has been attempted, whether it succeeded or not; later scene loads
        /// then do nothing.
        /// </summary>
        private static bool started;
        /// <summary>
        /// Counts scene loads without HDRP/Lit; after three of them the build is attempted anyway.
        /// </summary>
        private static int attempts;

        private void Awake()
        {
            Log = Logger;
            SuitNames = Config.Bind("General", "SuitNames", "Higgs",
                "Comma separated suit names that turn the wearer into Higgs.");
            // Only Arms and Legs are accepted; GetScale compares the value ignoring case and
            // treats anything other than Legs as Arms.
            FitTo = Config.Bind("Model", "FitTo", "Arms",
                new ConfigDescription("What the automatic size is matched to. Arms: the hands land on the player's hands "
                    + "(about as tall as a vanilla player). Legs: the legs are as long as the player's (smaller, hands fall short).",
                    new AcceptableValueList<string>("Arms", "Legs")));
            ScaleMultiplier = Config.Bind("Model", "ScaleMultiplier", 1f,
                "Extra scale on top of the automatic size.");
            HipsOffset = Config.Bind("Model", "HipsOffset", 0f,
                "Raises (positive) or lowers the model, in game units; a player is about 2.6 units tall. "
                + "The soles are put on the floor automatically, use this only to fine-tune.");
            MaxSmoothness = Config.Bind("Model", "MaxSmoothness", 0.75f,
                "Upper limit of surface smoothness. Lower it if the armour looks too shiny.");
            CompressTextures = Config.Bind("Performance", "CompressTextures", true,
                "Compress textures on load. Uses about a quarter of the video memory; loading takes a little longer.");
            GenerateViewModel = Config.Bind("Model", "GenerateViewModel", false,
                "Let ModelReplacementAPI build first person arms from the model instead of showing the vanilla arms.");

            // Must be set before Build, which searches this folder.
            HiggsAssets.Directory = Path.GetDirectoryName(Info.Location);

            // More Suits lists suits from its moresuits folders, so the texture has to sit in one.
            EnsureSuitTexture(HiggsAssets.Directory);

            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        /// <summary>
        /// Leaves the texture alone if any copy already sits in a folder named moresuits; otherwise
        /// it moves the first copy found into one next to the plugin. Any IO error is logged rather
        /// than thrown, so Awake still finishes.
        /// </summary>
        private static void EnsureSuitTexture(string directory)
        {
            try
            {
                string[] found = Directory.GetFiles(directory, "Higgs.png", SearchOption.AllDirectories);
                foreach (string path in found)
                {
                    string folder = Path.GetFileName(Path.GetDirectoryName(path));
                    if (string.Equals(folder, "moresuits", StringComparison.OrdinalIgnoreCase))
                    {
                        return; // already in place
                    }
                }
                if (found.Length == 0)
                {
                    Log.LogWarning("Higgs.png (the suit texture for More Suits) is missing; the suit will not appear on the rack.");
                    return;
                }
                string target = Path.Combine(directory, "moresuits");
                Directory.CreateDirectory(target);
                File.Copy(found[0], Path.Combine(target, "Higgs.png"), true);
                File.Delete(found[0]); // moved, not copied
                Log.LogInfo("Moved Higgs.png into " + target + ".");
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not place Higgs.png into a moresuits folder: " + e.Message);
            }
        }

        /// <summary>
        /// Example with no HDRP/Lit: loads 1 to 3 return early, then on the fourth load ++attempts
        /// gives 4, the check fails and Build runs, which throws and logs the error.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (started) return;
            // The render pipeline is not always up at the first scene load; retry on a later one.
            if (Shader.Find("HDRP/Lit") == null && ++attempts < 4)
            {
                Log.LogInfo("Render pipeline not ready in scene '" + scene.name + "', building the model on the next scene.");
                return;
            }
            started = true;
            // Unsubscribed before building so that an exception cannot leave the handler attached.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            try
            {
                float t = Time.realtimeSinceStartup;
                HiggsAssets.Build();
                // Runs only if Build did not throw; names are trimmed and empty entries skipped,
                // so "Higgs, ,Other" registers Higgs and Other.
                foreach (string name in SuitNames.Value.Split(','))
                {
                    string trimmed = name.Trim();
                    if (trimmed.Length == 0) continue;
                    ModelReplacementAPI.RegisterSuitModelReplacement(trimmed, typeof(HiggsReplacement));
                    Log.LogInfo("Suit '" + trimmed + "' now wears the Higgs model.");
                }
                Log.LogInfo("Higgs model ready in " + (Time.realtimeSinceStartup - t).ToString("0.0") + " s.");
            }
            catch (Exception e)
            {
                Log.LogError("Higgs model could not be built, the suit will look like a normal suit.\n" + e);
            }
        }
    }

    /// <summary>
    /// Gives the suit's wearer the Higgs model and keeps the model at the fitted scale.
    /// </summary>
    public class HiggsReplacement : BodyReplacementBase
    {
        // Once the API's scale has come out unusable, dead bodies are rescaled too.
        private static bool apiScaleUnusable;
        /// <summary>
        /// Per instance, so each replacement logs a scale correction at most once.
        /// </summary>
        private bool scaleReported;

        protected override GameObject LoadAssetsAndReturnModel()
        {
            // Every replacement gets the same template object, with its offset updated for this
            // controller's scale.
            return HiggsAssets.GetTemplate(controller);
        }

        protected override void AddModelScripts()
        {
            // Checks the freshly placed model right away.
            EnforceScale(replacementModel);
        }

        public override void LateUpdate()
        {
            base.LateUpdate();
            // Dead bodies are checked each frame only after some model's scale came out unusable;
            // the flag is static, so one bad case turns this on for every replacement.
            if (apiScaleUnusable && replacementDeadBody != null)
            {
                EnforceScale(replacementDeadBody);
            }
        }

        private void EnforceScale(GameObject model)
        {
            if (model == null) return;
            float scale = HiggsAssets.GetScale(controller);
            Vector3 s = model.transform.localScale;
            // Only the x axis is tested for NaN, infinity or non-positive values.
            bool sane = !float.IsNaN(s.x) && !float.IsInfinity(s.x) && s.x > 0f;
            if (!sane) apiScaleUnusable = true;
            // The tolerance is 1% of the target on each axis; with scale 1.25, an axis at 1.27 is
            // off by 0.02, more than 0.0125, so it is reset.
            bool needsFix = !sane
                || Mathf.Abs(s.x - scale) > 0.01f * scale
                || Mathf.Abs(s.y - scale) > 0.01f * scale
                || Mathf.Abs(s.z - scale) > 0.01f * scale;
            if (needsFix)
            {
                if (!scaleReported)
                {
                    scaleReported = true;
                    Plugin.Log.LogInfo("API scale was " + s.x.ToString("0.000") + ", using " + scale.ToString("0.000") + ".");
                }
                model.transform.localScale = new Vector3(scale, scale, scale);
            }
        }
    }
}
