/*
 * Navigates the main window's root frame to the page mapped to a view model's exact runtime type,
 * passing the view model as the navigation parameter. The window is created on the first call that
 * needs the frame. NavigateOrReplace first unwinds the back stack to a chosen earlier page or to
 * the root, then navigates as Navigate does. GoBack steps back only when the current page belongs
 * to the given view model.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using ElleZo.UserInterface.View;
using ElleZo.UserInterface.ViewModel;
using System.Linq;
using NLog;

namespace ElleZo.UserInterface.Services;

/// <inheritdoc cref="INavigationService"/>
public class NavigationService : INavigationService
{
    private static Logger AnotarLogger = LogManager.GetLogger(typeof(NavigationService).FullName);

    private readonly Lazy<MainWindow> lazyMainWindow;

    public NavigationService(Lazy<MainWindow> lazyMainWindow)
    {
        this.lazyMainWindow = lazyMainWindow ?? throw new ArgumentNullException(nameof(lazyMainWindow));
    }

    public void Navigate<T>(T viewModel)
        where T : class
    {

        Type viewType = GetViewType(viewModel.GetType());
        Frame rootFrame = GetRootFrame();
        // Nothing happens if the frame already shows that page type, even when the view model
        // passed differs from the one the page was shown with.
        if (rootFrame.CurrentSourcePageType != viewType)
        {
            rootFrame.Navigate(viewType, viewModel);
        }
    }

    public void NavigateOrReplace<T>(T viewModel, params Type[] replaceUntilNewParentIsTypeOrRoot)
        where T : class
    {
        if (viewModel == null)
        {
            throw new ArgumentNullException(nameof(viewModel));
        }

        Frame rootFrame = GetRootFrame();

        // With no stop types or an empty back stack, the else branch unwinds to the root, which
        // does nothing when the back stack is already empty.
        if (replaceUntilNewParentIsTypeOrRoot != null && replaceUntilNewParentIsTypeOrRoot.Any() && rootFrame.BackStack.Any())
        {
            int indexToGoTo = 0;
            // The loop keeps the last matching entry, which is the one nearest the top of the back
            // stack. If nothing matches, indexToGoTo stays at 0 and the frame returns to its root.
            for (int index = 0; index < rootFrame.BackStack.Count; index++)
            {
                PageStackEntry entry = rootFrame.BackStack[index];
                if (entry.Parameter is { } param)
                {
                    Type parameterType = param.GetType();

                    if (replaceUntilNewParentIsTypeOrRoot.Contains(parameterType))
                    {
                        indexToGoTo = index;
                    }
                }
            }

            // Going back until the back stack holds indexToGoTo entries makes the matched entry
            // the current page. With back stack [A, B, C] and a match on B at index 1, two GoBack
            // calls leave B current over [A], and the new page is then pushed on top of B.
            while (rootFrame.CanGoBack && rootFrame.BackStack.Count > indexToGoTo)
            {
                rootFrame.GoBack();
            }
        }
        else
        {
            while (rootFrame.CanGoBack)
            {
                rootFrame.GoBack();
            }
        }

        Navigate(viewModel);
    }

    public void GoBack<T>(T currentSourceViewModel)
        where T : class
    {
        Frame rootFrame = GetRootFrame();
        // Compares the page type mapped from the given view model with the page on screen, so a
        // call for a page that is no longer current is ignored.
        if (GetViewType(currentSourceViewModel.GetType()).Equals(rootFrame.CurrentSourcePageType))
        {
            rootFrame.GoBack();
        }
    }

    private Frame GetRootFrame()
    {
        return lazyMainWindow.Value.GetRootFrame();
    }

    private Type GetViewType(Type viewModelType)
    {
        // Lookup is by exact type, so a subclass of a mapped view model is not found. An unmapped
        // type is logged and throws InvalidOperationException.
        if (viewModelToViewMapping.TryGetValue(viewModelType, out Type? viewType))
        {
            return viewType;
        }

        AnotarLogger.Warn("Method: 'Type GetViewType(Type)'. Line: ~127. " + "missing view for " + viewModelType?.Name);
        throw new InvalidOperationException("Missing viewmodel to view mapping");
    }

    private readonly Dictionary<Type, Type> viewModelToViewMapping = new()
    {
        {typeof(ConnectViewModel), typeof(ConnectPage)},
        {typeof(ProfileListViewModel), typeof(ProfileListPage)},
        {typeof(ProfileEditViewModel), typeof(ProfileEditPage)},
        {typeof(SettingsViewModel), typeof(SettingPage)},
    };
}
