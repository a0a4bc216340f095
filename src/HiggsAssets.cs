/*
 * Reads a binary model file and texture images from the plugin folder and builds from them one
 * hidden skinned mesh with a humanoid Avatar, which is then handed out as the template for every
 * replacement. Build must run once before anything else, because it fills the static template, the
 * offset builder and the model's measured leg, arm, hips and shoulder sizes. On first use,
 * GetTemplate and GetScale measure the player's rig through Measure. They then compare the two
 * sets of lengths to pick one uniform scale, and set the root offset that puts the soles on the
 * floor. Materials come from per-set images whose channels are repacked into the layouts HDRP Lit
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace HiggsModel
{
    /// <summary>
    /// Turns higgs_model.bin into a skinned body on a humanoid rig, so that the
    /// player's animation drives it.
    /// </summary>
    internal static class HiggsAssets
    {
        /// <summary>
        /// Looked up through Find, so the file may sit directly in the plugin folder, in its higgs
        /// subfolder, or anywhere below.
        /// </summary>
        private const string ModelFile = "higgs_model.bin";

        /// <summary>Hips and shoulder heights of the player rig, per leg length.</summary>
        private const float GameHipsPerLeg = 1.1868f;
        /// <summary>
        /// Multiplied by the measured leg length to get the rig's heights in world units; a leg of
        /// 1.0 puts the hips at 1.1868 and the shoulders at 1.8379.
        /// </summary>
        private const float GameShoulderPerLeg = 1.8379f;

        /// <summary>
        /// Plugin folder that Find searches; Plugin.Awake sets it before Build runs.
        /// </summary>
        internal static string Directory;
        /// <summary>
        /// The inactive root built by Build, returned by every GetTemplate call after its scale is
        /// reset to one.
        /// </summary>
        private static GameObject template;
        private static SkinnedMeshRenderer body;
        /// <summary>
        /// Component on the template root; GetTemplate rewrites its root offset and view model flag
        /// on each call, so each replacement picks up the latest values.
        /// </summary>
        private static AvatarBodyUpdater.OffsetBuilder offsets;
        /// <summary>
        /// World rotation of the model's Hips bone in rest pose, used to turn the vertical hips
        /// offset into the root's own axes.
        /// </summary>
        private static Quaternion hipsRest = Quaternion.identity;
        /// <summary>
        /// Mesh bounds in model units; their lowest point counts as the soles.
        /// </summary>
        private static Bounds meshBounds;

        /// <summary>The player's leg and arm lengths, measured once from the rig.</summary>
        private static float gameLeg = -1f, gameArm = -1f, gameHipsScale = 1f;
        /// <summary>
        /// Model lengths in the mesh's own units, measured in Build; both heights are taken from
        /// the mesh's lowest point.
        /// </summary>
        private static float modelLeg, modelArm, modelHipsHeight, modelShoulderHeight;

        /// <summary>
        /// The scale is computed first because that call also measures the rig on first use, and
        /// GetHipsOffset depends on that measurement.
        /// </summary>
        internal static GameObject GetTemplate(GameNetcodeStuff.PlayerControllerB player)
        {
            float scale = GetScale(player);
            template.transform.localScale = Vector3.one; // undo whatever the API did last time
            // the API subtracts rootPositionOffset when it places the model
            offsets.rootPositionOffset = GetHipsOffset(scale);
            offsets.GenerateViewModel = Plugin.GenerateViewModel.Value;
            return template;
        }

        /// <summary>One bone as stored in the model file.</summary>
        private class BoneInfo
        {
            public string Name;
            public string Driver;
            /// <summary>
            /// Index of the parent bone, or negative for a direct child of the root; Build needs
            /// every parent to come earlier in the file than its children.
            /// </summary>
            public int Parent;
            /// <summary>
            /// Index into HumanTrait.BoneName; a value outside that range leaves the bone unmapped
            /// in the humanoid.
            /// </summary>
            public int Human;
            /// <summary>
            /// World-space rest pose, applied after parenting; this works because the root sits at
            /// the origin with no rotation.
            /// </summary>
            public Vector3 Position;
            public Quaternion Rotation;
        }

        /// <summary>
        /// The model's scale: by the leg ratio, or, unless fitted to the legs, the mean of
        /// the arm ratio and the shoulder height ratio.
        /// </summary>
        internal static float GetScale(GameNetcodeStuff.PlayerControllerB player)
        {
            // Fills the game lengths on the first call; if measuring fails, gameLeg stays negative
            // and the fixed leg factor below is used.
            Measure(player);
            float byLegs = gameLeg > 0f ? gameLeg / modelLeg : 1.23f;
            float scale = byLegs;
            if (gameLeg > 0f && gameArm > 0f && !string.Equals(Plugin.FitTo.Value, "Legs", StringComparison.OrdinalIgnoreCase))
            {
                float byArms = gameArm / modelArm;
                float byShoulder = GameShoulderPerLeg * gameLeg / modelShoulderHeight;
                // Example: player leg 1.0 and arm 0.9 against model leg 0.8, arm 0.7 and shoulder
                // height 1.5 give 1.2857 by arms and 1.8379 / 1.5 = 1.2253 by shoulder, so 1.2555;
                // fitting to the legs would give 1.25.
                scale = 0.5f * (byArms + byShoulder);
            }
            // The multiplier is clamped, so a setting of 10 scales by 5 and a setting of 0 scales
            // by 0.2.
            return scale * Mathf.Clamp(Plugin.ScaleMultiplier.Value, 0.2f, 5f);
        }

        /// <summary>
        /// Vertical offset of the rig root that puts the soles on the floor.
        /// </summary>
        private static Vector3 GetHipsOffset(float scale)
        {
            float amount = Plugin.HipsOffset.Value;
            if (gameLeg > 0f)
            {
                // Difference between the scaled model's hips height and the rig's, for example
                // scale 1.2, model hips 0.9 and leg 1.0 give 1.08 - 1.1868 = -0.1068, added to the
                // configured offset.
                amount += scale * modelHipsHeight - GameHipsPerLeg * gameLeg;
            }
            // expressed in the root's own axes and in the mesh's units
            return Quaternion.Inverse(hipsRest) * Vector3.up * (amount / gameHipsScale);
        }

        /// <summary>
        /// Measures the player rig's left leg and arm once, from the player's own bones.
        /// </summary>
        private static void Measure(GameNetcodeStuff.PlayerControllerB player)
        {
            // A positive gameLeg marks the rig as measured; a null player is skipped, which is how
            // the GetScale(null) call below avoids measuring again.
            if (gameLeg > 0f || player == null || player.thisPlayerModel == null) return;

            var byName = new Dictionary<string, Transform>();
            // Indexed by name so the lookups below do not depend on bone order; a later bone with
            // a duplicate name replaces an earlier one.
            foreach (var t in player.thisPlayerModel.bones)
            {
                if (t != null) byName[t.name] = t;
            }
            if (!byName.TryGetValue("thigh.L", out Transform uLeg) || !byName.TryGetValue("shin.L", out Transform lLeg) ||
                !byName.TryGetValue("foot.L", out Transform foot) || !byName.TryGetValue("arm.L_upper", out Transform uArm) ||
                !byName.TryGetValue("arm.L_lower", out Transform lArm) || !byName.TryGetValue("hand.L", out Transform hand) ||
                !byName.TryGetValue("spine", out Transform hips))
            {
                // gameLeg stays negative here, so each later call searches again and GetScale
                // keeps using its fallback factor.
                Plugin.Log.LogWarning("The player rig has unexpected bone names; using the default size.");
                return;
            }
            gameLeg = Vector3.Distance(uLeg.position, lLeg.position) + Vector3.Distance(lLeg.position, foot.position);
            gameArm = Vector3.Distance(uArm.position, lArm.position) + Vector3.Distance(lArm.position, hand.position);
            // The spine's vertical world scale converts offsets into the root's local units; the
            // floor of 0.0001 keeps the division in GetHipsOffset finite.
            gameHipsScale = Mathf.Max(hips.lossyScale.y, 0.0001f);

            // This call cannot measure again, since gameLeg is now positive and the player passed
            // is null.
            float scale = GetScale(null);
            Plugin.Log.LogInfo("Player leg " + gameLeg.ToString("0.000") + ", arm " + gameArm.ToString("0.000") +
                               "; model leg " + modelLeg.ToString("0.000") + ", arm " + modelArm.ToString("0.000") +
                               "; fit '" + Plugin.FitTo.Value + "' gives scale " + scale.ToString("0.000") +
                               ", hips offset " + GetHipsOffset(scale).ToString("0.000") + ".");
        }

        internal static void Build()
        {
            // Find returns null rather than throwing when nothing matches, so the missing file is
            // reported here.
            string path = Find(ModelFile);
            if (path == null) throw new FileNotFoundException(ModelFile + " not found under " + Directory);

            BoneInfo[] bones;
            Vector3[] positions, normals;
            Vector2[] uvs;
            BoneWeight[] weights;
            string[] sets;
            int[][] triangles;

            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                // The file must open with the four-character tag checked here, followed by format
                // version 1; any other header stops the build before anything is allocated.
                if (new string(r.ReadChars(4)) != "HGLC" || r.ReadUInt32() != 1)
                    throw new InvalidDataException("unexpected model file header");
                int boneCount = (int)r.ReadUInt32();
                int vertexCount = (int)r.ReadUInt32();
                int setCount = (int)r.ReadUInt32();

                // Each bone record holds two length-prefixed strings, the parent and humanoid
                // indices, then position and rotation as seven floats.
                bones = new BoneInfo[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    var b = new BoneInfo();
                    b.Name = ReadString(r);
                    b.Driver = ReadString(r);
                    b.Parent = r.ReadInt32();
                    b.Human = r.ReadInt32();
                    b.Position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    b.Rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    bones[i] = b;
                }

                // Vertex data is stored as whole arrays one after another: positions, normals,
                // uvs, four byte-sized bone indices per vertex, then four weights, so only bones 0
                // to 255 can be addressed.
                float[] px = ReadFloats(r, vertexCount * 3), nm = ReadFloats(r, vertexCount * 3), uv = ReadFloats(r, vertexCount * 2);
                byte[] idx = r.ReadBytes(vertexCount * 4);
                float[] wt = ReadFloats(r, vertexCount * 4);
                positions = new Vector3[vertexCount];
                normals = new Vector3[vertexCount];
                uvs = new Vector2[vertexCount];
                weights = new BoneWeight[vertexCount];
                // The flat arrays are regrouped per vertex; vertex i uses floats 3i to 3i+2, so
                // vertex 2 reads px[6], px[7] and px[8].
                for (int i = 0; i < vertexCount; i++)
                {
                    positions[i] = new Vector3(px[i * 3], px[i * 3 + 1], px[i * 3 + 2]);
                    normals[i] = new Vector3(nm[i * 3], nm[i * 3 + 1], nm[i * 3 + 2]);
                    uvs[i] = new Vector2(uv[i * 2], uv[i * 2 + 1]);
                    weights[i] = new BoneWeight
                    {
                        boneIndex0 = idx[i * 4 + 0], weight0 = wt[i * 4 + 0],
                        boneIndex1 = idx[i * 4 + 1], weight1 = wt[i * 4 + 1],
                        boneIndex2 = idx[i * 4 + 2], weight2 = wt[i * 4 + 2],
                        boneIndex3 = idx[i * 4 + 3], weight3 = wt[i * 4 + 3],
                    };
                }

                // Each set is one submesh with its own material, stored as a name, an index count
                // and that many 32-bit triangle indices.
                sets = new string[setCount];
                triangles = new int[setCount][];
                for (int i = 0; i < setCount; i++)
                {
                    sets[i] = ReadString(r);
                    int count = (int)r.ReadUInt32();
                    byte[] raw = r.ReadBytes(count * 4);
                    triangles[i] = new int[count];
                    // Copies the raw bytes into ints in the machine's byte order, the same way
                    // ReadFloats builds its floats.
                    Buffer.BlockCopy(raw, 0, triangles[i], 0, raw.Length);
                }
            }

            // The root is placed at the origin with no rotation so that the bones' stored world
            // poses and the bind poses below share one space.
            var root = new GameObject("HiggsModel");
            root.transform.position = Vector3.zero;
            root.transform.rotation = Quaternion.identity;

            var transforms = new Transform[bones.Length];
            var byName = new Dictionary<string, Transform>();
            for (int i = 0; i < bones.Length; i++)
            {
                var go = new GameObject(bones[i].Name);
                // transforms[Parent] is filled only for earlier indices, which is why parents must
                // precede their children in the file.
                go.transform.SetParent(bones[i].Parent < 0 ? root.transform : transforms[bones[i].Parent], false);
                go.transform.position = bones[i].Position;
                go.transform.rotation = bones[i].Rotation;
                transforms[i] = go.transform;
                byName[bones[i].Name] = go.transform;
            }
            // These named bones must exist; a missing one throws KeyNotFoundException, which
            // Plugin.OnSceneLoaded logs as a failed build.
            modelLeg = Vector3.Distance(byName["LeftUpperLeg"].position, byName["LeftLowerLeg"].position)
                     + Vector3.Distance(byName["LeftLowerLeg"].position, byName["LeftFoot"].position);
            modelArm = Vector3.Distance(byName["LeftUpperArm"].position, byName["LeftLowerArm"].position)
                     + Vector3.Distance(byName["LeftLowerArm"].position, byName["LeftHand"].position);
            hipsRest = byName["Hips"].rotation;

            var bodyGo = new GameObject("Body");
            bodyGo.transform.SetParent(root.transform, false);

            var mesh = new Mesh();
            mesh.name = "Higgs";
            mesh.indexFormat = IndexFormat.UInt32; // allows more vertices than the 16 bit limit
            mesh.vertices = positions;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.boneWeights = weights;

            var bindposes = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                // Inverse of each bone's rest transform relative to the body, so in rest pose
                // every vertex is skinned to exactly where the file put it.
                bindposes[i] = transforms[i].worldToLocalMatrix * bodyGo.transform.localToWorldMatrix;
            }
            mesh.bindposes = bindposes;
            mesh.subMeshCount = triangles.Length;
            for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i, false);
            // Bounds and tangents need the vertices and all submeshes in place first; the normal
            // map set up later relies on these tangents.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            meshBounds = mesh.bounds;
            // Heights above the mesh's lowest point in model units; GetScale and GetHipsOffset
            // turn them into world units.
            modelHipsHeight = byName["Hips"].position.y - meshBounds.min.y;
            modelShoulderHeight = byName["LeftUpperArm"].position.y - meshBounds.min.y;

            var materials = new Material[sets.Length];
            // Plugin.OnSceneLoaded checks the same shader before calling Build, retrying on later
            // scenes while it is absent.
            Shader lit = Shader.Find("HDRP/Lit");
            if (lit == null) throw new InvalidOperationException("shader HDRP/Lit is not available");
            // Material i belongs to submesh i, because both follow the order of the sets in the
            // file.
            for (int i = 0; i < sets.Length; i++) materials[i] = BuildMaterial(lit, sets[i]);

            body = bodyGo.AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = mesh;
            body.bones = transforms;
            // With no root bone, the localBounds set below are taken relative to the Body object.
            body.rootBone = null;
            body.sharedMaterials = materials;
            body.localBounds = meshBounds;
            body.quality = SkinQuality.Bone4; // Bone1 would discard the three other influences

            var human = new List<HumanBone>();
            var skeleton = new List<SkeletonBone>();
            // The skeleton lists the root and every bone transform, the root first; only bones
            // with a valid humanoid index also become human bones.
            skeleton.Add(ToSkeletonBone(root.transform));
            for (int i = 0; i < bones.Length; i++)
            {
                skeleton.Add(ToSkeletonBone(transforms[i]));
                if (bones[i].Human >= 0 && bones[i].Human < HumanTrait.BoneCount)
                {
                    var hb = new HumanBone();
                    hb.boneName = bones[i].Name;
                    // The stored index picks the humanoid name from HumanTrait.BoneName.
                    hb.humanName = HumanTrait.BoneName[bones[i].Human];
                    hb.limit.useDefaultValues = true;
                    human.Add(hb);
                }
            }

            var description = new HumanDescription();
            description.human = human.ToArray();
            description.skeleton = skeleton.ToArray();
            // A twist of 0.5 spreads each limb's roll evenly over its joints; the small stretch
            // allowance and no translation freedom keep the limbs near their rest lengths.
            description.upperArmTwist = 0.5f;
            description.lowerArmTwist = 0.5f;
            description.upperLegTwist = 0.5f;
            description.lowerLegTwist = 0.5f;
            description.armStretch = 0.05f;
            description.legStretch = 0.05f;
            description.feetSpacing = 0f;
            description.hasTranslationDoF = false;

            Avatar avatar = AvatarBuilder.BuildHumanAvatar(root, description);
            avatar.name = "HiggsAvatar";
            // On failure the half-built root is destroyed, so no stray object stays in the scene
            // when the exception reaches the caller.
            if (!avatar.isValid || !avatar.isHuman)
            {
                UnityEngine.Object.Destroy(root);
                throw new InvalidOperationException("the humanoid avatar is not valid (see the Unity log above for the bone it rejects)");
            }

            var animator = root.AddComponent<Animator>();
            animator.avatar = avatar;
            animator.applyRootMotion = false;
            // AlwaysAnimate keeps the pose updating even when the model is off screen.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            // The API reads the item holder from the offset builder.
            var holder = new GameObject("ItemHolder");
            // Parented to the right hand so held items follow that hand's animation.
            holder.transform.SetParent(byName["RightHand"], false);

            offsets = root.AddComponent<AvatarBodyUpdater.OffsetBuilder>();
            offsets.itemHolder = holder;

            int driven = 0;
            foreach (var b in bones)
            {
                // This count is used only for the log; a bone counts when it has a driver name and
                // the avatar maps its humanoid slot to that same transform.
                if (b.Driver.Length > 0 && animator.GetBoneTransform((HumanBodyBones)b.Human) == byName[b.Name]) driven++;
            }
            Plugin.Log.LogInfo("Built Higgs: " + positions.Length + " vertices, " + bones.Length + " bones, " +
                               driven + " of them driven by the player rig, bounds " + meshBounds.size.ToString("0.00") + ".");

            // The template is kept across scene loads and left inactive, so the template itself
            // never renders.
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.SetActive(false);
            template = root;
        }

        /// <summary>
        /// Stores local values, so each skeleton entry is relative to its parent.
        /// </summary>
        private static SkeletonBone ToSkeletonBone(Transform t)
        {
            var sb = new SkeletonBone();
            sb.name = t.name;
            sb.position = t.localPosition;
            sb.rotation = t.localRotation;
            sb.scale = t.localScale;
            return sb;
        }

        /// <summary>
        /// Builds the HDRP Lit material of one texture set: base colour, normal map and
        /// mask map.
        /// </summary>
        private static Material BuildMaterial(Shader lit, string set)
        {
            // With a white base colour the texture shows unchanged; with no texture at all the
            // material stays plain white.
            var m = new Material(lit);
            m.name = "Higgs_" + set;
            m.SetColor("_BaseColor", Color.white);

            Texture2D albedo = LoadImage("higgs_" + set + "_bc", false);
            // Cutout is decided by the decoded texture's format, so only an image decoded with an
            // alpha channel turns it on.
            bool cutout = false;
            if (albedo != null)
            {
                // a base colour with an alpha channel gets alpha cutout
                cutout = albedo.format == TextureFormat.RGBA32 || albedo.format == TextureFormat.ARGB32;
                // The base colour is loaded as sRGB; the normal and mask images below are loaded
                // linear because they hold data, not colour.
                Finish(albedo, true);
                m.SetTexture("_BaseColorMap", albedo);
            }

            // Repacked with x in alpha and y in green.
            Texture2D normal = LoadImage("higgs_" + set + "_n", true);
            if (normal != null)
            {
                Color32[] c = normal.GetPixels32();
                // Red and blue are set to full, so a source pixel (200, 90, 255) becomes (255, 90,
                // 255, 200).
                for (int i = 0; i < c.Length; i++) c[i] = new Color32(255, c[i].g, 255, c[i].r);
                // FromPixels destroys the loaded normal image, so only fixedNormal is used after
                // this.
                Texture2D fixedNormal = FromPixels(normal, c, "higgs_" + set + "_n");
                m.SetTexture("_NormalMap", fixedNormal);
                m.SetFloat("_NormalScale", 1f);
                m.EnableKeyword("_NORMALMAP");
                m.EnableKeyword("_NORMALMAP_TANGENT_SPACE");
            }

            // AGM -> the mask map HDRP reads: R metallic, G occlusion, A smoothness.
            Texture2D agm = LoadImage("higgs_" + set + "_agm", true);
            if (agm != null)
            {
                Color32[] c = agm.GetPixels32();
                // Source B is metallic, R occlusion and G smoothness; the detail mask in blue is
                // left at 0.
                for (int i = 0; i < c.Length; i++) c[i] = new Color32(c[i].b, c[i].r, 0, c[i].g);
                // For example, a source pixel (R 180, G 120, B 30) becomes (30, 180, 0, 120).
                Texture2D mask = FromPixels(agm, c, "higgs_" + set + "_mask");
                m.SetTexture("_MaskMap", mask);
                m.EnableKeyword("_MASKMAP");
                // Metallic and the remap ranges are set to their full range so the mask map alone
                // decides; only smoothness is capped, with the setting clamped to 0 to 1.
                m.SetFloat("_Metallic", 1f);
                m.SetFloat("_MetallicRemapMin", 0f);
                m.SetFloat("_MetallicRemapMax", 1f);
                m.SetFloat("_AORemapMin", 0f);
                m.SetFloat("_AORemapMax", 1f);
                m.SetFloat("_SmoothnessRemapMin", 0f);
                m.SetFloat("_SmoothnessRemapMax", Mathf.Clamp01(Plugin.MaxSmoothness.Value));
            }
            else
            {
                // Without a mask map, fixed non-metallic values are used instead.
                m.SetFloat("_Metallic", 0f);
                m.SetFloat("_Smoothness", 0.3f);
            }

            if (cutout)
            {
                // alpha cutout, rendered double sided
                m.SetFloat("_AlphaCutoffEnable", 1f);
                // Pixels whose alpha is below 0.33 are discarded.
                m.SetFloat("_AlphaCutoff", 0.33f);
                m.SetFloat("_DoubleSidedEnable", 1f);
                // Cull mode 0 turns off back-face culling in both passes.
                m.SetFloat("_CullMode", 0f);
                m.SetFloat("_CullModeForward", 0f);
                m.EnableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_DOUBLESIDED_ON");
                // the alpha-test queue, drawn after opaque geometry
                m.renderQueue = (int)RenderQueue.AlphaTest;
            }

            // If validation throws, a warning is logged and the material keeps the keywords and
            // queue set above.
            try { Validate(m); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("HDRP material validation is unavailable (" + e.GetType().Name + "); keywords set by hand.");
            }
            return m;
        }

        /// <summary>
        /// Any exception raised here is caught by the try block in BuildMaterial.
        /// </summary>
        private static void Validate(Material m)
        {
            // HDMaterial.ValidateMaterial configures the keywords and the queue for the
            // textures and properties it finds.
            HDMaterial.ValidateMaterial(m);
        }

        private static Texture2D LoadImage(string name, bool linear)
        {
            // A PNG is preferred; a JPG of the same name is used only when no PNG is found.
            string path = Find(name + ".png");
            if (path == null) path = Find(name + ".jpg");
            if (path == null)
            {
                Plugin.Log.LogWarning("Texture " + name + " is missing.");
                return null;
            }
            // The 2x2 size is a placeholder that decoding replaces, and decoding may also change
            // the format; passing false to LoadImage keeps the pixels readable for GetPixels32.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            if (!ImageConversion.LoadImage(t, File.ReadAllBytes(path), false))
            {
                Plugin.Log.LogWarning("Texture " + path + " could not be decoded.");
                UnityEngine.Object.Destroy(t);
                return null;
            }
            t.name = name;
            return t;
        }

        private static Texture2D FromPixels(Texture2D source, Color32[] pixels, string name)
        {
            // The result is always RGBA32, mipmapped and linear, at the source's size; the pixel
            // array must hold width × height entries.
            var t = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true, true);
            t.name = name;
            t.SetPixels32(pixels);
            // Builds mipmaps but keeps the pixels readable, since Finish may still compress them.
            t.Apply(true, false);
            // The source is destroyed here, so callers must not use it afterwards.
            UnityEngine.Object.Destroy(source);
            Finish(t, false);
            return t;
        }

        private static void Finish(Texture2D tex, bool alreadyApplied)
        {
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            // Block compression needs both sides to be multiples of 4, so 1024 × 1024 is
            // compressed but 1000 × 750 is left as is.
            if (Plugin.CompressTextures.Value && tex.width % 4 == 0 && tex.height % 4 == 0)
            {
                tex.Compress(true); // high quality compression
            }
            // Uploads without rebuilding mipmaps and drops the CPU copy, so the texture can no
            // longer be read after this.
            tex.Apply(false, true);
        }

        /// <summary>
        /// Search order is the plugin folder, then its higgs subfolder, then every subfolder; if
        /// the deep search finds several matches, the first one returned is used.
        /// </summary>
        private static string Find(string fileName)
        {
            string exact = Path.Combine(Directory, fileName);
            if (File.Exists(exact)) return exact;
            string inFolder = Path.Combine(Path.Combine(Directory, "higgs"), fileName);
            if (File.Exists(inFolder)) return inFolder;
            // recursive search as a last resort
            string[] found = System.IO.Directory.GetFiles(Directory, fileName, SearchOption.AllDirectories);
            return found.Length > 0 ? found[0] : null;
        }

        private static string ReadString(BinaryReader r)
        {
            // Each string is a 16-bit length followed by that many UTF-8 bytes, so a string holds
            // at most 65535 bytes.
            int len = r.ReadUInt16();
            return System.Text.Encoding.UTF8.GetString(r.ReadBytes(len));
        }

        private static float[] ReadFloats(BinaryReader r, int count)
        {
            byte[] raw = r.ReadBytes(count * 4);
            // A short read means the file ended early; checking here makes a truncated file fail
            // with a clear message.
            if (raw.Length != count * 4) throw new EndOfStreamException("model file is truncated");
            var f = new float[count];
            Buffer.BlockCopy(raw, 0, f, 0, raw.Length);
            return f;
        }
    }
}
