/*
 * Holds a port value together with a display label; both are set in the constructor and have
 * private setters.
 */
namespace LANTETIA.PrimaUpdater
{
    internal sealed class PortChoice
    {
        public string Port { get; private set; }
        public string Label { get; private set; }

        public PortChoice(string port, string label)
        {
            Port = port;
            Label = label;
        }

        /// <summary>
        /// Returning Label means that anything formatting this object as text shows the label
        /// rather than the port value.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }
}
