/*
 * The customer's answer in the consent dialog. Nothing set means refused.
 */
namespace Prirofen.Support
{
    public sealed class Decision
    {
        public bool Allow;
        public bool Control;
    }
}
