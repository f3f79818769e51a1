/*
 * Aspects log a decorated method's entry and exit as "ENTER: Type.Method" and "EXIT: Type.Method".
 * LogCall writes them with Logger.Log tagged INFO, and TraceCall writes them with Logger.Debug
 * tagged TRACE; both build the text through GetLogString.
 */
using MethodBoundaryAspect.Fody.Attributes;
using TalsaTia.Services;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace TalsaTia {
    [SuppressMessage("ReSharper", "SwitchStatementMissingSomeCases")]
    [DebuggerStepThrough]
    public class LogCallAttribute : OnMethodBoundaryAspect {
        [DebuggerStepThrough]
        public static string GetLogString(string header, MethodExecutionArgs args) {
            // The header is prepended verbatim, so it carries its own trailing space; for example,
            // "ENTER: " with Page.Load gives "ENTER: Page.Load".
            return $"{header}{args.Method.ReflectedType.Name}.{args.Method.Name}";
        }

        [DebuggerStepThrough]
        public override void OnEntry(MethodExecutionArgs args) {
            Logger.Log(GetLogString("ENTER: ", args), null, "INFO");
        }

        [DebuggerStepThrough]
        public override void OnExit(MethodExecutionArgs args) {
            Logger.Log(GetLogString("EXIT: ", args), null, "INFO");
        }
    }

    [DebuggerStepThrough]
    public class TraceCallAttribute : OnMethodBoundaryAspect {
        [DebuggerStepThrough]
        public override void OnEntry(MethodExecutionArgs args) {
            Logger.Debug(LogCallAttribute.GetLogString("ENTER: ", args), null, "TRACE");
        }
        [DebuggerStepThrough]
        public override void OnExit(MethodExecutionArgs args) {
            Logger.Debug(LogCallAttribute.GetLogString("EXIT: ", args), null, "TRACE");
        }
    }
}
