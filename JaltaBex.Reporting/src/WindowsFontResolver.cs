using System.Collections.Generic;
using System.IO;
using PdfSharpCore.Fonts;

namespace JaltaBex.Reporting;

/// <summary>
/// Resolvedor de fontes do PdfSharp que lê as faces da pasta de fontes do Windows.
/// </summary>
public sealed class WindowsFontResolver : IFontResolver
{
    private static readonly string FontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);

    // arquivos de cada família, em ordem: {normal, negrito, itálico, negrito-itálico}
    private static readonly Dictionary<string, string[]> Families =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Segoe UI"] = [ "segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf" ],
            ["Arial"] = [ "arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf" ]
        };

    /// <summary>Família usada pelo PdfSharpCore quando o documento não pede nenhuma.</summary>
    public string DefaultFontName => "Segoe UI";

    public static void Install()
    {
        // Install is idempotent, keeping an existing resolver of this type.
        if (GlobalFontSettings.FontResolver is not WindowsFontResolver)
            GlobalFontSettings.FontResolver = new WindowsFontResolver();
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        // Face index matches the Families array order: bold adds 1, italic adds 2, so bold italic
        // is 3.
        int face = (bold ? 1 : 0) + (italic ? 2 : 0);

        // Unknown family names are skipped, so Segoe UI then Arial act as fallbacks; null only
        // when no regular file exists.
        foreach (string family in new[] { familyName, "Segoe UI", "Arial" })
        {
            if (!Families.TryGetValue(family, out var faces)) continue;

            string exact = faces[face];
            if (File.Exists(Path.Combine(FontsFolder, exact))) return new FontResolverInfo(exact);
            // When the styled file is missing, fall back to the regular face and let PdfSharp
            // simulate bold or italic; if neither file exists, the next family is tried.
            if (File.Exists(Path.Combine(FontsFolder, faces[0])))
                return new FontResolverInfo(faces[0], mustSimulateBold: bold, mustSimulateItalic: italic);
        }

        return null;
    }

    public byte[]? GetFont(string faceName)
    {
        // faceName is the file name returned by ResolveTypeface, so it resolves inside the fonts
        // folder.
        string path = Path.Combine(FontsFolder, faceName);
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }
}
