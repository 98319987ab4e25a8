/*
 * Channel layout choice. Left and Right each select a single side.
 */
namespace JaltaBex.Core;

public enum ChannelMode { Mono = 0, Stereo = 1, Left = 2, Right = 3 }
