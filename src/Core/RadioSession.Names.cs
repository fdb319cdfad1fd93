// PLACEHOLDER (issue 6)
namespace Radio.Core;
public sealed partial class RadioSession { private static string NameOf(Source? source) => source?.ToString() ?? "nothing"; }
