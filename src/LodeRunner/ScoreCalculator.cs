using Melvezo;
using UnityEngine;

namespace LodeRunner
{
    //--------------------------------------------------------------------------
    // ScoreCalculator
    //
    // Score of the current stage: each collected gold scores by its size with the
    // runner character's GoldScore1-3, and reaching the exit adds ScoreOptions.ExitScore.
    // Golds collected within the character's ComboTime of each other make a combo of up
    // to ComboCount steps.
    //--------------------------------------------------------------------------

    public class ScoreCalculator : ResettableEntity
    {
        [Injection]
        private Runner runner;

        private float lastCollectedTime;

        public ScoreCalculator()
        {
        }

        public int Score { get; set; }

        /// <summary>
        /// 1-based step of the running combo, counting the last collected gold; 0 before the first.
        /// </summary>
        public int ComboStep { get; private set; }

        /// <summary>
        /// Steps of a full combo.
        /// </summary>
        public int ComboCapacity { get; private set; }

        /// @name Implementation of Entity
        //@{
        protected override bool OnSetup()
        {
            Score = 0;
            ComboStep = 0;
            ComboCapacity = runner.Character != null ? Mathf.Max(1, runner.Character.ComboCount) : 1;
            lastCollectedTime = float.NegativeInfinity;
            return true;
        }

        protected override void OnCleanup()
        {
        }
        //@}

        // Gold handles this message late, after the combo step has been counted here.
        [Handler]
        void Handler(Judge.GoldCollected msg)
        {
            CharacterRow character = runner.Character;
            if (character != null)
            {
                ComboCapacity = Mathf.Max(1, character.ComboCount);
            }

            // A full combo, or a gold that comes too late, starts a new combo.
            bool inTime = character != null && Time.time - lastCollectedTime <= character.ComboTime;
            if (!inTime || ComboStep >= ComboCapacity)
            {
                ComboStep = 1;
            }
            else
            {
                ++ComboStep;
            }
            lastCollectedTime = Time.time;

            Score += GetGoldScore(character, msg.Gold.Type);
        }

        [Handler]
        void Handler(Exit.RunnerArrived msg)
        {
            Score += Model.ScoreOptions.ExitScore;
        }

        int GetGoldScore(CharacterRow character, GoldType type)
        {
            if (character == null)
                return 0;

            switch (type)
            {
                case GoldType.Big:      return character.GoldScore2;
                case GoldType.Bigger:   return character.GoldScore3;
                default:                return character.GoldScore1;
            }
        }
    }
}
