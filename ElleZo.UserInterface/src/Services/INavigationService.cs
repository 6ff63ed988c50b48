using System;

namespace ElleZo.UserInterface.Services;

/// <summary>
/// Shows the page mapped to a view model in the main window's frame.
/// </summary>
public interface INavigationService
{
    void Navigate<T>(T viewModel)
        where T : class;

    /// <summary>
    /// Goes back to the nearest page whose view model is one of the given types (or to the root
    /// when none is given) and then navigates to the view model.
    /// </summary>
    void NavigateOrReplace<T>(T viewModel, params Type[] replaceUntilNewParentIsTypeOrRoot)
        where T : class;

    void GoBack<T>(T currentSourceViewModel)
        where T : class;
}
