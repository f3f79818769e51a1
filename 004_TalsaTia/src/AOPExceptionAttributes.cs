/*
 * Aspects woven by MethodBoundaryAspect.Fody catch an exception thrown by a decorated method,
 * record it through Logger.Error and AC.TrackError, and make the method return a value instead of
 * rethrowing. The plain and async variants return null. The alert variant returns a configured
 * default, and can also show an alert or end the process. The async variant and AsyncErrorHandler
 * share one reporting path that is tagged with a fixed source.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Services;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace TalsaTia {
    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
    [DebuggerStepThrough]
    public class HandleExceptionsAttribute : OnMethodBoundaryAspect {
        public override void OnException(MethodExecutionArgs args) {
            // Builds a label such as "MainPage.OnSave" from the declaring type and method names,
            // used both as the log location and as the Method tag.
            string location = $"{args.Method.ReflectedType.Name}.{args.Method.Name}";
            Logger.Error(location, args.Exception);
            AC.TrackError(args.Exception, ("Method", location));
            // Return swallows the exception, so the caller gets ReturnValue instead of a throw.
            args.FlowBehavior = FlowBehavior.Return;
            args.ReturnValue = null;
        }

        public HandleExceptionsAttribute() : base() { }
    }

    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
    [DebuggerStepThrough]
    public class HandleExceptionsAlertAttribute : OnMethodBoundaryAspect {
        /// <summary>
        /// Always false, so an attribute created with isDebugOnly: true never shows an alert.
        /// </summary>
        public bool IsDebugMode => false;

        public override void OnException(MethodExecutionArgs args) {
            string location = $"{args.Method.ReflectedType.Name}.{args.Method.Name}";
            Logger.Error(location, args.Exception);
            AC.TrackError(args.Exception, ("Method", location));
            args.FlowBehavior = FlowBehavior.Return;
            args.ReturnValue = _returnDefaultValue;
            // The alert is skipped when it is debug-only, silent, or showAlert is false;
            // finishProg still ends the process with exit code -1 in that case.
            if ((_isDebugOnly && !IsDebugMode) || _silent || !_showAlert) {
                if (_finishProg)
                    System.Environment.Exit(-1);
                return;
            }

            string text = "Error in " + args.Method?.Name + ": " + args.Exception.Message;
            // Without finishProg, the alert goes through App.Error and the method then returns
            // normally.
            if (!_finishProg) {
                App.Error(text, "Oops!", "OK");
                return;
            }
            // The app closes once the user has read the alert.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () => {
                await App.Current.MainPage.DisplayAlert("Oops!", text, "OK");
                System.Environment.Exit(-1);
            });
        }

        /// <summary>
        /// silent and showAlert: false log and report without an alert; returnDefaultValue is what
        /// the method returns after the failure; finishProg closes the app after the alert.
        /// </summary>
        public HandleExceptionsAlertAttribute(bool isDebugOnly = false, bool silent = false, object returnDefaultValue = null,
            bool showAlert = true, bool finishProg = false) : base() {
            _isDebugOnly = isDebugOnly;
            _silent = silent;
            _returnDefaultValue = returnDefaultValue;
            _showAlert = showAlert;
            _finishProg = finishProg;
        }

        private bool _isDebugOnly;
        private bool _silent;
        private object _returnDefaultValue;
        private bool _showAlert;
        private bool _finishProg;
    }

    /// <summary>
    /// Hands an exception of the decorated (async) method to <see cref="AsyncErrorHandler"/>, and
    /// the method returns its default instead of throwing.
    /// </summary>
    [DebuggerStepThrough]
    public class AsyncErrorHandlerAspectAttribute : OnMethodBoundaryAspect {
        public override void OnException(MethodExecutionArgs args) {
            AsyncErrorHandler.HandleException(args.Exception);
            args.FlowBehavior = FlowBehavior.Return;
            args.ReturnValue = null;
        }
    }


    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
    [DebuggerStepThrough]
    public static class AsyncErrorHandler {
        /// <summary>
        /// Reports with the fixed "AsyncErrorHandler" tag instead of the method name, so the
        /// failing method's name is not recorded here.
        /// </summary>
        public static void HandleException(System.Exception exception) {
            Logger.Error("AsyncErrorHandler", exception);
            AC.TrackError(exception, ("Source", "AsyncErrorHandler"));
        }
    }
}
