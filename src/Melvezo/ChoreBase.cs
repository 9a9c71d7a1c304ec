/*
 * Makes the overridden Start the chore's resettable factory and calls End whenever the chore
 * finishes, Done or Canceled.
 */
using System;
using System.Collections;

namespace Melvezo
{
	public abstract class ChoreBase : Chore
	{
		public abstract IEnumerator		Start();

		protected ChoreBase() : base ( (Func<IEnumerator>)null )
		{
			SetFactory( Start );
			OnFinished += End;
		}

        public virtual void End( Chore chore )
        {
        }
	}
}
