using NAudio.Dsp;

namespace JaltaBex.Audio;

/// <summary>
/// Converts interleaved float PCM between sample rates with NAudio's WDL resampler
/// (interpolating, with two low-pass filter stages). When the rates match it copies
/// frames 1 to 1, costing nothing.
/// </summary>
public sealed class Resampler
{
    private readonly WdlResampler? _wdl;
    private readonly int _channels;
    private readonly double _ratio;

    public Resampler(int inRate, int outRate, int channels)
    {
        _channels = channels;
        // Output frames per input frame, used only to size buffers; 44.1 kHz to 48 kHz gives about
        // 1.088.
        _ratio = (double)outRate / inRate;
        if (inRate == outRate)
            return;
        _wdl = new WdlResampler();
        // Arguments are passed straight to NAudio's WdlResampler.
        _wdl.SetMode(true, 2, false, 64, 32);
        _wdl.SetFilterParms(0.693f, 0.707f);
        // Feed mode: every input frame given is consumed, and the output count varies from call to
        // call.
        _wdl.SetFeedMode(true);
        _wdl.SetRates(inRate, outRate);
    }

    /// <summary>Upper bound on output frames for a given input count — size the output buffer with it.</summary>
    public int MaxOutputFrames(int inFrames) => (int)Math.Ceiling(inFrames * _ratio) + 16;

    /// <summary>Converts <c>inFrames</c> interleaved frames in <c>input</c> into <c>output</c>; returns the output frames produced.</summary>
    public int Process(float[] input, int inFrames, float[] output)
    {
        if (_wdl is null)
        {
            // Passthrough requires output to hold inFrames * channels samples, or Array.Copy
            // throws.
            Array.Copy(input, output, inFrames * _channels);
            return inFrames;
        }
        var available = _wdl.ResamplePrepare(inFrames, _channels, out var inBuf, out var inOffset);
        // Copies only the frames the resampler asked for, which in feed mode is all inFrames.
        Array.Copy(input, 0, inBuf, inOffset, available * _channels);
        // Output is bounded by the destination's whole frames.
        return _wdl.ResampleOut(output, 0, available, output.Length / _channels, _channels);
    }
}
