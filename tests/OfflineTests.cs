/*
 * Tests two helpers that need no server: ResultAppender.Test, which appends a fixed suffix to a
 * string passed by ref, and CWebHook.JsonPrettify, which indents compact JSON two spaces per level
 * with Environment.NewLine between lines. The assembly attribute runs every test one at a time.
 */
using Xunit;

// The tests share one stand-in server and ADAL's one token cache.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebHook2019.Tests
{
    public class OfflineTests
    {
        [Fact]
        public void ResultAppenderTestAppendsOutPutTest()
        {
            string strResult = "abc";
            new ResultAppender().Test(ref strResult);
            Assert.Equal("abc-OutPut Test", strResult);
        }

        [Fact]
        public void JsonPrettifyIndentsNestedObjectsAndArrays()
        {
            string strExpected = string.Join(System.Environment.NewLine,
                "{", "  \"a\": {", "    \"b\": [", "      1,", "      \"x\"", "    ]", "  },", "  \"c\": null", "}");
            Assert.Equal(strExpected, CWebHook.JsonPrettify("{\"a\":{\"b\":[1,\"x\"]},\"c\":null}"));
        }
    }
}
