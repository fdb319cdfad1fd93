/*
 * Builds a script statement assigning window.__slradioWords an object mapping each page word key
 * to its English or Chinese text; both statements are built once, when the class initializes, and
 * Script returns one.
 */
using ExiledToolkit.Kit;
using ExiledToolkit.Web;
using System.Linq;

namespace Radio.Core;

// Builds the page's word table once per language as a script statement.
public static class PageWords
{
    private static readonly string English = Statement(isChinese: false);
    private static readonly string Chinese = Statement(isChinese: true);

    public static string Script(bool isChinese) => isChinese ? Chinese : English;

    private static string Statement(bool isChinese)
    {
        var pairs = Texts.Page.Select(word => $"{JsText.Literal(word.key)}:{JsText.Literal(word.value.Pick(isChinese))}");

        // Doubled braces emit literal braces, so two words give {k1:v1,k2:v2}, and an empty table
        // gives {}.
        return $"window.__slradioWords={{{string.Join(",", pairs)}}};";
    }
}
