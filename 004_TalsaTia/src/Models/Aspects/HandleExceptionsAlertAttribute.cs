using System;
using MethodBoundaryAspect.Fody.Attributes;

namespace TalsaTia.Models.Aspects
{
	/// <inheritdoc />
	/// <summary>
	/// Handles an exception thrown by the decorated method and optionally shows an alert.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method,
					Inherited = false,
					AllowMultiple = false)]

	public class HandleExceptionsAlertAttribute : HandleExceptionsAttribute
	{
		/// <summary>
		/// Passing true makes the inherited exception handler show the error text in an alert on
		/// the main thread.
		/// </summary>
		public HandleExceptionsAlertAttribute(bool value)
		{
			isAlert = value;
		}
	}
}
