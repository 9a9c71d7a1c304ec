/*
 * Character abilities as bit flags: each member is a distinct power of two from bit 0 up to bit
 * 14, so one int holds any mix of specialties, built with a bitwise OR and tested with a bitwise
 * AND.
 */
namespace LodeRunner
{
    /// <summary>
    /// Character.csv Specialty column; several names are joined with '|'.
    /// </summary>
    [System.Flags]
    public enum CharacterSpecialty
    {
        None                        = 0,
        CanAttackGuard              = 1 << 0,
        CanHoleEscaping             = 1 << 1,
        CanLandingRoll              = 1 << 2,
        CanGuardTrample             = 1 << 3,
        CanDisguiseIfCollectGold    = 1 << 4,
        CanDisguiseIfCollectAllGold = 1 << 5,
        CanDisguiseIfCaughtByGuard  = 1 << 6,
        CanDisguiseIfIdle           = 1 << 7,
        AwakeOnStart                = 1 << 8,
        AwakeOnAllCollected         = 1 << 9,
        GoldUncapturable            = 1 << 10,
        Destructible                = 1 << 11,
        MovableInHole               = 1 << 12,
        Jumpable                    = 1 << 13,
        /// <summary>
        /// The highest bit here is 14, so all fifteen flags together make 0x7FFF (32767).
        /// </summary>
        Hoppable                    = 1 << 14,
    }
}
