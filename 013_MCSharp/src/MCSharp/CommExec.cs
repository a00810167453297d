using System.Collections;

namespace MCSharp
{
    /// <summary>
    /// Registry of the objects that own channels and handlers in this session.
    /// </summary>
    public class CommExec
    {
        /// <summary>
        /// Objects by their integer id; callers lock it while they read Count and Add.
        /// </summary>
        public static Hashtable Objects = new Hashtable();
    }
}
