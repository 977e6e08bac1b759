/*
 * Checks the rules of the reply and token types directly, with no dialog or service. It covers how
 * the error fields decide success and the message, how the API exception chooses its message, and
 * that each FromJsonToken conversion rejects a null or error-bearing reply with ArgumentException.
 */
using System;
using Xunit;

namespace Galnenor.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ResponseErrorFieldsDecideSuccessAndMessage()
        {
            // An untyped Response with no error fields succeeds. An error_description alone is
            // enough to fail, and when both fields are set the description is the message.
            Assert.True(new Response().IsSuccessful);
            Assert.Null(new Response().ErrorMessage);
            Assert.Equal("invalid_grant", new Response { error = "invalid_grant" }.ErrorMessage);
            Assert.Equal("Code expired", new Response { error = "invalid_grant", error_description = "Code expired" }.ErrorMessage);
            Assert.False(new Response { error_description = "Code expired" }.IsSuccessful);

            // A typed response without a result fails with the default message.
            Assert.False(new Response<string>().IsSuccessful);
            // Response<string> also needs result to be set: without it the reply fails even though
            // no error field is present.
            Assert.Equal("Unexpected error occured", new Response<string>().ErrorMessage);
            Assert.True(new Response<string> { result = "ok" }.IsSuccessful);
        }

        [Fact]
        public void ApiExceptionNamesTheServiceErrorElseItsOwnMessage()
        {
            // A reply with a description gives the prefixed text, while an empty reply or a null
            // one falls back to the second argument.
            Assert.Equal("The Galnenor.io server returned an error: Token expired",
                new GalnenorApiException(new Response { error = "invalid_token", error_description = "Token expired" }, "fallback").Message);
            Assert.Equal("fallback", new GalnenorApiException(new Response(), "fallback").Message);
            Assert.Equal("fallback", new GalnenorApiException(null, "fallback").Message);
        }

        [Fact]
        public void FromJsonTokenRefusesMissingAndErrorReplies()
        {
            // Each of the four types is tried with a null or error-bearing reply. A good reply
            // passes its fields through unchanged.
            Assert.Throws<ArgumentException>(() => AuthToken.FromJsonToken(null));
            Assert.Throws<ArgumentException>(() => AuthToken.FromJsonToken(new AuthTokenJson { error = "invalid_grant" }));
            Assert.Throws<ArgumentException>(() => GalnenorProfile.FromJsonToken(new GalnenorProfileJson { error = "invalid_token" }));
            Assert.Throws<ArgumentException>(() => GalnenorIngest.FromJsonToken(null));
            Assert.Throws<ArgumentException>(() => GalnenorStreamKey.FromJsonToken(new GalnenorStreamKeyJson { error_description = "No key" }));
            Assert.Equal("abc", AuthToken.FromJsonToken(new AuthTokenJson { access_token = "abc" }).access_token);
            Assert.Equal("srt://ingest.example:2010", GalnenorStreamKey.FromJsonToken(new GalnenorStreamKeyJson { streamKey = "k", srtUrl = "srt://ingest.example:2010" }).srtUrl);
        }
    }
}
