/*
 * Loads the icon PNG embedded in the executing assembly, copies it into a byte array and decodes
 * it into a texture. It then returns a sprite covering the whole texture, with a centred pivot. A
 * missing resource or a failed decode throws InvalidOperationException; in the decode case the
 * texture is destroyed first.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace StackFix.Utils;

static class ModIcon
{
    public static Sprite Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("StackFix.icon.png")
            ?? throw new InvalidOperationException("Embedded mod icon resource was not found.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);

        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        // LoadImage resizes the 2×2 placeholder to the image's size. Passing true marks the
        // texture non-readable.
        if (!ImageConversion.LoadImage(texture, buffer.ToArray(), true))
        {
            UnityEngine.Object.Destroy(texture);
            throw new InvalidOperationException("Failed to load mod icon.");
        }

        texture.name = "FenteDex_StackFixIcon";
        return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
    }
}
