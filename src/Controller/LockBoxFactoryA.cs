/*
 * Subclass of LockBoxFactory that adds no members of its own.
 */
using System.Security.Cryptography;
using talnenia.EntitlementDefinitions;


namespace talnenia.Controller
{
    #region LockBoxFactoryA
    public class LockBoxFactoryA:LockBoxFactory
    {

    }
    #endregion
}
