/*
 * Plain immutable records for preview data: a texture's size and pixel bytes, and a mesh's vertex
 * arrays, index list and texture index.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Outbreak.Launcher;

internal sealed record PreviewTexture(int Width, int Height, byte[] Rgba);

internal sealed record PreviewMesh(Vector3[] Positions, Vector3[] Normals, Vector2[] TexCoords,
    int[] Indices, int TextureIndex);
