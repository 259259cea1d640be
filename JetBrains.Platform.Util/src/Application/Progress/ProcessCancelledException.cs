/*
 * Declares an exception marking a cancelled process, and an extension that checks whether any
 * exception ExceptionRenderer.GetAllNestedExceptions yields for a given one is of that type.
 */
using System;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.Application.Progress
{
	public class ProcessCancelledException : Exception
	{
		public ProcessCancelledException()
		{
		}
	}

	public static class ProcessCancelledExceptionExtension
	{
		public static bool ContainsProcessCancelledException(this Exception ex)
		{
		    return ExceptionRenderer.GetAllNestedExceptions(ex).OfType<ProcessCancelledException>().Any();
		}
	}
}
