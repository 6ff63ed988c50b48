using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

using CommunityToolkit.Mvvm.Input;

using NMF.Expressions;

using ElleZo.Shared.Native;

namespace ElleZo.UserInterface.ViewModel;


/// <summary>
/// Holds the state of one connection attempt for the progress view and relays the user's choices as
/// events. IsDone and ErrorText are the stored state. CanCancel and HasFailed are derived from
/// them, so each setter also raises a change for its derived property. ContinueEnabled follows an
/// observed expression through its change handler, and the commands lead to the Cancel, Continue,
/// Close and ClearCredentialsAndTryAgain events.
/// </summary>
public sealed class ConnectionProgressViewModel : INotifyPropertyChanged {
    public ConnectionProgressViewModel() {
        CredentialParameterRequestViewModels = new ObservableCollection<ConnectProgressCredentialParameterRequestViewModel>();
        CancelCommand = new RelayCommand(OnCancelTriggered);
        CloseCommand = new RelayCommand(OnCloseTriggered);
        ContinueCommand = new RelayCommand(OnContinueTriggered);
        ClearCredentialsAndTryAgainCommand = new RelayCommand(OnClearCredentialsAndTryAgainTriggered);

        // Continue is offered while at least one credential field is waiting for input.
        continueEnabledNotifyValue = Observable.Expression(() => CredentialParameterRequestViewModels.Any(x => x.IsEnabled && !x.IsMessage));
        continueEnabledNotifyValue.ValueChanged += OnContinueEnabledValueChanged;
        SetContinueEnabled();
    }

    public ICommand CancelCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand ContinueCommand { get; }
    public ICommand ClearCredentialsAndTryAgainCommand { get; }

    /// <summary>
    /// This is the only source of ContinueEnabled. Its current Value is copied over whenever it
    /// reports a change.
    /// </summary>
    readonly INotifyValue<bool> continueEnabledNotifyValue;

    private bool isDone;

    public bool IsDone {
        get => isDone;
        set {
            if (isDone == value) return;
            isDone = value;
            // CanCancel has no backing field, so its change is announced here. For example,
            // setting IsDone to true makes CanCancel false.
            OnPropertyChanged(nameof(CanCancel));
            OnPropertyChanged();
        }
    }

    public bool CanCancel => !IsDone;

    /// <summary>
    /// Both null and empty text count as no failure, so any non-empty message marks the attempt as
    /// failed.
    /// </summary>
    public bool HasFailed => !string.IsNullOrEmpty(ErrorText);

    private string errorText;

    public string ErrorText {
        get => errorText;
        set {
            // The comparison is ordinal, so only exact character changes notify. Going from null
            // to "" still raises HasFailed, even though it stays false.
            if (string.Equals(errorText, value, StringComparison.Ordinal)) return;
            errorText = value;
            OnPropertyChanged(nameof(HasFailed));
            OnPropertyChanged();
        }
    }

    private bool continueEnabled;

    public bool ContinueEnabled {
        get => continueEnabled;
        private set {
            if (continueEnabled == value) return;
            continueEnabled = value;
            OnPropertyChanged();
        }
    }

    private bool failedDueToInvalidCredentialsWasSaved;

    public bool FailedDueToInvalidCredentialsWasSaved {
        get => failedDueToInvalidCredentialsWasSaved;
        set {
            if (failedDueToInvalidCredentialsWasSaved == value) return;
            failedDueToInvalidCredentialsWasSaved = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<ConnectProgressCredentialParameterRequestViewModel> CredentialParameterRequestViewModels { get; }

    public event PropertyChangedEventHandler PropertyChanged;
    public event EventHandler<EventArgs> CloseTriggered;
    public event EventHandler<EventArgs> ContinueTriggered;
    public event EventHandler<EventArgs> CancelTriggered;
    public event EventHandler<EventArgs> ClearCredentialsAndTryAgainTriggered;

    void SetContinueEnabled() {
        // The setter ignores an unchanged value, so repeated change signals with the same value
        // cause no extra notifications.
        ContinueEnabled = continueEnabledNotifyValue.Value;
    }

    void OnPropertyChanged([CallerMemberName] string propertyName = null) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    void OnCancelTriggered() {
        CancelTriggered?.Invoke(this, EventArgs.Empty);
    }

    void OnContinueTriggered() {
        ContinueTriggered?.Invoke(this, EventArgs.Empty);
    }
    void OnCloseTriggered() {
        CloseTriggered?.Invoke(this, EventArgs.Empty);
    }

    void OnClearCredentialsAndTryAgainTriggered() {
        ClearCredentialsAndTryAgainTriggered?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The event arguments are ignored. The current value is read again instead.
    /// </summary>
    void OnContinueEnabledValueChanged(object sender, ValueChangedEventArgs e) {
        SetContinueEnabled();
    }
}
