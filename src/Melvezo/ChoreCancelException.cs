/*
 * Thrown by ForceCancel and caught in Chore.StepExecute to cancel a chore from inside its own
 * step.
 */
using System;

namespace Melvezo
{
	public class ChoreCancelException : Exception
	{
		public ChoreCancelException()
		{
		}
	}
}
