/*
 * Gives each kind of wire message a distinct one-byte code, numbered 1 through 8.
 */
namespace Prirofen.Support
{
    /// <summary>Wire message discriminator.</summary>
    public enum Kind : byte
    {
        /// <summary>
        /// Numbering starts at 1, so a zero byte matches no named kind.
        /// </summary>
        Hello = 1,
        Accept = 2,
        Frame = 3,
        Input = 4,
        Chat = 5,
        Pause = 6,
        Ack = 7,
        Permission = 8
    }
}
