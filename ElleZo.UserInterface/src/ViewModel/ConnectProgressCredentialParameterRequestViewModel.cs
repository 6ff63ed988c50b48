/*
 * Holds the state of one credential field requested during connection and raises PropertyChanged
 * for a bound view only when a stored value actually changes. DisplayUsername, DisplayPassword,
 * DisplayMessage and ShowPassword have no storage and are computed from the stored flags. For that
 * reason, each setter whose value feeds one of them also raises a notification naming that
 * computed property, so the view re-reads it.
 */
using System.ComponentModel;

namespace ElleZo.UserInterface.ViewModel
{
    public sealed class ConnectProgressCredentialParameterRequestViewModel : INotifyPropertyChanged
    {
        private string name;
        private string label;
        private bool isPassword;
        private bool displayMessage;
        private string serverMessage;
        private bool requestShouldShowPassword;
        private bool isEnabled;
        private string value;

        public string Name
        {
            get => name;
            set
            {
                // Ordinal comparison means an unchanged value, including null replaced by null,
                // raises no notification; a change only in letter case still counts as a change.
                if (string.Equals(name, value, System.StringComparison.Ordinal))
                    return;
                name = value;
                OnPropertyChanged();
            }
        }

        public string Label
        {
            get => label;
            set
            {
                if (string.Equals(label, value, System.StringComparison.Ordinal))
                    return;
                label = value;
                OnPropertyChanged();
            }
        }

        public bool IsPassword
        {
            get => isPassword;
            set
            {
                // Equal assignments return early so bindings see no redundant events.
                if (isPassword == value)
                    return;
                isPassword = value;
                // These three computed properties read IsPassword, and they are announced before
                // IsPassword itself.
                OnPropertyChanged(nameof(DisplayUsername));
                OnPropertyChanged(nameof(DisplayPassword));
                OnPropertyChanged(nameof(ShowPassword));
                OnPropertyChanged();
            }
        }

        public bool IsMessage
        {
            // IsMessage is stored in displayMessage, and DisplayMessage simply mirrors it.
            get => displayMessage;
            set
            {
                if (displayMessage == value)
                    return;
                displayMessage = value;
                // ShowPassword does not depend on IsMessage, so it is not announced here, but both
                // display flags and DisplayMessage are.
                OnPropertyChanged(nameof(DisplayUsername));
                OnPropertyChanged(nameof(DisplayPassword));
                OnPropertyChanged(nameof(DisplayMessage));
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Exactly one of the three display flags is true at any time. For example, IsMessage false
        /// and IsPassword true gives DisplayPassword true. IsMessage true overrides IsPassword and
        /// shows only the message.
        /// </summary>
        public bool DisplayUsername => !IsMessage && !IsPassword;

        public bool DisplayPassword => !IsMessage && IsPassword;

        public bool DisplayMessage => IsMessage;

        public string ServerMessage
        {
            get => serverMessage;
            set
            {
                if (string.Equals(serverMessage, value, System.StringComparison.Ordinal))
                    return;
                serverMessage = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// All three inputs must be true. For example, RequestShowPassword true with IsEnabled
        /// false gives false, and it becomes true once the field is enabled again.
        /// </summary>
        public bool ShowPassword => RequestShowPassword && IsEnabled && IsPassword;

        public bool RequestShowPassword
        {
            get => requestShouldShowPassword;
            set
            {
                if (requestShouldShowPassword == value)
                    return;
                requestShouldShowPassword = value;
                OnPropertyChanged(nameof(ShowPassword));
                OnPropertyChanged();
            }
        }

        public bool IsEnabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value)
                    return;
                isEnabled = value;
                OnPropertyChanged(nameof(ShowPassword));
                OnPropertyChanged();
            }
        }

        public string Value
        {
            get => this.value;
            set
            {
                if (string.Equals(this.value, value, System.StringComparison.Ordinal))
                    return;
                this.value = value;
                OnPropertyChanged();
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the setters above pass a name
        /// only for other, computed properties.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
