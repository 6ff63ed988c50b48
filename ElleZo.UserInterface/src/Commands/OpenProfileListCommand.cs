using System;
using System.Windows.Input;
using ElleZo.UserInterface.Services;
using ElleZo.UserInterface.ViewModel;

namespace ElleZo.UserInterface.Commands
{
    /// <summary>
    /// Defines the logic for opening the profile list page
    /// </summary>
    public sealed class OpenProfileListCommand : ICommand
    {
        /// <summary>
        /// Declared nullable but the constructor rejects null, so Execute can use it without a
        /// check.
        /// </summary>
        private readonly INavigationService? navigationService;

        /// <summary>
        /// A factory is stored instead of one instance, so each Execute builds a fresh profile list
        /// view model.
        /// </summary>
        private readonly Func<ProfileListViewModel> funcProfileListViewModel;

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenProfileListCommand"/> class
        /// </summary>
        /// <param name="navigationService">The navigation service.</param>
        /// <param name="funcProfileListViewModel">The function for creating the profile list view model.</param>
        public OpenProfileListCommand(INavigationService? navigationService, Func<ProfileListViewModel> funcProfileListViewModel)
        {
            this.navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            this.funcProfileListViewModel = funcProfileListViewModel ?? throw new ArgumentNullException(nameof(funcProfileListViewModel));
        }

        /// <inheritdoc />
        public bool CanExecute(object? parameter)
        {
            // Always true, so CanExecuteChanged never needs to be raised.
            return true;
        }

        /// <inheritdoc />
        public void Execute(object? parameter)
        {
            // Each run creates a new view model through the factory and navigates to it.
            this.navigationService.Navigate(this.funcProfileListViewModel.Invoke());
        }

        /// <inheritdoc />
        public event EventHandler? CanExecuteChanged;
    }
}
