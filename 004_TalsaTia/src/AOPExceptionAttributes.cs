using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Services;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace TalsaTia {
    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
    [DebuggerStepThrough]
    public class HandleExceptionsAttribute : OnMethodBoundaryAspect {
        /// <summary>
        /// Logs and reports the failure, then makes the method return instead of rethrowing.
        /// </summary>
        public override void OnException(MethodExecutionArgs args) {
            string location = $"{args.Method.ReflectedType.Name}.{args.Method.Name}";
            Logger.Error(location, args.Exception);
            AC.TrackError(args.Exception, ("Method", location));
            // Return stops the exception propagating; ReturnValue is null, so a value-type result
            // gets its default.
            args.FlowBehavior = FlowBehavior.Return;
            args.ReturnValue = null;
        }

        public HandleExceptionsAttribute() : base() { }
    }

    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
    [DebuggerStepThrough]
    public class HandleExceptionsAlertAttribute : OnMethodBoundaryAspect {
        /// <summary>
        /// Always false, so a debug-only alert never shows.
        /// </summary>
        public bool IsDebugMode => false;

        public override void OnException(MethodExecutionArgs args) {
            string location = $"{args.Method.ReflectedType.Name}.{args.Method.Name}";
            Logger.Error(location, args.Exception);
            AC.TrackError(args.Exception, ("Method", location));
            args.FlowBehavior = FlowBehavior.Return;
            args.ReturnValue = null;
            // Logging and reporting already happened above, so skipping the alert here still
            // records the error.
            if (_isDebugOnly && !IsDebugMode) {
                return;
            }

            // Method is null-checked here but already dereferenced above, so it is non-null by
            // this point.
            App.Error("Error in " + args.Method?.Name + ": " + args.Exception.Message, "Oops!", "OK");
        }

        public HandleExceptionsAlertAttribute(bool isDebugOnly = false) : base() {
            _isDebugOnly = isDebugOnly;
        }

        private bool _isDebugOnly;
    }


    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
    [DebuggerStepThrough]
    public static class AsyncErrorHandler {
        /// <summary>
        /// Only logs and reports; the exception is not rethrown.
        /// </summary>
        public static void HandleException(System.Exception exception) {
            Logger.Error("AsyncErrorHandler", exception);
            AC.TrackError(exception, ("Source", "AsyncErrorHandler"));
        }
    }
}
