// Stand-in for NAudio.Lame's ID3TagData (the NAudio.Lame package is not served here). The program only
// passes null, so no tag fields are kept and no tag is written.
namespace NAudio.Lame;

public class ID3TagData
{
}
