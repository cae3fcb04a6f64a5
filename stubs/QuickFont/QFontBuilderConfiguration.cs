// Stand-in for QuickFont's QFontBuilderConfiguration (QuickFont.Desktop, which no registry here
// serves). The stand-in QFont builds no glyph atlas, so there is nothing to configure.
namespace QuickFont
{
    public class QFontBuilderConfiguration
    {
    }
}
