namespace ZenmeBex.Print.Pdl;

/// <summary>
/// The page description language of a print job's data.
/// </summary>
public enum PageDescriptionLanguage
{
    Unknown,
    Pdf,
    PostScript,
    Pcl,
    PclXl,
    Pjl,
    Text,
}
