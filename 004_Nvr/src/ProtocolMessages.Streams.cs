/*
 * Declares callbacks that receive video or audio frames as read-only references.
 */
namespace Nvr;

public delegate void NvrVideoFrameHandler(in NvrVideoFrame frame);

public delegate void NvrAudioFrameHandler(in NvrAudioFrame frame);
