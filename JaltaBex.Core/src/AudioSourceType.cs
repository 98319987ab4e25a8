/*
 * Kind of audio source. Capture is zero, the default value.
 */
namespace JaltaBex.Core;

public enum AudioSourceType { Capture = 0, Loopback = 1, Stream = 2, Video = 3 }
