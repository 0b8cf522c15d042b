/*
 * Poses a skinned preview model on the CPU. The constructor builds each bone's bind-pose world
 * matrix and its inverse, and takes the bounding box of the bind positions. Animate then
 * recomputes the world matrices for a time, with values from the attached clip if there is one,
 * and blends every vertex into the Positions and Normals arrays. SetAnimation and SetWeapon
 * re-pose at time zero, and the weapon follows its hand joint on each Animate.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;

namespace Outbreak.Launcher;

/// <summary>Skinned preview model posed by the original idle clip.</summary>
internal sealed class GamePreviewScene
{
    internal sealed record Bone(int Parent, Vector3 Translation, Quaternion Rotation, Vector3 Scale);
    internal sealed record Influence(int Bone, float Weight);
    internal sealed record Skin(Vector3[] BindPositions, Vector3[] BindNormals, Vector3[] Positions, Vector3[] Normals, Influence[][] Weights);
    internal IReadOnlyList<PreviewMesh> Meshes { get; private set; }
    internal IReadOnlyList<PreviewTexture> Textures { get; private set; }
    internal Vector3 Minimum { get; }
    internal Vector3 Maximum { get; }
    internal string Source { get; }
    private GamePreviewAnimation animation;
    internal bool HasOriginalAnimation => animation != null;
    private GamePreviewWeapon weapon;
    internal bool HasHandgun => weapon != null;
    internal bool HasHandgunAnimation => weapon != null && animation?.HasHandgunStance == true;
    internal bool HasHandgunStance => HasHandgunAnimation;
    /// <summary>
    /// The handgun idle is reported only when both a weapon and a handgun-stance clip are present;
    /// a clip alone gives the relaxed idle.
    /// </summary>
    internal string AnimationDescription => !HasHandgunAnimation
        ? animation == null
            ? "Original animation unavailable"
            : "Original relaxed idle (100)"
        : "Original handgun idle (100/400)";
    private readonly Bone[] bones;
    private readonly Skin[] skins;
    private readonly Matrix4x4[] inverseBind;
    private readonly Matrix4x4[] posed;
    private readonly Matrix4x4[] skinMatrices;
    private readonly Vector3[] localScales;

    internal GamePreviewScene(List<PreviewMesh> meshes, List<PreviewTexture> textures, Bone[] bones, Skin[] skins, string source)
    {
        Meshes = meshes;
        Textures = textures;
        this.bones = bones;
        this.skins = skins;
        Source = source;
        posed = new Matrix4x4[bones.Length];
        inverseBind = new Matrix4x4[bones.Length];
        skinMatrices = new Matrix4x4[bones.Length];
        localScales = new Vector3[bones.Length];
        // Every parent index must be lower than its child's, because the parent's entry in posed
        // is read while the child is built.
        for (int b = 0; b < bones.Length; b++)
        {
            Bone bone = bones[b];
            posed[b] = Matrix4x4.CreateScale(bone.Scale) * Matrix4x4.CreateFromQuaternion(bone.Rotation)
                * Matrix4x4.CreateTranslation(bone.Translation);
            if (bone.Parent >= 0) posed[b] *= posed[bone.Parent];
            if (!Matrix4x4.Invert(posed[b], out inverseBind[b]))
                throw new InvalidDataException("Singular preview skeleton.");
        }
        // Both corners start inverted so the first point sets them; with no bind positions the box
        // stays infinite.
        Minimum = new Vector3(float.PositiveInfinity);
        Maximum = new Vector3(float.NegativeInfinity);
        foreach (Skin skin in skins)
            foreach (Vector3 point in skin.BindPositions)
            {
                Minimum = Vector3.Min(Minimum, point);
                Maximum = Vector3.Max(Maximum, point);
            }
        Animate(0);
    }

    internal void SetAnimation(GamePreviewAnimation clip)
    {
        animation = clip;
        Animate(0);
    }

    internal void SetWeapon(GamePreviewWeapon model)
    {
        // Only the first non-null weapon is kept; later calls change nothing.
        if (model == null || weapon != null) return;
        weapon = model;
        // Weapon texture indices move past the existing textures: with three model textures, a
        // weapon mesh using index 1 now uses 4.
        int offset = Textures.Count;
        Textures = [.. Textures, .. model.Textures];
        Meshes = [.. Meshes, .. model.Meshes.Select(m => m with { TextureIndex = m.TextureIndex + offset })];
        Animate(0);
    }

    /// <summary>
    /// The inverse parent scale comes before the translation. When parentWorld starts with that
    /// same scale, as the matrices built in Animate do, the child's shape is not stretched by it,
    /// but the child's offset still is.
    /// </summary>
    internal static Matrix4x4 AnimatedWorld(Vector3 scale, Quaternion rotation, Vector3 translation, Vector3 parentScale, Matrix4x4 parentWorld) =>
        Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(rotation)
        * Matrix4x4.CreateScale(Vector3.One / parentScale)
        * Matrix4x4.CreateTranslation(translation) * parentWorld;

    internal void Animate(double seconds)
    {
        for (int b = 0; b < bones.Length; b++)
        {
            Bone bone = bones[b];
            Quaternion rotation = bone.Rotation;
            Vector3 translation = bone.Translation;
            Vector3 scale = bone.Scale;
            if (animation != null)
                animation.Apply(b, seconds, ref translation, ref rotation, ref scale);
            // Children read this value as their parent scale later in the same pass.
            localScales[b] = scale;
            if (animation != null)
                posed[b] = AnimatedWorld(scale, rotation, translation, bone.Parent >= 0 ? localScales[bone.Parent] : Vector3.One, bone.Parent >= 0 ? posed[bone.Parent] : Matrix4x4.Identity);
            else
            {
                // This repeats the constructor's bind-pose composition, so without a clip every
                // skin matrix is identity up to rounding.
                posed[b] = Matrix4x4.CreateScale(scale) * Matrix4x4.CreateFromQuaternion(rotation)
                    * Matrix4x4.CreateTranslation(translation);
                if (bone.Parent >= 0) posed[b] *= posed[bone.Parent];
            }
            // The bind-pose vertex goes into the bone's bind space, then out through its current
            // world matrix.
            skinMatrices[b] = inverseBind[b] * posed[b];
        }
        foreach (Skin skin in skins)
            for (int i = 0; i < skin.Positions.Length; i++)
            {
                Vector3 position = default;
                Vector3 normal = default;
                // Weights are summed as given. A vertex with no influences ends up at the origin.
                foreach (Influence influence in skin.Weights[i])
                {
                    position += Vector3.Transform(skin.BindPositions[i], skinMatrices[influence.Bone]) * influence.Weight;
                    normal += Vector3.TransformNormal(skin.BindNormals[i], skinMatrices[influence.Bone]) * influence.Weight;
                }
                skin.Positions[i] = position;
                // A blended normal with squared length at or below 1e-8 is too short to normalize,
                // so it falls back to UnitY.
                skin.Normals[i] = normal.LengthSquared() > 0.00000001f ? Vector3.Normalize(normal) : Vector3.UnitY;
            }
        // The weapon is placed after the skeleton, so it uses this frame's hand matrix.
        if (weapon != null) weapon.Update(posed[weapon.HandJoint]);
    }
}
