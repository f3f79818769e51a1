/*
 * Holds the logs view's detailed-logging flag and derives the toggle label from it, raising change
 * notifications for both so bound controls refresh together.
 */
using TalsaTia.ViewModels;

namespace TalsaTia.Views
{
    public class LogsViewModel : ViewModelBase
    {
        #region View Properties

        bool _isDebugMode;
        public bool IsDebugMode
        {
            get => _isDebugMode;
            set
            {
                // Returns early on an unchanged value, so no notifications fire.
                if (_isDebugMode == value)
                    return;

                _isDebugMode = value;
                // DebugModeLabel stores nothing and is computed from the flag, so it updates only
                // when notified here.
                OnPropertyChanged(nameof(DebugModeLabel));
                OnPropertyChanged(nameof(IsDebugMode));
            }
        }

        public string DebugModeLabel => 
            IsDebugMode ? "Set Normal Level of Logs" : "Set Detailed Level of Logs";


        #endregion
    }
}
