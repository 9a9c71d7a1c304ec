/*
 * Yield values that tell a chore's step to pause for an update, a fixed update, a display pass or
 * a time span, or to end the whole chore at once.
 */
namespace Melvezo
{
    public class ChoreInstruction
    {
        public ChoreInstructionType Type;
        /// <summary>
        /// Read only for the two seconds types, where DoStepExecute adds it to the current time to
        /// get AwakeTime.
        /// </summary>
        public float Time;

        /// <summary>
        /// A single shared instance is returned on every request.
        /// </summary>
        internal static ChoreInstruction WaitForUpdate = new ChoreInstruction() { Type = ChoreInstructionType.WaitForUpdate };
        internal static ChoreInstruction WaitForFixedUpdate = new ChoreInstruction() { Type = ChoreInstructionType.WaitForFixedUpdate };
        internal static ChoreInstruction WaitForOnDisplaying = new ChoreInstruction() { Type = ChoreInstructionType.WaitForOnDisplaying };

        internal static ChoreInstruction WaitForSeconds
        {
            get
            {
                // Cord Chore는 자신의 스케줄러를 따름
                ChoreScheduler scheduler = CordExtMethod.GetChoreScheduler(Cord.Current);
                return scheduler.WaitForSecondsInstruction;
            }
        }

        internal static ChoreInstruction WaitForGameSeconds = new ChoreInstruction() { Type = ChoreInstructionType.WaitForGameSeconds };

        public static ChoreInstruction BreakAllChain()
        {
            return BreakAllChainObj;
        }

        internal static ChoreInstruction BreakAllChainObj = new ChoreInstruction() { Type = ChoreInstructionType.BreakAllChain };
    }
}
