namespace BelreLia.Controls;

/// <summary>
/// A dialog that can consume Escape itself; the overlay frame then stays open.
/// </summary>
public interface IEscapeHost
{
    bool HandlesEscape();
}

/// <summary>
/// A page-style dialog whose back button first pops its own navigation. True means consumed.
/// </summary>
public interface IOverlayPageBack
{
    bool TryGoBack();
}

/// <summary>
/// A page-style dialog told when its enter animation has finished.
/// </summary>
public interface IOverlayPageEnter
{
    void OnEnterAnimationCompleted();
}
