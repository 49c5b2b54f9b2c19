using System.Collections.Generic;

namespace KeyShot11SwAddIn
{
    /// <summary>
    /// The bodies written for one part file in one configuration, shared by all its instances.
    /// </summary>
    class SwConfiguratedPart
    {
        public List<SwBody> swBodies = new List<SwBody>();
    }
}
