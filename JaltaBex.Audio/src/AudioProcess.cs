/*
 * Settings records for the video-segment and audio-piece outputs that FfmpegCommand adds.
 */
namespace JaltaBex.Audio;

/// <summary>
/// A null VideoCodec copies the video unchanged with "-c:v copy".
/// </summary>
public sealed record StreamVideoRecording(
    string StagingFolder,
    string SegmentList,
    IReadOnlyList<string>? VideoCodec = null);

public sealed record AudioPieceRecording(string Folder, string PieceList, int PieceSeconds = 20);
