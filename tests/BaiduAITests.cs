/*
 * Checks GetJsonValue on a token reply: a numeric value and a string value both come back as bare
 * text, and an absent key yields an empty string.
 */
using Xunit;

namespace rennetec.Tests
{
    public class BaiduAITests
    {
        [Fact]
        public void GetJsonValueFindsKeysAndMissesAbsentOnes()
        {
            var ai = new BaiduAI();
            string json = "{\"access_token\":\"abc\",\"expires_in\":2592000,\"scope\":\"audio_tts_post\"}";
            Assert.Equal("2592000", ai.GetJsonValue(json, "expires_in"));
            Assert.Equal("audio_tts_post", ai.GetJsonValue(json, "scope"));
            Assert.Equal("", ai.GetJsonValue(json, "refresh_token"));
        }
    }
}
