// Stand-in for QuickFont's QFontAlignment (QuickFont.Desktop, which no registry here serves).
namespace QuickFont
{
    public enum QFontAlignment
    {
        Left,
        Right,
        Centre
    }
}
