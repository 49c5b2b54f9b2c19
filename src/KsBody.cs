using System.Collections.Generic;

namespace KeyShot11SwAddIn
{
    /// <summary>
    /// One KeyShot object written for a body and one material: the ids of its triangle object and
    /// of its NURBS objects, which later instances refer to.
    /// </summary>
    class KsBody
    {
        public List<int> instanceIds = new List<int>();
    }
}
