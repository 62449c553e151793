/*
 * Handler shape that EntitlementClient invokes with each reply message's Data.
 */
using talnenia.EntitlementDefinitions;
using System;

namespace talnenia.Controller.EntitlementLib
{
    public delegate void ClientHandlerDelegate(Object MessageData);

}
