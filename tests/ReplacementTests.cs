/*
 * Checks that suits named in the settings get the Higgs replacement through ModelReplacementAPI.
 * It also checks how the model's scale and hips offset come from the wearer's rig and the FitTo,
 * ScaleMultiplier and HipsOffset settings. A scale the API hands over must be replaced when it is
 * unusable. Players from Dress have no rig, so nothing is measured; Host.MakePlayer gives a rig
 * whose Leg and Arm lengths drive the expected numbers. Settings are statics shared by all tests,
 * so each test sets the ones it uses and resets them afterwards.
 */
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using Xunit;

namespace HiggsModel.Tests
{
    public class ReplacementTests
    {
        // The shipped model: leg 0.82, arm 0.52, hips 0.95 and shoulders 1.45 above the soles.
        private const float ModelLeg = 0.82f, ModelArm = 0.52f, ModelHips = 0.95f, ModelShoulder = 1.45f;

        [Fact]
        public void EachNamedSuitIsRegisteredTrimmedAndNoEmptyName()
        {
            TestGame.Start();
            // The start set the suits to " Higgs, ,Alt,": the trimmed names Higgs and Alt are
            // registered, while an empty name and the untrimmed " Higgs" get no replacement.
            foreach (string suit in new[] { "Higgs", "Alt" }) Assert.IsType<HiggsReplacement>(Replacement(Dress(suit)));
            foreach (string suit in new[] { "", " Higgs" }) Assert.Null(Replacement(Dress(suit)));
        }

        [Fact]
        public void WearerGetsTheModelFittedToTheFirstGoodRig()
        {
            TestGame.Start();
            Plugin.ScaleMultiplier.Value = 1f;
            Plugin.HipsOffset.Value = 0f;
            Plugin.GenerateViewModel.Value = true;
            try
            {
                // Unexpected bone names: the default size, with a warning, until a good rig is measured.
                PlayerControllerB odd = Host.MakePlayer("Odd", Vector3.zero);
                // Suffixing every bone name makes the rig unrecognisable to the measurement.
                foreach (Transform bone in odd.thisPlayerModel.bones) bone.name += "_x";
                Assert.Contains("unexpected bone names", TestGame.Capture(() => ModelReplacementAPI.SetPlayerSuit(odd, "Higgs")));
                Assert.Equal(1.23f, Model(odd).transform.localScale.x, 3);

                // Arms: the mean of the arm ratio and the shoulder height ratio.
                PlayerControllerB player = Host.MakePlayer("Player", new Vector3(10f, 0f, 5f));
                ModelReplacementAPI.SetPlayerSuit(player, "Higgs");
                // The arm ratio Host.Arm / 0.52 is averaged with the shoulder ratio, where the
                // player's shoulder height is taken as 1.8379 leg lengths against the model's
                // 1.45.
                float arms = 0.5f * (Host.Arm / ModelArm + 1.8379f * Host.Leg / ModelShoulder);
                GameObject model = Model(player);
                var offsets = model.GetComponent<AvatarBodyUpdater.OffsetBuilder>();
                Assert.Equal(arms, model.transform.localScale.x, 3);
                // The root offset is the model's hips scaled by the fitted scale (arms × 0.95)
                // minus the player's hips at 1.1868 leg lengths.
                Assert.Equal(arms * ModelHips - 1.1868f * Host.Leg, offsets.rootPositionOffset.y, 3);
                Assert.True(offsets.GenerateViewModel);
                // Re-dressing the odd rig after a good one was measured gives it that measured
                // scale instead of the default.
                ModelReplacementAPI.SetPlayerSuit(odd, "Higgs");
                Assert.Equal(arms, Model(odd).transform.localScale.x, 3);

                Plugin.FitTo.Value = "Legs";
                ModelReplacementAPI.SetPlayerSuit(player, "Higgs");
                // Legs fits by leg length alone: Host.Leg / 0.82.
                Assert.Equal(Host.Leg / ModelLeg, Model(player).transform.localScale.x, 3);
            }
            finally
            {
                Plugin.FitTo.Value = "Arms";
                Plugin.GenerateViewModel.Value = false;
            }
        }

