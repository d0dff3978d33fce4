// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
using System;

namespace Sims3.SimIFace
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class PersistableAttribute : Attribute
    {
        public PersistableAttribute() { }
        public PersistableAttribute(bool persistable) { }
    }
}
