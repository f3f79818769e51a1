/*
 * Holds the text a registration form collects: email, first and last name, password, confirmation
 * copies of the email and password, and a ReferralPNID value. Every property follows one pattern.
 * The setter compares the new value with the stored one using ordinal comparison and returns early
 * if they match. Otherwise it stores the value and calls OnPropertyChanged from ViewModelBase.
 */
using System;
using TalsaTia.ViewModels;

namespace TalsaTia.Views.Startup
{
	public class RegisterPageViewModel : ViewModelBase
    {
        private string _email;
        public string Email
        {
            get => _email;
            set
            {
                if (string.Equals(_email, value, System.StringComparison.Ordinal))
                    return;

                _email = value;
                OnPropertyChanged();
            }
        }

        private string _confirmEmail;
        public string ConfirmEmail
        {
            get => _confirmEmail;
            set
            {
                // ConfirmEmail is stored on its own; any check against Email must happen outside
                // this class.
                if (string.Equals(_confirmEmail, value, System.StringComparison.Ordinal))
                    return;

                _confirmEmail = value;
                OnPropertyChanged();
            }
        }

        
        private string _firstName;
        public string FirstName
        {
            get => _firstName;
            set
            {
                if (string.Equals(_firstName, value, System.StringComparison.Ordinal))
                    return;

                _firstName = value;
                OnPropertyChanged();
            }
        }

        private string _lastName;
        public string LastName
        {
            get => _lastName;
            set
            {
                if (string.Equals(_lastName, value, System.StringComparison.Ordinal))
                    return;

                _lastName = value;
                OnPropertyChanged();
            }
        }

        private string _password;
        public string Password
        {
            get => _password;
            set
            {
                if (string.Equals(_password, value, System.StringComparison.Ordinal))
                    return;

                _password = value;
                OnPropertyChanged();
            }
        }

        private string _confirmPassword;
        public string ConfirmPassword
        {
            get => _confirmPassword;
            set
            {
                // The early return means assigning the same text again raises no notification.
                if (string.Equals(_confirmPassword, value, System.StringComparison.Ordinal))
                    return;

                _confirmPassword = value;
                OnPropertyChanged();
            }
        }

        private string _referralPNID;
        public string ReferralPNID
        {
            get => _referralPNID;
            set
            {
                // Like the other fields, ReferralPNID accepts null or empty text; no format is
                // enforced.
                if (string.Equals(_referralPNID, value, System.StringComparison.Ordinal))
                    return;

                _referralPNID = value;
                OnPropertyChanged();
            }
        }
    }
}
