namespace BelreLia.ViewModels;

public enum GuideOrientation
{
    Horizontal,
    Vertical,
}
