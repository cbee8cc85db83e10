using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace EquivalentExchange.InventoryUi;

/// <summary>
/// Иконка эффекта пассивного дохода. PNG лежит встроенным ресурсом в сборке.
/// Вариант для ячейки переводится в оттенки серого с сохранением альфы.
/// </summary>
public static class EmcPassiveIcon
{
    private const string ResourceName = "EquivalentExchange.Assets.EmcPassiveIcon.png";

    private static Sprite _cached;
    private static Sprite _cellCached;
    private static MethodInfo _loadImage;
    private static bool _loadImageResolved;

    /// <summary>Полноцветный спрайт эффекта пассивного дохода.</summary>
    public static Sprite Get()
    {
        if (_cached != null) return _cached;
        _cached = LoadEmbedded(neutral: false);
        return _cached;
    }

    /// <summary>Ахроматичный спрайт для ячеек инвентаря.</summary>
    public static Sprite GetCellIcon()
    {
        if (_cellCached != null) return _cellCached;
        _cellCached = LoadEmbedded(neutral: true);
        return _cellCached;
    }

    private static Sprite LoadEmbedded(bool neutral)
    {
        try
        {
            // The resource name must match the embedded PNG's manifest name, which is namespace
            // plus folder path; if it doesn't, the stream is null and no icon is shown.
            using (Stream stream = typeof(EmcPassiveIcon).Assembly
                .GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    Plugin.Instance?.Log?.LogWarning(
                        $"Иконка эффекта не найдена: {ResourceName}");
                    return null;
                }

                // Stream.Read may return fewer bytes than asked, so it loops until the buffer is
                // full; a short stream yields no sprite rather than a truncated PNG.
                var bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int n = stream.Read(bytes, read, bytes.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                if (read != bytes.Length) return null;

                // RGBA32, 2×2 заменит LoadImage по размеру и формату.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!TryLoadImage(tex, bytes))
                {
                    Plugin.Instance?.Log?.LogWarning(
                        "Иконка эффекта: не удалось декодировать PNG.");
                    return null;
                }

                // The name keeps the two textures apart, since the neutral variant is a separate
                // texture whose pixels are rewritten.
                tex.name = neutral ? "EEV_CellIcon" : "EEV_PassiveIcon";
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                // Pixels are grayed before Sprite.Create, so the sprite is built from the already
                // neutral texture.
                if (neutral) MakeNeutral(tex);
                return Sprite.Create(tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f));
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Делает спрайт ахроматичным, сохранив альфу. Яркость нормируется
    /// по самому яркому непрозрачному пикселю.</summary>
    private static void MakeNeutral(Texture2D tex)
    {
        Color32[] px = tex.GetPixels32();
        float maxL = 0f;
        for (int i = 0; i < px.Length; i++)
        {
            // Fully transparent pixels are skipped both when measuring and when recoloring, so
            // their colour never affects the normalisation.
            if (px[i].a == 0) continue;
            // Rec. 709 luma weights on 0..255 channels; pure white gives about 255.
            float lum = 0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b;
            if (lum > maxL) maxL = lum;
        }
        // An image that is all transparent or all black keeps its original colours, avoiding
        // division by zero.
        if (maxL <= 0f) return;

        for (int i = 0; i < px.Length; i++)
        {
            Color32 c = px[i];
            if (c.a == 0) continue;
            float lum = 0.2126f * c.r + 0.7152f * c.g + 0.0722f * c.b;
            // Корень поднимает тёмные тона.
            float l = UnityEngine.Mathf.Sqrt(
                UnityEngine.Mathf.Clamp01(lum / maxL));
            byte g = (byte)(l * 255f);
            c.r = g; c.g = g; c.b = g;
            px[i] = c;
        }
        tex.SetPixels32(px);
        // The texture stays readable, so its pixels remain available after Apply.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: false);
    }

    /// <summary>Загрузка PNG через ImageConversion.LoadImage без ссылки на модуль изображений:
    /// тип ищется по имени во время выполнения.</summary>
    private static bool TryLoadImage(Texture2D tex, byte[] bytes)
    {
        MethodInfo m = ResolveLoadImage();
        if (m == null) return false;
        // LoadImage resizes the texture to the PNG's dimensions, so the initial 2×2 size has no
        // effect.
        object r = m.Invoke(null, new object[] { tex, bytes });
        return r is bool b && b;
    }

    private static MethodInfo ResolveLoadImage()
    {
        // The lookup runs once; a failed resolve is cached as null, and later loads return false
        // without searching again.
        if (_loadImageResolved) return _loadImage;
        _loadImageResolved = true;

        Type imageType = Type.GetType(
            "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule", false);
        if (imageType == null)
        {
            // Fallback when the assembly-qualified name doesn't resolve: every loaded assembly is
            // scanned for the type.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                imageType = asm.GetType("UnityEngine.ImageConversion", false);
                if (imageType != null) break;
            }
        }

        _loadImage = imageType?.GetMethod(
            "LoadImage",
            BindingFlags.Public | BindingFlags.Static,
            null,
            new[] { typeof(Texture2D), typeof(byte[]) },
            null);
        return _loadImage;
    }
}
