/*
 * Wraps one boolean, set once by the constructor and stored privately.
 */
namespace TalsaTia.Controls
{
    class PropertyMetadata
    {
        private bool v;

        public PropertyMetadata(bool v)
        {
            this.v = v;
        }
    }
}
