/*
 * Media found in a stream. Unknown is zero, the default value.
 */
namespace JaltaBex.Core;

public enum StreamMediaKind { Unknown = 0, Audio = 1, Video = 2, AudioVideo = 3 }
