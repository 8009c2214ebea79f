/*
 * Holds no state or behaviour; constructing it does nothing.
 */
namespace Thinktecture.Relay.OnPremiseConnectorService
{
    public class PowerEventManager
    {
        public PowerEventManager()
        {        
        }
    }
}
