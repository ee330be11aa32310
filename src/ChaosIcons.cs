/*
 * Draws a 128×128 white icon sprite for each chaos kind from a per-kind inside/outside test. Shape
 * combines rectangle and ellipse tests by union and subtraction. Create samples it four times per
 * pixel, and the share of hits becomes the alpha, which softens the edges. Every call allocates a
 * new texture and sprite.
 */
using System;
using UnityEngine;

namespace VideoChaos;

/// <summary>
/// Procedural silhouettes for every catalog kind. Each sprite is drawn from
/// simple analytic shapes with 2x2 anti-aliasing.
/// </summary>
internal static class ChaosIcons {
    internal static Sprite Create(ChaosKind kind) {
        // Axis-aligned box with centre (cx, cy) and half-sizes hx, hy; edges count as inside.
        bool Rect(float x, float y, float cx, float cy, float hx, float hy) =>
            Math.Abs(x - cx) <= hx && Math.Abs(y - cy) <= hy;
        // Ellipse with centre (cx, cy) and radii rx, ry.
        bool Ellipse(float x, float y, float cx, float cy, float rx, float ry) =>
            Math.Pow((x - cx) / rx, 2) + Math.Pow((y - cy) / ry, 2) <= 1;
        // Both axes run from -1 to 1 with y up. || joins parts, && ! cuts holes, and an unlisted
        // kind yields an empty icon. Under C# precedence, Blitzknipse is (body and not lens) or
        // either of the two small boxes.
        bool Shape(float x, float y) => kind switch {
            ChaosKind.Donnerhammer => Rect(x, y, 0, -0.13f, 0.075f, 0.54f) ||
                Rect(x, y, 0, 0.44f, 0.52f, 0.19f),
            ChaosKind.Korkenkanone => Rect(x, y, 0.08f, 0.24f, 0.57f, 0.16f) ||
                Rect(x, y, -0.2f, -0.15f, 0.12f, 0.38f) ||
                Ellipse(x, y, 0.7f, 0.24f, 0.08f, 0.11f),
            ChaosKind.Kartoffel => Ellipse(x, y, 0, 0, 0.47f, 0.64f) &&
                !Ellipse(x, y, -0.17f, 0.18f, 0.07f, 0.09f) &&
                !Ellipse(x, y, 0.17f, 0.18f, 0.07f, 0.09f) &&
                !Ellipse(x, y, 0, -0.22f, 0.14f, 0.19f),
            ChaosKind.Polterkiste => Rect(x, y, 0, 0, 0.58f, 0.48f) &&
                !(Math.Abs(y - 0.2f) < 0.027f && Math.Abs(x) > 0.09f) &&
                    !(Math.Abs(x - 0.38f) < 0.025f || Math.Abs(x + 0.38f) < 0.025f),
            ChaosKind.Zauberhut => Rect(x, y, 0, -0.46f, 0.69f, 0.065f) ||
                y > -0.4f && y < 0.68f && Math.Abs(x) < (0.68f - y) * 0.43f,
            ChaosKind.Spukkompass => (((x * x + y * y) is < 0.52f and > 0.36f) ||
                (Math.Abs(x) < 0.13f && y > -0.4f && y < 0.49f) ||
                (y > 0.25f && y < 0.6f && Math.Abs(x) < (0.6f - y) * 0.7f)),
            ChaosKind.Wichtelsack => Ellipse(x, y, 0, -0.12f, 0.48f, 0.52f) ||
                Rect(x, y, 0, 0.44f, 0.23f, 0.07f) ||
                (y > 0.49f && y < 0.7f && Math.Abs(x) < (y - 0.43f) * 1.1f),
            ChaosKind.Blitzknipse => Rect(x, y, 0, -0.08f, 0.61f, 0.39f) &&
                !Ellipse(x, y, 0, -0.08f, 0.24f, 0.24f) ||
                Rect(x, y, 0.38f, 0.49f, 0.14f, 0.11f) || Rect(x, y, -0.4f, 0.38f, 0.09f, 0.09f),
            ChaosKind.AlteMaske => Ellipse(x, y, 0, 0, 0.43f, 0.67f) &&
                !Ellipse(x, y, -0.17f, 0.16f, 0.10f, 0.13f) &&
                !Ellipse(x, y, 0.17f, 0.16f, 0.10f, 0.13f) &&
                !Ellipse(x, y, 0, -0.34f, 0.065f, 0.11f),
            ChaosKind.Pupsgranate => Ellipse(x, y, 0, -0.17f, 0.38f, 0.49f) ||
                Rect(x, y, 0, 0.36f, 0.20f, 0.10f) ||
                (Ellipse(x, y, 0.08f, 0.58f, 0.20f, 0.17f) &&
                    !Ellipse(x, y, 0.08f, 0.58f, 0.11f, 0.08f)),
            ChaosKind.Konfettikanone => Rect(x, y, 0, 0.03f, 0.46f, 0.25f) ||
                Rect(x, y, -0.26f, -0.38f, 0.12f, 0.25f) ||
                Ellipse(x, y, 0.70f, 0.33f, 0.09f, 0.08f) || Rect(x, y, 0.6f, 0.65f, 0.05f, 0.1f) ||
                Rect(x, y, 0.73f, -0.18f, 0.09f, 0.05f),
            ChaosKind.DiscoKugel => (Ellipse(x, y, 0, 0.18f, 0.48f, 0.48f) &&
                    Math.Abs(x) > 0.025f && Math.Abs(y - 0.18f) > 0.025f) ||
                Rect(x, y, 0, -0.4f, 0.065f, 0.16f) || Rect(x, y, 0, -0.6f, 0.38f, 0.06f),
            ChaosKind.Quietschei => Ellipse(x, y, 0, -0.1f, 0.41f, 0.55f) ||
                Rect(x, y, 0, 0.52f, 0.10f, 0.13f),
            ChaosKind.Aktenkoffer => Rect(x, y, 0, -0.1f, 0.65f, 0.4f) || Rect(x, y, 0, 0.44f, 0.29f, 0.08f) ||
                Rect(x, y, -0.28f, 0.33f, 0.055f, 0.12f) || Rect(x, y, 0.28f, 0.33f, 0.055f, 0.12f),
            ChaosKind.MiniFernseher => (Rect(x, y, 0, -0.05f, 0.6f, 0.43f) && !(Math.Abs(x) < 0.4f && Math.Abs(y + 0.05f) < 0.26f)) ||
                (Math.Abs(x - y * 0.6f) < 0.045f && y > 0.36f && y < 0.72f) ||
                (Math.Abs(x + y * 0.6f) < 0.045f && y > 0.36f && y < 0.72f),
            _ => false,
        };
        const int size = 128;
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) {
                int covered = 0;
                for (int oy = 0; oy < 2; oy++)
                    for (int ox = 0; ox < 2; ox++) {
                        // Samples sit at a quarter and three quarters of a pixel: x=64, ox=0 gives
                        // (64.25/128)·2−1 ≈ 0.0039.
                        float nx = ((x + (ox + 0.5f) * 0.5f) / size) * 2f - 1f;
                        float ny = ((y + (oy + 0.5f) * 0.5f) / size) * 2f - 1f;
                        if (Shape(nx, ny)) covered++;
                    }
                // White colour lets a UI tint show through. Alpha is 0, 0.25, 0.5, 0.75 or 1 for
                // zero to four hits. Row 0 is the texture's bottom, matching the y-up shape space.
                pixels[y * size + x] = new Color(1, 1, 1, covered * 0.25f);
            }
        // Without mipmaps, and with clamped edges, the soft border does not bleed into the
        // opposite side.
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) {
            name = "VideoChaosIcon_" + kind,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };
        texture.SetPixels(pixels);
        // Uploads without building mipmaps and keeps the pixel data readable.
        texture.Apply(false, false);
        // Centre pivot and pixelsPerUnit equal to size, so the sprite spans one world unit.
        var sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), size);
        sprite.name = "VideoChaosIcon_" + kind;
        return sprite;
    }
}
