// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement, UnityEngine.Rendering):
// a plain stand-in of the members Higgs Model and the other stand-ins call, not a rebuild of the
// engine. Nothing is rendered; the maths is handed on to System.Numerics and image decoding to
// StbImageSharp.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using StbImageSharp;
using UnityEngine.Rendering;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>
        /// Removal is immediate here, whereas Unity waits until the end of the frame; this Object
        /// does not overload ==, so a destroyed object still tests non-null, and a Transform is
        /// removed too, which Unity refuses.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is Component component) component.gameObject.components.Remove(component);
            if (obj is GameObject go)
            {
                go.SetActive(false);
                go.transform.SetParent(null, false);
            }
        }

        public static void DontDestroyOnLoad(Object target) { } // scenes are never unloaded here

        /// <summary>Clones the object, its components and its children.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            // The copy keeps the original's name, where Unity appends (Clone).
            var copy = new GameObject(original.name) { active = original.active };
            foreach (Component component in original.components)
            {
                if (component is Transform) continue;
                // A shallow copy: the cloned component gets no Awake call, and fields pointing
                // into the original hierarchy keep pointing there, where Unity remaps them to the
                // new copies.
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            Transform from = original.transform, to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            foreach (Transform child in from.children.ToArray())
            {
                Instantiate(child.gameObject).transform.SetParent(to, false);
            }
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf => active;

        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // Awake runs even when the object is inactive; Unity holds it back until the object is
            // first activated.
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // As in Unity, Awake runs at once, whether it is private or inherited.
            for (Type t = type; t != null; t = t.BaseType)
            {
                MethodInfo awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake == null) continue;
                awake.Invoke(component, null);
                break;
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Inactive children are searched too, where Unity by default skips components on inactive
        /// objects.
        /// </summary>
        public T GetComponentInChildren<T>() =>
            components.OfType<T>().Concat(transform.children.Select(c => c.gameObject.GetComponentInChildren<T>()))
                .FirstOrDefault(c => c != null);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;

        /// <summary>
        /// Keeping the world pose restores only position and rotation, while Unity also adjusts
        /// local scale to keep the world scale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint(localPosition);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 p = parent == null ? Vector3.one : parent.lossyScale;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }

        public Matrix4x4 localToWorldMatrix =>
            (parent == null ? Matrix4x4.identity : parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        /// <summary>This transform or the first one below it with that name.</summary>
        internal Transform FindDeep(string boneName) =>
            name == boneName ? this : children.Select(c => c.FindDeep(boneName)).FirstOrDefault(t => t != null);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static float Distance(Vector3 a, Vector3 b) => N.Vector3.Distance(a, b);
        public static Vector3 operator +(Vector3 a, Vector3 b) => N.Vector3.Add(a, b);
        public static Vector3 operator -(Vector3 a, Vector3 b) => N.Vector3.Subtract(a, b);
        public static Vector3 operator *(Vector3 a, float d) => N.Vector3.Multiply(a, d);
        public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        public string ToString(string format) =>
            "(" + string.Join(", ", new[] { x, y, z }.Select(c => c.ToString(format, CultureInfo.InvariantCulture))) + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion Inverse(Quaternion q) => N.Quaternion.Inverse(q);
        public static Quaternion operator *(Quaternion a, Quaternion b) => N.Quaternion.Multiply(a, b);
        public static Vector3 operator *(Quaternion q, Vector3 v) => N.Vector3.Transform(v, q);
        public static implicit operator N.Quaternion(Quaternion q) => new N.Quaternion(q.x, q.y, q.z, q.w);
        public static implicit operator Quaternion(N.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
    }

    public struct Matrix4x4
    {
        private N.Matrix4x4 m; // System.Numerics' row-vector form

        private Matrix4x4(N.Matrix4x4 m) { this.m = m; }

        public static Matrix4x4 identity => new Matrix4x4(N.Matrix4x4.Identity);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
            new Matrix4x4(N.Matrix4x4.CreateScale(s) * N.Matrix4x4.CreateFromQuaternion(q) * N.Matrix4x4.CreateTranslation(pos));

        public Matrix4x4 inverse => new Matrix4x4(N.Matrix4x4.Invert(m, out N.Matrix4x4 i) ? i : default);

        // Unity's a * b applies b first; with row vectors System.Numerics writes that b * a.
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.m * a.m);

        public Vector3 MultiplyPoint(Vector3 point) => N.Vector3.Transform(point, m);
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }

        public Vector3 min => center - size * 0.5f;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    }

    public static class Time
    {
        /// <summary>
        /// The clock starts when Time is first used, not when the program starts as in Unity.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        private int[][] triangles = new int[0][];
        public IndexFormat indexFormat;
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public BoneWeight[] boneWeights;
        public Matrix4x4[] bindposes;
        public Bounds bounds;

        public int subMeshCount { get => triangles.Length; set => Array.Resize(ref triangles, value); }

        /// <summary>
        /// The calculateBounds flag is ignored and the indices go unchecked; Unity recalculates the
        /// bounds when the flag is true.
        /// </summary>
        public void SetTriangles(int[] indices, int submesh, bool calculateBounds) => triangles[submesh] = indices;

        /// <summary>The box around the vertices.</summary>
        public void RecalculateBounds()
        {
            N.Vector3 lo = new N.Vector3(float.MaxValue), hi = new N.Vector3(float.MinValue);
            foreach (Vector3 v in vertices)
            {
                lo = N.Vector3.Min(lo, v);
                hi = N.Vector3.Max(hi, v);
            }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }

        public void RecalculateTangents() { } // only the renderer reads tangents
    }

    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class SkinnedMeshRenderer : Component
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public Material[] sharedMaterials;
        public Bounds localBounds;
        public SkinQuality quality;
    }

    public sealed class Shader : Object
    {
        /// <summary>A shader of the render pipeline, once the host has brought one up.</summary>
        public static Shader Find(string name) =>
            GraphicsSettings.renderPipelineAsset != null && name == "HDRP/Lit" ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public int renderQueue = (int)RenderQueue.Geometry;

        /// <summary>
        /// The shader is dropped, so an unset float or texture reads as 0 or null instead of the
        /// shader's default.
        /// </summary>
        public Material(Shader shader) { }

        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        public float GetFloat(string property) => properties.TryGetValue(property, out object v) && v is float f ? f : 0f;
        public Texture GetTexture(string property) => properties.TryGetValue(property, out object v) ? v as Texture : null;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public int width, height, anisoLevel;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        /// <summary>
        /// The mipChain and linear flags are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Load(width, height, textureFormat, new Color32[width * height]);
        }

        public TextureFormat format { get; private set; }

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        // The upload to the graphics card; the pixels stay readable here.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Block compression; only the format tells, the pixels are kept.
        public void Compress(bool highQuality) => format = format == TextureFormat.RGB24 ? TextureFormat.DXT1 : TextureFormat.DXT5;

        internal void Load(int w, int h, TextureFormat f, Color32[] data)
        {
            width = w;
            height = h;
            format = f;
            pixels = data;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture: RGBA32 with an alpha channel, RGB24 without.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var pixels = new Color32[image.Width * image.Height];
            // Rows keep the decoder's top-first order, whereas a Unity texture counts rows from
            // the bottom, so row 0 here is the image's top row.
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(image.Data[i * 4], image.Data[i * 4 + 1], image.Data[i * 4 + 2], image.Data[i * 4 + 3]);
            }
            bool alpha = image.SourceComp == ColorComponents.GreyAlpha || image.SourceComp == ColorComponents.RedGreenBlueAlpha;
            tex.Load(image.Width, image.Height, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, pixels);
            return true;
        }
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone,
    }

    public static class HumanTrait
    {
        /// <summary>The human bone names in HumanBodyBones order.</summary>
        public static readonly string[] BoneName =
            Enum.GetNames(typeof(HumanBodyBones)).Take((int)HumanBodyBones.LastBone).ToArray();

        public static int BoneCount => BoneName.Length;
    }

    public struct HumanLimit
    {
        public bool useDefaultValues;
    }

    public struct HumanBone
    {
        public string boneName, humanName;
        public HumanLimit limit;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position, scale;
        public Quaternion rotation;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
        public bool hasTranslationDoF;
    }

    public sealed class Avatar : Object
    {
        internal readonly Dictionary<string, string> boneOfHuman = new Dictionary<string, string>();

        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
    }

    public static class AvatarBuilder
    {
        private static readonly HumanBodyBones[] Required =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
        };

        /// <summary>
        /// Valid when every human bone names a transform under the root; human when the bones a
        /// humanoid cannot do without are mapped too.
        /// </summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var avatar = new Avatar();
            // Skeleton poses, limits and twist settings are ignored; the only check is that each
            // named bone exists under go, so one name with no matching transform makes the avatar
            // invalid.
            foreach (HumanBone bone in humanDescription.human) avatar.boneOfHuman[bone.humanName] = bone.boneName;
            avatar.isValid = avatar.boneOfHuman.Values.All(bone => go.transform.FindDeep(bone) != null);
            avatar.isHuman = avatar.isValid && Required.All(h => avatar.boneOfHuman.ContainsKey(h.ToString()));
            return avatar;
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Animator : Component
    {
        public Avatar avatar;
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;

        /// <summary>The transform the avatar maps to that human bone, null for one it lacks.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            int i = (int)humanBoneId;
            if (avatar == null || i < 0 || i >= HumanTrait.BoneCount
                || !avatar.boneOfHuman.TryGetValue(HumanTrait.BoneName[i], out string bone)) return null;
            return transform.FindDeep(bone);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// The event fires at once and nothing is unloaded, whereas Unity loads the scene on a
        /// later frame and destroys objects not marked DontDestroyOnLoad.
        /// </summary>
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum RenderQueue { Geometry = 2000, AlphaTest = 2450 }

    public abstract class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        /// <summary>The render pipeline in use; the host sets it once it is up.</summary>
        public static RenderPipelineAsset renderPipelineAsset;
    }
}
