// Stand-in for MethodBoundaryAspect.Fody: OnMethodBoundaryAspect, MethodExecutionArgs and FlowBehavior.
// Instead of the Fody weaver, the served AspectInjector 2.5.0 weaves: OnMethodBoundaryAspect is an inherited
// injection, so each attribute class derived from it triggers BoundaryAspect, whose Around advice calls
// OnEntry, the method, OnException on a throw (FlowBehavior Return or Continue make the method return
// ReturnValue, or the default of its return type; otherwise the exception goes on) and OnExit when it returns.
// For a Task-returning method the same happens when the task completes.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using AspectInjector.Broker;

namespace MethodBoundaryAspect.Fody.Attributes
{
	/// <summary>What a method does after OnException: the exception goes on, or the method returns ReturnValue.</summary>
	public enum FlowBehavior
	{
		RethrowException,
		Continue,
		Return
	}

	/// <summary>The call that an aspect sees.</summary>
	public class MethodExecutionArgs
	{
		public MethodBase Method { get; set; }
		public object[] Arguments { get; set; }
		public object Instance { get; set; }
		public object ReturnValue { get; set; }
		public Exception Exception { get; set; }
		public FlowBehavior FlowBehavior { get; set; }
	}

	/// <summary>Base of the attributes whose methods get OnEntry, OnExit and OnException calls.</summary>
	[Injection(typeof(BoundaryAspect), Inherited = true)]
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Class)]
	public abstract class OnMethodBoundaryAspect : Attribute
	{
		public virtual void OnEntry(MethodExecutionArgs args) { }
		public virtual void OnExit(MethodExecutionArgs args) { }
		public virtual void OnException(MethodExecutionArgs args) { }
	}

	/// <summary>The AspectInjector aspect that runs the OnMethodBoundaryAspect attributes of a method around it.</summary>
	[Aspect(Scope.Global)]
	public class BoundaryAspect
	{
		[Advice(Kind.Around, Targets = Target.Method | Target.Getter | Target.Setter)]
		public object Around([Argument(Source.Target)] Func<object[], object> target,
			[Argument(Source.Arguments)] object[] arguments,
			[Argument(Source.Instance)] object instance,
			[Argument(Source.Metadata)] MethodBase method,
			[Argument(Source.ReturnType)] Type returnType,
			[Argument(Source.Triggers)] Attribute[] triggers)
		{
			var aspects = triggers.OfType<OnMethodBoundaryAspect>().ToArray();
			var args = new MethodExecutionArgs { Method = method, Arguments = arguments, Instance = instance };
			foreach (var aspect in aspects)
				aspect.OnEntry(args);

			object result;
			try
			{
				result = target(arguments);
			}
			catch (Exception ex)
			{
				if (!Handled(aspects, args, ex))
					throw;
				return Exit(aspects, args, returnType);
			}

			if (result is Task task && typeof(Task).IsAssignableFrom(returnType) && returnType.IsGenericType)
				return typeof(BoundaryAspect).GetMethod(nameof(WrapResult), BindingFlags.NonPublic | BindingFlags.Static)
					.MakeGenericMethod(returnType.GetGenericArguments()[0]).Invoke(null, new object[] { task, aspects, args });
			if (result is Task plainTask && returnType == typeof(Task))
				return Wrap(plainTask, aspects, args);
			args.ReturnValue = result;
			return Exit(aspects, args, returnType);
		}

		/// <summary>Calls OnException; true when FlowBehavior makes the method return instead of rethrowing.</summary>
		static bool Handled(OnMethodBoundaryAspect[] aspects, MethodExecutionArgs args, Exception ex)
		{
			args.Exception = ex;
			foreach (var aspect in aspects)
				aspect.OnException(args);
			return args.FlowBehavior == FlowBehavior.Return || args.FlowBehavior == FlowBehavior.Continue;
		}

		/// <summary>Calls OnExit (last attribute first) and gives the value the method returns.</summary>
		static object Exit(OnMethodBoundaryAspect[] aspects, MethodExecutionArgs args, Type returnType)
		{
			for (int i = aspects.Length - 1; i >= 0; i--)
				aspects[i].OnExit(args);
			if (args.ReturnValue != null || returnType == typeof(void))
				return args.ReturnValue;
			if (returnType == typeof(Task))
				return Task.CompletedTask;
			if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
				return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(returnType.GetGenericArguments()[0])
					.Invoke(null, new object[] { DefaultOf(returnType.GetGenericArguments()[0]) });
			return DefaultOf(returnType);
		}

		static object DefaultOf(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

		static async Task Wrap(Task task, OnMethodBoundaryAspect[] aspects, MethodExecutionArgs args)
		{
			try
			{
				await task;
			}
			catch (Exception ex)
			{
				if (!Handled(aspects, args, ex))
					throw;
			}
			Exit(aspects, args, typeof(void));
		}

		static async Task<T> WrapResult<T>(Task<T> task, OnMethodBoundaryAspect[] aspects, MethodExecutionArgs args)
		{
			try
			{
				args.ReturnValue = await task;
			}
			catch (Exception ex)
			{
				if (!Handled(aspects, args, ex))
					throw;
			}
			return Exit(aspects, args, typeof(T)) is T value ? value : default;
		}
	}
}
