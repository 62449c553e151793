/*
 * Tests the path between the entitlement library and the local server from BackendFixture, where
 * every server call is refused. It covers how refusals and missing answers surface through
 * ErrorEvent, EntitlementErrorEvent and return values, and how reply messages are routed to events
 * by their key. It also covers how EntitlementClerk chooses which feature list to read, and how
 * two dictionary extensions report changes. Tests that point the manager at another host or
 * overwrite the stored licence put the fixture's host or the default licence back in finally
 * blocks, since the fixture and the singletons are shared by the whole collection.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using talnenia.Common;
using talnenia.Controller;
using talnenia.Controller.EntitlementLib;
using talnenia.Controller.SQLite;
using talnenia.EntitlementDefinitions;
using talnenia.EntitlementDefinitions.Constants;
using talnenia.EntitlementDefinitions.Entitlements;
using talnenia.Stubs;
using Xunit;

namespace talnenia.Tests
{
    /// <summary>
    /// Shares BackendFixture with the other backend classes and runs one test at a time with them.
    /// </summary>
    [Collection("backend")]
    public class EntitlementProtocolTests
    {
        private readonly BackendFixture fixture;

        public EntitlementProtocolTests(BackendFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Runs the action with a temporary ErrorEvent handler and returns every error dictionary
        /// raised while it runs. The handler is removed even when the action throws, so handlers do
        /// not pile up on the shared singleton. Errors raised after the action returns are not
        /// collected.
        /// </summary>
        private static List<Dictionary<string, string>> CatchErrors(Action action)
        {
            var errors = new List<Dictionary<string, string>>();
            EventHandler<EventArgs<Dictionary<string, string>>> handler = (o, e) => errors.Add(e.Item);
            EntitlementManager.Instance.ErrorEvent += handler;
            try
            {
                action();
            }
            finally
            {
                EntitlementManager.Instance.ErrorEvent -= handler;
            }
            return errors;
        }

        [Fact]
        public void AnEncryptedRequestReachesTheServerAndItsRefusalReachesErrorEvent()
        {
            // Initialising with the fixture host again keeps this test independent of a host left
            // by another test.
            EntitlementManager.Instance.Initialize(fixture.Host);
            var errors = CatchErrors(() => EntitlementManager.Instance.GetEntitlement(new EntitlementRequest()));

            // The first error carries the server's RefusalCode, and its message names
            // ENTITLEMENT_REQUEST_KEY, the key of the failed request.
            Assert.Equal(ReplacementServer.RefusalCode, errors[0]["code"]);
            Assert.Contains(MessageKey.ENTITLEMENT_REQUEST_KEY, errors[0]["message"]);
        }

        [Fact]
        public void NoAnswerBecomesAnErrorAndASyncRequestGivesNull()
        {
            // An address from which the test expects no payload back.
            EntitlementManager.Instance.Initialize("localhost:1");
            try
            {
                var errors = CatchErrors(() => EntitlementManager.Instance.GetSerialNumber(new EntitlementRequest()));
                // The asynchronous call reports the missing payload through ErrorEvent under
                // ErrorData, while the synchronous variant simply returns null.
                Assert.Contains("Payload reponse is null", errors[0]["ErrorData"]);
                Assert.Null(EntitlementManager.Instance.GetSyncSerialNumber(new EntitlementRequest()));
            }
            finally
            {
                // Restores the fixture host for the other tests even when an assertion fails.
                EntitlementManager.Instance.Initialize(fixture.Host);
            }
        }

        [Fact]
        public void AReplyIsRoutedToTheHandlerOfItsKey()
        {
            EntitlementManager.Instance.Initialize(fixture.Host);
            var received = new List<EntitlementResponseMessage>();
            EventHandler<EventArgs<EntitlementResponseMessage>> handler = (o, e) => received.Add(e.Item);
            EntitlementManager.Instance.GetEntitlementsByProductEvent += handler;
            EntitlementManager.Instance.GetEcommIdEvent += handler;
            try
            {
                // Three messages, with an unknown key between two known ones. ProcessResponse is
                // called directly, so no server takes part.
                var reply = new Payload();
                reply.Messages.Add(new Message { Key = MessageKey.ENTITLEMENT_BY_PRODUCT_REQUEST_KEY, Data = JObject.FromObject(new EntitlementResponseMessage { SerialNumber = "ROUTED" }) });
                reply.Messages.Add(new Message { Key = "UNKNOWN_KEY", Data = JObject.FromObject(new EntitlementResponseMessage()) });
                reply.Messages.Add(new Message { Key = MessageKey.GET_ECOMMID, Data = JObject.FromObject(new EntitlementResponseMessage { SerialNumber = "ECOMM" }) });
                EntitlementClient.Instance.ProcessResponse(reply);
            }
            finally
            {
                EntitlementManager.Instance.GetEntitlementsByProductEvent -= handler;
                EntitlementManager.Instance.GetEcommIdEvent -= handler;
            }
            // Only the two known keys reach handlers, in message order; the unknown key raises
            // neither event.
            Assert.Equal(new[] { "ROUTED", "ECOMM" }, received.ConvertAll(r => r.SerialNumber));
        }

        [Fact]
        public void EveryServerCallIsRefusedAndReportedAsSuch()
        {
            // Stores the default licence first. The 403 recorded at the fixture's first use shows
            // activation was refused then as well.
            fixture.Entitle();
            Assert.Equal(403, fixture.FirstUseActivationCode);

            // CheckSerialNumber returns the refusal code and stores 403 as ActivationErrorCode.
            // The token call gives the string "false" and the MAC lookup gives an empty serial,
            // while the stored licence's serial stays in place.
            Assert.Equal(ReplacementServer.RefusalCode, EntitlementController.Instance.CheckSerialNumber("ABCD-1234", "user@example.org").Result);
            Assert.Equal(403, Settings.AppData.ActivationErrorCode);
            Assert.Equal("false", EntitlementController.Instance.GetRegistrationToken().Result);
            Assert.True(string.IsNullOrEmpty(EntitlementController.Instance.GetSerialNumberByMACAddress()));
            Assert.Equal("SM-SERIAL", EntitlementController.SerialNumber);
        }

        [Fact]
        public void CreateEntitlementKeepsOnlyTheHostWhenTheServerRefuses()
        {
            var errors = new List<Dictionary<string, string>>();
            EventHandler<EventArgs<Dictionary<string, string>>> handler = (o, e) => errors.Add(e.Item);
            EntitlementController.Instance.EntitlementErrorEvent += handler;
            try
            {
                // With the server refusing, the AppDB keeps only the host URL and its response
                // becomes null. The finally block therefore re-entitles to restore the licence.
                EntitlementController.Instance.CreateEntitlement(fixture.Host);
                Assert.Equal(ReplacementServer.RefusalCode, errors[0]["code"]);
                Assert.Equal(fixture.Host, AppDBController.Instance.EntitlementData.HostUrl);
                Assert.Null(AppDBController.Instance.EntitlementData.EntitlementResponse);
            }
            finally
            {
                EntitlementController.Instance.EntitlementErrorEvent -= handler;
                fixture.Entitle();
            }
        }

        [Fact]
        public void TheClerkAnswersFromTheRunningApplicationsEntry()
        {
            // Assigning a new top-level list swaps the reference, so the application entry keeps
            // its own list with SM_Version 2.0 while the top level holds only "top-level".
            var licence = BackendFixture.Licence(new Dictionary<EntitlementFeatureType, object> { { EntitlementFeatureType.SM_Version, "2.0" } });
            licence.Entitlements = new List<Message> { new Message { Key = "SM_Version", Data = "top-level" } };

            // Built from the response object, the clerk reads the running application's entry. A
            // missing feature gives an empty string from GetFeatureEntitlement and null from
            // GetEntitlement, and LicenseState is found among the start-up features.
            var narrowed = new EntitlementClerk(licence);
            Assert.Equal("2.0", narrowed.GetFeatureEntitlement(EntitlementFeatureType.SM_Version));
            Assert.Equal("", narrowed.GetFeatureEntitlement(EntitlementFeatureType.PG_Version));
            Assert.Null(narrowed.GetEntitlement(EntitlementFeatureType.PG_Version));
            Assert.True(narrowed.FeatureEntitlementExists(EntitlementFeatureType.LicenseState));

            // Built from JSON text, the clerk reads the top-level list instead, where SM_Version
            // is the only feature.
            var whole = new EntitlementClerk(JObject.FromObject(licence).ToString());
            Assert.Equal("top-level", whole.GetFeatureEntitlement(EntitlementFeatureType.SM_Version));
            Assert.False(whole.FeatureEntitlementExists(EntitlementFeatureType.LicenseState));

            // With no product entries left, the object constructor falls back to the top-level
            // list too.
            licence.ProductResponse.Clear();
            Assert.Equal("top-level", new EntitlementClerk(licence).GetEntitlement(EntitlementFeatureType.SM_Version).Value);
        }

        /// <summary>
        /// Value type for the dictionary below; its Equals compares Value, which lets
        /// UpsertIfChanged tell an equal replacement from a changed one.
        /// </summary>
        private class Count : IEqualityComparer<Count>
        {
            public int Value;
            public override bool Equals(object obj) { return obj is Count other && other.Value == Value; }
            public override int GetHashCode() { return Value; }
            public bool Equals(Count x, Count y) { return x.Equals(y); }
            public int GetHashCode(Count obj) { return obj.Value; }
        }

        [Fact]
        public void UpsertIfChangedAndPruneReportWhatChanged()
        {
            // UpsertIfChanged returns false for an equal value, true for a changed value or a new
            // key, and false when given null.
            var dict = new Dictionary<string, Count> { { "a", new Count { Value = 1 } } };
            Assert.False(dict.UpsertIfChanged("a", new Count { Value = 1 }));
            Assert.True(dict.UpsertIfChanged("a", new Count { Value = 2 }));
            Assert.True(dict.UpsertIfChanged("b", new Count { Value = 3 }));
            Assert.Equal(2, dict["a"].Value);
            Assert.False(dict.UpsertIfChanged("a", null));

            // Prune removes keys that are missing from the other dictionary or whose values
            // differ: b (2 against 5) and c (missing) go, while a stays. Removed keys are appended
            // to changes in order. A prune that removes nothing returns false and accepts a null
            // list.
            var pruned = new Dictionary<string, int> { { "a", 1 }, { "b", 2 }, { "c", 3 } };
            var changes = new List<string>();
            Assert.True(pruned.Prune(new Dictionary<string, int> { { "a", 1 }, { "b", 5 } }, changes));
            Assert.Equal(new[] { "a" }, pruned.Keys);
            Assert.Equal(new[] { "b", "c" }, changes);
            Assert.False(pruned.Prune(new Dictionary<string, int> { { "a", 1 } }, null));
        }
    }
}