        [Fact]
        public void MultiplierIsClampedAndHipsOffsetAdded()
        {
            TestGame.Start();
            Plugin.ScaleMultiplier.Value = 1f;
            Plugin.HipsOffset.Value = 0f;
            // Baseline scale and offset with multiplier 1 and no hips offset.
            float scale = HiggsAssets.GetScale(null), raised = Offset();
            try
            {
                Plugin.ScaleMultiplier.Value = 10f;
                // 10 yields five times the fitted scale and -1 yields 0.2 times, so the multiplier
                // is held between 0.2 and 5.
                Assert.Equal(scale * 5f, HiggsAssets.GetScale(null), 4);
                Plugin.ScaleMultiplier.Value = -1f;
                Assert.Equal(scale * 0.2f, HiggsAssets.GetScale(null), 4);
                Plugin.ScaleMultiplier.Value = 1f;
                Plugin.HipsOffset.Value = 0.3f;
                // HipsOffset is added straight onto the root offset's y.
                Assert.Equal(raised + 0.3f, Offset(), 4);
            }
            finally
            {
                Plugin.ScaleMultiplier.Value = 1f;
                Plugin.HipsOffset.Value = 0f;
            }
        }

        [Fact]
        public void ScaleIsEnforcedAndDeadBodiesRescaledOnceTheApiScaleWasUnusable()
        {
            TestGame.Start();
            Plugin.ScaleMultiplier.Value = 1f;
            float fitted = HiggsAssets.GetScale(null);

            // The API's clone comes at scale 1: left alone within 1% of the fitted scale.
            Plugin.ScaleMultiplier.Value = 1.009f / fitted;
            Assert.Equal(1f, Model(Dress("Higgs")).transform.localScale.x);
            Plugin.ScaleMultiplier.Value = 1f;

            PlayerControllerB a = null;
            // With multiplier 1 the fitted scale differs from 1 by more than 1%, so it replaces
            // the API's scale and is logged with three decimals.
            Assert.Contains("API scale was 1.000, using " + fitted.ToString("0.000"), TestGame.Capture(() => a = Dress("Higgs")));
            Assert.Equal(fitted, Model(a).transform.localScale.z, 4);
            a.isPlayerDead = true;
            // One frame with the player dead yields the replacement's dead body.
            Host.RunFrame(a);
            GameObject deadBody = Replacement(a).replacementDeadBody;
            Assert.Equal(1f, deadBody.transform.localScale.x); // a usable API scale is the API's business

            // This suit's model arrives at scale 0, which counts as unusable.
            ModelReplacementAPI.RegisterSuitModelReplacement("Broken", typeof(ZeroScaleReplacement));
            Assert.Contains("API scale was 0.000", TestGame.Capture(() => Assert.Equal(fitted, Model(Dress("Broken")).transform.localScale.x, 4)));
            // Wearer a was already reported when dressed, so a further frame logs nothing.
            Assert.DoesNotContain("API scale", TestGame.Capture(() => Host.RunFrame(a))); // reported once per wearer
            // Once an unusable API scale has been seen, the frame rescales a's dead body to the
            // fitted scale.
            Assert.Equal(fitted, deadBody.transform.localScale.y, 4);
        }

        /// <summary>A replacement whose model the API hands over at scale 0.</summary>
        public class ZeroScaleReplacement : HiggsReplacement
        {
            /// <summary>
            /// Takes the base template and zeroes its scale before handing it over.
            /// </summary>
            protected override GameObject LoadAssetsAndReturnModel()
            {
                GameObject template = base.LoadAssetsAndReturnModel();
                template.transform.localScale = Vector3.zero;
                return template;
            }
        }

        /// <summary>A player without a rig, so nothing is measured.</summary>
        private static PlayerControllerB Dress(string suit)
        {
            var player = new GameObject("Player").AddComponent<PlayerControllerB>();
            ModelReplacementAPI.SetPlayerSuit(player, suit);
            return player;
        }

        /// <summary>
        /// The replacement component on the player, or null when the suit has none.
        /// </summary>
        private static BodyReplacementBase Replacement(PlayerControllerB player) => player.GetComponent<BodyReplacementBase>();

        private static GameObject Model(PlayerControllerB player) => Replacement(player).replacementModel;

        private static float Offset() =>
            HiggsAssets.GetTemplate(null).GetComponent<AvatarBodyUpdater.OffsetBuilder>().rootPositionOffset.y;
    }
}
