// Stand-in for NAudio.Lame's native binding (the NAudio.Lame package is not served here): the few
// libmp3lame entry points LameMP3FileWriter needs, from the machine's libmp3lame (Debian libmp3lame0).
using System.Runtime.InteropServices;

namespace NAudio.Lame;

internal static class LibMp3Lame
{
    // "libmp3lame" resolves to libmp3lame.dll beside the program on Windows; Debian ships only the
    // versioned libmp3lame.so.0, which the resolver below tries when the plain name is not found.
    private const string Lib = "libmp3lame";

    static LibMp3Lame() => NativeLibrary.SetDllImportResolver(typeof(LibMp3Lame).Assembly, (name, assembly, path) =>
        name == Lib && !NativeLibrary.TryLoad(name, assembly, path, out _) && NativeLibrary.TryLoad("libmp3lame.so.0", out var handle)
            ? handle : IntPtr.Zero);

    [DllImport(Lib)] public static extern IntPtr lame_init();
    [DllImport(Lib)] public static extern int lame_close(IntPtr gfp);
    [DllImport(Lib)] public static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
    [DllImport(Lib)] public static extern int lame_set_out_samplerate(IntPtr gfp, int rate);
    [DllImport(Lib)] public static extern int lame_set_num_channels(IntPtr gfp, int channels);
    [DllImport(Lib)] public static extern int lame_set_brate(IntPtr gfp, int kbps);
    [DllImport(Lib)] public static extern int lame_set_VBR(IntPtr gfp, int mode);
    [DllImport(Lib)] public static extern int lame_set_mode(IntPtr gfp, int mode);
    [DllImport(Lib)] public static extern int lame_init_params(IntPtr gfp);

    [DllImport(Lib)]
    public static extern unsafe int lame_encode_buffer(IntPtr gfp, short* left, short* right, int samples, byte* mp3, int mp3Size);

    [DllImport(Lib)]
    public static extern unsafe int lame_encode_buffer_interleaved(IntPtr gfp, short* pcm, int samples, byte* mp3, int mp3Size);

    [DllImport(Lib)]
    public static extern unsafe int lame_encode_flush(IntPtr gfp, byte* mp3, int mp3Size);
}
