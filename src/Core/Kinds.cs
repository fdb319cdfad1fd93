namespace Radio.Core;

/// <summary>The tabs of the Radio page.</summary>
public enum Tab { Popular, China, Chinese, Search, Favorites, Music }

/// <summary>How a status line reads: good news, waiting, or a problem.</summary>
public enum Tone { None, Good, Waiting, Bad }

/// <summary>The lists Radio Browser is asked for.</summary>
public enum StationList { Popular, China, Chinese, Search }

/// <summary>What a station's answer is, as <see cref="Sniff"/> reads it.</summary>
public enum BodyKind { Frames, Ts, LinkList, Hls, WebPage, OtherAudio }

/// <summary>The compressed audio the frame decoder takes.</summary>
public enum Codec { Mp3, MpegLayer12, Aac }

/// <summary>
/// What a transport stream's PMT says of its audio. Unknown until the PMT is read.
/// </summary>
public enum TsAudio { Unknown, Playable, NoDecoder, NoAudio }

/// <summary>The songs of the music folder, as scanned, and their rows for the page.</summary>
public sealed record MusicList(string Folder, IReadOnlyList<string> Paths, IReadOnlyList<string> Names, string RowsJson);
