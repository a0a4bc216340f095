/*
 * Checks how the Higgs model is built from the files shipped beside the plug-in. The build must
 * wait for the render pipeline and then produce an inactive humanoid template whose bone and
 * vertex counts match the model file's header. Its textures must become lit materials shaped by
 * the MaxSmoothness and CompressTextures settings. Failure cases point HiggsAssets.Directory at
 * temporary copies of the shipped folder through Build, which swaps the directory and restores it,
 * so the next build reads the shipped files again. Each test calls TestGame.Start first, so the
 * one-time game start has run and its captured logs exist.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace HiggsModel.Tests
{
    public class ModelBuildTests
    {
        /// <summary>
        /// The higgs folder next to the plug-in assembly; CopyOfShipped copies its files, and the
        /// first test reads the model header from it.
        /// </summary>
        private static readonly string Shipped = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "higgs");

        [Fact]
        public void SceneAfterTheRenderPipelineBuildsTheInactiveTemplate()
        {
            // The one-time start loads a scene before the render pipeline exists, so its log must
            // show the wait and no build yet.
            TestGame.Start();
            Assert.Contains("Render pipeline not ready in scene 'InitScene'", TestGame.WaitLog);
            Assert.DoesNotContain("Built Higgs", TestGame.WaitLog);

            byte[] file = File.ReadAllBytes(Path.Combine(Shipped, "higgs_model.bin"));
            // Bone count is read from offset 8 and vertex count from offset 12, so the expected
            // log line and mesh sizes follow the shipped file rather than fixed numbers.
            int bones = BitConverter.ToInt32(file, 8), vertices = BitConverter.ToInt32(file, 12);
            Assert.Contains("Built Higgs: " + vertices + " vertices, " + bones + " bones, 18 of them driven", TestGame.BuildLog);
            Assert.Contains("Higgs model ready in", TestGame.BuildLog);
            GameObject template = HiggsAssets.GetTemplate(null);
            // The template must stay inactive and carry a valid human Avatar on its Animator.
            Assert.False(template.activeSelf);
            var body = template.GetComponentInChildren<SkinnedMeshRenderer>();
            Assert.Equal(bones, body.bones.Length);
            Assert.Equal(vertices, body.sharedMesh.vertices.Length);
            Avatar avatar = template.GetComponent<Animator>().avatar;
            Assert.True(avatar.isValid && avatar.isHuman);
            // Order matters: Materials() relies on index 0 being the suit and index 1 the visor.
            Assert.Equal(new[] { "Higgs_suit", "Higgs_visor" }, body.sharedMaterials.Select(m => m.name));
        }

        [Fact]
        public void TexturesBecomeLitMaterials()
        {
            TestGame.Start();
            // Settings are changed before rebuilding because the build reads them then; these
            // values persist for later tests.
            Plugin.MaxSmoothness.Value = 0.6f;
            Plugin.CompressTextures.Value = true;
            HiggsAssets.Build();
            Material suit = Materials()[0], visor = Materials()[1];

            // Cutout, double sided, only for the base colour with alpha (the visor's).
            Assert.Equal(0f, suit.GetFloat("_AlphaCutoffEnable"));
            Assert.False(suit.IsKeywordEnabled("_ALPHATEST_ON"));
            Assert.Equal(1f, visor.GetFloat("_AlphaCutoffEnable"));
            Assert.True(visor.IsKeywordEnabled("_ALPHATEST_ON") && visor.IsKeywordEnabled("_DOUBLESIDED_ON"));
            // 2450 is Unity's AlphaTest queue, which goes with the cutout.
            Assert.Equal(2450, visor.renderQueue);

            // Normal (110, 140, 240): x to alpha, y to green. AGM (250, 90, 20): metallic, occlusion, 0, smoothness.
            Assert.Equal(new Color32(255, 140, 255, 110), Pixel(suit, "_NormalMap"));
            Assert.True(suit.IsKeywordEnabled("_NORMALMAP"));
            Assert.Equal(new Color32(20, 250, 0, 90), Pixel(suit, "_MaskMap"));
            // MaxSmoothness 0.6 becomes the upper end of the mask map's smoothness remap.
            Assert.Equal(0.6f, suit.GetFloat("_SmoothnessRemapMax"));

            // Compressed only where both sides divide by 4: the suit's 4x4, not the visor's 2x2.
            Assert.Equal(TextureFormat.DXT1, Texture(suit, "_BaseColorMap").format);
            // The suit's base colour has no alpha and gets DXT1; the four-channel mask map needs
            // DXT5.
            Assert.Equal(TextureFormat.DXT5, Texture(suit, "_MaskMap").format);
            Assert.Equal(TextureFormat.RGBA32, Texture(visor, "_BaseColorMap").format);
            Assert.Equal(TextureFormat.RGBA32, Texture(visor, "_MaskMap").format);
        }

        [Fact]
        public void SettingsAndMissingTexturesShapeTheMaterials()
        {
            TestGame.Start();
            // Working on a temporary copy, so deleting a texture leaves the shipped folder intact.
            string dir = CopyOfShipped();
            File.Delete(Path.Combine(dir, "higgs_suit_agm.png"));
            // 3 is above the valid smoothness range; the visor's remap maximum comes out as 1, so
            // the setting is clamped.
            Plugin.MaxSmoothness.Value = 3f;
            Plugin.CompressTextures.Value = false;
            try
            {
                string log = TestGame.Capture(() => Build(dir));
                Material suit = Materials()[0], visor = Materials()[1];
                Assert.Contains("[Warning:Higgs Model] Texture higgs_suit_agm is missing.", log);
                Assert.Null(suit.GetTexture("_MaskMap"));
                Assert.False(suit.IsKeywordEnabled("_MASKMAP"));
                // Without a mask map the suit falls back to a plain _Smoothness value of 0.3.
                Assert.Equal(0.3f, suit.GetFloat("_Smoothness"));
                Assert.Equal(1f, visor.GetFloat("_SmoothnessRemapMax"));
                // With compression off, the suit's base colour, which has no alpha, stays
                // uncompressed as RGB24.
                Assert.Equal(TextureFormat.RGB24, Texture(suit, "_BaseColorMap").format);
            }
            finally
            {
                // Defaults are restored because every later test shares these statics.
                Plugin.MaxSmoothness.Value = 0.75f;
                Plugin.CompressTextures.Value = true;
            }
        }

        [Fact]
        public void BadModelFilesAreRejected()
        {
            TestGame.Start();
            string dir = CopyOfShipped();
            byte[] good = File.ReadAllBytes(Path.Combine(dir, "higgs_model.bin"));

            // CopyOfShipped creates the nested higgs folder empty, so it serves as a directory
            // without a model file.
            Assert.Throws<FileNotFoundException>(() => Build(Path.Combine(dir, "higgs")));
            // Altering byte 3, or setting byte 4 to 2, must give InvalidDataException; a file cut
            // in half must give EndOfStreamException.
            Assert.Throws<InvalidDataException>(() => Build(dir, Changed(good, b => b[3] = (byte)'X')));
            Assert.Throws<InvalidDataException>(() => Build(dir, Changed(good, b => b[4] = 2)));
            Assert.Throws<EndOfStreamException>(() => Build(dir, good.Take(good.Length / 2).ToArray()));
            // The head no longer mapped to its human bone: not a humanoid.
            var notHuman = Assert.Throws<InvalidOperationException>(() => Build(dir, Changed(good, b =>
            {
                // The pattern is a 16-bit length of 4 followed by "Head"; adding 6 moves past the
                // whole name.
                int head = IndexOf(b, new byte[] { 4, 0, (byte)'H', (byte)'e', (byte)'a', (byte)'d' }) + 6;
                // From there the test skips a UInt16 length and that many bytes, then 4 more
                // bytes, and writes -1 over the Int32 found there. With a zero length that Int32
                // sits 6 bytes after the name.
                int human = head + 2 + BitConverter.ToUInt16(b, head) + 4;
                BitConverter.GetBytes(-1).CopyTo(b, human);
            })));
            Assert.Contains("humanoid avatar is not valid", notHuman.Message);
        }

        /// <summary>
        /// Works on a clone, so each case starts from the untouched good bytes.
        /// </summary>
        private static byte[] Changed(byte[] good, Action<byte[]> change)
        {
            byte[] bytes = (byte[])good.Clone();
            change(bytes);
            return bytes;
        }

        /// <summary>
        /// Writes the given model over the copy's file when one is passed, then points
        /// HiggsAssets.Directory at the folder for a single build. The finally restores the shipped
        /// folder even when the build throws, which every failing case relies on.
        /// </summary>
        private static void Build(string directory, byte[] model = null)
        {
            if (model != null) File.WriteAllBytes(Path.Combine(directory, "higgs_model.bin"), model);
            string shipped = HiggsAssets.Directory;
            HiggsAssets.Directory = directory;
            try { HiggsAssets.Build(); }
            finally { HiggsAssets.Directory = shipped; }
        }

        private static string CopyOfShipped()
        {
            // A unique folder name per call keeps one test's edits from reaching another.
            string dir = Path.Combine(Path.GetTempPath(), "higgs-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "higgs"));
            foreach (string file in Directory.GetFiles(Shipped)) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            return dir;
        }

        /// <summary>
        /// Linear search for the first offset at which part occurs.
        /// </summary>
        private static int IndexOf(byte[] bytes, byte[] part) =>
            Enumerable.Range(0, bytes.Length - part.Length).First(i => bytes.Skip(i).Take(part.Length).SequenceEqual(part));

        private static Material[] Materials() => HiggsAssets.GetTemplate(null).GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials;

        private static Texture2D Texture(Material m, string map) => (Texture2D)m.GetTexture(map);

        /// <summary>
        /// Only the first pixel is compared.
        /// </summary>
        private static Color32 Pixel(Material m, string map) => Texture(m, map).GetPixels32()[0];
    }
}
