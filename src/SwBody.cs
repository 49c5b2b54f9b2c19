using System.Collections.Generic;

namespace KeyShot11SwAddIn
{
    /// <summary>
    /// A SOLIDWORKS body split into one KsBody for each material id.
    /// </summary>
    class SwBody
    {
        public Dictionary<int, KsBody> ksBodies = new Dictionary<int, KsBody>();
    }
}
