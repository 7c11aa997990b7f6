/*
 * Tests Common directly, with no window. parseReply must turn JSON into the Dictionary, List, bool
 * and string values that callers cast. setSecret must keep the secret for the run and write it to
 * the registry only when its second argument is true.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace IxneVio.Tests
{
    /// <summary>
    /// How API replies are read and how the secret is kept.
    /// </summary>
    public class CommonTests
    {
        [Fact]
        public void ReplyBecomesTheTypesTheCallbacksCast()
        {
            Dictionary<String, Object> reply = Common.parseReply("{\"ok\":true,\"msg\":\"2024-01-02T03:04:05Z\",\"pop\":{\"CTN\":\"a:1\"},\"routes\":[\"10.0.0.0/8\"],\"n\":3}");
            Assert.Equal(true, reply["ok"]);
            Assert.Equal("2024-01-02T03:04:05Z", reply["msg"]);
            Assert.Equal("a:1", ((Dictionary<String, Object>)reply["pop"])["CTN"]);
            Assert.Equal("10.0.0.0/8", ((List<Object>)reply["routes"])[0]);
            // A JSON null cannot become a dictionary, so the cast must throw InvalidCastException.
            Assert.Throws<InvalidCastException>(() => Common.parseReply("null"));
        }

        [Fact]
        public void SecretKeptForRunAndStoredOnlyWithNext()
        {
            // Traced through: first is both stored and kept, and second is only kept. So secret()
            // gives second while the registry still has first. Clearing with false leaves the
            // registry alone, and clearing with true empties it.
            Common.setSecret("first", true);
            Common.setSecret("second", false);
            Assert.Equal("second", Common.secret());
            Assert.Equal("first", Common.GetRegistData("secret"));
            Common.setSecret("", false);
            Assert.Equal("", Common.secret());
            Assert.Equal("first", Common.GetRegistData("secret"));
            Common.setSecret("", true);
            Assert.Equal("", Common.GetRegistData("secret"));
        }
    }
}
