/*
 * Subclass of LockBoxFactory that adds nothing; its parameterless constructor only calls the base
 * constructor.
 */
using System.Runtime.CompilerServices;
using talnenia.EntitlementDefinitions;

namespace talnenia.Controller
{
    public class LockBoxFactoryA : LockBoxFactory
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LockBoxFactoryA(): base() { }
    }
}
