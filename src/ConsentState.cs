/*
 * What the customer has allowed in the running session. Input is applied only after consent, with
 * control granted, while sharing is not paused and before the session stops.
 */
namespace Prirofen.Support
{
    public sealed class ConsentState
    {
        private bool accepted, stopped;
        public bool Control { get; private set; }
        public bool Paused { get; private set; }
        public bool MayInput { get { return accepted && Control && !Paused && !stopped; } }

        public void Accept(bool control) { accepted = true; Control = control; }
        public void SetControl(bool control) { Control = control; }
        public void SetPaused(bool paused) { Paused = paused; }
        public void Stop() { stopped = true; }
    }
}
