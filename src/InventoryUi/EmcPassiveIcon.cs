/*
 * Turns one embedded PNG into two cached sprites: the original colours and a greyscale copy for
 * the cell. LoadEmbedded reads the whole resource stream, then decodes it with
 * ImageConversion.LoadImage, which is found by reflection. It sets clamp and bilinear sampling,
 * optionally desaturates, and builds a sprite with a centred pivot. Any failure returns null. The
 * caches hold only non-null sprites, so a failed load is tried again on the next Get or
 * GetCellIcon call. The reflection lookup itself runs only once, whether or not it finds the
 * method.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EquivalentExchange.InventoryUi;

/// <summary>
/// Иконки пассивного бонуса ячейки EMC, встроенные в DLL. PNG декодируется через <c>LoadImage</c>.
/// </summary>
public static class EmcPassiveIcon
{
    private const string ResourceName = "EquivalentExchange.Assets.EmcPassiveIcon.png";

    /// <summary>
    /// The coloured and greyscale sprites are cached separately, because each is built from its own
    /// texture.
    /// </summary>
    private static Sprite _cached;
    private static Sprite _cellCached;
    private static MethodInfo _loadImage;
    /// <summary>
    /// This flag is kept separate from _loadImage so that a lookup that found nothing (null) is not
    /// repeated.
    /// </summary>
    private static bool _loadImageResolved;

    public static Sprite Get()
    {
        if (_cached != null)
            return _cached;

        _cached = LoadEmbedded(neutral: false);
        return _cached;
    }

    public static Sprite GetCellIcon()
    {
        if (_cellCached != null)
            return _cellCached;

        _cellCached = LoadEmbedded(neutral: true);
        return _cellCached;
    }

    private static Sprite LoadEmbedded(bool neutral)
    {
        try
        {
            using (Stream stream = typeof(EmcPassiveIcon).Assembly
                .GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    Plugin.Instance?.Log?.LogWarning(
                        $"Иконка эффекта не найдена: {ResourceName}");
                    return null;
                }

                // The buffer is sized from the stream length. Read may return fewer bytes than
                // asked for, so the loop continues until the buffer is full or the stream ends.
                var bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                // A short read returns null without logging.
                if (read != bytes.Length) return null;

                // RGBA32, 2×2 заменит LoadImage по размеру и формату.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // LoadImage reports false for data it cannot decode. On success it replaces the
                // texture's size with the image's size.
                if (!TryLoadImage(tex, bytes))
                {
                    Plugin.Instance?.Log?.LogWarning(
                        "Иконка эффекта: не удалось декодировать PNG.");
                    return null;
                }

                tex.name = neutral ? "EEV_CellIcon" : "EEV_PassiveIcon";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                // Desaturation happens before Sprite.Create, so the greyscale sprite is built from
                // the changed pixels.
                if (neutral) MakeNeutral(tex);
                return Sprite.Create(tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f));
            }
        }
        catch
        {
            // Any exception returns null, including one thrown by the reflected call.
            return null;
        }
    }

    /// <summary>Обесцвечивает иконку, сохраняя альфу.</summary>
    private static void MakeNeutral(Texture2D tex)
    {
        var px = tex.GetPixels32();
        // The first pass finds the brightest Rec. 709 luma among pixels that are not fully
        // transparent. That value becomes the scale for the second pass.
        var max = 0f;
        for (var i = 0; i < px.Length; i++)
        {
            // Fully transparent pixels are skipped in both passes and keep their original RGB.
            if (px[i].a == 0)
                continue;

            var luma = 0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b;
            if (luma > max)
                max = luma;
        }

        // An image whose visible pixels are all black, or that has no visible pixels, is left
        // unchanged.
        if (max <= 0f)
            return;

        for (var i = 0; i < px.Length; i++)
        {
            var p = px[i];
            if (p.a == 0)
                continue;

            // sqrt поднимает средние тона
            var v = Mathf.Sqrt(Mathf.Clamp01((0.2126f * p.r + 0.7152f * p.g + 0.0722f * p.b) / max));
            // For example, a pixel at a quarter of the maximum luma gives sqrt(0.25) = 0.5, which
            // becomes 127. The brightest pixel becomes 255.
            var b = (byte)(v * 255f);
            p.r = b;
            p.g = b;
            p.b = b;
            px[i] = p;
        }

        tex.SetPixels32(px);
        // The texture stays readable, so its pixels can still be read back later.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
    }

    /// <summary>Загрузка PNG через ImageConversion.LoadImage без ссылки на модуль изображений:
    /// тип ищется по имени во время выполнения.</summary>
    private static bool TryLoadImage(Texture2D tex, byte[] bytes)
    {
        MethodInfo m = ResolveLoadImage();
        if (m == null) return false;
        // The static method is invoked with a null target. Any result other than a boxed true
        // counts as failure.
        object r = m.Invoke(null, new object[] { tex, bytes });
        return r is bool b && b;
    }

    private static MethodInfo ResolveLoadImage()
    {
        if (_loadImageResolved)
            return _loadImage;

        _loadImageResolved = true;

        // The assembly-qualified name is tried first. If that fails, every loaded assembly is
        // scanned for the type.
        var type = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", throwOnError: false);
        if (type == null)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = asm.GetType("UnityEngine.ImageConversion", throwOnError: false);
                if (type != null)
                    break;
            }
        }

        // Giving the exact (Texture2D, byte[]) parameter types selects the two-argument overload.
        _loadImage = type?.GetMethod(
            "LoadImage",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(Texture2D), typeof(byte[]) },
            null);

        return _loadImage;
    }
}
