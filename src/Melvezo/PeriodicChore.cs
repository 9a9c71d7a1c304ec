/*
 * Runs an action again and again as a chore: each loop waits the given number of seconds, then
 * calls the action; the loop has no exit of its own.
 */
using System.Collections;

namespace Melvezo
{
    public class PeriodicChore
    {
        public static Chore Execute(float period, System.Action action)
        {
            return Chore.Execute(() => PeriodicExecute(period, action));
        }

        private static IEnumerator PeriodicExecute(float period, System.Action action)
        {
            while (true)
            {
                yield return WaitFor.Seconds(period);
                action();
            }
        }
    }
}
