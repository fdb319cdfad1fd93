using System;
using System.IO;
using ExiledToolkit.Web;
using Radio.Core;

namespace Radio.Adapters;

/// <summary>
/// <see cref="IRadioPage"/> over the toolkit's record player screen. The Radio tab's script is
/// shipped in the plug-in (View/radio.js) and defines <c>window.__slradio</c>, whose functions
/// the calls here name.
/// </summary>
internal sealed class RadioPage(Action<string> log) : IRadioPage
{
    private static readonly string TabScript = ReadTabScript();

    /// <summary>The language of the words the page has, or null when it may have none.</summary>
    private bool? _wordsChinese;

    public bool IsChinese => RecordPlayerScreen.IsChinese;

    public void Install()
    {
        if (RecordPlayerScreen.Run(PageWords.Script(IsChinese) + TabScript))
        {
            _wordsChinese = IsChinese;
            return;
        }
        log("The Radio tab couldn't be put on the record player's screen: no screen page is open.");
    }

    public void ForgetWords() => _wordsChinese = null;

    public void SetTyping(bool isTyping) => RecordPlayerScreen.SetTyping(isTyping);

    public bool Now(string json) => Call("now", json);

    public bool Favorites(string json) => Call("favorites", json);

    public bool List(string json) => Call("list", json);

    public void Toast(string text, bool isProblem) => Toasts.Show(Texts.ToastSource.Pick(IsChinese), text, isProblem);

    public void Pasted(string text) => Call("pasted", JsText.Literal(text));

    /// <summary>
    /// Calls one of the tab's functions. The words go first when the page's are gone or in the
    /// other language. A page without the tab's script says so, and the session installs it.
    /// </summary>
    private bool Call(string name, string argument)
    {
        var words = _wordsChinese == IsChinese ? "" : PageWords.Script(IsChinese);
        var script = words + "if(window.__slradio)window.__slradio." + name + "(" + argument + ");"
            + "else window.slmod.send(" + JsText.Literal(PageCommand.Prefix + "noscript") + ");";
        if (!RecordPlayerScreen.Run(script))
        {
            return false;
        }
        _wordsChinese = IsChinese;
        return true;
    }

    private static string ReadTabScript()
    {
        using var stream = typeof(RadioPage).Assembly.GetManifestResourceStream("radio.js")!;
        return new StreamReader(stream).ReadToEnd();
    }
}
