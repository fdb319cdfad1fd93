// PLACEHOLDER (issue 4): the decoders' missing halves.
using Radio.Core;
namespace Radio.Adapters;
internal sealed partial class MfFileDecoder { public bool Read(IPcmSink output) => throw new NotImplementedException(); }
internal sealed partial class MfFrameDecoder { private bool TryOpenDecoder(FrameFormat format) => throw new NotImplementedException(); }
