/*
 * Draws a 3D game case as a software-rasterized image and animates it. RefreshAppearance builds
 * triangle meshes by sweeping a rounded-rectangle outline through a series of depth rings, then
 * adds flat cover, spine and glare quads. RenderCase rotates those meshes by turn and tilt,
 * projects them in perspective and lights each vertex with an ivory spotlight, fill and ambient
 * term; it draws a floor light pool and shadows, fills triangles into float colour and
 * inverse-depth buffers, and copies the result into a premultiplied bitmap. A 60 Hz
 * DispatcherTimer drives Step, which samples Tween objects for turn, tilt and spotlight level; a
 * pointer drag rotates the case directly, a fast release makes it coast, and a three-second idle
 * timer brings it back to its home angle. motionEpoch and lightingEpoch are bumped whenever motion
 * is replaced, so Completed callbacks of tweens that were replaced do nothing.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Outbreak.Launcher.Desktop.Compatibility;
using System;
using System.Collections.Generic;
using Vector = Avalonia.Vector;

namespace Outbreak.Launcher.Desktop.Controls;

public class GameCaseView : Control {
	/// <summary>
	/// Model units are half-extents: the outline spans x in ±CaseWidth and y in ±CaseHeight, and
	/// the ring depths run from +CaseDepth at the front to -CaseDepth at the back.
	/// </summary>
	private const double CaseWidth = 0.675;
	private const double CaseHeight = 0.95;
	private const double CaseDepth = 0.07;
	private const double CornerRadius = 0.07;
	private const double ArtWidth = 0.62;
	/// <summary>
	/// Y of the corner-arc centres, so the arcs reach exactly ±CaseHeight; with these values 0.95 -
	/// 0.07 = 0.88. It also bounds the cover quads and the spine strip vertically.
	/// </summary>
	private const double ArtHeight = CaseHeight - CornerRadius;
	/// <summary>
	/// The rings at ±SeamHalfWidth flank the z = 0 ring, which RingPoint pushes inward by SeamDepth
	/// on all but the spine side, forming a groove round the middle.
	/// </summary>
	private const double SeamHalfWidth = 0.006;
	private const double SeamDepth = 0.008;
	/// <summary>
	/// Notch on the +X edge: within |y| &lt; NotchHalfLength and |z| &lt; NotchHalfHeight the wall
	/// is pushed in by up to NotchDepth, eased in over NotchRamp at each end.
	/// </summary>
	private const double NotchHalfLength = 0.315;
	private const double NotchRamp = 0.015;
	private const double NotchDepth = 0.037;
	private const double NotchHalfHeight = 0.034;

	/// <summary>
	/// Linear RGB tint in 0..1 shared by every light, the floor pool and the glare.
	/// </summary>
	private static readonly Vector3 Ivory = new(0.9529412f, 0.9254902f, 0.8745098f);
	/// <summary>
	/// FieldOfView is applied across the raster width (see focal in RenderCase), so this is the
	/// tangent of 17 degrees.
	/// </summary>
	private static readonly double HalfFieldOfViewTan = Math.Tan(FieldOfView * Math.PI / 360);

	/// <summary>
	/// Pairs of (|z|, inward inset) for walls whose normal lies along X; Profile interpolates
	/// linearly between them, so the wall rounds off toward each face and reaches 0.045 at the
	/// face.
	/// </summary>
	private static readonly (double, double)[] SideProfile = [
		(0.0, 0.0), (0.040, 0.0), (0.051, 0.005), (0.059, 0.014), (0.065, 0.025), (0.0685, 0.035), (CaseDepth, 0.045)
	];

	/// <summary>
	/// Same form for the top and bottom ends, rounding off more deeply (0.06 at the face);
	/// RingPoint blends the two tables by |normal.Y|, so corner points get a mix.
	/// </summary>
	private static readonly (double, double)[] EndProfile = [
		(0.0, 0.0), (0.0154, 0.0009), (0.0228, 0.0026), (0.0321, 0.0056), (0.043, 0.0107), (0.0524, 0.0164), (0.0599, 0.022),
		(0.066, 0.0274), (0.0686, 0.0362), (CaseDepth, 0.06)
	];

	/// <summary>
	/// Fifteen z values from +CaseDepth down to -CaseDepth, one ring of outline points per value.
	/// </summary>
	private static readonly double[] RingDepths = BuildRingDepths();
	/// <summary>
	/// Rasterized copies of images in straight-alpha BGRA, kept per image instance so each one is
	/// read back from a render target only once.
	/// </summary>
	private readonly Dictionary<IImage, Texture> rasterTextures = [];
	private WriteableBitmap? raster;
	/// <summary>
	/// Per-pixel premultiplied colour and alpha in 0..1, plus a depth buffer of 1/(distance - z)
	/// where larger means nearer and 0 means empty; all are sized to the raster and cleared every
	/// frame.
	/// </summary>
	private float[] red = [], green = [], blue = [], alpha = [], depths = [];
	private const double FieldOfView = 34.0;
	private const double Ground = -0.97;

	/// <summary>
	/// Scratch layer for the projected shadow; only its bounding rectangle is cleared and read each
	/// frame.
	/// </summary>
	private float[] floorLayer = [];

	/// <summary>
	/// Cached blurred ellipse of spotlight light on the floor, scaled by the spotlight level when
	/// drawn.
	/// </summary>
	private float[] poolMask = [];

	/// <summary>
	/// Cached blurred ellipse of dark contact shadow under the case.
	/// </summary>
	private float[] contactMask = [];

	/// <summary>
	/// Raster size plus the projected floor centre and width; the two masks are rebuilt only when
	/// this tuple changes.
	/// </summary>
	private (int, int, float, float, float) floorKey;

	private void RenderCase(DrawingContext dc) {
		// Nothing is drawn at zero size, which also keeps the divisions below away from zero.
		if (Bounds.Width <= 0 || Bounds.Height <= 0) {
			return;
		}

		// Internal resolution follows the window height when a window is known, else 2.5 times the
		// control's own height.
		var fieldHeight = owner?.Bounds.Height is > 0 ? owner.Bounds.Height : Bounds.Height * 2.5;
		// Rasterizes at most about 720 pixels per window height: a 1440-pixel window gives scale
		// 0.5, a 400-pixel one gives 1.8, clamped to 1 (native), and the 0.15 floor takes over
		// above 4800.
		var scale = Math.Clamp(720.0 / Math.Max(1, fieldHeight), 0.15, 1);
		var width = Math.Max(1, (int) Math.Ceiling(Bounds.Width * scale));
		var height = Math.Max(1, (int) Math.Ceiling(Bounds.Height * scale));
		// Buffers are reallocated only when the raster size changes; the bitmap is premultiplied
		// BGRA to match how the buffers are packed below.
		if (raster is null || raster.PixelSize != new PixelSize(width, height)) {
			raster?.Dispose();
			raster = new(new(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
			red = new float[width * height];
			green = new float[red.Length];
			blue = new float[red.Length];
			alpha = new float[red.Length];
			depths = new float[red.Length];
		}

		// Every frame starts transparent with an empty depth buffer, since the floor is blended
		// over it and triangles depth-test against what is already drawn.
		Array.Clear(red);
		Array.Clear(green);
		Array.Clear(blue);
		Array.Clear(alpha);
		Array.Clear(depths);
		var distance = (float) CameraDistance(Bounds.Width, Bounds.Height);
		// Pixels per model unit at unit distance, derived from the horizontal field of view.
		var focal = (float) (width / (2 * HalfFieldOfViewTan));
		// The camera sits on +Z looking toward -Z, raised by 0.02; Project subtracts the same
		// 0.02, so the view axis passes through y = 0.02.
		var camera = new Vector3(0, 0.02f, distance);
		// With System.Numerics row vectors the left factor applies first: points are tilted about
		// X, then turned about Y, both angles in degrees.
		var rotation =
			Matrix4x4.CreateRotationX((float) (tilt * Math.PI / 180)) *
			Matrix4x4.CreateRotationY((float) (turn * Math.PI / 180));
		var spotlightAmount = (float) Math.Clamp(SpotlightLevel, 0, 1);

		// Perspective divide by the distance in front of the camera, with screen y growing
		// downward; the model origin lands 0.02·focal/distance pixels below the raster centre.
		Vector2 Project(Vector3 point) {
			var inverse = 1f / (distance - point.Z);
			return new(width / 2f + point.X * focal * inverse, height / 2f - (point.Y - 0.02f) * focal * inverse);
		}

		// The floor goes into the buffers first with zero depth, so any case triangle drawn later
		// passes the depth test and covers it.
		RenderFloor(rotation, spotlightAmount, width, height, Project);
		// The lamp hangs above and in front of the case; lampAxis points from the lamp toward the
		// origin.
		var lamp = new Vector3(0, 5, 4);
		var lampAxis = Vector3.Normalize(new Vector3(0, -5, -4));
		// Spot cone edges of 0.122 and 0.227 radians (7 and 13 degrees): full light inside the
		// inner cone, falling linearly in cosine to zero at the outer one.
		var innerCos = MathF.Cos(0.122173056f);
		var outerCos = MathF.Cos(0.22689281f);
		// Ambient and fill grow with the spotlight so an unselected case stays dim but readable,
		// while the lamp itself scales to zero when SpotlightLevel is 0.
		var ambient = Ivory * (0.11f + 0.26f * spotlightAmount);
		var fillColor = Ivory * (0.08f + 0.11f * spotlightAmount);
		var fillDirection = Vector3.Normalize(new Vector3(1, 0.4f, 2));
		var lampColor = Ivory * spotlightAmount;
		// Specular strength is the light colour scaled by 0.035/0.255, about 0.137.
		var materialSpecular = Ivory * (0.035f / 0.255f);
		// Half-vector between the lamp and camera directions seen from the origin; the glare's
		// position and strength follow how the case faces it.
		var halfway = Vector3.Normalize(Vector3.Normalize(lamp) + Vector3.Normalize(camera));
		// Case axes after rotation, used only to place the glare.
		var caseFront = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitZ, rotation));
		var caseRight = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitX, rotation));
		var caseUp = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, rotation));
		Vector3 TransformPoint(Point3D p) => Vector3.Transform(p.Vector, rotation);
		// Lights one vertex (Gouraud shading): a spot factor from the angle to lampAxis, Lambert
		// terms for fill and lamp clamped to 0..1, and for specular meshes a Blinn-Phong highlight
		// with exponent 48 from each light. The returned vertex carries the screen position,
		// 1/(distance - z) for depth testing and perspective-correct interpolation, and the UV.
		Vertex Lit(Vector3 point, Point uv, CaseMesh mesh, Vector3 normal) {
			var projected = Project(point);
			var viewer = Vector3.Normalize(camera - point);
			var lightDirection = Vector3.Normalize(lamp - point);
			var spot = Math.Clamp((Vector3.Dot(-lightDirection, lampAxis) - outerCos) / (innerCos - outerCos), 0f, 1f);
			var fill = Math.Max(0f, Vector3.Dot(normal, fillDirection));
			var diffuse = Math.Max(0f, Vector3.Dot(normal, lightDirection));
			var light = Vector3.Clamp(ambient + fillColor * fill + lampColor * (spot * diffuse), Vector3.Zero, Vector3.One);
			var specular = Vector3.Zero;
			if (mesh.Specular) {
				if (fill > 0) {
					specular += fillColor *
						MathF.Pow(Math.Max(0f, Vector3.Dot(normal, Vector3.Normalize(fillDirection + viewer))), 48);
				}

				if (diffuse > 0 && spot > 0) {
					specular += lampColor *
						(spot * MathF.Pow(Math.Max(0f, Vector3.Dot(normal, Vector3.Normalize(lightDirection + viewer))), 48));
				}

				// Specular is scaled by the material factor and clamped only after both lights
				// have added to it.
				specular = Vector3.Clamp(specular * materialSpecular, Vector3.Zero, Vector3.One);
			}

			return new(projected.X, projected.Y, 1f / (distance - point.Z), (float) uv.X, (float) uv.Y, light, specular);
		}

		// Meshes draw in list order; RefreshAppearance adds glare meshes last, which matters
		// because glare only brightens pixels that are already covered.
		foreach (var mesh in meshes) {
			var texture = mesh.Surface.Image is { } image ? ReadTexture(image) : null;
			var points = mesh.Positions.Select(TransformPoint).ToArray();
			float glareTilt = 0, glareLeft = 0, glareDown = 0;
			// glareTilt is the glare strength: the dot of the face normal with the half-vector,
			// raised to the 12th power and scaled by the spotlight. glareLeft and glareDown move
			// the spot away from UV 0.5 by 2.2 per unit of dot product as the case turns. The back
			// glare flips the sign because that face points the other way.
			if (mesh.Surface.Glare) {
				var sign = mesh.Surface.Back ? -1 : 1;
				glareTilt = MathF.Pow(MathF.Max(0, sign * Vector3.Dot(caseFront, halfway)), 12) * spotlightAmount;
				glareLeft = 0.5f + 2.2f * sign * Vector3.Dot(caseRight, halfway);
				glareDown = 0.5f - 2.2f * Vector3.Dot(caseUp, halfway);
				// A zero strength, from a face turned away or the spotlight being off, skips the
				// whole glare mesh.
				if (glareTilt <= 0) {
					continue;
				}
			}

			for (var i = 0; i < mesh.Indices.Length; i += 3) {
				var a = mesh.Indices[i];
				var b = mesh.Indices[i + 1];
				var c = mesh.Indices[i + 2];
				// Face normal from the winding; a zero-area triangle gives NaN after normalizing
				// and is skipped.
				var normal = Vector3.Normalize(Vector3.Cross(points[b] - points[a], points[c] - points[a]));
				if (!float.IsFinite(normal.X)) {
					continue;
				}

				var centroid = (points[a] + points[b] + points[c]) / 3;
				// True when the winding normal points away from the camera. Glare triangles are
				// then skipped; all other triangles are two-sided, with the normal flipped toward
				// the camera so lighting uses the side that is seen.
				var cameraFacing = Vector3.Dot(normal, camera - centroid) < 0;
				if (mesh.Surface.Glare && cameraFacing) {
					continue;
				}

				if (cameraFacing) {
					normal = -normal;
				}

				Triangle(Lit(points[a], mesh.Uv[a], mesh, normal), Lit(points[b], mesh.Uv[b], mesh, normal),
					Lit(points[c], mesh.Uv[c], mesh, normal), mesh.Surface, texture, width, height, glareLeft,
					glareDown, glareTilt);
			}
		}

		// Packs the float buffers into premultiplied BGRA: alpha is clamped to 0..1 and each
		// colour to 0..alpha so no channel exceeds alpha, then each is rounded to a byte. With
		// alpha in the top byte, a little-endian int lays its bytes out as B, G, R, A.
		using (var target = raster.Lock()) {
			var row = new int[width];
			for (var y = 0; y < height; y++) {
				for (var x = 0; x < width; x++) {
					var i = y * width + x;
					var a = Math.Clamp(alpha[i], 0, 1);
					row[x] = (int) (a * 255 + 0.5f) << 24
						| (int) (Math.Clamp(red[i], 0, a) * 255 + 0.5f) << 16
						| (int) (Math.Clamp(green[i], 0, a) * 255 + 0.5f) << 8
						| (int) (Math.Clamp(blue[i], 0, a) * 255 + 0.5f);
				}

				// Rows are copied one at a time because RowBytes may be larger than width·4.
				Marshal.Copy(row, 0, target.Address + y * target.RowBytes, width);
			}
		}

		dc.DrawImage(raster, new Rect(Bounds.Size));
	}

	/// <summary>
	/// Premultiplied source-over: the new premultiplied colour plus the existing value scaled by 1
	/// - a. Example: black at a = 0.4 over opaque white leaves 0.6 in each channel and alpha 1.
	/// </summary>
	private void Blend(int at, float r, float g, float b, float a) {
		red[at] = r + red[at] * (1 - a);
		green[at] = g + green[at] * (1 - a);
		blue[at] = b + blue[at] * (1 - a);
		alpha[at] = a + alpha[at] * (1 - a);
	}

	/// <summary>
	/// Draws any IImage at its size (rounded up, at least 1 pixel) into a render target, reads it
	/// back as straight-alpha BGRA ints row by row, and caches the result per image.
	/// </summary>
	private Texture ReadTexture(IImage image) {
		if (rasterTextures.TryGetValue(image, out var cached)) {
			return cached;
		}

		var width = Math.Max(1, (int) Math.Ceiling(image.Size.Width));
		var height = Math.Max(1, (int) Math.Ceiling(image.Size.Height));
		using RenderTargetBitmap source = new(new(width, height), new Vector(96, 96));
		using (var context = source.CreateDrawingContext()) {
			context.DrawImage(image, new Rect(0, 0, width, height));
		}

		using WriteableBitmap copy = new(new(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
		var pixels = new int[width * height];
		using (var target = copy.Lock()) {
			// Copying into the unpremultiplied bitmap gives colour bytes that are not scaled by
			// alpha, which Triangle reads directly.
			source.CopyPixels(target);
			for (var y = 0; y < height; y++) {
				Marshal.Copy(target.Address + y * target.RowBytes, pixels, y * width, width);
			}
		}

		var texture = new Texture(width, height, pixels);
		rasterTextures[image] = texture;
		return texture;
	}

	/// <summary>
	/// Fills one screen triangle with an edge-function rasterizer, testing pixel centres inside the
	/// clamped bounding box. Dividing each edge value by the signed area gives barycentric weights
	/// that are all non-negative inside for either winding. Depth, UV, light and specular are
	/// interpolated perspective-correctly by weighting with InvZ and dividing by the interpolated
	/// InvZ.
	/// </summary>
	private void Triangle(Vertex a, Vertex b, Vertex c, SceneSurface material, Texture? texture, int width, int height,
		float glareX, float glareY, float glareStrength) {
		float Edge(Vertex a, Vertex b, float x, float y) => (x - a.X) * (b.Y - a.Y) - (y - a.Y) * (b.X - a.X);
		var area = Edge(a, b, c.X, c.Y);
		// Degenerate or sub-pixel-thin triangles would divide by nearly zero.
		if (Math.Abs(area) < 1e-7f) {
			return;
		}

		var minX = Math.Clamp((int) Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))), 0, width - 1);
		var maxX = Math.Clamp((int) Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))), 0, width - 1);
		var minY = Math.Clamp((int) Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))), 0, height - 1);
		var maxY = Math.Clamp((int) Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))), 0, height - 1);
		// Aspect correction that keeps the glare spot round on the cover quad: the cover is
		// ArtWidth minus spineZ wide, 0.62 + 0.675 - 0.045 = 1.25, and 2·0.88 = 1.76 high, giving
		// about 0.71.
		var glareCurve = (float) ((ArtWidth + CaseWidth - Profile(SideProfile, CaseDepth)) / (2 * ArtHeight));
		for (var y = minY; y <= maxY; y++) {
			for (var x = minX; x <= maxX; x++) {
				var f = Edge(b, c, x + 0.5f, y + 0.5f) / area;
				var g = Edge(c, a, x + 0.5f, y + 0.5f) / area;
				var h = 1 - f - g;
				if (f < 0 || g < 0 || h < 0) {
					continue;
				}

				var depth = f * a.InvZ + g * b.InvZ + h * c.InvZ;
				var i = y * width + x;
				// Larger InvZ is nearer; an equal depth loses, so the first triangle drawn at a
				// given depth keeps the pixel.
				if (depth <= depths[i]) {
					continue;
				}

				var u = (f * a.U * a.InvZ + g * b.U * b.InvZ + h * c.U * c.InvZ) / depth;
				var v = (f * a.V * a.InvZ + g * b.V * b.InvZ + h * c.V * c.InvZ) / depth;
				// Glare adds ivory light to the pixel already there without touching alpha or
				// depth. The radial ramp falls from 210/255 at the centre to 150 at 0.3, 40 at
				// 0.65 and 0 at the rim (radius 0.24 in u), scaled by glareStrength; colours are
				// capped at alpha so they stay valid premultiplied values.
				if (material.Glare) {
					var dx = (u - glareX) / 0.24f;
					var dy = (v - glareY) / (0.24f * glareCurve);
					var glare = MathF.Sqrt(dx * dx + dy * dy);
					if (glare >= 1) {
						continue;
					}

					var amount = (glare < 0.3f ? 210f + -60f * glare / 0.3f
						: glare < 0.65f ? 150f + -110f * (glare - 0.3f) / 0.35f : 40f * (1 - glare) / 0.35f) / 255 * glareStrength;
					red[i] = Math.Min(alpha[i], red[i] + Ivory.X * amount);
					green[i] = Math.Min(alpha[i], green[i] + Ivory.Y * amount);
					blue[i] = Math.Min(alpha[i], blue[i] + Ivory.Z * amount);
					continue;
				}

				var light = (f * a.Light * a.InvZ + g * b.Light * b.InvZ + h * c.Light * c.InvZ) / depth;
				var specular = (f * a.Specular * a.InvZ + g * b.Specular * b.InvZ + h * c.Specular * c.InvZ) / depth;
				var tr = material.Color.R / 255f;
				var tg = material.Color.G / 255f;
				var tb = material.Color.B / 255f;
				// Texture lookup is nearest-neighbour with clamped coordinates; the material
				// colour is used only when there is no texture.
				if (texture is not null) {
					var tx = Math.Clamp((int) (u * texture.Width), 0, texture.Width - 1);
					var ty = Math.Clamp((int) (v * texture.Height), 0, texture.Height - 1);
					var pixel = texture.Pixels[ty * texture.Width + tx];
					tr = ((pixel >> 16) & 0xFF) / 255f;
					tg = ((pixel >> 8) & 0xFF) / 255f;
					tb = (pixel & 0xFF) / 255f;
				}

				// Opaque write: the colour replaces whatever was there and the depth buffer is
				// updated.
				red[i] = Math.Clamp(tr * light.X + specular.X, 0, 1);
				green[i] = Math.Clamp(tg * light.Y + specular.Y, 0, 1);
				blue[i] = Math.Clamp(tb * light.Z + specular.Z, 0, 1);
				alpha[i] = 1;
				depths[i] = depth;
			}
		}
	}

	/// <summary>
	/// Draws floor lighting into the buffers before the case. A cached light pool is scaled by
	/// level, and a cached contact shadow stays at 45% strength when the spotlight is off. Only
	/// when level &gt; 0 is the case's shadow cast from the lamp onto the plane y = Ground.
	/// </summary>
	private void RenderFloor(Matrix4x4 rotation, float level, int width, int height, Func<Vector3, Vector2> project) {
		// Raster pixels per device-independent pixel, so blur sizes stay constant on screen
		// whatever the render scale.
		var deviceScale = width / Math.Max(1, Bounds.Width);
		var floorCenter = project(new(0, (float) Ground, 0));
		// Screen width of the span -CaseWidth..CaseWidth at the floor plane, used to size the
		// ellipses.
		var fieldScale = project(new((float) CaseWidth, (float) Ground, 0)).X -
			project(new(-(float) CaseWidth, (float) Ground, 0)).X;
		var key = (width, height, floorCenter.X, floorCenter.Y, fieldScale);
		// The masks depend only on these values, not on rotation or level, so they are rebuilt
		// only when the raster size or the projected floor changes.
		if (key != floorKey || poolMask.Length != width * height) {
			floorKey = key;
			poolMask = new float[width * height];
			contactMask = new float[width * height];
			floorLayer = new float[width * height];
			Ellipse(poolMask, width, height, floorCenter, fieldScale * 1.1f, fieldScale * 0.25f, 72 / 255f,
				(float) (10 * deviceScale));
			// The contact shadow's vertical radius is half of the larger of 10 DIPs and
			// 0.18·fieldScale, so it stays visible when the case is small.
			Ellipse(contactMask, width, height, floorCenter, fieldScale * 0.55f, Math.Max(10 * (float) deviceScale, fieldScale * 0.18f) / 2,
				240 / 255f, (float) (8 * deviceScale));
		}

		if (level > 0) {
			for (var i = 0; i < poolMask.Length; i++) {
				var amount = poolMask[i] * level;
				if (amount > 0) {
					Blend(i, Ivory.X * amount, Ivory.Y * amount, Ivory.Z * amount, amount);
				}
			}
		}

		// Contact shadow strength is 0.45 with the spotlight off, rising to 1.0 at full level.
		var contactAmount = 0.45f + 0.55f * level;
		for (var i = 0; i < contactMask.Length; i++) {
			if (contactMask[i] > 0) {
				Blend(i, 0, 0, 0, contactMask[i] * contactAmount);
			}
		}

		if (level <= 0) {
			return;
		}

		var lamp = new Vector3(0, 5, 4);
		// Eight corners of the case's bounding box, rotated like the case and each projected from
		// the lamp onto the floor; amount is where the ray from the lamp through the corner meets
		// y = Ground. Example: a corner at y = 0 gives (-0.97 - 5) / (0 - 5) = 1.194. The points
		// are sorted by x, then y, for the hull.
		var corners = new[] { -(float) CaseWidth, (float) CaseWidth }
			.SelectMany(x => new[] { -(float) CaseHeight, (float) CaseHeight }, (x, y) => new { x, y })
			.SelectMany(a => new[] { -(float) CaseDepth, (float) CaseDepth },
				(a, z) => Vector3.Transform(new Vector3(a.x, a.y, z), rotation))
			.ToArray()
			.Select(point => {
				var amount = (float) ((Ground - lamp.Y) / (point.Y - lamp.Y));
				return project(lamp + (point - lamp) * amount);
			})
			.OrderBy(p => p.X).ThenBy(p => p.Y).ToArray();
		// Twice the signed area of triangle abc; its sign tells on which side of ab the point c
		// lies.
		float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
		// Monotone-chain convex hull: the forward pass builds one chain and the reverse pass the
		// other, popping points that do not make a strict turn, so collinear points are dropped.
		var hull = new List<Vector2>();
		foreach (var point in corners) {
			while (hull.Count >= 2 && Cross(hull[^2], hull[^1], point) <= 0) {
				hull.RemoveAt(hull.Count - 1);
			}

			hull.Add(point);
		}

		var lower = hull.Count;
		foreach (var point in corners.Reverse().Skip(1)) {
			while (hull.Count > lower && Cross(hull[^2], hull[^1], point) <= 0) {
				hull.RemoveAt(hull.Count - 1);
			}

			hull.Add(point);
		}

		// The reverse pass ends on the first point again, so that duplicate is removed.
		if (hull.Count > 1) {
			hull.RemoveAt(hull.Count - 1);
		}

		// Corners that collapse to a line or a point cast no shadow.
		if (hull.Count < 3) {
			return;
		}

		// The shadow is blurred by 5 DIPs; the work rectangle gets twice that margin so the blur
		// has room to spread.
		var halo = (float) (5 * deviceScale);
		var minY = hull.Min(p => p.Y);
		var maxY = hull.Max(p => p.Y);
		var minX = hull.Min(p => p.X);
		var maxX = hull.Max(p => p.X);
		var left = Math.Clamp((int) (minX - halo * 2) - 1, 0, width - 1);
		var right = Math.Clamp((int) (maxX + halo * 2) + 1, 0, width - 1);
		var top = Math.Clamp((int) (minY - halo * 2) - 1, 0, height - 1);
		var bottom = Math.Clamp((int) (maxY + halo * 2) + 1, 0, height - 1);
		var layer = floorLayer;
		for (var y = top; y <= bottom; y++) {
			Array.Clear(layer, y * width + left, right - left + 1);
		}

		// A pixel centre is inside when it lies on the same side of every hull edge; either side
		// is accepted, so the test does not depend on the hull's winding.
		for (var y = Math.Max(0, (int) minY); y <= Math.Min(height - 1, (int) Math.Ceiling(maxY)); y++) {
			for (var x = Math.Max(0, (int) minX); x <= Math.Min(width - 1, (int) Math.Ceiling(maxX)); x++) {
				var point = new Vector2(x + 0.5f, y + 0.5f);
				var inside = true;
				for (var i = 0; i < hull.Count && inside; i++) {
					inside = Cross(hull[i], hull[(i + 1) % hull.Count], point) >= 0;
				}

				if (!inside) {
					inside = true;
					for (var i = 0; i < hull.Count && inside; i++) {
						inside = Cross(hull[i], hull[(i + 1) % hull.Count], point) <= 0;
					}
				}

				if (inside) {
					// Shadow darkness grows linearly toward the bottom of the hull, from 0 at minY
					// to 190/255 at maxY.
					layer[y * width + x] = 190 / 255f * (maxY > minY ? (point.Y - minY) / (maxY - minY) : 1);
				}
			}
		}

		Blur(layer, width, height, halo, left, top, right, bottom);
		for (var y = top; y <= bottom; y++) {
			for (var x = left; x <= right; x++) {
				var i = y * width + x;
				if (layer[i] > 0) {
					Blend(i, 0, 0, 0, Math.Clamp(layer[i] * level, 0, 1));
				}
			}
		}
	}

	/// <summary>
	/// Fills an elliptical cone into layer, with peak at the centre falling linearly to zero at the
	/// rim, then blurs a rectangle extended by the blur radius on each side. Example: a pixel
	/// halfway to the rim gets peak/2 before blurring.
	/// </summary>
	private void Ellipse(float[] layer, int width, int height, Vector2 center, float radiusX, float radiusY, float peak,
		float blur) {
		var left = Math.Max(0, (int) (center.X - radiusX - blur));
		var right = Math.Min(width - 1, (int) (center.X + radiusX + blur));
		var top = Math.Max(0, (int) (center.Y - radiusY - blur));
		var bottom = Math.Min(height - 1, (int) (center.Y + radiusY + blur));
		for (var y = top; y <= bottom; y++) {
			for (var x = left; x <= right; x++) {
				var dx = (x + 0.5f - center.X) / radiusX;
				var dy = (y + 0.5f - center.Y) / radiusY;
				var distance = MathF.Sqrt(dx * dx + dy * dy);
				if (distance < 1) {
					layer[y * width + x] = peak * (1 - distance);
				}
			}
		}

		Blur(layer, width, height, blur, Math.Max(0, left - (int) blur), Math.Max(0, top - (int) blur),
			Math.Min(width - 1, right + (int) blur), Math.Min(height - 1, bottom + (int) blur));
	}

	/// <summary>
	/// Approximates a Gaussian with sigma = radius/3 by three passes of a horizontal and a vertical
	/// box blur, restricted to the rectangle x0..x1, y0..y1. Samples outside the rectangle count as
	/// zero while the divisor stays the full window, so values fade near its edges.
	/// </summary>
	private static void Blur(float[] layer, int width, int height, float radius, int x0, int y0, int x1, int y1) {
		if (radius < 0.5f) {
			return;
		}

		var sigma = radius / 3d;
		// Box half-width from the three-box width sqrt(12σ²/3 + 1), halved with integer division.
		// Example: radius 10 gives σ ≈ 3.33 and width √45.4 ≈ 6.7, rounded to 7, so half is 3 and
		// the window is 7 pixels.
		var half = Math.Max(1, (int) Math.Round(Math.Sqrt(12 * sigma * sigma / 3 + 1))) / 2;
		var columns = x1 - x0 + 1;
		var rows = y1 - y0 + 1;
		if (columns <= 0 || rows <= 0) {
			return;
		}

		var scratch = new float[Math.Max(columns, rows)];
		var factor = 1f / (half + half + 1);
		// Running sum: each step adds the sample entering the window and subtracts the one leaving
		// it, so cost does not grow with the radius. Results go to scratch first because later
		// window positions still read the unblurred values of the same row or column.
		for (var pass = 0; pass < 3; pass++) {
			for (var y = y0; y <= y1; y++) {
				var sum = 0f;
				for (var x = x0 - half; x <= x1 + half; x++) {
					var add = x + half;
					var subtract = x - half - 1;
					if (add >= x0 && add <= x1) {
						sum += layer[y * width + add];
					}

					if (subtract >= x0 && subtract <= x1) {
						sum -= layer[y * width + subtract];
					}

					if (x >= x0 && x <= x1) {
						scratch[x - x0] = sum * factor;
					}
				}

				Array.Copy(scratch, 0, layer, y * width + x0, columns);
			}

			for (var x = x0; x <= x1; x++) {
				var sum = 0f;
				for (var y = y0 - half; y <= y1 + half; y++) {
					var add = y + half;
					var subtract = y - half - 1;
					if (add >= y0 && add <= y1) {
						sum += layer[add * width + x];
					}

					if (subtract >= y0 && subtract <= y1) {
						sum -= layer[subtract * width + x];
					}

					if (y >= y0 && y <= y1) {
						scratch[y - y0] = sum * factor;
					}
				}

				for (var y = y0; y <= y1; y++) {
					layer[y * width + x] = scratch[y - y0];
				}
			}
		}
	}

	/// <summary>
	/// Rebuilds every mesh from scratch; it runs whenever covers, availability, enablement or
	/// edition change, and invalidates the view afterwards.
	/// </summary>
	private void RefreshAppearance() {
		var available = IsAvailable && IsEnabled;
		// Unavailable or disabled cases draw at 58% opacity, and availability is also passed on to
		// the artwork surfaces.
		Opacity = available ? 1 : 0.58;
		meshes.Clear();
		var cardboard = Surface(Palette.SoftBlack);
		var artwork = Surface(Palette.SoftBlackRaised);
		var outline = Outline();
		var points = outline.Count;
		var normals = new UnitVector[points];
		// Normal of the edge a→b, its direction rotated by -90 degrees; for this counter-clockwise
		// outline (y up) it points outward.
		UnitVector Normal(Point a, Point b) {
			UnitVector normal = new(b.Y - a.Y, a.X - b.X);
			normal.Normalize();
			return normal;
		}

		// Vertex normal is the normalized sum of the two adjacent edge normals, so insets at a
		// joint follow the bisector.
		for (var i = 0; i < points; i++) {
			UnitVector normal = Normal(outline[(i + points - 1) % points], outline[i]) +
				Normal(outline[i], outline[(i + 1) % points]);
			normal.Normalize();
			normals[i] = normal;
		}

		var front = new MeshBuilder();
		var back = new MeshBuilder();
		var sides = new MeshBuilder();
		// True for points on the spine side: the left flat edge and the left corner arcs.
		bool EdgeEnd(int i) => outline[i].X <= -(CaseWidth - CornerRadius) + 1e-9;
		// Spine UV: u runs with depth from back (0) to front (1), and v from the top (0) to the
		// bottom (1) of the flat edge.
		Point Uv(int i, double z) => new((z + CaseDepth) / (2 * CaseDepth), (ArtHeight - outline[i].Y) / (2 * ArtHeight));
		// Pushes outline point i inward along its vertex normal by the blended profile inset at
		// depth z, plus the seam groove at z = 0 (except on the spine side) and the notch on the
		// +X edge. Example: at the middle of the notch (y = 0, z = 0) the ramp is 1 and the extra
		// depth is the full 0.037.
		Point3D RingPoint(int i, double z) {
			var p = outline[i];
			var side = Profile(SideProfile, z);
			var end = Profile(EndProfile, z);
			var depth = side + (end - side) * Math.Abs(normals[i].Y);
			if (Math.Abs(z) < 1e-9 && !EdgeEnd(i)) {
				depth += SeamDepth;
			}

			if (p.X >= CaseWidth - 1e-9 && Math.Abs(z) < NotchHalfHeight) {
				var ramp = Math.Clamp((NotchHalfLength - Math.Abs(p.Y)) / NotchRamp, 0, 1);
				// The notch is elliptical across z and eased along y with smoothstep 3r² - 2r³
				// over the last NotchRamp of its length.
				depth += NotchDepth * Math.Sqrt(1 - z * z / (NotchHalfHeight * NotchHalfHeight)) * ramp * ramp * (3 - 2 * ramp);
			}

			return new(p.X - normals[i].X * depth, p.Y - normals[i].Y * depth, z);
		}

		Point3D Front(int i) => RingPoint(i, CaseDepth);
		Point3D Back(int i) => RingPoint(i, -CaseDepth);

		// Sweeps every outline edge between neighbouring rings, giving 14 bands of 27 quads.
		for (var i = 0; i + 1 < RingDepths.Length; i++) {
			var z0 = RingDepths[i];
			var z1 = RingDepths[i + 1];
			// The two bands touching the z = 0 seam go to the builder drawn as cardboard; the rest
			// go to the one drawn in the raised artwork colour.
			var bridge = Math.Abs(z0) < 1e-9 || Math.Abs(z1) < 1e-9;
			for (var edge = 0; edge < points; edge++) {
				var next = (edge + 1) % points;
				Point3D a0 = RingPoint(edge, z0), a1 = RingPoint(edge, z1), b1 = RingPoint(next, z1), b0 = RingPoint(next, z0);
				// Only the flat left edge, whose two ends both have |y| ≤ ArtHeight, becomes the
				// textured spine; the left corner arcs stay plain.
				if (EdgeEnd(edge) && EdgeEnd(next)) {
					var point = outline[edge];
					if (Math.Abs(point.Y) <= ArtHeight + 1e-9) {
						point = outline[next];
						if (Math.Abs(point.Y) <= ArtHeight + 1e-9) {
							sides.Quad(a0, a1, b1, b0, Uv(edge, z0), Uv(edge, z1), Uv(next, z1), Uv(next, z0));
							continue;
						}
					}
				}

				var builder = bridge ? back : front;
				builder.Quad(a0, a1, b1, b0);
			}
		}

		// Flat caps close the front and the back at ±CaseDepth.
		Cap(Enumerable.Range(0, points).Select(Front).ToList(), cardboard);
		Cap(Enumerable.Range(0, points).Select(Back).ToList(), cardboard);
		front.Add(this, artwork);
		back.Add(this, cardboard);
		// The spine strip is textured with SpineCover or its generated placeholder.
		sides.Add(this, Artwork(SpineCover, available, true));
		// X of the inner edge of the spine rounding on the front face; the covers run from there
		// to ArtWidth.
		var spineZ = -CaseWidth + Profile(SideProfile, CaseDepth);
		// Cover quads sit 0.0005 off the caps so they win the depth test; the back cover runs from
		// ArtWidth to spineZ so its image is not mirrored when seen from behind.
		Face(new Point3D(spineZ, -ArtHeight, CaseDepth + 0.0005), new Point3D(ArtWidth, -ArtHeight, CaseDepth + 0.0005),
			new Point3D(ArtWidth, ArtHeight, CaseDepth + 0.0005), new Point3D(spineZ, ArtHeight, CaseDepth + 0.0005),
			Artwork(Cover, available));
		Face(new Point3D(ArtWidth, -ArtHeight, -CaseDepth - 0.0005), new Point3D(spineZ, -ArtHeight, -CaseDepth - 0.0005),
			new Point3D(spineZ, ArtHeight, -CaseDepth - 0.0005), new Point3D(ArtWidth, ArtHeight, -CaseDepth - 0.0005),
			Artwork(BackCover, available));
		// Glare quads sit 0.001 off, in front of the covers, and are added last so they brighten
		// cover pixels that are already drawn.
		Glare(new Point3D(spineZ, -ArtHeight, CaseDepth + 0.001), new Point3D(ArtWidth, -ArtHeight, CaseDepth + 0.001),
			new Point3D(ArtWidth, ArtHeight, CaseDepth + 0.001), new Point3D(spineZ, ArtHeight, CaseDepth + 0.001), frontGlare);
		Glare(new Point3D(ArtWidth, -ArtHeight, -CaseDepth - 0.001), new Point3D(spineZ, -ArtHeight, -CaseDepth - 0.001),
			new Point3D(spineZ, ArtHeight, -CaseDepth - 0.001), new Point3D(ArtWidth, ArtHeight, -CaseDepth - 0.001), backGlare);
		InvalidateVisual();
	}

	/// <summary>
	/// Piecewise-linear lookup by |z|, so front and back are symmetric; values past the last key
	/// return the last inset. Example with SideProfile: z = 0.045 lies between 0.040 and 0.051,
	/// giving 0.005·5/11 ≈ 0.0023.
	/// </summary>
	private static double Profile((double, double)[] profile, double z) {
		z = Math.Abs(z);
		for (var i = 1; i < profile.Length; i++) {
			if (z <= profile[i].Item1) {
				return profile[i - 1].Item2 + (profile[i].Item2 - profile[i - 1].Item2) * (z - profile[i - 1].Item1) /
					(profile[i].Item1 - profile[i - 1].Item1);
			}
		}

		return profile[^1].Item2;
	}

	/// <summary>
	/// Mirrors the half list about zero: 0.07, 0.066, …, 0.006, 0, -0.006, …, -0.07.
	/// </summary>
	private static double[] BuildRingDepths() {
		double[] half = [SeamHalfWidth, 0.022, 0.034, 0.046, 0.059, 0.066, CaseDepth];
		return half.Reverse().Append(0).Concat(half.Select(z => -z)).ToArray();
	}

	/// <summary>
	/// Counter-clockwise outline with y up: four quarter arcs of five points each, 22.5 degrees
	/// apart, starting at the upper right. Seven points on the +X edge follow, bottom to top, and
	/// give the notch its shape, for 27 points in all.
	/// </summary>
	private static List<Point> Outline() {
		var points = new List<Point>();
		(double X, double Y, double Start)[] corners = [
			(CaseWidth - CornerRadius, ArtHeight, 0), (-CaseWidth + CornerRadius, ArtHeight, 90),
			(-CaseWidth + CornerRadius, -ArtHeight, 180), (CaseWidth - CornerRadius, -ArtHeight, 270)
		];
		foreach (var (x, y, start) in corners) {
			for (var step = 0; step <= 4; step++) {
				var angle = (start + 90.0 * step / 4) * Math.PI / 180;
				points.Add(new Point(x + CornerRadius * Math.Cos(angle), y + CornerRadius * Math.Sin(angle)));
			}
		}

		foreach (var y in new[] { -NotchHalfLength, -0.30, -0.15, 0, 0.15, 0.30, NotchHalfLength }) {
			points.Add(new(CaseWidth, y));
		}

		return points;
	}

	/// <summary>
	/// Triangle fan from the ring's centre (0, 0, z); the winding is reversed for the back cap so
	/// both caps wind the same way when seen from outside.
	/// </summary>
	private void Cap(List<Point3D> ring, SceneSurface brush) {
		var z = ring[0].Z;
		var builder = new MeshBuilder();
		var center = new Point3D(0, 0, z);
		for (var i = 0; i < ring.Count; i++) {
			var a = ring[i];
			var b = ring[(i + 1) % ring.Count];
			if (z > 0) {
				builder.Triangle(center, a, b);
			} else {
				builder.Triangle(center, b, a);
			}
		}

		builder.Add(this, brush);
	}

	/// <summary>
	/// Copies the builder lists into arrays for a new CaseMesh.
	/// </summary>
	private void Mesh(List<Point3D> positions, List<Point> uv, List<int> indices, SceneSurface brush, bool specular = true) =>
		meshes.Add(new(positions.ToArray(), uv.ToArray(), indices.ToArray(), brush, specular));

	/// <summary>
	/// The UVs put the image's top edge on c–d and its left edge on a–d.
	/// </summary>
	private void Face(Point3D a, Point3D b, Point3D c, Point3D d, SceneSurface brush, bool specular = true) => Mesh(
		new() { a, b, c, d }, new() { new(0, 1), new(1, 1), new(1, 0), new(0, 0) }, [0, 1, 2, 0, 2, 3], brush, specular);

	private void Glare(Point3D a, Point3D b, Point3D c, Point3D d, SceneSurface brush) => Face(a, b, c, d, brush);

	public int Edition { get => GetValue(EditionProperty); set => SetValue(EditionProperty, value); }
	public bool IsAvailable { get => GetValue(IsAvailableProperty); set => SetValue(IsAvailableProperty, value); }
	public bool IsSelected { get => GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }

	/// <summary>
	/// Set only by this class, from the spotlight tweens; OnPropertyChanged redraws on every
	/// change.
	/// </summary>
	public double SpotlightLevel {
		get => GetValue(SpotlightLevelProperty);
		private set => SetValue(SpotlightLevelProperty, value);
	}

	public IImage? Cover { get => GetValue(CoverProperty); set => SetValue(CoverProperty, value); }
	public IImage? BackCover { get => GetValue(BackCoverProperty); set => SetValue(BackCoverProperty, value); }
	public IImage? SpineCover { get => GetValue(SpineCoverProperty); set => SetValue(SpineCoverProperty, value); }

	/// <summary>
	/// InvZ is 1/(distance - z) in view space; U, V, Light and Specular are interpolated with it.
	/// </summary>
	private readonly record struct Vertex(float X, float Y, float InvZ, float U, float V, Vector3 Light, Vector3 Specular);

	private sealed record Texture(int Width, int Height, int[] Pixels);

	/// <summary>
	/// Fires three seconds after a manual rotation ends, to bring the case back home.
	/// </summary>
	private readonly DispatcherTimer idleReturnTimer = new() { Interval = TimeSpan.FromMilliseconds(3000) };
	/// <summary>
	/// Frame clock of about 60 Hz at render priority; it runs only while some tween is active.
	/// </summary>
	private readonly DispatcherTimer frames = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16.66) };
	/// <summary>
	/// Angles in degrees; a tilt of -5 is the resting pitch.
	/// </summary>
	private double turn, tilt = -5;
	private Window? owner;
	/// <summary>
	/// held pauses all motion; animated marks the idle sway as running; manuallyRotated is set by a
	/// drag and cleared on the return home; returning and coasting mark those tweens.
	/// </summary>
	private bool held, animated, dragging, manuallyRotated, returning, coasting;
	/// <summary>
	/// Incremented to make pending Completed callbacks of replaced tweens do nothing.
	/// </summary>
	private int motionEpoch, lightingEpoch;
	private Point dragOrigin, lastDragPoint;
	private double dragYaw, dragPitch;
	private long lastDragStamp;
	private Vector dragVelocity;
	private Tween? turnMotion, tiltMotion, lightMotion;
	/// <summary>
	/// Resting yaw in degrees for each edition.
	/// </summary>
	private double Home => Edition == 2 ? 18 : 26;

	/// <summary>
	/// Distance at which a sphere of radius 1.169 just fits the narrower of the two view
	/// half-angles, with an 8% margin, so the rotated case stays in frame. The second angle is the
	/// half-angle across the height, because focal is measured across the width.
	/// </summary>
	private double CameraDistance(double width, double height) {
		var halfFov = FieldOfView * Math.PI / 360;
		var horizontalHalfFov = Math.Atan(Math.Tan(halfFov) * height / width);
		return 1.169 / Math.Sin(Math.Min(halfFov, horizontalHalfFov)) * 1.08;
	}

	public static readonly StyledProperty<int> EditionProperty =
		AvaloniaProperty.Register<GameCaseView, int>(nameof(Edition), 1);

	public static readonly StyledProperty<bool> IsAvailableProperty =
		AvaloniaProperty.Register<GameCaseView, bool>(nameof(IsAvailable));

	public static readonly StyledProperty<bool> IsSelectedProperty =
		AvaloniaProperty.Register<GameCaseView, bool>(nameof(IsSelected));

	public static readonly StyledProperty<double> SpotlightLevelProperty =
		AvaloniaProperty.Register<GameCaseView, double>(nameof(SpotlightLevel));

	public static readonly StyledProperty<IImage?> CoverProperty =
		AvaloniaProperty.Register<GameCaseView, IImage?>(nameof(Cover));

	public static readonly StyledProperty<IImage?> BackCoverProperty =
		AvaloniaProperty.Register<GameCaseView, IImage?>(nameof(BackCover));

	public static readonly StyledProperty<IImage?> SpineCoverProperty =
		AvaloniaProperty.Register<GameCaseView, IImage?>(nameof(SpineCover));

	/// <summary>
	/// Events are wired before RefreshAppearance builds the first meshes; turn starts at Home.
	/// </summary>
	public GameCaseView() {
		frames.Tick += FrameTick;
		idleReturnTimer.Tick += IdleReturnTick;
		AttachedToVisualTree += AttachedToTree;
		DetachedFromVisualTree += DetachedFromTree;
		PointerPressed += BeginDrag;
		PointerMoved += Drag;
		PointerReleased += EndDrag;
		PointerCaptureLost += CaptureLost;
		turn = Home;
		RefreshAppearance();
	}

	private void FrameTick(object? sender, EventArgs e) {
		Step();
	}

	/// <summary>
	/// The owning window supplies the height used for the render scale, its minimized state for
	/// Visible, and deactivation to end drags.
	/// </summary>
	private void AttachedToTree(object? sender, VisualTreeAttachmentEventArgs e) {
		owner = TopLevel.GetTopLevel(this) as Window;
		if (owner is not null) {
			owner.PropertyChanged += OwnerChanged;
			owner.Deactivated += WindowDeactivated;
		}

		UpdateLighting();
		UpdateMotion();
	}

	/// <summary>
	/// Unhooks the window, ends any drag, resets the spotlight and clears the turn and tilt tweens.
	/// </summary>
	private void DetachedFromTree(object? sender, VisualTreeAttachmentEventArgs e) {
		if (owner is not null) {
			owner.PropertyChanged -= OwnerChanged;
			owner.Deactivated -= WindowDeactivated;
		}

		CancelDrag(null);
		owner = null;
		idleReturnTimer.Stop();
		UpdateSpotlightMotion();
		StopMotion();
	}

	/// <summary>
	/// Losing capture mid-drag ends the drag and resumes the resting behaviour.
	/// </summary>
	private void CaptureLost(object? sender, PointerCaptureLostEventArgs e) {
		if (dragging) {
			CancelDrag(null);
			UpdateMotion();
		}
	}

	private void IdleReturnTick(object? sender, EventArgs e) {
		ReturnToIdle();
	}

	/// <summary>
	/// Appearance changes rebuild the meshes, and an edition change also resets turn to the new
	/// Home; visibility and enablement changes restart or stop both animations.
	/// </summary>
	protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
		base.OnPropertyChanged(change);
		if (change.Property == CoverProperty || change.Property == BackCoverProperty ||
			change.Property == SpineCoverProperty || change.Property == IsAvailableProperty || change.Property == EditionProperty) {
			RefreshAppearance();
		}

		if (change.Property == EditionProperty) {
			turn = Home;
		}

		if (change.Property == IsEnabledProperty || change.Property == IsEffectivelyEnabledProperty) {
			UpdateSpotlightMotion();
			RefreshAppearance();
		}

		if (change.Property == IsSelectedProperty) {
			UpdateLighting();
		}

		if (change.Property == IsVisibleProperty) {
			UpdateSpotlightMotion();
			UpdateMotion();
		}

		if (change.Property == SpotlightLevelProperty) {
			InvalidateVisual();
		}
	}

	private void OwnerChanged(object? sender, AvaloniaPropertyChangedEventArgs e) {
		if (e.Property == Window.WindowStateProperty) {
			UpdateSpotlightMotion();
			UpdateMotion();
		}

		// A window resize changes the render scale in RenderCase, so the view redraws.
		if (e.Property == BoundsProperty) {
			InvalidateVisual();
		}
	}

	private void WindowDeactivated(object? sender, EventArgs e) {
		CancelDrag(null);
		UpdateMotion();
	}

	/// <summary>
	/// Pauses or resumes all animation; while held, the spotlight snaps to its target and the turn
	/// and tilt tweens are stopped.
	/// </summary>
	internal void Hold(bool value) {
		if (held == value) {
			return;
		}

		held = value;
		UpdateSpotlightMotion();
		UpdateMotion();
	}

	private void UpdateLighting() => UpdateSpotlightMotion();

	/// <summary>
	/// SpotlightLevel first snaps to its target (1 when selected, else 0) and stays there when
	/// held, hidden or animations are off. Otherwise a tween starts from the previous level: a 220
	/// ms fade to 0, or a 280 ms rise to 1 followed by an endless 12-second flicker at 30 frames
	/// per second. Animate samples at once, so the snapped value is replaced in the same call.
	/// lightingEpoch keeps an outdated rise from installing the flicker.
	/// </summary>
	private void UpdateSpotlightMotion() {
		var epoch = ++lightingEpoch;
		var current = SpotlightLevel;
		lightMotion = null;
		SpotlightLevel = IsSelected ? 1 : 0;
		if (held || !Visible || !SystemParameters.ClientAreaAnimation) {
			return;
		}

		if (!IsSelected) {
			lightMotion = new() { From = current, To = 0, Duration = TimeSpan.FromMilliseconds(220) };
			Animate();
			return;
		}

		var flicker = new Tween {
			From = 1, To = 1, Duration = TimeSpan.FromSeconds(12), Forever = true, Frames = Flicker, FrameRate = 30
		};
		lightMotion = new() {
			From = current, To = 1, Duration = TimeSpan.FromMilliseconds(280), Completed = () => {
				if (lightingEpoch != epoch) {
					return;
				}

				flicker.Started = Stopwatch.GetTimestamp();
				lightMotion = flicker;
			}
		};
		Animate();
	}

	/// <summary>
	/// (seconds, level) keyframes over one 12-second flicker cycle; the lamp mostly stays at 1 with
	/// short dips.
	/// </summary>
	private static readonly (double, double)[] FlickerFrames = [
		(0, 1), (1.400, 1), (1.460, 0.24), (1.520, 1), (1.610, 0.38), (1.670, 0.96), (1.800, 0.22), (1.880, 1), (4.200, 1),
		(4.270, 0.30), (4.340, 1), (4.440, 0.45), (4.520, 1), (7.100, 1), (7.170, 0.22), (7.270, 0.22), (7.340, 1), (7.440, 0.36),
		(7.510, 0.98), (7.640, 0.25), (7.720, 1), (10.100, 1), (10.230, 0.50), (10.480, 1), (12, 1)
	];

	/// <summary>
	/// Linear interpolation between keyframes. Example: at 1.49 s, between (1.46, 0.24) and (1.52,
	/// 1), the level is 0.24 + 0.76·0.5 = 0.62.
	/// </summary>
	private static double Flicker(double time) {
		for (var i = 1; i < FlickerFrames.Length; i++) {
			if (time <= FlickerFrames[i].Item1) {
				return FlickerFrames[i - 1].Item2 + (FlickerFrames[i].Item2 - FlickerFrames[i - 1].Item2) * (time - FlickerFrames[i - 1].Item1) /
					(FlickerFrames[i].Item1 - FlickerFrames[i - 1].Item1);
			}
		}

		return 1;
	}

	/// <summary>
	/// Starts the frame timer if it is idle and applies the first sample immediately.
	/// </summary>
	private void Animate() {
		if (!frames.IsEnabled) {
			frames.Start();
		}

		Step();
	}

	/// <summary>
	/// Samples each active tween once per tick. A finished tween is cleared before its Completed
	/// runs, so Completed may install a new tween (the flicker) or clear others. The timer stops
	/// when nothing is left, or when the view is not Visible, in which case RefreshVisibility
	/// reacts to the change.
	/// </summary>
	private void Step() {
		if (!Visible) {
			RefreshVisibility();
			frames.Stop();
			return;
		}

		var changed = false;
		if (turnMotion is { } currentTurn) {
			var value = currentTurn.Sample(out var done);
			changed |= value != turn;
			turn = value;
			if (done && turnMotion == currentTurn) {
				turnMotion = null;
				currentTurn.Completed?.Invoke();
			}
		}

		if (tiltMotion is { } currentTilt) {
			var value = currentTilt.Sample(out var done);
			changed |= value != tilt;
			tilt = value;
			if (done && tiltMotion == currentTilt) {
				tiltMotion = null;
				currentTilt.Completed?.Invoke();
			}
		}

		if (lightMotion is { } currentLight) {
			var value = currentLight.Sample(out var done);
			if (done && lightMotion == currentLight) {
				lightMotion = null;
				// A finished light tween snaps to the exact target level.
				value = IsSelected ? 1 : 0;
				currentLight.Completed?.Invoke();
			}

			// The level is written while a light tween remains, or when the finished tween had no
			// Completed callback.
			if (lightMotion is not null || currentLight.Completed is null) {
				SetValue(SpotlightLevelProperty, value);
			}
		}

		if (changed) {
			InvalidateVisual();
		}

		if (turnMotion is null && tiltMotion is null && lightMotion is null) {
			frames.Stop();
		}
	}

	/// <summary>
	/// Left button only; a press also selects and focuses the enclosing list item.
	/// </summary>
	private void BeginDrag(object? sender, PointerPressedEventArgs e) {
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
			return;
		}

		if (this.GetVisualAncestors().OfType<ListBoxItem>().FirstOrDefault() is { } item) {
			item.SetCurrentValue(ListBoxItem.IsSelectedProperty, true);
			item.Focus();
		}

		e.Handled = true;
		idleReturnTimer.Stop();
		// A double-click resets to the home pose and resumes the idle sway.
		if (e.ClickCount == 2) {
			CancelDrag(e.Pointer);
			manuallyRotated = false;
			StopMotion();
			turn = Home;
			tilt = -5;
			InvalidateVisual();
			UpdateMotion();
			return;
		}

		StopMotion();
		dragOrigin = e.GetPosition(this);
		lastDragPoint = dragOrigin;
		lastDragStamp = Stopwatch.GetTimestamp();
		dragVelocity = default;
		dragYaw = turn;
		dragPitch = tilt;
		// dragging is true only if capture succeeded; otherwise motion resumes.
		e.Pointer.Capture(this);
		dragging = e.Pointer.Captured == this;
		if (!dragging) {
			UpdateMotion();
		}
	}

	private void Drag(object? sender, PointerEventArgs e) {
		if (!dragging) {
			return;
		}

		// The button was released without a release event arriving here, so the drag ends.
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
			CancelDrag(e.Pointer);
			UpdateMotion();
			return;
		}

		var position = e.GetPosition(this);
		TrackDragVelocity(position);

		var drag = position - dragOrigin;
		// A 4-DIP dead zone before the first rotation keeps a plain click from nudging the case.
		if (!manuallyRotated && Math.Abs(drag.X) < 4 && Math.Abs(drag.Y) < 4) {
			return;
		}

		manuallyRotated = true;
		// 1.2 degrees of yaw and 0.6 of pitch per DIP, measured from the pose at press; dragging
		// down lowers tilt, clamped to ±45. The % keeps the sign, so turn may be negative.
		turn = (dragYaw + drag.X * 1.2) % 360;
		tilt = Math.Clamp(dragPitch - drag.Y * 0.6, -45, 45);
		InvalidateVisual();
		e.Handled = true;
	}

	private void EndDrag(object? sender, PointerReleasedEventArgs e) {
		if (!dragging) {
			return;
		}

		var velocity = ReleaseVelocity();
		CancelDrag(e.Pointer);
		if (!StartCoasting(velocity)) {
			UpdateMotion();
		}

		e.Handled = true;
	}

	private void CancelDrag(IPointer? pointer) {
		var wasDragging = dragging;
		dragging = false;
		dragVelocity = default;
		lastDragStamp = 0;
		if (wasDragging && pointer?.Captured == this) {
			pointer.Capture(null);
		}
	}

	/// <summary>
	/// Velocity in degrees per second, smoothed with a 35 ms time constant: a sample 16 ms after
	/// the previous one moves the estimate 1 - e^(-16/35) ≈ 37% of the way toward the new value.
	/// </summary>
	private void TrackDragVelocity(Point position) {
		if (position == lastDragPoint) {
			return;
		}

		var now = Stopwatch.GetTimestamp();
		var elapsed = (double) (now - lastDragStamp) / Stopwatch.Frequency;
		if (lastDragStamp != 0 && elapsed > 0) {
			var delta = position - lastDragPoint;
			Vector sample = new(delta.X * 1.2 / elapsed, -delta.Y * 0.6 / elapsed);
			var blend = 1 - Math.Exp(-elapsed / 0.035);
			dragVelocity += (sample - dragVelocity) * blend;
		}

		lastDragPoint = position;
		lastDragStamp = now;
	}

	private Vector ReleaseVelocity() {
		// No fling when nothing was rotated, or when the pointer rested for more than 120 ms
		// before release.
		if (!manuallyRotated || lastDragStamp == 0 || Stopwatch.GetElapsedTime(lastDragStamp).TotalSeconds > 0.12) {
			return default;
		}

		return new(Math.Clamp(dragVelocity.X, -1800, 1800), Math.Clamp(dragVelocity.Y, -600, 600));
	}

	/// <summary>
	/// Normalized position under a velocity decaying as e^(-exponent·t): 0 at t = 0, 1 at t = 1,
	/// steepest at the start.
	/// </summary>
	private static Func<double, double> ExponentialOut(double exponent) =>
		t => 1 - (Math.Exp(exponent * (1 - t)) - 1) / (Math.Exp(exponent) - 1);

	private static double SineInOut(double t) => (1 - Math.Cos(Math.PI * t)) / 2;

	private static double CubicInOut(double t) => t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(2 - 2 * t, 3) / 2;

	/// <summary>
	/// Turns a release velocity into a decaying spin. The duration is when the velocity, decaying
	/// as e^(-2.4 s), falls to 8 degrees per second, capped at 3 s; travel is the distance covered
	/// by then per unit of starting velocity. Example: 400 degrees per second gives ln(50)/2.4 ≈
	/// 1.63 s and travel ≈ 0.408, so turn advances about 163 degrees. Returns false when no coast
	/// starts, leaving the caller to run UpdateMotion.
	/// </summary>
	private bool StartCoasting(Vector velocity) {
		// Vertical velocity that pushes further past a tilt limit is dropped, so only the
		// horizontal part counts toward the 70-degree threshold and the coast.
		if (tilt >= 45 && velocity.Y > 0 || tilt <= -45 && velocity.Y < 0) {
			velocity = velocity.WithY(0);
		}

		if (velocity.Length < 70 || !Visible || !SystemParameters.ClientAreaAnimation) {
			return false;
		}

		StopMotion();
		idleReturnTimer.Stop();
		manuallyRotated = coasting = true;
		var epoch = motionEpoch;
		var duration = Math.Min(3, Math.Log(velocity.Length / 8) / 2.4);
		var travel = (1 - Math.Exp(-2.4 * duration)) / 2.4;
		var time = TimeSpan.FromSeconds(duration);
		var ease = ExponentialOut(2.4 * duration);
		tiltMotion = new() {
			From = tilt, To = Math.Clamp(tilt + velocity.Y * travel, -45, 45), Duration = time, Ease = ease
		};
		turnMotion = new() {
			From = turn, To = turn + velocity.X * travel, Duration = time, Ease = ease, Completed = () => {
				// A newer motion or a new drag makes this callback do nothing; otherwise turn is
				// normalized to [0, 360) and UpdateMotion arms the idle timer, since
				// manuallyRotated is still set.
				if (epoch != motionEpoch || dragging) {
					return;
				}

				StopMotion();
				turn = (turn % 360 + 360) % 360;
				UpdateMotion();
			}
		};
		Animate();
		return true;
	}

	/// <summary>
	/// Bumps motionEpoch so Completed callbacks of the cleared turn and tilt tweens are ignored;
	/// the light tween is left alone.
	/// </summary>
	private void StopMotion() {
		turnMotion = tiltMotion = null;
		animated = false;
		returning = false;
		coasting = false;
		motionEpoch++;
	}

	/// <summary>
	/// Chooses the resting behaviour. Everything stops when hidden or held, and a drag or running
	/// coast is left alone. After a manual rotation the idle timer is armed; otherwise an available
	/// case sways endlessly, 4 s each way with sine easing at 30 frames per second.
	/// </summary>
	private void UpdateMotion() {
		if (!Visible || held) {
			CancelDrag(null);
			idleReturnTimer.Stop();
			StopMotion();
			return;
		}

		if (dragging) {
			return;
		}

		if (coasting) {
			if (SystemParameters.ClientAreaAnimation) {
				return;
			}

			StopMotion();
		}

		if (manuallyRotated) {
			// Animations were switched off during a return, so the case snaps home at once.
			if (returning && !SystemParameters.ClientAreaAnimation) {
				ReturnToIdle();
				return;
			}

			if (!returning && !idleReturnTimer.IsEnabled) {
				idleReturnTimer.Start();
			}

			return;
		}

		if (!IsAvailable || !SystemParameters.ClientAreaAnimation) {
			StopMotion();
			return;
		}

		if (animated) {
			return;
		}

		animated = true;
		// Sway bounds in degrees are -4..26 for most editions and 18..48 for edition 2; the tween
		// heads to the farther end first. Example: edition 1 at its Home of 26 sways from 26 to -4
		// and back.
		var left = Edition == 2 ? 18 : -4;
		var right = left + 30;
		var target = Math.Abs(turn - left) >= Math.Abs(turn - right) ? left : right;
		turnMotion = new() {
			From = turn, To = target, Duration = TimeSpan.FromSeconds(4), AutoReverse = true, Forever = true, Ease = SineInOut,
			FrameRate = 30
		};
		Animate();
	}

	/// <summary>
	/// Brings the case back to Home and tilt -5 over 850 ms, or instantly when animations are off.
	/// </summary>
	private void ReturnToIdle() {
		idleReturnTimer.Stop();
		if (dragging || !Visible) {
			return;
		}

		StopMotion();
		var home = Home;
		if (!SystemParameters.ClientAreaAnimation) {
			turn = home;
			tilt = -5;
			manuallyRotated = false;
			InvalidateVisual();
			return;
		}

		var normal = (turn % 360 + 360) % 360;
		// Takes the shorter way round: with turn 350 and home 26, (26 - 350 + 540) % 360 - 180 =
		// 36, so the target is 386 rather than a 324-degree swing back; Completed then stores turn
		// as exactly 26.
		var target = turn + (home - normal + 540) % 360 - 180;
		var epoch = motionEpoch;
		returning = true;
		var duration = TimeSpan.FromMilliseconds(850);
		tiltMotion = new() { From = tilt, To = -5, Duration = duration, Ease = CubicInOut };
		turnMotion = new() {
			From = turn, To = target, Duration = duration, Ease = CubicInOut, Completed = () => {
				if (epoch != motionEpoch || dragging) {
					return;
				}

				tiltMotion = null;
				turn = home;
				tilt = -5;
				returning = false;
				manuallyRotated = false;
				InvalidateVisual();
				UpdateMotion();
			}
		};
		Animate();
	}

	/// <summary>
	/// Solid-colour surface with no image.
	/// </summary>
	private static SceneSurface Surface(Rgba color) =>
		new(Color.FromArgb(color.A, color.R, color.G, color.B), null, false, false);

	/// <summary>
	/// Uses the cover image through ArtworkLoader.Ps2Texture, cached per image and availability;
	/// without an image it uses a generated placeholder, cached per spine flag, availability and
	/// edition. Both surfaces are white, so the texture colour shows unchanged.
	/// </summary>
	private SceneSurface Artwork(IImage? image, bool available, bool isSpine = false) {
		if (image is null) {
			if (!fallbacks.TryGetValue((isSpine, available, Edition), out var fallback)) {
				fallbacks[(isSpine, available, Edition)] = fallback = Fallback(isSpine, available);
			}

			return new(Colors.White, fallback, false, false);
		}

		if (!textures.TryGetValue((image, available), out var texture)) {
			texture = ArtworkLoader.Ps2Texture(image, available);
			textures[(image, available)] = texture;
		}

		return new(Colors.White, texture, false, false);
	}

	/// <summary>
	/// Placeholder art: a dark 256×360 cover or 36×360 spine with a 6-pixel top band (orange when
	/// available, muted ivory when not) and a centred caption carrying the edition number; on the
	/// spine the text is rotated a quarter turn about the centre.
	/// </summary>
	private IImage Fallback(bool spine, bool available) {
		var width = spine ? 36 : 256;
		var height = 360;
		RenderTargetBitmap bitmap = new(new(width, height), new Vector(96, 96));
		using (var context = bitmap.CreateDrawingContext()) {
			using (context.PushRenderOptions(new() { TextRenderingMode = TextRenderingMode.Antialias })) {
				context.DrawRectangle(VisualPalette.Brush(Palette.SoftBlack, 255), null, new(0, 0, width, height));
				context.DrawRectangle(VisualPalette.Brush(available ? Palette.BurntOrange : Palette.WarmIvoryMuted, 255),
					null, new(0, 0, width, 6));
				var caption = spine ? $"OUTBREAK   /   FILE #{Edition}" : $"OUTBREAK\nFILE #{Edition}";
				FormattedText text = new(caption, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
					new(OperatingSystem.IsWindows() ? "Segoe UI" : "Segoe UI, Helvetica Neue, DejaVu Sans"),
					spine ? 18 : 30, VisualPalette.Brush(Palette.WarmIvory, 255)) { TextAlignment = TextAlignment.Center };
				if (spine) {
					using var transform = context.PushTransform(
						Matrix.CreateRotation(Math.PI / 2) * Matrix.CreateTranslation(width / 2d, height / 2d));
					context.DrawText(text, new(-text.Width / 2, -text.Height / 2));
				} else {
					context.DrawText(text, new(width / 2d - text.Width / 2, height / 2d - text.Height / 2));
				}
			}
		}

		return bitmap;
	}

	private readonly List<CaseMesh> meshes = [];
	private readonly Dictionary<(IImage, bool), IImage?> textures = [];
	private readonly Dictionary<(bool, bool, int), IImage> fallbacks = [];
	private readonly SceneSurface frontGlare = new(Colors.White, null, true, false);
	private readonly SceneSurface backGlare = new(Colors.White, null, true, true);

	/// <summary>
	/// Time-based animation of one value. Sample reads the time since Started, optionally snaps it
	/// to FrameRate steps, and maps it through Frames if set, else through Ease between From and
	/// To. AutoReverse doubles the period so the value goes out and back; Forever wraps the time,
	/// so done is never set.
	/// </summary>
	private sealed class Tween {
		public required double From, To;
		public required TimeSpan Duration;
		public bool AutoReverse, Forever;
		public Func<double, double>? Frames;
		public double FrameRate;
		public Action? Completed;

		public double Sample(out bool done) {
			var elapsed = Stopwatch.GetElapsedTime(Started).TotalSeconds;
			var length = Duration.TotalSeconds;
			if (FrameRate > 0) {
				elapsed = Math.Floor(elapsed * FrameRate) / FrameRate;
			}

			var period = AutoReverse ? 2 * length : length;
			done = !Forever && elapsed >= period;
			var moment = Forever ? elapsed % period : Math.Min(elapsed, period);
			if (Frames is not null) {
				return Frames(moment);
			}

			// Example: a 4 s Duration with AutoReverse at 5 s gives moment 5 and progress 2 - 5/4
			// = 0.75, on the way back.
			var progress = length <= 0 ? 1 : moment <= length ? moment / length : 2 - moment / length;
			// On finishing, progress snaps to the exact end, which for AutoReverse is the start.
			if (done) {
				progress = AutoReverse ? 0 : 1;
			}

			return From + (To - From) * Ease(Math.Clamp(progress, 0, 1));
		}

		public Func<double, double> Ease = t => t;
		/// <summary>
		/// Set at construction; the flicker tween resets it when it takes over.
		/// </summary>
		public long Started = Stopwatch.GetTimestamp();
	}

	public override void Render(DrawingContext dc) {
		base.Render(dc);
		RenderCase(dc);
	}

	/// <summary>
	/// Reacts only when Visible differs from the last value seen, restarting or stopping the
	/// spotlight and motion.
	/// </summary>
	internal void RefreshVisibility() {
		if (shownBefore == Visible) {
			return;
		}

		shownBefore = Visible;
		UpdateSpotlightMotion();
		UpdateMotion();
	}

	/// <summary>
	/// A missing owner window counts as not minimized.
	/// </summary>
	private bool Visible => IsLoaded && IsEffectivelyVisible && IsEffectivelyEnabled &&
		owner?.WindowState != WindowState.Minimized;

	private bool shownBefore;

	/// <summary>
	/// Accumulates quads and triangles without sharing vertices between faces.
	/// </summary>
	private sealed class MeshBuilder {
		private readonly List<Point3D> positions = [];
		private readonly List<Point> uv = [];
		private readonly List<int> indices = [];

		/// <summary>
		/// Triangle UVs are all zero; only the untextured cap fans use this.
		/// </summary>
		public void Triangle(Point3D a, Point3D b, Point3D c) {
			var offset = positions.Count;
			foreach (var point in new[] { a, b, c }) {
				positions.Add(point);
				uv.Add(new(0, 0));
			}

			indices.Add(offset);
			indices.Add(offset + 1);
			indices.Add(offset + 2);
		}

		public void Quad(Point3D a, Point3D b, Point3D c, Point3D d, Point ua = default, Point ub = default, Point uc = default,
			Point ud = default) {
			var offset = positions.Count;
			positions.Add(a);
			positions.Add(b);
			positions.Add(c);
			positions.Add(d);
			uv.Add(ua);
			uv.Add(ub);
			uv.Add(uc);
			uv.Add(ud);
			// Two triangles, a-b-c and a-c-d.
			foreach (var i in new[] { 0, 1, 2, 0, 2, 3 }) {
				indices.Add(offset + i);
			}
		}

		public void Add(GameCaseView view, SceneSurface brush) {
			// An empty builder adds no mesh.
			if (positions.Count > 0) {
				view.Mesh(positions, uv, indices, brush);
			}
		}
	}
}
